// ---- v0.1.23 §15.23 generic species-neutral mount HUD -----------------------------
// LOCAL only. Extends native Hud.UpdateMount: name/status text, Bjorn portrait icon,
// visible mount stamina bar and a dismount hint above the mount panel.
using System;
using HarmonyLib;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
namespace RenteNo
{
    /// <summary>
    /// Keeps the shared state of the mount HUD: a cached bear sprite and one dismount hint label,
    /// together with the Hud instance that label was built for.
    /// </summary>
    internal static class MountHud
    {
        /// <summary>
        /// Filled on the first BearIcon call and returned as-is afterwards, so the lookup or
        /// drawing runs only until a sprite exists.
        /// </summary>
        static Sprite bear;
        static TextMeshProUGUI useHint;
        /// <summary>
        /// Compared with the Hud passed to Update, so a different Hud instance causes a fresh hint
        /// to be built under its own mount panel.
        /// </summary>
        static Hud hud;

        internal static Sprite BearIcon()
        {
            if (bear) return bear;
            GameObject trophy = PrefabManager.Instance.GetPrefab("TrophyBjorn");
            // A missing prefab or a missing ItemDrop both leave icons null, and control falls
            // through to the drawn fallback.
            Sprite[] icons = trophy ? trophy.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_icons : null;
            if (icons != null && icons.Length != 0 && icons[0])
            {
                bear = icons[0];
                Plugin.Info("HUD Bjorn icon: native TrophyBjorn / " + bear.name + "; per-saddle reference, shared sprite untouched.");
                return bear;
            }
            // Fallback: a small drawn bear head.
            Texture2D texture = new Texture2D(48, 48, TextureFormat.RGBA32, false);
            Color32[] pixels = new Color32[48 * 48];
            for (int y = 0; y < 48; y++)
            {
                for (int x = 0; x < 48; x++)
                {
                    // The head is an ellipse centred at (24,24) with semi-axes 15 wide and 16
                    // tall. The ears are circles of radius about 6.5 at y=37, which is the upper
                    // part because texture rows count up from the bottom.
                    bool head = (x - 24) * (x - 24) / 225f + (y - 24) * (y - 24) / 256f < 1f;
                    bool ears = (x - 12) * (x - 12) + (y - 37) * (y - 37) < 42 || (x - 36) * (x - 36) + (y - 37) * (y - 37) < 42;
                    bool muzzle = (x - 24) * (x - 24) / 64f + (y - 18) * (y - 18) / 36f < 1f;
                    bool features = (x - 17) * (x - 17) + (y - 28) * (y - 28) < 5 || (x - 31) * (x - 31) + (y - 28) * (y - 28) < 5
                        || (x - 24) * (x - 24) + (y - 20) * (y - 20) < 8;
                    // Colours are applied in priority order: transparent outside the head and
                    // ears, then dark eyes and nose, then the lighter muzzle, then brown. A muzzle
                    // pixel that is also an eye therefore stays dark.
                    pixels[y * 48 + x] = !(head | ears) ? new Color32(0, 0, 0, 0)
                        : features ? new Color32(30, 22, 16, 255)
                        : muzzle ? new Color32(205, 168, 117, 255)
                        : new Color32(130, 81, 44, 255);
                }
            }
            texture.SetPixels32(pixels);
            // Apply uploads the pixel array. Without it the sprite would show the texture's
            // uninitialised contents.
            texture.Apply();
            bear = Sprite.Create(texture, new Rect(0f, 0f, 48f, 48f), new Vector2(.5f, .5f), 48f);
            Plugin.Info("HUD Bjorn icon: own bear-head fallback; native TrophyBjorn unavailable.");
            return bear;
        }

        /// <summary>
        /// Runs after the native mount HUD update, with the Hud and the player it refreshes. It
        /// overwrites the name text, the icon and the hint on each call.
        /// </summary>
        internal static void Update(Hud current, Player player)
        {
            // Any doodad controller that is not a saddle gives null here, which skips the stamina
            // block and then fails the support check.
            Sadle saddle = player.GetDoodadController() as Sadle;
            if (saddle && current.m_mountStaminaBar && current.m_mountHealthBarFast)
            {
                Transform barParent = current.m_mountStaminaBar.transform.parent;
                // The bar's parent is reactivated only when it sits under the mount panel, so no
                // unrelated HUD object is switched on. The parent must be active for the bar
                // itself to show.
                if (barParent && barParent.IsChildOf(current.m_mountPanel.transform) && !barParent.gameObject.activeSelf)
                    barParent.gameObject.SetActive(true);
                if (!current.m_mountStaminaBar.gameObject.activeSelf)
                    current.m_mountStaminaBar.gameObject.SetActive(true);
            }
            // Because of short-circuiting, GetCharacter is reached only for saddles that pass the
            // support check. Otherwise the hint is hidden and the native text and icon are left
            // alone.
            if (!MountInteractions.Supported(saddle) || !saddle.GetCharacter().IsTamed())
            {
                if (useHint) useHint.gameObject.SetActive(false);
                return;
            }
            current.m_mountNameText.text = CalibrationMath.Status(saddle.GetCharacter().GetHoverName(),
                Texts.L(saddle.GetTameable().GetStatusString()));
            // Only the Bjorn prefab gets the bear icon. It is written to the saddle and forced
            // through overrideSprite on every call.
            if (Utils.GetPrefabName(saddle.GetCharacter().gameObject) == "Bjorn")
            {
                saddle.m_mountIcon = BearIcon();
                current.m_mountIcon.overrideSprite = saddle.m_mountIcon;
            }
            // The hint is rebuilt when the Hud changes or when the old label has been destroyed,
            // which Unity's null check reports as false.
            if (hud != current || !useHint)
            {
                hud = current;
                GameObject o = new GameObject("Ellavex_MountUseHint", typeof(RectTransform), typeof(TextMeshProUGUI));
                o.transform.SetParent(current.m_mountPanel.transform, false);
                RectTransform r = o.GetComponent<RectTransform>();
                // Anchors span the panel's top edge and the pivot is at the bottom, so the
                // full-width 28-unit strip sits 3 units above the panel.
                r.anchorMin = new Vector2(0, 1); r.anchorMax = new Vector2(1, 1);
                r.pivot = new Vector2(.5f, 0); r.anchoredPosition = new Vector2(0, 3);
                r.sizeDelta = new Vector2(0, 28);
                useHint = o.GetComponent<TextMeshProUGUI>();
                useHint.font = current.m_mountNameText.font;
                useHint.color = current.m_mountNameText.color;
                useHint.alignment = TextAlignmentOptions.Center;
                useHint.enableAutoSizing = true;
                useHint.fontSizeMin = 11f;
                useHint.fontSizeMax = 18f;
                // The label ignores pointer raycasts, so it never captures clicks meant for the
                // HUD.
                useHint.raycastTarget = false;
            }
            useHint.gameObject.SetActive(true);
            // The text is rebuilt every call, so a language or key-binding change shows up on the
            // next frame.
            useHint.text = Texts.L("[$KEY_Use] ") + Texts.T("Descendre", "Dismount");
            BreedingPresentation.Mount(current, player);
        }
    }

