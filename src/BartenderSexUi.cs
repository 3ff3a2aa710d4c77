/*
 * Draws three sex symbols into one texture, wraps it as a TextMeshPro sprite asset, and gives each
 * text label its own copy so the label can show a coloured inline icon. Token is the entry point:
 * it calls Attach, which builds the shared atlas through Create on first use, clones it for the
 * label, keeps the label's earlier sprite asset as a fallback, and caches the clone by label. A
 * SexGlyphLifetime component destroys the clone along with the label's GameObject. When a label
 * cannot take sprites, Token returns the plain-text token from Texts.SexToken instead.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;

namespace RenteNo
{
    internal static class SexGlyphAtlas
    {
        /// <summary>
        /// Source atlas that Create builds once. Labels receive clones of it, not this instance.
        /// </summary>
        static TMP_SpriteAsset atlas;
        /// <summary>
        /// Weak-keyed cache, so attaching the same label again reuses its clone instead of adding
        /// another asset and lifetime component. An entry does not keep its label alive.
        /// </summary>
        static readonly ConditionalWeakTable<TMP_Text, TMP_SpriteAsset> labels = new ConditionalWeakTable<TMP_Text, TMP_SpriteAsset>();

        internal static bool Attach(TMP_Text label)
        {
            // A missing label or font makes Token fall back to the plain-text token.
            if (!label || !label.font) return false;
            if (labels.TryGetValue(label, out TMP_SpriteAsset cached))
            {
                label.spriteAsset = cached;
                return true;
            }
            if (!atlas) Create();
            // Each label gets a clone so that its fallback list can hold that label's own previous
            // sprite asset.
            TMP_SpriteAsset own = UnityEngine.Object.Instantiate(atlas);
            own.name = "ZF_Sex_LocalLabel";
            own.fallbackSpriteAssets = new List<TMP_SpriteAsset>();
            // Chaining the old asset keeps sprite names the label already used resolvable after
            // the swap.
            if (label.spriteAsset) own.fallbackSpriteAssets.Add(label.spriteAsset);
            own.UpdateLookupTables();
            label.spriteAsset = own;
            labels.Add(label, own);
            // The clone's lifetime is tied to the label's GameObject.
            label.gameObject.AddComponent<SexGlyphLifetime>().Asset = own;
            return true;
        }

        /// <summary>
        /// Distance from p to segment ab. The projection parameter is clamped to 0..1, so points
        /// past an end measure to that endpoint. Example: p=(0,5), a=(0,0), b=(0,2) gives t=10/4,
        /// clamped to 1, so the nearest point is (0,2) and the distance is 3.
        /// </summary>
        static float Segment(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 d = b - a;
            return Vector2.Distance(p, a + d * Mathf.Clamp01(Vector2.Dot(p - a, d) / d.sqrMagnitude));
        }

        /// <summary>
        /// Tests whether a point in 64px cell coordinates lies inside the glyph. A point counts
        /// when it is within 2.6 of a ring's circle or of a stroke, so strokes are about 5.2 pixels
        /// wide. Index 0 and 1 are the single symbols, and any other index draws the combined
        /// figure.
        /// </summary>
        static bool Shape(int index, Vector2 p)
        {
            bool Ring(Vector2 c, float r) { return Mathf.Abs(Vector2.Distance(p, c) - r) < 2.6f; }
            bool Line(float x, float y, float X, float Y) { return Segment(p, new Vector2(x, y), new Vector2(X, Y)) < 2.6f; }
            // Locally smooth, clearly separated female/male/hermaphrodite glyphs at 64px.
            if (index == 0) return Ring(new Vector2(32, 40), 13) || Line(32, 27, 32, 8) || Line(23, 16, 41, 16);
            if (index == 1) return Ring(new Vector2(25, 28), 13) || Line(35, 38, 52, 55) || Line(40, 55, 52, 55) || Line(52, 43, 52, 55);
            return Ring(new Vector2(29, 34), 11) || Line(29, 23, 29, 5) || Line(21, 12, 37, 12) || Line(37, 42, 52, 57) ||
                Line(42, 57, 52, 57) || Line(52, 47, 52, 57) || Line(21, 42, 10, 53) || Line(10, 44, 10, 53) ||
                Line(10, 53, 19, 53) || Line(13, 45, 20, 52);
        }

        /// <summary>
        /// Returns the cached atlas if it exists. Otherwise each pixel of the three 64x64 cells is
        /// sampled on a 3x3 grid, and alpha is the fraction of hits: 4 hits out of 9 gives 0.444.
        /// The colour stays white so the sprite tint in Token supplies the real colour.
        /// </summary>
        internal static TMP_SpriteAsset Create()
        {
            if (atlas) return atlas;
            var texture = new Texture2D(192, 64, TextureFormat.RGBA32, false) { name = "ZF_Sex_Glyphs" };
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            var pixels = new Color[192 * 64];
            for (int cell = 0; cell < 3; cell++) for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
            {
                float coverage = 0f;
                for (int sy = 0; sy < 3; sy++) for (int sx = 0; sx < 3; sx++)
                    if (Shape(cell, new Vector2(x + (sx + .5f) / 3f, y + (sy + .5f) / 3f))) coverage += 1f / 9f;
                // The index y*192 + cell*64 + x puts cell i in columns i*64 to i*64+63, which
                // matches the GlyphRect given to glyph i below.
                pixels[y * 192 + cell * 64 + x] = new Color(1, 1, 1, coverage);
            }
            texture.SetPixels(pixels);
            texture.Apply();
            atlas = ScriptableObject.CreateInstance<TMP_SpriteAsset>();
            atlas.name = "ZF_Sex_020";
            atlas.spriteSheet = texture;
            AccessTools.Field(typeof(TMP_SpriteAsset), "m_Version").SetValue(atlas, "1.1.0");
            atlas.material = new Material(Shader.Find("TextMeshPro/Sprite")) { mainTexture = texture };
            atlas.spriteGlyphTable.Clear(); atlas.spriteCharacterTable.Clear();
            char[] icons = { '♀', '♂', '⚧' };
            string[] names = { "zf_female_020", "zf_male_020", "zf_herm_020" };
            for (int i = 0; i < 3; i++)
            {
                // Bearing Y 56 on a 64-high glyph places 56 pixels above the baseline and 8 below
                // it. The advance of 64 spaces the glyph by its full width.
                var glyph = new TMP_SpriteGlyph((uint)i, new UnityEngine.TextCore.GlyphMetrics(64, 64, 0, 56, 64), new UnityEngine.TextCore.GlyphRect(i * 64, 0, 64, 64), 1f, 0);
                atlas.spriteGlyphTable.Add(glyph);
                // The character's unicode is the symbol's code point. Its name must equal the name
                // Token writes into the sprite tag.
                atlas.spriteCharacterTable.Add(new TMP_SpriteCharacter((uint)icons[i], atlas, glyph) { name = names[i], scale = 1f });
            }
            atlas.UpdateLookupTables();
            return atlas;
        }

        /// <summary>
        /// Returns an empty string in Vanilla mode or for a Vanilla sex, so callers append nothing.
        /// Hermaphrodite mode wins over sex, and any other sex that is not Female gets the male
        /// glyph. The leading space separates the icon from the text, and tint=1 lets the
        /// surrounding color tag recolour the white glyph.
        /// </summary>
        internal static string Token(SexMode mode, AnimalSex sex, TMP_Text label)
        {
            if (mode == SexMode.Vanilla || sex == AnimalSex.Vanilla) return "";
            if (!Attach(label)) return Texts.SexToken(mode, sex, false);
            bool herm = mode == SexMode.Hermaphrodite, female = sex == AnimalSex.Female;
            string color = herm ? "#CE9BFF" : female ? "#FF91CB" : "#76BEFF";
            string glyph = herm ? "zf_herm_020" : female ? "zf_female_020" : "zf_male_020";
            return " <color=" + color + "><sprite name=\"" + glyph + "\" tint=1></color>";
        }
    }

    /// <summary>
    /// Destroys the label's cloned sprite asset when the label's GameObject is destroyed.
    /// </summary>
    sealed class SexGlyphLifetime : MonoBehaviour
    {
        internal TMP_SpriteAsset Asset;
        void OnDestroy() { if (Asset) UnityEngine.Object.Destroy(Asset); }
    }
}
