/*
 * Harmony postfix on the enemy HUD update that reads the private HUD dictionary by reflection and
 * inserts a sex marker into the name label of each character not in standard breeding mode.
 */
using HarmonyLib;
using System.Reflection;
namespace RenteNo{
[HarmonyPatch(typeof(EnemyHud),"UpdateHuds")]
internal static class OverheadSex{
 static readonly FieldInfo Huds=AccessTools.Field(typeof(EnemyHud),"m_huds");
 static readonly FieldInfo Label=AccessTools.Field(AccessTools.Inner(typeof(EnemyHud),"HudData"),"m_name");
 [HarmonyPostfix] static void Postfix(EnemyHud __instance){
  foreach(System.Collections.DictionaryEntry entry in (System.Collections.IDictionary)Huds.GetValue(__instance)){
   // Skips non-character keys, missing labels and destroyed Unity objects.
   if(!(entry.Key is Character c)||!(Label.GetValue(entry.Value) is TMPro.TextMeshProUGUI label)||!c||!label||AnimalSexState.Mode(c)==BreedingMode.Standard)continue;
   label.text=BreedingText.Insert(label.text,Texts.L(c.GetHoverName()),BreedingPresentation.Sex(c,label));
  }
 }
}}
