/*
 * Changes a ridden tame's stamina regeneration for the length of each Sadle.UpdateStamina call.
 * The prefix saves the stock fed and hungry rates, scales them and may lift them to a resting
 * floor. The finalizer writes the saved rates back, so the scaling never builds up across calls.
 * The transpiler swaps the method's IsSwimming checks for SwimmingBlocksRest.
 */
using System.Linq;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Extensions;
using Jotunn.Utils;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using BepInEx;
using Jotunn.Managers;
using Jotunn.Configs;
using UnityEngine.SceneManagement;
using HarmonyLib.Tools;
using System.Reflection;
using System.Reflection.Emit;
using static RenteNo.MonsterLocalization;
namespace RenteNo
{
    /// <summary>Scales a ridden tame's stamina regeneration and applies the resting stamina floor
    /// while it stands still.</summary>
    [HarmonyPatch(typeof(Sadle), nameof(Sadle.UpdateStamina))]
    static class MountStamina
    {
        /// <summary>
        /// Carries the stock rates from prefix to finalizer; the default value has Changed false,
        /// which tells the finalizer that nothing was altered.
        /// </summary>
        internal struct Rates
        {
            internal bool Changed;
            internal float Fed, Hungry;
        }
        /// <summary>True for a tamed volture while the common controls are on and it is controlled.</summary>
        internal static bool VoltureFlight(Character c)
        {
            return Plugin.ConfigReady && Plugin.CommonControls.Value
                && c && c.TryGetComponent<MountRiding>(out MountRiding r) && r.IsVolture && c.IsTamed()
                && MountRegistry.Controls("Volture");
        }
        /// <summary>
        /// Resting means a move direction with squared length under 0.001 (length under about
        /// 0.03), with no attack, stagger, knockback, charge or seal strike; a missing MountCharge
        /// or MountedSeal counts as inactive.
        /// </summary>
        internal static bool Resting(Character c)
        {
            return c.GetMoveDir().sqrMagnitude < 0.001f && !c.InAttack() && !c.IsStaggering() && !c.IsKnockedBack()
                && c.GetComponent<MountCharge>()?.Active != true
                && c.GetComponent<MountedSeal>()?.Striking != true;
        }
        /// <summary>Scales regeneration by the ridden rate; at rest, unless changing depth, raises it to the floor.</summary>
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        static void Prefix(Sadle __instance, out Rates __state)
        {
            __state = default;
            if (!Plugin.ConfigReady || !__instance.HaveValidUser() || !__instance.GetCharacter().IsTamed()) return;

            float regen = Plugin.RiddenStaminaRegen.Value;
            // A multiplier of exactly 1 returns here, before the floor step, so the resting floor
            // applies only when the multiplier differs from 1.
            if (regen == 1f) return;
            __state = new Rates
            {
                Changed = true,
                Fed = __instance.m_staminaRegen,
                Hungry = __instance.m_staminaRegenHungry
            };
            __instance.m_staminaRegen *= regen;
            __instance.m_staminaRegenHungry *= regen;

            Character mount = __instance.GetCharacter();
            if (Plugin.RestingStaminaFloor.Value > 0f && Resting(mount)
                && mount.GetComponent<MountRiding>()?.ChangingDepth != true)
            {
                // The floor is a percentage of max stamina: a setting of 25 with 200 max stamina
                // gives 50, so a scaled fed rate of 1 becomes 50 and the hungry rate is raised to
                // at least 25.
                float floor = 0.01f * Plugin.RestingStaminaFloor.Value * __instance.GetMaxStamina();
                // Only rates that were positive before scaling are raised, so a zero stock rate
                // stays zero.
                if (__state.Fed > 0f) __instance.m_staminaRegen = Mathf.Max(__instance.m_staminaRegen, floor);
                if (__state.Hungry > 0f) __instance.m_staminaRegenHungry = Mathf.Max(__instance.m_staminaRegenHungry, floor * 0.5f);
            }
        }
        /// <summary>Restores the rates saved by the prefix.</summary>
        [HarmonyFinalizer]
        static void Finalizer(Sadle __instance, Rates __state)
        {
            // Finalizers run even when the original throws, so the saved rates are restored on
            // every exit.
            if (!__state.Changed) return;
            __instance.m_staminaRegen = __state.Fed;
            __instance.m_staminaRegenHungry = __state.Hungry;
        }
        /// <summary>
        /// Stands in for IsSwimming inside UpdateStamina, so true means recovery is blocked; out of
        /// water it returns false, and an untamed character or one without MountedSeal keeps the
        /// stock result true.
        /// </summary>
        static bool SwimmingBlocksRest(Character c)
        {
            if (!c.IsSwimming()) return false;
            if (!c.IsTamed() || !c.TryGetComponent(out MountedSeal seal)) return true;
            if (!c.HaveRider()) return !Resting(c);
            if (seal.UnderControl && Resting(c)) return c.GetComponent<MountRiding>()?.ChangingDepth == true;
            return true;
        }
        /// <summary>Unmounted, a swimming tamed seal recovers at rest. Mounted, it recovers at rest
        /// under control unless it is changing depth; otherwise swimming blocks recovery.</summary>
        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source)
        {
            MethodInfo swimming = AccessTools.Method(typeof(Character), nameof(Character.IsSwimming));
            foreach (CodeInstruction instr in source)
            {
                if (instr.Calls(swimming))
                {
                    // IsSwimming is an instance call whose receiver is already on the stack; a
                    // static method taking one Character consumes that same value, but it has to
                    // be invoked with call rather than callvirt.
                    instr.opcode = OpCodes.Call;
                    instr.operand = AccessTools.Method(typeof(MountStamina), nameof(SwimmingBlocksRest));
                }
                yield return instr;
            }
        }
    }
}
