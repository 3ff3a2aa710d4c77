/*
 * Harmony patches on Sadle. An owner-side prefix logs every removal request and vetoes it when the
 * saddle is occupied, the animal is untamed, no saddle is recorded, or the user point is not
 * finite. A postfix replaces the hover text for supported, tamed saddles in range with localized
 * mount, dismount and remove-saddle hints.
 */
using HarmonyLib;
using UnityEngine;

namespace RenteNo
{
    [HarmonyPatch(typeof(Sadle), "RPC_RemoveSaddle")]
    static class SafeNativeSaddleRemoval
    {
        /// <summary>
        /// First priority lets this veto run before other prefixes see the request.
        /// </summary>
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        static bool Prefix(Sadle __instance, long sender, Vector3 userPoint)
        {
            if (!MountInteractions.Supported(__instance)) return true;
            Character animal = __instance.GetCharacter();
            ZNetView view = animal.GetComponent<ZNetView>();
            // Only the owner of the animal's ZDO decides; other peers run the native handler
            // unchanged.
            if (!view || !view.IsValid() || !view.IsOwner()) return true;
            bool occupied = MountInteractions.Occupied(__instance);
            bool haveSaddle =
                view.GetZDO().GetBool(ZDOVars.s_haveSaddleHash, false);
            SaddleTrace.Log(
                "owner-remove",
                __instance,
                $"sender={sender} occupied={occupied} haveSaddle={haveSaddle} tamed={animal.IsTamed()} userPoint={userPoint}");
            // Returning false cancels the native removal; otherwise each coordinate must be finite
            // before it proceeds.
            if (occupied || !animal.IsTamed() || !haveSaddle) return false;
            return MovementMath.Finite(userPoint.x)
                && MovementMath.Finite(userPoint.y)
                && MovementMath.Finite(userPoint.z);
        }
    }

    [HarmonyPatch(typeof(Sadle), "GetHoverText")]
    static class LocalizedMountInteractionHint
    {
        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        static void Postfix(Sadle __instance, ref string __result)
        {
            if (!MountInteractions.Supported(__instance)
                || !__instance.GetCharacter().IsTamed()
                || !Player.m_localPlayer)
                return;
            if (!MountInteractions.WithinRange(__instance, Player.m_localPlayer))
                return;
            // Mounted means the local player's current doodad controller is this very saddle.
            bool mounted = Player.m_localPlayer.GetDoodadController() == (IDoodadController)__instance;
            __result = __instance.GetHoverName() + Texts.L("\n[<color=yellow>$KEY_Use</color>] ")
                + Texts.T(mounted ? "Descendre" : "Monter", mounted ? "Dismount" : "Mount");
            // When not mounted, an occupied saddle shows a notice in place of the remove-saddle
            // hint.
            if (!mounted)
                __result += MountInteractions.Occupied(__instance)
                    ? "\n" + Texts.T("Selle occupée", "Saddle occupied")
                    : Texts.L("\n[<color=yellow>" + MountInteractions.AltHint + " + $KEY_Use</color>] ")
                        + Texts.T("Retirer la selle", "Remove saddle");
        }
    }
}
