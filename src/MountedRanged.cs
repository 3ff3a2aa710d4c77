/*
 * Lets the local player fire bows and crossbows from a saddle they control. Saddle, Equipped and
 * Ready decide when a mounted shot is allowed. The SetControls patch hides attack and block input
 * from the original call and writes it back into the player's fields afterwards only when Ready;
 * StartAttack and PlayerAttackInput refuse or clear attacks that are not. Transpilers route
 * StartAttack's CanMove through CanMoveForShot, which marks the character so CanMove's
 * animation-hash read drops the sitting tag, and make UpdateAttackBowDraw treat a ready rider as
 * unattached.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace RenteNo;

internal static class MountedRanged {
    /// <summary>
    /// Character whose CanMove is currently running inside CanMoveForShot; thread-static, so a
    /// check on another thread never sees it.
    /// </summary>
    [ThreadStatic] private static Character shotMovementCheck;
    private static readonly int Sitting = ZSyncAnimation.GetHash("sitting");
    internal static readonly AccessTools.FieldRef<Player, bool> Attack = AccessTools.FieldRefAccess<Player, bool>("m_attack");
    internal static readonly AccessTools.FieldRef<Player, bool> Hold = AccessTools.FieldRefAccess<Player, bool>("m_attackHold");
    internal static readonly AccessTools.FieldRef<Player, bool> Secondary = AccessTools.FieldRefAccess<Player, bool>("m_secondaryAttack");
    internal static readonly AccessTools.FieldRef<Player, bool> SecondaryHold = AccessTools.FieldRefAccess<Player, bool>("m_secondaryAttackHold");
    internal static readonly AccessTools.FieldRef<Player, bool> Blocking = AccessTools.FieldRefAccess<Player, bool>("m_blocking");
    internal static readonly AccessTools.FieldRef<Player, bool> ToggleBlock = AccessTools.FieldRefAccess<Player, bool>("m_toggleBlock");
    private static readonly Func<Player, bool> TakeInput = AccessTools.MethodDelegate<Func<Player, bool>>(AccessTools.Method(typeof(Player), nameof(Player.TakeInput)));

    /// <summary>
    /// True only for items with a projectile attack and the Bows or Crossbows skill; a null item,
    /// shared data or attack gives false.
    /// </summary>
    internal static bool Weapon(ItemDrop.ItemData item) =>
        item?.m_shared?.m_attack != null && item.m_shared.m_attack.m_attackType == global::Attack.AttackType.Projectile && (item.m_shared.m_skillType == Skills.SkillType.Bows || item.m_shared.m_skillType == Skills.SkillType.Crossbows);

    /// <summary>
    /// Returns the saddle only when the feature is on, config is ready, placement is not ending,
    /// the player is the live owning local player, and the saddle's tamed, living mount records
    /// this player's user id under s_user; any failed condition gives null.
    /// </summary>
    internal static Sadle Saddle(Player player) {
        if (!Plugin.MountedRangedWeapons.Value || !Plugin.ConfigReady || PlacementLifecycle.Ending || !player || player != Player.m_localPlayer) {
            return null;
        }
        ZNetView view = player.GetComponent<ZNetView>();
        if (!view || !view.IsValid() || !view.IsOwner() || player.IsDead() || player.GetDoodadController() is not Sadle saddle || !saddle) {
            return null;
        }
        Character mount = saddle.GetCharacter();
        if (!mount) {
            return null;
        }
        ZNetView mountView = mount.GetComponent<ZNetView>();
        if (!mountView || !mountView.IsValid() || mount.IsDead() || !mount.IsTamed() || mountView.GetZDO().GetLong(ZDOVars.s_user, 0L) != player.GetZDOID().UserID) {
            return null;
        }
        return saddle;
    }

    internal static bool Equipped(Player player) => player && Weapon(player.GetCurrentWeapon()) && Saddle(player);

    /// <summary>
    /// Adds runtime gates to Equipped: no blocking mount panel, the player taking input, no
    /// teleport or cutscene, and no MountCharge active for this rider; a mount without MountCharge
    /// counts as inactive.
    /// </summary>
    internal static bool Ready(Player player) => Equipped(player) && !MountPanel.Blocked && TakeInput(player) && !player.IsTeleporting() && !player.InCutscene() &&
        (player.GetDoodadController() is not Sadle saddle || !(saddle.GetCharacter().GetComponent<MountCharge>()?.ActiveForRider ?? false));

    /// <summary>
    /// Replaces IsAttached inside UpdateAttackBowDraw: a ready rider reads as unattached there, and
    /// any other player gets the real attachment state.
    /// </summary>
    internal static bool BowAttachment(Player player) => player.IsAttached() && !Ready(player);

    /// <summary>
    /// Non-players and players not Ready get a plain CanMove; for a ready player the character is
    /// marked during CanMove, and the previous mark is restored in finally so nested or throwing
    /// calls leave it unchanged.
    /// </summary>
    internal static bool CanMoveForShot(Character character) {
        if (character is not Player player || !Ready(player)) {
            return character.CanMove();
        }
        Character previous = shotMovementCheck;
        shotMovementCheck = character;
        try {
            return character.CanMove();
        } finally {
            shotMovementCheck = previous;
        }
    }

    /// <summary>
    /// Receives the hash CanMove reads: for the marked character the sitting hash becomes 0, so
    /// sitting no longer counts in that check; every other tag and character passes unchanged.
    /// </summary>
    internal static int AttackMovementTag(int tag, Character character) => ReferenceEquals(character, shotMovementCheck) && tag == Sitting ? 0 : tag;
}

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
internal static class MountedRangedAttackMovement {
    [HarmonyPrefix]
    private static bool Prefix(Humanoid __instance, ref bool __result) {
        // Only a player in a Sadle holding a bow or crossbow with the feature on is affected;
        // anything else runs StartAttack normally.
        if (!Plugin.MountedRangedWeapons.Value || __instance is not Player player || !MountedRanged.Weapon(player.GetCurrentWeapon()) || player.GetDoodadController() is not Sadle) {
            return true;
        }
        if (MountedRanged.Ready(player)) {
            return true;
        }
        // Refuses the attack and skips the original when the mounted shot is not Ready.
        __result = false;
        return false;
    }

    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
        int matches = 0;
        MethodInfo replacement = AccessTools.Method(typeof(MountedRanged), nameof(MountedRanged.CanMoveForShot));
        foreach (CodeInstruction instruction in instructions) {
            // The callvirt's receiver stays on the stack as CanMoveForShot's Character argument;
            // anything but exactly one match makes patching throw.
            if (instruction.opcode == OpCodes.Callvirt && instruction.operand is MethodInfo method && method.Name == nameof(Character.CanMove) && method.GetParameters().Length == 0) {
                instruction.opcode = OpCodes.Call;
                instruction.operand = replacement;
                matches++;
            }
            yield return instruction;
        }
        if (matches != 1) {
            throw new InvalidOperationException("Mounted ranged StartAttack movement gate did not match: " + matches);
        }
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.PlayerAttackInput))]
internal static class MountedRangedBlockedInput {
    [HarmonyPrefix]
    private static void Prefix(Player __instance, ref float ___m_queuedAttackTimer, ref float ___m_queuedSecondAttackTimer) {
        // Acts only while a ranged weapon is equipped on the player's saddle but Ready fails, such
        // as while the mount panel blocks; zeroing the queue timers also drops any attack buffered
        // before the gate closed.
        if (!MountedRanged.Equipped(__instance) || MountedRanged.Ready(__instance)) {
            return;
        }
        MountedRanged.Attack(__instance) = MountedRanged.Hold(__instance) = MountedRanged.Secondary(__instance) = MountedRanged.SecondaryHold(__instance) = false;
        ___m_queuedAttackTimer = ___m_queuedSecondAttackTimer = 0f;
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.CanMove))]
internal static class MountedRangedSittingGate {
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
        int matches = 0;
        MethodInfo filter = AccessTools.Method(typeof(MountedRanged), nameof(MountedRanged.AttackMovementTag));
        foreach (CodeInstruction instruction in instructions) {
            yield return instruction;
            // The hash stays on the stack, ldarg_0 pushes this, and AttackMovementTag(hash, this)
            // replaces it with the filtered tag.
            if (instruction.operand is MethodInfo method && method.Name == nameof(ZSyncAnimation.GetNextOrCurrentAnimHash)) {
                yield return new CodeInstruction(OpCodes.Ldarg_0);
                yield return new CodeInstruction(OpCodes.Call, filter);
                matches++;
            }
        }
        if (matches != 1) {
            throw new InvalidOperationException("Mounted ranged Character.CanMove animation gate did not match: " + matches);
        }
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
internal static class MountedRangedInput {
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First + 2)]
    private static void Prefix(Player __instance, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold, out State __state) {
        // A default state has a null Saddle, which makes the postfix do nothing for players
        // without a mounted ranged setup.
        __state = default;
        if (!MountedRanged.Equipped(__instance)) {
            return;
        }
        __state = new State {
            Saddle = MountedRanged.Saddle(__instance), Attack = attack, Hold = attackHold, Secondary = secondaryAttack, SecondaryHold = secondaryAttackHold,
            Block = block, BlockHold = blockHold
        };
        // The original SetControls sees no attack or block input; Priority.First + 2 puts this
        // ahead of prefixes at Priority.First.
        attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold = false;
    }

    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(Player __instance, State __state) {
        if (!__state.Saddle) {
            return;
        }
        // Inputs apply only if the player is still on the same saddle and Ready after SetControls
        // ran; otherwise all four attack flags end false.
        bool ready = __instance.GetDoodadController() == __state.Saddle && MountedRanged.Ready(__instance);
        MountedRanged.Attack(__instance) = ready && __state.Attack;
        MountedRanged.Hold(__instance) = ready && __state.Hold;
        MountedRanged.Secondary(__instance) = ready && __state.Secondary;
        MountedRanged.SecondaryHold(__instance) = ready && __state.SecondaryHold;
        if (!ready) {
            MountedRanged.Blocking(__instance) = false;
        } else if (MountedRanged.ToggleBlock(__instance)) {
            if (__state.Block) {
                MountedRanged.Blocking(__instance) = !MountedRanged.Blocking(__instance);
            }
        } else {
            MountedRanged.Blocking(__instance) = __state.BlockHold;
        }
    }

    /// <summary>
    /// Raw SetControls inputs captured by the prefix, with the saddle they belonged to, handed to
    /// the postfix through __state.
    /// </summary>
    internal struct State {
        internal Sadle Saddle;
        internal bool Attack;
        internal bool Hold;
        internal bool Secondary;
        internal bool SecondaryHold;
        internal bool Block;
        internal bool BlockHold;
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.UpdateAttackBowDraw))]
internal static class MountedBowDraw {
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
        int matches = 0;
        MethodInfo replacement = AccessTools.Method(typeof(MountedRanged), nameof(MountedRanged.BowAttachment));
        foreach (CodeInstruction instruction in instructions) {
            // Matches a parameterless IsAttached on Character or a subclass, virtual or direct;
            // the receiver becomes BowAttachment's Player argument, and anything but one match
            // throws.
            if ((instruction.opcode == OpCodes.Callvirt || instruction.opcode == OpCodes.Call) && instruction.operand is MethodInfo method &&
                method.Name == nameof(Character.IsAttached) && typeof(Character).IsAssignableFrom(method.DeclaringType) && method.GetParameters().Length == 0) {
                instruction.opcode = OpCodes.Call;
                instruction.operand = replacement;
                matches++;
            }
            yield return instruction;
        }
        if (matches != 1) {
            throw new InvalidOperationException("Mounted bow attachment gate did not match the installed Player.UpdateAttackBowDraw method: " + matches);
        }
    }
}