    [HarmonyPatch(typeof(Hud), "UpdateMount")]
    internal static class SpeciesMountHud
    {
        [HarmonyPostfix]
        static void Postfix(Hud __instance, Player player) => MountHud.Update(__instance, player);
    }

    internal static class MountInputMath
    {
        // Fixed action bits.
        internal const int Attack1 = 1, Attack2 = 2, Attack3 = 4, Jump = 8, Crouch = 16, AllowedActions = 31;
        /// <summary>
        /// An action is accepted only when it sets at least one of the five low bits and nothing
        /// else, and its sequence is positive and strictly newer. For example, bits 9
        /// (Attack1+Jump) with sequence 5 after 4 pass; bits 32, or a repeated sequence 5, fail.
        /// </summary>
        internal static bool ValidAction(int bits, int sequence, int previous) =>
            bits > 0 && (bits & ~AllowedActions) == 0 && sequence > 0 && sequence > previous;
        // Normalize stick radii, convert the player's render-forward orthonormal basis,
        // preserve diagonals, and always hand native seat->world movement direction.
        internal static void PlayerMove(double x, double z, double forwardX, double forwardZ,
            out double worldX, out double worldZ)
        {
            double length = Math.Sqrt(forwardX * forwardX + forwardZ * forwardZ);
            // A near-zero forward vector falls back to world +Z, which avoids dividing by zero.
            if (length < 1e-4) { forwardX = 0; forwardZ = 1; length = 1; }
            forwardX /= length; forwardZ /= length;
            double input = Math.Sqrt(x * x + z * z);
            // Stick input outside the unit circle is scaled back onto it, so (1,1) becomes about
            // (0.707,0.707) and diagonals are no faster. Input inside the circle is kept as-is.
            if (input > 1) { x /= input; z /= input; }
            // The stick's z axis maps along forward and its x axis along the right vector
            // (forwardZ,-forwardX). With forward (1,0), x=1 gives world (0,-1).
            worldX = z * forwardX + x * forwardZ;
            worldZ = z * forwardZ - x * forwardX;
        }
        /// <summary>
        /// Every value must be finite and the cost non-negative. Then the cooldown must have passed
        /// and stamina must cover the cost; now=next=10 with stamina=cost=20 is ready.
        /// </summary>
        internal static bool DashReady(double now, double next, double stamina, double cost) =>
            MovementMath.Finite(now) && MovementMath.Finite(next) && MovementMath.Finite(stamina) &&
            MovementMath.Finite(cost) && cost >= 0 && now >= next && stamina >= cost;
        // Double-tap detection; a lone first tap becomes due once its window ends.
        internal sealed class JumpGesture
        {
            /// <summary>
            /// A value of -1 means no tap is pending.
            /// </summary>
            double first = -1, deadline = -1;
            /// <summary>
            /// A tap after the first one and no later than its deadline completes a double-tap and
            /// clears the pending state. Any other tap starts a new window. expiredJump reports
            /// that the previous window had already lapsed. With window 0.3, taps at 1.0 and 1.2
            /// return true; taps at 1.0 and 1.5 give expiredJump and open a new window ending at
            /// 1.8.
            /// </summary>
            internal bool Tap(double now, double window, out bool expiredJump)
            {
                expiredJump = deadline >= 0 && now > deadline;
                bool jump = deadline >= 0 && now > first && now <= deadline;
                first = jump ? -1 : now;
                deadline = jump ? -1 : now + window;
                return jump;
            }
            internal bool SingleDue(double now)
            {
                // A single tap becomes due at the deadline itself, and Clear makes sure it is
                // reported only once.
                if (deadline < 0 || now < deadline) return false;
                Clear(); return true;
            }
            internal void Clear() { first = deadline = -1; }
        }
    }
}
