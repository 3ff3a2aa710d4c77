/*
 * Tracks the plugin's session state and tears down mount, rider, saddle and aim state when the
 * network layer or scene shuts down. The Ending flag blocks the liveness checks during teardown,
 * and it is cleared again when a new ZNet awakes. Tamed humanoids are bound to riding, placement
 * and pack controllers when they start, each bound only if its own liveness check passes.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace RenteNo;
internal static class PlacementLifecycle {
    /// <summary>
    /// Set only by End and cleared by the ZNet Awake prefix; while it is true, all three liveness
    /// checks return false.
    /// </summary>
    internal static bool Ending;
    /// <summary>
    /// Placement controllers that End must release; End empties it after releasing them.
    /// </summary>
    internal static readonly HashSet<MountPlacement> Bound = new HashSet<MountPlacement>();

    /// <summary>
    /// A character qualifies only if it exists, is active in the hierarchy, is not dead and has a
    /// valid ZNetView, and its type passes the placement support check. The two checks below differ
    /// only in which support check they use.
    /// </summary>
    internal static bool Live(Character c) => !Ending && c && c.gameObject.activeInHierarchy
        && MountCapabilities.Supported(c) && c.GetComponent<ZNetView>() && c.GetComponent<ZNetView>().IsValid() && !c.IsDead();
    internal static bool RidingLive(Character c) => !Ending && c && c.gameObject.activeInHierarchy && MountCapabilities.RidingSupported(c)
        && c.GetComponent<ZNetView>() && c.GetComponent<ZNetView>().IsValid() && !c.IsDead();
    internal static bool StorageLive(Character c) => !Ending && c && c.gameObject.activeInHierarchy && MountCapabilities.StorageSupported(c)
        && c.GetComponent<ZNetView>() && c.GetComponent<ZNetView>().IsValid() && !c.IsDead();

    /// Clear global presentation state before local visual cleanup,
    /// then stop controllers before Valheim destroys their host components.
    internal static void End() {
        // Global presentation state is restored first, while the controllers it relies on still
        // exist.
        RiderVisualPreview.Restore();
        MountedView.Reset();
        MountedAim.Reset();
        MountPacks.End();
        SmallTameFood.Reset();
        SmallTameDefense.End();
        BearDefense.End();
        // Ending is set before controllers are released, so any liveness check made during release
        // fails.
        Ending = true; AdministrativeTaming.Reset(); AutomaticSaddles.Reset();
        foreach (var aim in UnityEngine.Object.FindObjectsByType<MountedAimPose>(UnityEngine.FindObjectsInactive.Include, UnityEngine.FindObjectsSortMode.None)) aim.Release();
        // The loop runs over a copy, so it is unaffected if Bound changes during Release. The
        // Unity bool check skips entries that were already destroyed.
        foreach (var mount in Bound.ToArray()) if (mount) mount.Release();
        Bound.Clear();
        MountPlacement.Previews.Clear();
        // FindObjectsInactive.Include also reaches components on disabled objects, so inactive
        // mounts are released as well.
        foreach (var rider in UnityEngine.Object.FindObjectsByType<RiderPlacement>(UnityEngine.FindObjectsInactive.Include, UnityEngine.FindObjectsSortMode.None)) rider.Release();
        foreach (var saddle in UnityEngine.Object.FindObjectsByType<StyledSaddleEquip>(UnityEngine.FindObjectsInactive.Include, UnityEngine.FindObjectsSortMode.None)) saddle.Release();
        foreach (var riding in UnityEngine.Object.FindObjectsByType<MountRiding>(UnityEngine.FindObjectsInactive.Include, UnityEngine.FindObjectsSortMode.None)) riding.Release();
        foreach (var charge in UnityEngine.Object.FindObjectsByType<MountCharge>(UnityEngine.FindObjectsInactive.Include, UnityEngine.FindObjectsSortMode.None)) charge.Release();
    }
}
[HarmonyPatch(typeof(Humanoid), "Start")]
internal static class BindLiveMountPlacement {
    [HarmonyPostfix]
    private static void Postfix(Humanoid __instance) {
        if (!__instance.IsTamed()) return;
        // The three checks are independent, so one tamed creature can receive riding, placement
        // and pack controllers together.
        if (PlacementLifecycle.RidingLive(__instance)) { MountCapabilities.EnableCommands(__instance); MountRiding.Bind(__instance); }
        if (PlacementLifecycle.Live(__instance)) MountPlacement.Bind(__instance);
        if (PlacementLifecycle.StorageLive(__instance)) MountPacks.Bind(__instance);
    }
}
[HarmonyPatch(typeof(ZNet), "Awake")]
internal static class BeginPlacementSession {
    /// <summary>
    /// Clearing Ending here re-enables binding for the new session after an earlier shutdown set
    /// it.
    /// </summary>
    [HarmonyPrefix]
    private static void Prefix() { PlacementLifecycle.Ending = false; PlacementDiagnostics.Reset(); }
}
[HarmonyPatch(typeof(ZNet), "Shutdown")]
internal static class EndPlacementSession {
    /// <summary>
    /// Priority.First runs teardown before other prefixes on ZNet.Shutdown. The scene shutdown
    /// below also calls End.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Prefix() => PlacementLifecycle.End();
}
[HarmonyPatch(typeof(ZNetScene), "Shutdown")]
internal static class EndPlacementScene {
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Prefix() => PlacementLifecycle.End();
}
