/*
 * Redirects the vertical part of mounted swimming and flying, and one dependency's extra thrust,
 * into MountedVerticalMotion by rewriting call sites with Harmony transpilers. Each transpiler
 * swaps a call to Mathf.MoveTowards or Rigidbody.AddForce for a static method here with matching
 * leading parameters, pushing the patched method's instance and first argument where extra values
 * are needed. The replacements fall back to the native call unless Owned holds for the ridden
 * character. Every transpiler counts its rewrites and throws when the count differs, so an
 * unexpected instruction layout fails the patch instead of half-applying it.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using static UnityEngine.Mathf;

namespace RenteNo;

/// <summary>
/// Field refs and the delegate are bound once when the type initializes; Run and Body read the
/// character's private m_run flag and m_body rigidbody.
/// </summary>
internal static class MountedVerticalMotion
{
    private static readonly Func<Character, float> AttackSpeed =
        AccessTools.MethodDelegate<Func<Character, float>>(
            AccessTools.Method(typeof(Character), nameof(Character.GetAttackSpeedFactorMovement)), null, true);
    private static readonly AccessTools.FieldRef<Character, bool> Run =
        AccessTools.FieldRefAccess<Character, bool>("m_run");
    private static readonly AccessTools.FieldRef<Character, Rigidbody> Body =
        AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");

    /// <summary>
    /// Mod control applies only while the character's MountRiding reports VerticalControl and the
    /// character is not knocked back or staggering and can move; every replacement below checks
    /// this first.
    /// </summary>
    internal static bool Owned(Character character)
    {
        return character && character.GetComponent<MountRiding>()?.VerticalControl == true &&
               !character.IsKnockedBack() && !character.IsStaggering() && character.CanMove();
    }

    /// <summary>
    /// When the character is not marine or not owned, the call returns exactly the native
    /// MoveTowards result; otherwise target and maxDelta are ignored. Desired is the signed gap
    /// from the current height to the configured depth below the surface: liquid level 30, depth
    /// 1.5 and y 27 give 1.5, so the mount rises.
    /// </summary>
    internal static float SwimApproach(float current, float target, float maxDelta, Character character, float dt)
    {
        if (!MountedAquatics.Marine(character) || !Owned(character))
            return MoveTowards(current, target, maxDelta);
        float depth = MountedAquatics.Depth(character.m_swimDepth, character);
        float desired = character.GetLiquidLevel() - depth - character.transform.position.y;
        return (float)VerticalMotionMath.SwimVelocity(current, desired, 3d, dt, Physics.gravity.y);
    }

    /// <summary>
    /// Only force.y is recomputed, from the current vertical velocity, the vertical move input and
    /// the fly speed; x, z and the force mode stay native, and AddForce is always called. A fast
    /// speed of 12 with an attack-speed factor of 0.5 gives 6.
    /// </summary>
    internal static void FlightForce(Rigidbody body, Vector3 force, ForceMode mode, Character character, float dt)
    {
        if (character.IsFlying() && Owned(character))
        {
            float speed = (Run(character) ? character.m_flyFastSpeed : character.m_flySlowSpeed) * AttackSpeed(character);
            force.y = (float)VerticalMotionMath.FlightForce(body.linearVelocity.y, character.GetMoveDir().y,
                speed, character.m_acceleration, dt);
        }
        body.AddForce(force, mode);
    }

    /// <summary>With common controls enabled, MountUp's duplicate force on the local
    /// rider's own mount is skipped so it does not add to the native thrust.</summary>
    internal static void DependencyThrust(Rigidbody body, Vector3 force)
    {
        Player player = Player.m_localPlayer;
        Sadle sadle = player ? MountedView.Current(player) : null;
        // The force is dropped only when common controls are on, the local player rides a mount
        // and the rigidbody is that mount's own body; every other call keeps the single-argument
        // AddForce.
        if (Plugin.CommonControls.Value && sadle && Body(sadle.GetCharacter()) == body) return;
        body.AddForce(force);
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.UpdateSwimming))]
internal static class BalancedMountedSwimming
{
    [HarmonyTranspiler]
    internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source)
    {
        MethodInfo native = AccessTools.Method(typeof(Mathf), nameof(Mathf.MoveTowards), new[] { typeof(float), typeof(float), typeof(float) });
        int count = 0;
        List<CodeInstruction> codes = source.ToList();
        for (int i = 0; i < codes.Count; i++)
        {
            CodeInstruction code = codes[i];
            // A match is a MoveTowards call whose preceding instruction is a multiply and whose
            // third-preceding one loads 50 or 30; i >= 3 keeps the look-back in range.
            if (code.Calls(native) && i >= 3 && codes[i - 1].opcode == OpCodes.Mul &&
                codes[i - 3].opcode == OpCodes.Ldc_R4 && (Equals(codes[i - 3].operand, 50f) || Equals(codes[i - 3].operand, 30f)))
            {
                // The call's labels move to the first inserted load, so branches that targeted the
                // call still run the two extra loads, leaving current, target, maxDelta, instance
                // and first argument on the stack.
                yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(code);
                yield return new CodeInstruction(OpCodes.Ldarg_1);
                code.operand = AccessTools.Method(typeof(MountedVerticalMotion), nameof(MountedVerticalMotion.SwimApproach));
                count++;
            }
            yield return code;
        }
        if (count != 2) throw new InvalidOperationException("Native swimming vertical response layout changed: " + count);
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.UpdateFlying))]
internal static class BalancedMountedFlying
{
    [HarmonyTranspiler]
    internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source)
    {
        MethodInfo native = AccessTools.Method(typeof(Rigidbody), nameof(Rigidbody.AddForce),
            new[] { typeof(Vector3), typeof(ForceMode) });
        int count = 0;
        foreach (CodeInstruction code in source)
        {
            if (code.Calls(native))
            {
                yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(code);
                yield return new CodeInstruction(OpCodes.Ldarg_1);
                // The native AddForce is an instance call; switching to a static Call works
                // because the rigidbody already on the stack becomes FlightForce's first
                // parameter.
                code.opcode = OpCodes.Call;
                code.operand = AccessTools.Method(typeof(MountedVerticalMotion), nameof(MountedVerticalMotion.FlightForce));
                count++;
            }
            yield return code;
        }
        if (count != 1) throw new InvalidOperationException("Native flying force layout changed: " + count);
    }
}

[HarmonyPatch]
internal static class NoDuplicateMountedThrust
{
    [HarmonyTargetMethod]
    private static MethodBase Target() => AccessTools.Method(typeof(MountUp.MountUp), "PrefixSetControls");

    [HarmonyTranspiler]
    internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source)
    {
        MethodInfo native = AccessTools.Method(typeof(Rigidbody), nameof(Rigidbody.AddForce), new[] { typeof(Vector3) });
        int count = 0;
        foreach (CodeInstruction code in source)
        {
            if (code.Calls(native))
            {
                // The instance call leaves the rigidbody and the force on the stack, which match
                // DependencyThrust's two parameters, so no loads are inserted.
                code.opcode = OpCodes.Call;
                code.operand = AccessTools.Method(typeof(MountedVerticalMotion), nameof(MountedVerticalMotion.DependencyThrust));
                count++;
            }
            yield return code;
        }
        if (count != 2) throw new InvalidOperationException("MountUpRestored thrust layout changed: " + count);
    }
}
