using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace RenteNo;

// Viewer camera wheel input must not zoom while the current pointer owns mount
// controls. Preserve the original wheel value for every other interaction.
[HarmonyPatch]
internal static class MountEditorCameraWheel {
    [HarmonyTargetMethods]
    private static IEnumerable<MethodBase> Targets() {
        yield return AccessTools.Method(typeof(GameCamera), nameof(GameCamera.UpdateCamera));
        yield return AccessTools.Method(typeof(GameCamera), nameof(GameCamera.UpdateFreeFly));
    }

    internal static float Filter(float wheel) => MountPanel.Blocked ? 0f : wheel;

    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
        MethodInfo read = AccessTools.Method(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel));
        MethodInfo filter = AccessTools.Method(typeof(MountEditorCameraWheel), nameof(Filter));
        foreach (CodeInstruction instruction in instructions) {
            yield return instruction;
            // Every wheel read in these camera methods becomes zero while the mount panel is
            // blocked.
            if (instruction.Calls(read)) {
                yield return new CodeInstruction(OpCodes.Call, filter);
            }
        }
    }
}

// FirstPersonMode handles the scroll wheel on its own: while Taming owns the
// pointer, its scroll handling is skipped.
[HarmonyPatch]
internal static class MountEditorFirstPersonWheel {
    /// <summary>
    /// Targets exist only when FirstPersonMode is loaded. Prepare skips the patch when none are
    /// found.
    /// </summary>
    private static MethodBase[] Find() {
        Type type = AccessTools.TypeByName("FirstPersonMode.Util.Functions");
        return type == null ? Array.Empty<MethodBase>() : new[] { "HandleNotFirstPersonMode", "HandleScrollOutDetection" }.Select(name => AccessTools.Method(type, name)).Where(method => method != null).ToArray();
    }

    private static readonly MethodBase[] Methods = Find();

    [HarmonyPrepare]
    private static bool Prepare() => Methods.Length > 0;

    [HarmonyTargetMethods]
    private static IEnumerable<MethodBase> Targets() => Methods;

    [HarmonyPrefix]
    [HarmonyPriority(Priority.VeryHigh)]
    private static bool Prefix() => !MountPanel.Blocked;
}
