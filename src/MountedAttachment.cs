/*
 * Attaching a player at a saddle point refreshes ignored collision pairs between the player and
 * the mount's colliders; detaching restores them before AttachStop runs.
 */
using HarmonyLib;
using UnityEngine;

namespace RenteNo;

[HarmonyPatch(typeof(Player), nameof(Player.AttachStart))]
internal static class MountedContactStart {
    [HarmonyPostfix]
    private static void Postfix(Player __instance, Transform attachPoint) {
        if (MountedLanding.SaddlePoint(__instance, attachPoint)) {
            MountedContactPairs.Bind(__instance).Refresh(attachPoint.GetComponentInParent<Character>());
        }
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.AttachStop))]
internal static class MountedContactStop {
    [HarmonyPrefix]
    private static void Prefix(Player __instance) {
        // A player with no bound pair component is skipped.
        __instance.GetComponent<MountedContactPairs>()?.Restore();
    }
}
