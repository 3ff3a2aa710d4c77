/*
 * Speeds up or slows down taming for a few species by a configured factor, which is applied to the
 * time step that the native DecreaseRemainingTime receives. TamingRate clamps the factor, and
 * TamingSpeed returns 1 unless the tame is a valid, owned, living and untamed instance.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace RenteNo
{
    public static class TamingRate
    {
        public static bool Species(string name) => name == "Bjorn" || name == "Hare" || name == "Greyling" || name == "Greydwarf";
        /// <summary>
        /// Non-finite values give 1, and other values are clamped to the range 0.25 to 4, so 10
        /// becomes 4 and 0.1 becomes 0.25.
        /// </summary>
        public static float Multiplier(string species, float configured) =>
            !Species(species) || float.IsNaN(configured) || float.IsInfinity(configured) ? 1f : Math.Max(0.25f, Math.Min(4f, configured));
    }
    internal static class TamingSpeed
    {
        private static readonly AccessTools.FieldRef<Tameable, ZNetView> View = AccessTools.FieldRefAccess<Tameable, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Tameable, Character> Body = AccessTools.FieldRefAccess<Tameable, Character>("m_character");
        private static readonly AccessTools.FieldRef<Character, ZNetView> BodyView = AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");
        internal static float Multiplier(Tameable tame)
        {
            if (!MountRegistry.OwnTames || !tame || !tame.enabled || PlacementLifecycle.Ending || !Plugin.ConfigReady || !ZNet.instance ||
                !ZNetScene.instance || Plugin.AddedTameSpeed == null) return 1f;
            var net = tame.GetComponent<ZNetView>(); var body = tame.GetComponent<Character>();
            // Requires the cached private fields to point at these same components and views, and
            // only the owner scales time.
            if (!net || !body || View(tame) != net || Body(tame) != body || BodyView(body) != net || !net.IsValid() || !net.IsOwner() || body.IsDead() || body.IsTamed()) return 1f;
            return TamingRate.Multiplier(Utils.GetPrefabName(tame.gameObject), Plugin.AddedTameSpeed.Value);
        }
    }
    [HarmonyPatch(typeof(Tameable), "DecreaseRemainingTime")]
    internal static class FasterAddedTaming
    {
        [HarmonyPrefix, HarmonyPriority(Priority.First)] private static void Prefix(Tameable __instance, ref float time)
        {
            // Multiplies the decrement itself, so a factor of 2 halves the taming time; creatures
            // that CreatureState.Is reports as "Bjorn" keep the native rate.
            if (__instance && !CreatureState.Is(__instance, "Bjorn")) time *= TamingSpeed.Multiplier(__instance);
        }
    }
}
