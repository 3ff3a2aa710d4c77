/*
 * A Tame postfix that sets a persistent flag on the creature's ZDO when an enabled, non-excluded
 * food rule exists for its prefab.
 */
using HarmonyLib;

namespace RenteNo
{
    // Marks an animal tamed while an explicit food rule applied to its species.
    [HarmonyPatch(typeof(Tameable), nameof(Tameable.Tame))]
    static class RememberFoodTamedAnimal
    {
        internal const string Key = "zf_food_tamed_v1";

        [HarmonyPostfix]
        static void Postfix(Tameable __instance)
        {
            // HasRules skips the per-species lookup when no rules are loaded.
            if (!NaturalFoodSettings.HasRules ||
                NaturalFoodSettings.Active(Utils.GetPrefabName(__instance.gameObject)) == null)
                return;
            ZNetView view = __instance.GetComponent<ZNetView>();
            // Only the owner writes the flag, and only once the tamed flag is actually set on the
            // ZDO.
            if (view && view.IsValid() && view.IsOwner() &&
                view.GetZDO().GetBool(ZDOVars.s_tamed, false))
                view.GetZDO().Set(Key, true);
        }
    }
}
