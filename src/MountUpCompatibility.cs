/*
 * Optional Harmony patches on another mod's types, each found by name and skipped by Prepare when
 * absent. The first suppresses that mod's character hover text for supported mounts. The second
 * skips its player update and calls displayKeybinds with false when MountPanel blocks input or the
 * player rides a supported saddle.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RenteNo
{
    [HarmonyPatch]
    static class GuardMurForceMount
    {
        static readonly MethodInfo TargetMethodInfo = AccessTools.Method(
            AccessTools.TypeByName("MountUp.AdjustmentPatches"), "Char_GetHoverText");

        [HarmonyPrepare]
        static bool Prepare() => TargetMethodInfo != null;

        [HarmonyTargetMethod]
        static MethodBase Target() => TargetMethodInfo;

        /// <summary>
        /// Returning false skips the other mod's hover text whenever the character is supported
        /// here.
        /// </summary>
        [HarmonyPrefix]
        static bool Prefix(Character __0) => !MountCapabilities.Supported(__0);
    }

    [HarmonyPatch]
    static class GuardMurEditorBanner
    {
        static readonly MethodInfo TargetMethodInfo = AccessTools.Method(
            AccessTools.TypeByName("MountUp.MountUp"), "PlayerUpdate_Patch");
        /// <summary>
        /// The target method is private on a class that is found by name, so either lookup can
        /// fail; Prepare then skips the patch instead of throwing.
        /// </summary>
        static readonly MethodInfo Hide = AccessTools.Method(
            AccessTools.TypeByName("MountUp.MountUp"), "displayKeybinds");

        [HarmonyPrepare]
        static bool Prepare() => TargetMethodInfo != null && Hide != null;

        [HarmonyTargetMethod]
        static MethodBase Target() => TargetMethodInfo;

        [HarmonyPrefix]
        static bool Prefix(Player __0)
        {
            if (__0
                && (MountPanel.Blocked
                    || __0.GetDoodadController() is Sadle saddle
                        && MountInteractions.Supported(saddle)))
            {
                // Invoked as a static method with false before the original update is skipped.
                Hide.Invoke(null, new object[] { false });
                return false;
            }
            return true;
        }
    }
}
