/*
 * Input and interaction handling for supported mounts. MountInputMath holds pure helpers for
 * action bitmasks, camera-relative movement, dash gating and a double-tap jump gesture.
 * MountInteractions stops control on a Use press before Player.Update runs and keeps swallowing
 * that press until it is physically released, so it cannot also interact. The interaction prefixes
 * turn a modifier plus interact into a rename through Tameable, refuse interaction while blocked,
 * and let only the configured removal modifier request saddle removal, which is refused on an
 * occupied saddle.
 */
using HarmonyLib;
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace RenteNo
{
    internal static class MountInputMath
    {
        /// <summary>
        /// Single-bit flags; AllowedActions is 31.
        /// </summary>
        internal const int Attack1 = 1, Attack2 = 2, Attack3 = 4, Jump = 8, Crouch = 16;
        internal const int AllowedActions = Attack1 + Attack2 + Attack3 + Jump + Crouch;

        /// <summary>
        /// Needs at least one bit, no unknown bits and a positive sequence strictly above the last
        /// one. Example: bits 9 (Attack1 plus Jump) pass; 32 fails; sequence 5 after 5 fails, so a
        /// repeat is not applied twice.
        /// </summary>
        internal static bool ValidAction(int bits, int sequence, int previous) =>
            bits > 0 && (bits & ~AllowedActions) == 0 && sequence > 0 && sequence > previous;

        /// <summary>
        /// Turns stick input (x strafe, z forward) into world X/Z along the given forward
        /// direction. Forward is normalised, with +Z used when it is near zero, and input longer
        /// than 1 is scaled down to 1. Example: forward (1,0), input (0,1) gives (1,0); input (1,0)
        /// gives (0,-1), the right side when facing +X.
        /// </summary>
        internal static void PlayerMove(double x, double z, double forwardX, double forwardZ,
            out double worldX, out double worldZ)
        {
            double length = Math.Sqrt(forwardX * forwardX + forwardZ * forwardZ);
            if (length < 0.0001) { forwardX = 0; forwardZ = 1; length = 1; }
            forwardX /= length; forwardZ /= length;
            double input = Math.Sqrt(x * x + z * z);
            if (input > 1) { x /= input; z /= input; }
            worldX = z * forwardX + x * forwardZ;
            worldZ = z * forwardZ - x * forwardX;
        }

        /// <summary>
        /// NaN or infinite values never pass; the cooldown must have elapsed and stamina must cover
        /// a non-negative cost.
        /// </summary>
        internal static bool DashReady(double now, double next, double stamina, double cost) =>
            MovementMath.Finite(now) && MovementMath.Finite(next) && MovementMath.Finite(stamina)
            && MovementMath.Finite(cost) && cost >= 0 && now >= next && stamina >= cost;

        /// <summary>
        /// Tells a double tap from a single jump; -1 in both fields means no tap is pending.
        /// </summary>
        internal sealed class JumpGesture
        {
            private double first = -1, deadline = -1;

            /// <summary>
            /// Example with window 0.3: a tap at 1.0 returns false and sets the deadline to 1.3; a
            /// tap at 1.2 returns true and clears. A tap at 1.5 reports expiredJump for the earlier
            /// single tap and starts a new wait until 1.8. A tap at the same time as the first is
            /// not a second tap.
            /// </summary>
            internal bool Tap(double now, double window, out bool expiredJump)
            {
                expiredJump = deadline >= 0 && now > deadline;
                bool second = deadline >= 0 && now > first && now <= deadline;
                first = second ? -1 : now;
                deadline = second ? -1 : now + window;
                return second;
            }

            internal bool SingleDue(double now)
            {
                // Reports a pending single tap once its deadline is reached, then clears it so it
                // fires once.
                if (deadline < 0 || now < deadline) return false;
                Clear();
                return true;
            }

            internal void Clear() { first = deadline = -1; }
        }
    }

    internal static class MountInteractions
    {
        private static readonly MethodInfo TakeInput =
            AccessTools.Method(typeof(Player), "TakeInput");
        private static readonly Action<Sadle> RefreshUser =
            AccessTools.MethodDelegate<Action<Sadle>>(AccessTools.Method(typeof(Sadle), "CalculateHaveValidUser"));
        private static readonly Func<Sadle, Humanoid, bool> InRange =
            AccessTools.MethodDelegate<Func<Sadle, Humanoid, bool>>(AccessTools.Method(typeof(Sadle), "InUseDistance"));
        /// <summary>
        /// Dismount latch state, kept only for the local player.
        /// </summary>
        private static Player player;
        private static bool releaseRequired;
        private static int consumedFrame;

        internal static bool Supported(Sadle saddle) =>
            saddle && MountCapabilities.Supported(saddle.GetCharacter());

        /// <summary>
        /// Also true while the press that caused a dismount is still held.
        /// </summary>
        internal static bool Blocked => MountPanel.Blocked || releaseRequired;

        internal static bool RenameModifierPressed
        {
            get
            {
                // Keyboard accepts AltPlace or either Shift; the gamepad button depends on the
                // control scheme.
                if (!ZInput.IsGamepadActive())
                    return ZInput.GetButton("AltPlace") || ZInput.GetKey(KeyCode.LeftShift)
                        || ZInput.GetKey(KeyCode.RightShift);
                return ZInput.IsNonClassicFunctionality()
                    ? ZInput.GetButton("JoyAltKeys")
                    : ZInput.GetButton("JoyAltPlace");
            }
        }

        internal static bool Rename(Humanoid user, Character c, bool hold, bool alt)
        {
            // Removal takes precedence over rename: with the removal modifier held no rename
            // happens, and a hold never renames.
            if (hold || Blocked || user != Player.m_localPlayer
                || !MountCapabilities.Supported(c) || !c.IsTamed() || c.IsDead()
                || RemovalModifierPressed
                || (!alt && !RenameModifierPressed)) return false;
            Tameable t = c.GetComponent<Tameable>();
            ZNetView z = c.GetComponent<ZNetView>();
            // Tameable.Interact already checks ownership and transfers it when
            // needed. Reusing that validated path keeps rename and feeding alike.
            return t && z && z.IsValid()
                && Vector3.Distance(user.GetEyePoint(), c.GetCenterPoint())
                    <= Player.m_localPlayer.m_maxInteractDistance + c.GetRadius()
                && t.Interact(user, false, true);
        }

        internal static bool Occupied(Sadle saddle)
        {
            // Missing saddle, mount, valid view or network instance counts as free.
            if (!saddle) return false;
            Character mount = saddle.GetCharacter();
            if (!mount) return false;
            ZNetView view = mount.GetComponent<ZNetView>();
            if (!view || !view.IsValid() || !ZNet.instance) return false;
            // CalculateHaveValidUser is server logic. Clients still contain any retained
            // Humanoid after an owner migration, so the owner decides; HaveValidUser means
            // "occupied" here, not "mount ready".
            if (view.IsOwner()) RefreshUser(saddle);
            return saddle.HaveValidUser();
        }
        internal static bool WithinRange(Sadle saddle, Humanoid user) =>
            user && InRange(saddle, user);

        internal static bool RemovalModifierPressed
        {
            get
            {
                // Keyboard needs the configured main key plus every configured modifier held; a
                // main key of None turns keyboard removal off.
                if (!ZInput.IsGamepadActive())
                    return Plugin.RemoveModifier.Value.MainKey != KeyCode.None
                        && ZInput.GetKey(Plugin.RemoveModifier.Value.MainKey)
                        && Plugin.RemoveModifier.Value.Modifiers.All(k => ZInput.GetKey(k));
                return ZInput.IsNonClassicFunctionality()
                    ? ZInput.GetButton("JoyAltKeys")
                    : ZInput.GetButton("JoyAltPlace");
            }
        }

        /// <summary>
        /// Gamepad shows a key token; keyboard lists modifiers then the main key, for example "Left
        /// Ctrl + G".
        /// </summary>
        internal static string AltHint => ZInput.IsGamepadActive()
            ? (ZInput.IsNonClassicFunctionality() ? "$KEY_AltKeys" : "$KEY_AltPlace")
            : string.Join(" + ", Plugin.RemoveModifier.Value.Modifiers
                .Concat(new[] { Plugin.RemoveModifier.Value.MainKey }).Select(KeyLabel));

        private static string KeyLabel(KeyCode key)
        {
            switch (key)
            {
                case KeyCode.LeftAlt:
                    return Texts.T("Alt gauche", "Left Alt");
                case KeyCode.RightAlt:
                    return Texts.T("Alt droit", "Right Alt");
                case KeyCode.LeftShift:
                    return Texts.T("Maj gauche", "Left Shift");
                case KeyCode.RightShift:
                    return Texts.T("Maj droit", "Right Shift");
                case KeyCode.LeftControl:
                    return Texts.T("Ctrl gauche", "Left Ctrl");
                case KeyCode.RightControl:
                    return Texts.T("Ctrl droit", "Right Ctrl");
                default:
                    return key.ToString();
            }
        }

        /// <summary>
        /// Whether either Use action is physically down; a missing input system or definition
        /// counts as not held.
        /// </summary>
        private static bool Held =>
            ZInput.instance?.GetButtonDef("Use")?.ButtonAction.IsPressed() == true
            || ZInput.instance?.GetButtonDef("JoyUse")?.ButtonAction.IsPressed() == true;
        private static void Consume()
        {
            ZInput.ResetButtonStatus("Use");
            ZInput.ResetButtonStatus("JoyUse");
        }

        internal static void BeforeUpdate(Player current)
        {
            if (current != Player.m_localPlayer) return;
            // A new local player starts with no latch.
            if (player != current) { player = current; releaseRequired = false; }
            if (releaseRequired)
            {
                // TakeInput may return false for several passes without clearing the
                // original physical state. The same frame still owns that press.
                if (Time.frameCount > consumedFrame && !Held) releaseRequired = false;
                else { Consume(); return; }
            }
            // No dismount while the panel or a radial menu is open.
            if (MountPanel.Blocked || Hud.InRadial()) return;
            Sadle saddle = current.GetDoodadController() as Sadle;
            if (saddle == null || !Supported(saddle)
                || !(ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyUse"))
                || !(bool)TakeInput.Invoke(current, null)) return;
            // Recording the frame keeps the release check from clearing the latch within this same
            // frame.
            releaseRequired = true; consumedFrame = Time.frameCount;
            SaddleTrace.Log("dismount", saddle, "Use received while mounted; consume until physical action release.");
            current.StopDoodadControl(); Consume();
            if (Plugin.AiTrace.Value) Plugin.Info("MOUNT USE dismount; same press consumed until release.");
        }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    internal static class SingleMountUse
    {
        // Own the raw Use read before the upstream Player.Update prefix.
        [HarmonyPrefix, HarmonyPriority(Priority.First + 2)]
        private static void Prefix(Player __instance) => MountInteractions.BeforeUpdate(__instance);
    }

    [HarmonyPatch(typeof(Player), "Interact")]
    internal static class NoInteractionAfterDismount
    {
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static bool Prefix(Player __instance, GameObject go, bool hold, bool alt)
        {
            // Only the local player is intercepted; others take the native path.
            if (__instance != Player.m_localPlayer) return true;
            // Other mods may normalize their interaction path before the native one.
            Character character = go ? go.GetComponentInParent<Character>() : null;
            // A successful rename replaces the native interaction.
            if (character && MountInteractions.Rename(__instance, character, hold, alt)) return false;
            if (character && MountCapabilities.Supported(character) && !hold)
            {
                Tameable trace = character.GetComponent<Tameable>();
                // Trace logging only; it does not change the outcome.
                if (trace) SaddleTrace.Log("player-interact", trace.m_saddle,
                    $"target={go.name} actualInteractable={go.GetComponentInParent<Interactable>()?.GetType().Name} " +
                    $"blocked={MountInteractions.Blocked} nativeAlt={alt} modifier={MountInteractions.RemovalModifierPressed}");
            }
            // Native interaction is skipped while the panel blocks or a dismount press is held.
            return !MountInteractions.Blocked;
        }
    }

    [HarmonyPatch(typeof(Sadle), "Interact")]
    internal static class SafeMountInteraction
    {
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static bool Prefix(Sadle __instance, Humanoid character, bool repeat, ref bool alt, ref bool __result)
        {
            if (!MountInteractions.Supported(__instance)) return true;
            // A hold or a blocked state neither mounts nor removes the saddle.
            if (MountInteractions.Blocked || repeat) { __result = false; return false; }
            if (MountInteractions.Rename(character, __instance.GetCharacter(), repeat, alt))
            { __result = true; return false; }
            // Sadle.Interact also treats any AltPlace press as alt-use.
            if (character == Player.m_localPlayer) alt = MountInteractions.RemovalModifierPressed;
            if (!repeat) SaddleTrace.Log("saddle-interact", __instance,
                $"alt={alt} tamed={__instance.GetCharacter().IsTamed()} validView={__instance.GetCharacter().GetComponent<ZNetView>()?.IsValid()} " +
                $"inRange={MountInteractions.WithinRange(__instance, character)} " +
                $"occupied={MountInteractions.Occupied(__instance)}; native {(alt ? "RemoveSaddle" : "RequestControl")} RPC next if checks pass.");
            // Removing the saddle from an occupied mount in range is refused with a message.
            if (alt && MountInteractions.WithinRange(__instance, character) && MountInteractions.Occupied(__instance))
            {
                character.Message(MessageHud.MessageType.Center, Texts.T("Selle occupée : retrait impossible.", "Saddle occupied: cannot remove it."));
                __result = false; return false;
            }
            // Otherwise native handling continues with the possibly rewritten alt.
            return true;
        }
    }
}
