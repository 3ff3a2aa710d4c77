/*
 * Lets BetterMap leave the adult mounts that MountMarkers tracks to this mod's own markers.
 * BetterMap's tracker type and its ShouldTrack(Character) and Remove(Character) methods are looked
 * up by name when the class loads. When both exist, ShouldTrack is patched to answer false for
 * creatures MountMarkers tracks. RemoveDuplicate lets other code drop a creature that BetterMap
 * has already pinned.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RenteNo
{
    // Optional annotation for presence. BetterMap owns continual adult-asset scans;
    // Ellavex may instantly remove only automatic mountable creature pins.
    [HarmonyPatch]
    internal static class BetterMapMountAdmission
    {
        private static readonly Type Tracker = AccessTools.TypeByName("BetterMap.Scripts.Creatures.CreatureTracker");
        private static readonly MethodInfo Admission = Tracker == null ? null : AccessTools.Method(Tracker, "ShouldTrack", new[]{typeof(Character)});
        private static readonly MethodInfo Remove = Tracker == null ? null : AccessTools.Method(Tracker, "Remove", new[]{typeof(Character)});

        [HarmonyPrepare]
        private static bool Prepare()
        {
            // Returning false makes Harmony skip the whole class, so nothing is patched when
            // BetterMap or either method is missing.
            if (Admission == null || Remove == null) return false;
            Plugin.Info("BetterMap optional adapter: automatic adult Bjorn/Lox/Asksvin/Moose pins delegated to Ellavex; other creature/personal pins preserved.");
            return true;
        }

        [HarmonyTargetMethod]
        private static MethodBase Target() => Admission;

        [HarmonyPrefix]
        private static bool Prefix(Character creature, ref bool __result)
        {
            if (!MountMarkers.Tracks(creature)) return true;
            // Setting the result to false and returning false skips BetterMap's own check, so
            // BetterMap never starts tracking this creature.
            __result = false;
            return false;
        }

        internal static void RemoveDuplicate(Character c)
        {
            // Remove is called as a static method with a null target, and only while the Markers
            // setting is on.
            if (Plugin.Markers.Value && Remove != null) Remove.Invoke(null, new object[] { c });
        }
    }
}
