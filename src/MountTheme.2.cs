/*
 * Builds and caches one Unity IMGUI skin per colour theme and screen area, and tracks two extra
 * styles (a selected button and a bold title) for whichever skin was chosen last. ForArea clones
 * the current GUI.skin the first time a theme/area pair is asked for, tints it, and stores it in a
 * 20-slot cache. Later calls reuse the cached skin. Every call goes through SelectStyles, which
 * points the static Selected and Title fields at that skin's custom styles. Section sets GUI.skin
 * for a using block, then restores the previous skin and its styles on Dispose.
 */
using System;
using UnityEngine;

namespace RenteNo
{
    internal static class MountTheme
    {
        /// <summary>
        /// Five themes (0–4) times four areas give the 20 slots, indexed theme * 4 + area, so area
        /// casts must stay in 0–3.
        /// </summary>
        private static readonly GUISkin[] Skins = new GUISkin[20];
        /// <summary>
        /// Themes 1–4 have their own names. Any other value, including out-of-range ones, falls
        /// back to the wood name.
        /// </summary>
        internal static string Name(int theme) => theme switch { 4 => Texts.T("Ardoise", "Slate"), 3 => Texts.T("Braise", "Ember"), 2 => Texts.T("Forêt", "Forest"), 1 => Texts.T("Océan", "Ocean"), _ => Texts.T("Bois", "Wood") };

        /// <summary>
        /// Makes a 2x2 solid-colour texture for style backgrounds. HideAndDontSave keeps it out of
        /// the hierarchy and out of saved scenes.
        /// </summary>
        private static Texture2D Texture(Color c)
        {
            Texture2D t = new(2, 2) { hideFlags = HideFlags.HideAndDontSave };
            t.SetPixels(new[] { c, c, c, c });
            t.Apply();
            return t;
        }

        /// <summary>
        /// Shorthand for the Saddle-area skin of the current theme.
        /// </summary>
        internal static GUISkin Skin => ForArea(MountThemeArea.Saddle);

        internal static GUISkin ForRider(bool rider)
            => ForArea(rider ? MountThemeArea.Rider : MountThemeArea.Saddle);

        internal sealed class Section : IDisposable
        {
            private readonly GUISkin previous;

            /// <summary>
            /// Save GUI.skin before swapping so Dispose can put it back.
            /// </summary>
            internal Section(MountThemeArea area)
            {
                previous = GUI.skin;
                GUI.skin = MountTheme.ForArea(area);
            }

            public void Dispose()
            {
                GUI.skin = previous;
                // Also re-point Selected and Title at the restored skin, otherwise they would keep
                // the inner area's styles.
                MountTheme.SelectStyles(previous);
            }
        }

