/*
 * Extends the game's mount HUD after its own update: it turns the mount stamina bar back on and,
 * for supported tamed mounts, shows name with tame status, swaps the Bjorn icon and adds a
 * dismount hint line. The bear sprite is cached in a static field, and the hint label is built
 * once per Hud instance and reused on later calls.
 */
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace RenteNo
{
    internal static class MountHud
    {
        /// <summary>
        /// Cached sprite, the hint label, and the Hud that label was built on.
        /// </summary>
        private static Sprite bear;
        private static TextMeshProUGUI useHint;
        private static Hud hud;

        internal static Sprite BearIcon()
        {
            // Cached after the first call, whichever source supplied it.
            if (bear) return bear;
            GameObject item = Jotunn.Managers.PrefabManager.Instance.GetPrefab("TrophyBjorn");
            Sprite[] icons = item ? item.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_icons : null;
            if (icons != null && icons.Length > 0 && icons[0])
            {
                bear = icons[0];
                Plugin.Info("HUD Bjorn icon: native TrophyBjorn / " + bear.name
                    + "; per-saddle reference, shared sprite untouched.");
                return bear;
            }
            // Fallback drawn pixel by pixel: a head ellipse centred at (24,24) with radii 15 and
            // 16, ear circles of radius about 6.5 at (12,37) and (36,37), a muzzle ellipse at
            // (24,18), small eyes and nose. Example: (24,24) is in the head but misses the muzzle
            // (sum exactly 1) and the nose, so it is brown.
            var texture = new Texture2D(48, 48, TextureFormat.RGBA32, false);
            var pixels = new Color32[48 * 48];
            for (int y = 0; y < 48; ++y) for (int x = 0; x < 48; ++x)
            {
                bool head = (x - 24) * (x - 24) / 225f + (y - 24) * (y - 24) / 256f < 1f;
                bool ear = (x - 12) * (x - 12) + (y - 37) * (y - 37) < 42
                    || (x - 36) * (x - 36) + (y - 37) * (y - 37) < 42;
                bool muzzle = (x - 24) * (x - 24) / 64f + (y - 18) * (y - 18) / 36f < 1f;
                bool eye = (x - 17) * (x - 17) + (y - 28) * (y - 28) < 5
                    || (x - 31) * (x - 31) + (y - 28) * (y - 28) < 5
                    || (x - 24) * (x - 24) + (y - 20) * (y - 20) < 8;
                // Outside head and ears is transparent; eyes and nose win over the muzzle, and the
                // muzzle over plain fur.
                pixels[y * 48 + x] = !(head || ear) ? new Color32(0, 0, 0, 0) : eye
                    ? new Color32(30, 22, 16, 255) : muzzle ? new Color32(205, 168, 117, 255)
                    : new Color32(130, 81, 44, 255);
            }
            texture.SetPixels32(pixels);
            texture.Apply();
            // 48 pixels per unit makes the sprite one unit wide, pivoted at its centre.
            bear = Sprite.Create(texture, new Rect(0, 0, 48, 48), new Vector2(0.5f, 0.5f), 48f);
            Plugin.Info("HUD Bjorn icon: own bear-head fallback; native TrophyBjorn unavailable.");
            return bear;
        }

        internal static void Update(Hud current, Player player)
        {
            Sadle sadle = player.GetDoodadController() as Sadle;
            if (sadle && current.m_mountStaminaBar && current.m_mountHealthBarFast)
            {
                Transform barParent = current.m_mountStaminaBar.transform.parent;
                // The bar's parent is only switched on when it sits inside the mount panel, so
                // other HUD parts are left alone.
                if (barParent && barParent.IsChildOf(current.m_mountPanel.transform) && !barParent.gameObject.activeSelf)
                    barParent.gameObject.SetActive(true);
                if (!current.m_mountStaminaBar.gameObject.activeSelf)
                    current.m_mountStaminaBar.gameObject.SetActive(true);
            }
            // Unsupported or untamed mounts, or no saddle at all, hide the hint and keep the
            // native text; later lines may therefore rely on the saddle existing.
            if (!MountInteractions.Supported(sadle) || !sadle.GetCharacter().IsTamed())
            {
                if (useHint) useHint.gameObject.SetActive(false);
                return;
            }
            current.m_mountNameText.text = CalibrationMath.Status(
                sadle.GetCharacter().GetHoverName(), Texts.L(sadle.GetTameable().GetStatusString()));
            // Only the Bjorn prefab has its saddle icon and HUD override replaced.
            if (Utils.GetPrefabName(sadle.GetCharacter().gameObject) == "Bjorn")
            {
                sadle.m_mountIcon = BearIcon();
                current.m_mountIcon.overrideSprite = sadle.m_mountIcon;
            }
            // Rebuilt when the HUD instance changes or the label was destroyed.
            if (hud != current || !useHint)
            {
                hud = current;
                var host = new GameObject("Ellavex_MountUseHint", typeof(RectTransform), typeof(TextMeshProUGUI));
                host.transform.SetParent(current.m_mountPanel.transform, false);
                RectTransform rect = host.GetComponent<RectTransform>();
                // Stretched across the panel's top edge with a bottom pivot, so the 28-high line
                // sits 3 units above the panel.
                rect.anchorMin = new Vector2(0f, 1f);
                rect.anchorMax = new Vector2(1f, 1f);
                rect.pivot = new Vector2(0.5f, 0f);
                rect.anchoredPosition = new Vector2(0f, 3f);
                rect.sizeDelta = new Vector2(0f, 28f);
                useHint = host.GetComponent<TextMeshProUGUI>();
                useHint.font = current.m_mountNameText.font;
                useHint.color = current.m_mountNameText.color;
                useHint.alignment = TextAlignmentOptions.Center;
                useHint.enableAutoSizing = true;
                useHint.fontSizeMin = 11f;
                useHint.fontSizeMax = 18f;
                useHint.raycastTarget = false;
            }
            useHint.gameObject.SetActive(true);
            // Text is set on every call so binding and language changes show at once.
            useHint.text = Texts.L("[$KEY_Use] ") + Texts.T("Descendre", "Dismount");
            BreedingPresentation.Mount(current, player);
        }
    }

    [HarmonyPatch(typeof(Hud), "UpdateMount")]
    internal static class SpeciesMountHud
    {
        /// <summary>
        /// Runs after the native mount HUD update, so its values override the native ones.
        /// </summary>
        [HarmonyPostfix] private static void Postfix(Hud __instance, Player player) =>
            MountHud.Update(__instance, player);
    }
}
