using System.Reflection;
using HarmonyLib;
using MountUp;

namespace RenteNo;

// If MountUp's patch method is not found, no method is targeted and no patch
// is installed.
[HarmonyPatch]
internal static class GuardMurRemovalReposition
{
    /// <summary>
    /// The target is looked up by name through reflection on MountUp.
    /// </summary>
    private static readonly MethodInfo Method = AccessTools.Method(typeof(MountUp.MountUp), "Sadle_Interact_Patch");
    [HarmonyPrepare] private static bool Prepare() => Method != null;
    [HarmonyTargetMethod] private static MethodBase Target() => Method;
    /// <summary>
    /// Skips MountUp's handler when the removal modifier is held on a supported saddle, so removal
    /// does not reposition the saddle.
    /// </summary>
    [HarmonyPrefix] private static bool Prefix(Sadle __0)
        => !MountInteractions.Supported(__0) || !MountInteractions.RemovalModifierPressed;
}