        internal static GUISkin ForArea(MountThemeArea area)
        {
            // The clamp keeps the cache index within 0–19 even if the stored theme is out of
            // range.
            int presetTheme = Mathf.Clamp(PresetLibrary.Personal.uiTheme, 0, 4);
            int styleIndex = presetTheme * 4 + (int)area;
            bool rider = area == MountThemeArea.Rider;
            GUISkin skin = Skins[styleIndex];
            if (skin)
            {
                // Even on a cache hit, fonts are reapplied and the shared Selected/Title fields
                // are reset to this skin.
                MenuFonts.Apply(skin);
                SelectStyles(skin);
                return skin;
            }
            // Copies whatever skin is current, which may already be a themed one inside a Section.
            // Clearing customStyles forces SelectStyles to build a fresh pair for this copy.
            skin = UnityEngine.Object.Instantiate(GUI.skin);
            skin.hideFlags = HideFlags.HideAndDontSave;
            skin.customStyles = Array.Empty<GUIStyle>();
            Skins[styleIndex] = skin;
            Color baseColor = presetTheme switch
            {
                1 => new Color(.18f, .40f, .53f), // océan
                2 => new Color(.28f, .43f, .25f), // forêt
                3 => new Color(.51f, .24f, .18f), // braise
                4 => new Color(.34f, .37f, .43f), // ardoise
                _ => new Color(.52f, .39f, .23f), // bois
            };
            if (area == MountThemeArea.Panniers)
                baseColor = Color.Lerp(baseColor, new Color(.22f, .48f, .43f), .55f);
            if (area == MountThemeArea.Management)
                baseColor = Color.Lerp(baseColor, new Color(.49f, .30f, .53f), .6f);

            // Non-rider areas darken the base colour. For example, wood Saddle gives bg =
            // (.52,.39,.23) * .2 = (.104,.078,.046).
            float bgMul = area == MountThemeArea.Management ? .5f : area == MountThemeArea.Panniers ? .42f : .2f;
            float edgeMul = area == MountThemeArea.Management ? .65f : area == MountThemeArea.Panniers ? .56f : .31f;
            // The rider area instead blends toward a light parchment tone and uses dark text
            // below.
            Color bg = rider ? Color.Lerp(baseColor, new Color(.91f, .84f, .70f), .48f) : baseColor * bgMul;
            Color edgeColor = rider ? Color.Lerp(baseColor, new Color(.94f, .89f, .78f), .66f) : baseColor * edgeMul;
            // Multiplying a Color also scales its alpha (to .2 in the example), so alpha is reset
            // here.
            bg.a = .98f;
            edgeColor.a = 1f;
            Texture2D background = Texture(bg);
            Texture2D edge = Texture(edgeColor);
            Texture2D button = Texture(new Color(baseColor.r * .65f, baseColor.g * .65f, baseColor.b * .65f, 1f));
            Texture2D hover = Texture(new Color(baseColor.r, baseColor.g, baseColor.b, 1f));

            Color text = presetTheme == 0 ? new Color(1f, .79f, .35f) : new Color(.93f, .87f, .68f);
            skin.window.normal.background = skin.window.onNormal.background = background;
            skin.window.normal.textColor = rider ? new Color(.16f, .09f, .04f) : text;
            skin.window.fontSize = 18; skin.window.padding = new RectOffset(16, 16, 32, 16);
            skin.box.wordWrap = true;
            skin.box.normal.background = edge; skin.box.normal.textColor = rider ? new Color(.16f, .09f, .04f) : text;
            skin.box.padding = new RectOffset(9, 9, 8, 8);
            skin.label.normal.textColor = rider ? new Color(.16f, .09f, .04f) : new Color(.94f, .91f, .81f);
            skin.label.fontSize = 14; skin.label.wordWrap = true;
            skin.button.normal.background = button; skin.button.hover.background = hover;
            skin.button.active.background = hover; skin.button.onNormal.background = hover;
            skin.button.normal.textColor = text; skin.button.onNormal.textColor = Color.white;
            skin.button.fontSize = 14; skin.button.padding = new RectOffset(10, 10, 7, 7);
            skin.textField.normal.background = edge; skin.textField.focused.background = hover;
            skin.textField.normal.textColor = rider ? new Color(.16f, .09f, .04f) : Color.white;
            skin.textField.focused.textColor = Color.white;
            skin.textField.fontSize = 15; skin.textField.padding = new RectOffset(7, 7, 6, 6);
            skin.toggle.normal.textColor = skin.label.normal.textColor;
            skin.toggle.onNormal.textColor = skin.label.normal.textColor;
            MenuFonts.Apply(skin);
            SelectStyles(skin);
            return skin;
        }

        private static void SelectStyles(GUISkin theme)
        {
            // Builds the pair only when the skin does not already hold exactly two custom styles,
            // so repeat calls reuse them.
            if (theme.customStyles.Length != 2)
            {
                var selected = new GUIStyle(theme.button);
                selected.normal.background = theme.button.active.background;
                selected.normal.textColor = Color.white;
                var title = new GUIStyle(theme.label) { fontSize = 17, fontStyle = FontStyle.Bold };
                title.normal.textColor = theme.window.normal.textColor;
                theme.customStyles = new[] { selected, title };
            }
            Selected = theme.customStyles[0];
            Title = theme.customStyles[1];
        }
        /// <summary>
        /// Null until the first SelectStyles call, then always the styles of the skin selected most
        /// recently.
        /// </summary>
        internal static GUIStyle Selected = null, Title = null;
    }
}
