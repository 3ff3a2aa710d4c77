/*
 * Hooks an optional map tracker's admission check, found by name at load, so creatures accepted by
 * MountMarkers.Tracks are refused there. It also offers a way to drop an already tracked creature
 * from that tracker.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace RenteNo;

[HarmonyPatch]
internal static class BetterMapMountAdmission
{
    private static readonly Type Tracker = AccessTools.TypeByName(
        "BetterMap.Scripts.Creatures.CreatureTracker");
    private static readonly MethodInfo Admission = Tracker == null ? null :
        AccessTools.Method(Tracker, "ShouldTrack", new[] { typeof(Character) });
    private static readonly MethodInfo Remove = Tracker == null ? null :
        AccessTools.Method(Tracker, "Remove", new[] { typeof(Character) });

    [HarmonyPrepare]
    private static bool Prepare()
    {
        // Returning false makes Harmony skip this whole patch class, so nothing is hooked unless
        // the type and both methods resolved.
        if (Admission == null || Remove == null) return false;
        Plugin.Info("BetterMap optional adapter: automatic adult " +
            "Bjorn/Lox/Asksvin/Moose pins delegated to Ellavex; other " +
            "creature/personal pins preserved.");
        return true;
    }

    [HarmonyTargetMethod]
    private static MethodBase Target() => Admission;

    [HarmonyPrefix]
    private static bool Prefix(Character creature, ref bool __result)
    {
        // Creatures not claimed here fall through to the tracker's own check unchanged.
        if (!MountMarkers.Tracks(creature)) return true;
        __result = false;
        return false;
    }

    internal static void RemoveDuplicate(Character c)
    {
        if (Plugin.Markers.Value && Remove != null) Remove.Invoke(null, new object[] { c });
    }
}
