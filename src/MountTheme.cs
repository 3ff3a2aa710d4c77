/*
 * Builds and caches themed GUISkins for the mount windows, one per colour theme and window area.
 * ForArea clamps the saved theme and either returns the cached skin or copies the current GUI.skin
 * and restyles it from an accent colour. SelectStyles then publishes that skin's two extra styles
 * through Selected and Title. Section swaps GUI.skin for a using block and restores the previous
 * skin and its styles on disposal.
 */
using HarmonyLib;
using UnityEngine;
using static RenteNo.MonsterLocalization;
using System;
using BepInEx;

namespace RenteNo
{
    /// <summary>Colour themes shared by the mount and Panniers windows. Each theme and area gets
    /// its own copy of the stock skin; skins are created lazily and cached.</summary>
    static class MountTheme
    {
        /// <summary>
        /// Twenty slots hold five themes times four areas, indexed theme * 4 + area; area values
        /// must stay within 0 to 3 to fit, so theme 2 with area value 1 uses slot 9.
        /// </summary>
        static readonly GUISkin[] Skins = new GUISkin[20];
        /// <summary>
        /// Reassigned by every ForArea call and every Section disposal, so they hold the custom
        /// styles of the skin selected most recently.
        /// </summary>
        internal static GUIStyle Selected = null, Title = null;

        /// <summary>
        /// The index order matches the accent colours in ForArea; any value other than 1 to 4 gets
        /// the same name as theme 0.
        /// </summary>
        internal static string Name(int theme)
        {
            switch (theme)
            {
                case 4: return Texts.T("Ardoise", "Slate");
                case 3: return Texts.T("Braise", "Ember");
                case 2: return Texts.T("Forêt", "Forest");
                case 1: return Texts.T("Océan", "Ocean");
                default: return Texts.T("Bois", "Wood");
            }
        }

        static Texture2D Texture(Color c)
        {
            // The 2×2 texture filled with one colour serves as a flat background; HideAndDontSave
            // keeps it out of the hierarchy and out of scene saves.
            Texture2D t = new Texture2D(2, 2) { hideFlags = HideFlags.HideAndDontSave };
            t.SetPixels(new[] { c, c, c, c });
            t.Apply();
            return t;
        }

        internal static GUISkin Skin => ForArea(MountThemeArea.Saddle);
        internal static GUISkin ForRider(bool rider) => ForArea(rider ? MountThemeArea.Rider : MountThemeArea.Saddle);

