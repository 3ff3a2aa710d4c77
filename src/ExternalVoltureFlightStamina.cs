/*
 * Rewrites another mod's saddle stamina patch, when that method can be found, so a Volture in
 * flight drains no flying stamina. After every call to the fly drain getter, the patched method's
 * first argument is loaded, and the drain passes through FlightCost.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace RenteNo;

[HarmonyPatch]
internal static class ExternalVoltureFlightStamina
{
    [HarmonyPrepare]
    private static bool Prepare() =>
        Providers.MountMethod("SadleUpdateStamina_Patch") != null;

    [HarmonyTargetMethod]
    private static MethodBase TargetMethod() =>
        Providers.MountMethod("SadleUpdateStamina_Patch")!;

    /// <summary>
    /// Only a positive drain can become zero, and only while flying; other values pass through
    /// unchanged.
    /// </summary>
    private static float FlightCost(float configured, Sadle saddle) =>
        configured > 0f && MountStamina.VoltureFlight(saddle.GetCharacter()) ? 0f : configured;

    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source)
    {
        MethodInfo? drain = Providers.Method(Providers.Mountable, "getFlyStaminaDrain");
        foreach (var code in source)
        {
            yield return code;
            if (drain != null && code.Calls(drain))
            {
                yield return new CodeInstruction(OpCodes.Ldarg_0);
                yield return CodeInstruction.Call(typeof(ExternalVoltureFlightStamina), nameof(FlightCost));
            }
        }
    }
}
