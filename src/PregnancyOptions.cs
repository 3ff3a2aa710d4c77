/*
 * Two Harmony postfixes apply the stored advance credit to native pregnancy: the IsDue patch can
 * turn a not-due result into due, and the ResetPregnancy patch clears both credit keys.
 */
using HarmonyLib;
namespace RenteNo{
[HarmonyPatch(typeof(Procreation),"IsDue")]internal static class AdvancedNativePregnancy{
 [HarmonyPostfix] private static void Postfix(Procreation __instance,ref bool __result){
  // Only a false result is reconsidered, and creatures for which CreatureState.Breeding is true
  // are left alone.
  if(__result||CreatureState.Breeding(__instance)||!ZNet.instance)return;
  ZNetView v=__instance.GetComponent<ZNetView>();
  if(!v||!v.IsValid()||NativePregnancy.Credit(v.GetZDO())==0)return;
  // Due once the age including the credit reaches m_pregnancyDuration.
  __result=NativePregnancy.AgeSeconds(v.GetZDO(),ZNet.instance.GetTime().Ticks)>=__instance.m_pregnancyDuration;
 }
}
[HarmonyPatch(typeof(Procreation),"ResetPregnancy")]internal static class ClearNativePregnancyAdvance{
 /// <summary>
 /// Acts only when CreatureState.Owner yields the ZDO, and writes each key only when it is nonzero.
 /// </summary>
 [HarmonyPostfix] private static void Postfix(Procreation __instance){ if(CreatureState.Owner(__instance,out var z)){ if(z.GetLong(NativePregnancy.Pregnancy,0)!=0)z.Set(NativePregnancy.Pregnancy,0L); if(z.GetLong(NativePregnancy.Milliseconds,0)!=0)z.Set(NativePregnancy.Milliseconds,0L); } }
}}