        internal static GUISkin ForArea(MountThemeArea area)
        {
            int theme = Mathf.Clamp(PresetLibrary.Personal.uiTheme, 0, 4);
            int i = theme * 4 + (int)area;
            bool rider = area == MountThemeArea.Rider;
            // A cached skin still has its fonts reapplied and its styles republished on every
            // fetch.
            if (Skins[i]) { MenuFonts.Apply(Skins[i]); SelectStyles(Skins[i]); return Skins[i]; }
            GUISkin s = UnityEngine.Object.Instantiate(GUI.skin);
            // The copy starts from whatever skin is current at the first request. Emptying
            // customStyles makes SelectStyles build its pair, and storing the skin in the cache
            // now means later calls reuse this object.
            s.hideFlags = HideFlags.HideAndDontSave; s.customStyles = Array.Empty<GUIStyle>(); Skins[i] = s;
            Color accent = theme switch
            {
                0 => new Color(0.52f, 0.39f, 0.23f),
                1 => new Color(0.18f, 0.40f, 0.53f),
                2 => new Color(0.28f, 0.43f, 0.25f),
                3 => new Color(0.51f, 0.24f, 0.18f),
                _ => new Color(0.34f, 0.37f, 0.43f)
            };
            // Panniers and Management blend the theme accent toward their own hue by 55% and 60%,
            // so areas within one theme look different.
            if (area == MountThemeArea.Panniers) accent = Color.Lerp(accent, new Color(0.22f, 0.48f, 0.43f), 0.55f);
            if (area == MountThemeArea.Management) accent = Color.Lerp(accent, new Color(0.49f, 0.30f, 0.53f), 0.60f);
            float frame = area switch { MountThemeArea.Management => 0.5f, MountThemeArea.Panniers => 0.42f, _ => 0.20f };
            float panel = area switch { MountThemeArea.Management => 0.65f, MountThemeArea.Panniers => 0.56f, _ => 0.31f };
            // Rider skins lighten toward cream and use dark text. Other areas darken the accent by
            // the area factor: Wood's red of 0.52 times 0.20 gives 0.104 for a Saddle frame.
            Color frameColor = rider ? Color.Lerp(accent, new Color(0.91f, 0.84f, 0.70f), 0.48f) : accent * frame;
            Color panelColor = rider ? Color.Lerp(accent, new Color(0.94f, 0.89f, 0.78f), 0.66f) : accent * panel;
            // Multiplying a Color by a float also scales alpha, which would leave a Saddle frame
            // at 0.2 opacity, so alpha is set here.
            frameColor.a = 0.98f; panelColor.a = 1f;
            Texture2D windowTexture = Texture(frameColor), panelTexture = Texture(panelColor),
                      buttonTexture = Texture(new Color(accent.r * 0.65f, accent.g * 0.65f, accent.b * 0.65f, 1f)),
                      activeTexture = Texture(new Color(accent.r, accent.g, accent.b, 1f));
            Color ink = theme == 0 ? new Color(1f, 0.79f, 0.35f) : new Color(0.93f, 0.87f, 0.68f);
            s.window.normal.background = windowTexture; s.window.onNormal.background = windowTexture;
            s.window.normal.textColor = rider ? new Color(0.16f, 0.09f, 0.04f) : ink; s.window.fontSize = 18;
            s.window.padding = new RectOffset(16, 16, 32, 16);
            s.box.wordWrap = true; s.box.normal.background = panelTexture;
            s.box.normal.textColor = rider ? new Color(0.16f, 0.09f, 0.04f) : ink; s.box.padding = new RectOffset(9, 9, 8, 8);
            s.label.normal.textColor = rider ? new Color(0.16f, 0.09f, 0.04f) : new Color(0.94f, 0.91f, 0.81f); s.label.fontSize = 14; s.label.wordWrap = true;
            s.button.normal.background = buttonTexture; s.button.hover.background = activeTexture;
            s.button.active.background = activeTexture; s.button.onNormal.background = activeTexture;
            s.button.normal.textColor = ink; s.button.onNormal.textColor = Color.white; s.button.fontSize = 14; s.button.padding = new RectOffset(10, 10, 7, 7);
            s.textField.normal.background = panelTexture; s.textField.focused.background = activeTexture;
            s.textField.normal.textColor = rider ? new Color(0.16f, 0.09f, 0.04f) : Color.white; s.textField.focused.textColor = Color.white; s.textField.fontSize = 15; s.textField.padding = new RectOffset(7, 7, 6, 6);
            // Copies the label colour assigned above, so this line must come after the label
            // setup.
            s.toggle.normal.textColor = s.label.normal.textColor; s.toggle.onNormal.textColor = s.label.normal.textColor;
            MenuFonts.Apply(s);
            SelectStyles(s);
            return s;
        }

        static void SelectStyles(GUISkin theme)
        {
            // The pair is built only when the skin lacks exactly two custom styles, so each skin
            // gets it once. The styles are cloned from the skin's own button and label, and the
            // title takes the window text colour that ForArea has already set.
            if (theme.customStyles.Length != 2)
            {
                GUIStyle selected = new GUIStyle(theme.button);
                selected.normal.background = theme.button.active.background;
                selected.normal.textColor = Color.white;
                GUIStyle title = new GUIStyle(theme.label) { fontSize = 17, fontStyle = FontStyle.Bold };
                title.normal.textColor = theme.window.normal.textColor;
                theme.customStyles = new[] { selected, title };
            }
            Selected = theme.customStyles[0];
            Title = theme.customStyles[1];
        }

        internal sealed class Section : IDisposable
        {
            readonly GUISkin previous;
            internal Section(MountThemeArea area)
            {
                previous = GUI.skin;
                GUI.skin = ForArea(area);
            }

            public void Dispose()
            {
                GUI.skin = previous;
                // If the previous skin had no pair, SelectStyles adds one to it; nested Sections
                // unwind in reverse order.
                SelectStyles(previous);
            }
        }
    }
}
