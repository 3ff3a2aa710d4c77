/*
 * Two Harmony patches on Character. One multiplies the reported height by the factor of an
 * attached SexBody. The other runs after the Start methods and sets up sex state, body scaling,
 * stats and species-specific appearance.
 */
using HarmonyLib;
using UnityEngine;

namespace RenteNo
{
    [HarmonyPatch(typeof(Character), "GetHeight")]
    static class SexHeight
    {
        /// <summary>
        /// Creatures without a SexBody keep their native height.
        /// </summary>
        static void Postfix(Character __instance, ref float __result)
        {
            var body = __instance.GetComponent<SexBody>();
            if (body) __result *= body.Factor;
        }
    }

    [HarmonyPatch]
    static class InitialSexBody
    {
        /// <summary>
        /// Targets the Start declared on Character and the one declared on Humanoid, so both run
        /// the postfix.
        /// </summary>
        [HarmonyTargetMethods]
        static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> Targets()
        {
            return new[] {
                AccessTools.DeclaredMethod(typeof(Character), "Start"),
                AccessTools.DeclaredMethod(typeof(Humanoid), "Start")
            } as System.Collections.Generic.IEnumerable<System.Reflection.MethodBase>;
        }
        static void Postfix(Character __instance)
        {
            // Returns before config is ready and for unsupported creatures. Missing or invalid
            // network views are skipped, so no ZDO access happens before the object is networked.
            if (!Plugin.ConfigReady || !SexBody.Supported(__instance)) return;
            var view = __instance.GetComponent<ZNetView>();
            if (!view || !view.IsValid()) return;
            AnimalSexState.Ensure(__instance);
            SexBody.Bind(__instance).Refresh();
            SexStats.Refresh(__instance);
            if (DeerState.IsDeer(__instance)) DeerState.Refresh(__instance);
            if (BearGenetics.IsBear(__instance))
                BearAppearance.Bind(__instance).Refresh(BearGenetics.Ensure(__instance));
            if (AsksvinVariants.IsAsksvin(__instance))
                AsksvinAppearance.Bind(__instance).Refresh(AsksvinVariants.Ensure(__instance));
        }
    }
}
