/*
 * Draws female, male and hermaphrodite symbols into a runtime texture and exposes them as a
 * TextMeshPro sprite asset. Token returns rich-text markup for a sex and mode after Attach has set
 * up the label's sprite asset. Per-label instances sit in a weak table and are destroyed with the
 * label's GameObject by SexGlyphLifetime. Each glyph is rasterized from rings and line segments
 * with 3×3 supersampling for soft edges.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore;

namespace RenteNo;

// Generated at runtime. Each label gets its own copy of the atlas, which falls
// back to the label's previous sprite asset.
internal static class SexGlyphAtlas
{
	private static TMP_SpriteAsset atlas;
	private static readonly ConditionalWeakTable<TMP_Text, TMP_SpriteAsset> labels =
		new ConditionalWeakTable<TMP_Text, TMP_SpriteAsset>();

	internal static bool Attach(TMP_Text label)
	{
		if (!label || !label.font) return false;
		// A label seen before gets its instance back, even if another asset replaced it.
		if (labels.TryGetValue(label, out TMP_SpriteAsset existing)) { label.spriteAsset = existing; return true; }
		if (!atlas) Create();
		TMP_SpriteAsset instance = Object.Instantiate(atlas);
		instance.name = "ZF_Sex_LocalLabel";
		instance.fallbackSpriteAssets = new System.Collections.Generic.List<TMP_SpriteAsset>();
		if (label.spriteAsset) instance.fallbackSpriteAssets.Add(label.spriteAsset);
		// Lookup tables are rebuilt after the fallback list changes so sprite names resolve.
		instance.UpdateLookupTables();
		label.spriteAsset = instance;
		labels.Add(label, instance);
		label.gameObject.AddComponent<SexGlyphLifetime>().Asset = instance;
		return true;
	}

	private static float Segment(Vector2 p, Vector2 a, Vector2 b)
	{
		Vector2 ab = b - a;
		// The projection onto ab is clamped to 0..1, so points past either end measure to the
		// nearest endpoint.
		return Vector2.Distance(p, a + ab * Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude));
	}

	private static bool Shape(int index, Vector2 p)
	{
		// A point is inked when within 2.6 pixels of a ring's circumference or a segment, giving
		// strokes about 5.2 pixels wide.
		bool Ring(Vector2 c, float r) => Mathf.Abs(Vector2.Distance(p, c) - r) < 2.6f;
		bool Line(float x, float y, float X, float Y) => Segment(p, new Vector2(x, y), new Vector2(X, Y)) < 2.6f;
		// Glyph 0 is a ring with a cross below, glyph 1 a ring with an arrow to the upper right,
		// and any other index combines both plus an arrow to the upper left.
		if (index == 0) return Ring(new Vector2(32, 40), 13) || Line(32, 27, 32, 8) || Line(23, 16, 41, 16);
		if (index == 1) return Ring(new Vector2(25, 28), 13) || Line(35, 38, 52, 55) || Line(40, 55, 52, 55) || Line(52, 43, 52, 55);
		return Ring(new Vector2(29, 34), 11) || Line(29, 23, 29, 5) || Line(21, 12, 37, 12) ||
			Line(37, 42, 52, 57) || Line(42, 57, 52, 57) || Line(52, 47, 52, 57) ||
			Line(21, 42, 10, 53) || Line(10, 44, 10, 53) || Line(10, 53, 19, 53) || Line(13, 45, 20, 52);
	}

	internal static TMP_SpriteAsset Create()
	{
		if (atlas) return atlas;
		Texture2D texture = new Texture2D(192, 64, TextureFormat.RGBA32, false) { name = "ZF_Sex_Glyphs" };
		texture.filterMode = FilterMode.Bilinear;
		texture.wrapMode = TextureWrapMode.Clamp;
		// The three 64×64 glyphs sit side by side; pixel (x, y) of glyph g lands at y*192 + g*64 +
		// x.
		Color[] pixels = new Color[192 * 64];
		for (int glyph = 0; glyph < 3; glyph++)
			for (int y = 0; y < 64; y++)
				for (int x = 0; x < 64; x++)
				{
					float coverage = 0f;
					for (int yy = 0; yy < 3; yy++)
						for (int xx = 0; xx < 3; xx++)
							if (Shape(glyph, new Vector2(x + (xx + 0.5f) / 3f, y + (yy + 0.5f) / 3f))) coverage += 1f / 9f;
					pixels[y * 192 + glyph * 64 + x] = new Color(1f, 1f, 1f, coverage);
				}
		texture.SetPixels(pixels);
		texture.Apply();
		atlas = ScriptableObject.CreateInstance<TMP_SpriteAsset>();
		atlas.name = "ZF_Sex_020";
		atlas.spriteSheet = texture;
		AccessTools.Field(typeof(TMP_SpriteAsset), "m_Version").SetValue(atlas, "1.1.0");
		atlas.material = new Material(Shader.Find("TextMeshPro/Sprite")) { mainTexture = texture };
		atlas.spriteGlyphTable.Clear();
		atlas.spriteCharacterTable.Clear();
		for (int glyph = 0; glyph < 3; glyph++)
		{
			TMP_SpriteGlyph sprite = new TMP_SpriteGlyph((uint)glyph,
				new GlyphMetrics(64, 64, 0, 56, 64), new GlyphRect(glyph * 64, 0, 64, 64), 1f, 0);
			atlas.spriteGlyphTable.Add(sprite);
			// Characters and sprite names follow glyph order: female, male, hermaphrodite; Token
			// uses these names.
			atlas.spriteCharacterTable.Add(new TMP_SpriteCharacter((uint)(new[] { '♀', '♂', '⚧' }[glyph]), atlas, sprite)
			{ name = new[] { "zf_female_020", "zf_male_020", "zf_herm_020" }[glyph], scale = 1f });
		}
		atlas.UpdateLookupTables();
		return atlas;
	}

	internal static string Token(SexMode mode, AnimalSex sex, TMP_Text label)
	{
		// No token when the mode is None or the sex is unknown.
		if (mode == SexMode.None || sex == AnimalSex.Unknown) return "";
		// Without a usable label font, the text form from Texts.SexToken is returned.
		if (!Attach(label)) return Texts.SexToken(mode, sex, false);
		bool herm = mode == SexMode.Hermaphrodite, female = sex == AnimalSex.Female;
		return " <color=" + (herm ? "#CE9BFF" : female ? "#FF91CB" : "#76BEFF") + "><sprite name=\"" +
			(herm ? "zf_herm_020" : female ? "zf_female_020" : "zf_male_020") + "\" tint=1></color>";
	}
}

internal sealed class SexGlyphLifetime : MonoBehaviour
{
	internal TMP_SpriteAsset Asset;
	private void OnDestroy() { if (Asset) Destroy(Asset); }
}
