/*
 * Decides whether this plugin handles riding for a species, and whether a character may take a
 * saddle natively, by passing config readiness, player, growth and registry flags to
 * MountAccessRules.Native.
 */
using HarmonyLib;
using UnityEngine;

namespace RenteNo
{
    static class NativeMountAccess
    {
        internal static bool Owned(string species)
        {
            // A species counts as owned when riding traits or automatic saddles cover it, or when
            // its registry record is marked automatic.
            if (SpeciesTraits.Riding(species) ||
                AutomaticSaddles.IsSupplied(species)) return true;
            var record = MountRegistry.Get(species);
            return record != null && record.automatic;
        }

        internal static bool Allowed(Character c)
        {
            // Each flag is false for a null or destroyed character, because the Unity bool check
            // fails first.
            bool player = c && c.IsPlayer();
            bool child = c && c.GetComponent<Growup>();
            bool barred = c &&
                !MountRegistry.RidingPermitted(Utils.GetPrefabName(c.gameObject));
            return MountAccessRules.Native(Plugin.ConfigReady,
                PlacementLifecycle.Ending, c && !player, child,
                barred);
        }
    }
}
