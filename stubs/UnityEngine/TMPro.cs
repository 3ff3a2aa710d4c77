// Stand-in of TextMesh Pro (TMPro, part of the UnityEngine stand-in assembly): text components with a text
// parser that fills textInfo (characters and <sprite> tags resolved through sprite assets and their fallbacks,
// simple fixed-advance geometry), font and sprite assets with lookup tables.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264, TopFlush = 272, TopGeoAligned = 288,
        Left = 513, Center = 514, Right = 516, Justified = 520, Flush = 528, CenterGeoAligned = 544,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BottomJustified = 1032,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196, Converted = 65535
    }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
    public enum TMP_TextElementType { Character, Sprite }

    public static class TMP_Settings
    {
        /// <summary>
        /// Unlike TextMesh Pro, where the default sprite asset is read from the TMP Settings asset
        /// and has no setter, this stub's value is set directly and starts as null.
        /// </summary>
        public static TMP_SpriteAsset defaultSpriteAsset { get; set; }
    }

    public abstract class TMP_Asset : ScriptableObject
    {
        public Material material { get; set; }
    }

    public class TMP_TextElement
    {
        public TMP_TextElementType elementType { get; protected set; }
        public uint unicode { get; set; }
        public TMP_Asset textAsset { get; set; }
        public Glyph glyph { get; set; }
        public uint glyphIndex { get; set; }
        public float scale { get; set; } = 1f;
    }

    public class TMP_Character : TMP_TextElement
    {
        public TMP_Character() { elementType = TMP_TextElementType.Character; }
        public TMP_Character(uint unicode, Glyph glyph) : this() { this.unicode = unicode; this.glyph = glyph; glyphIndex = glyph?.index ?? 0; }
    }

    public class TMP_SpriteGlyph : Glyph
    {
        public TMP_SpriteGlyph() { }
        public TMP_SpriteGlyph(uint index, GlyphMetrics metrics, GlyphRect glyphRect, float scale, int atlasIndex) : base(index, metrics, glyphRect, scale, atlasIndex) { }
    }

    public class TMP_SpriteCharacter : TMP_TextElement
    {
        public string name { get; set; } = "";
        public int hashCode => TMP_TextUtilities.GetSimpleHashCode(name);
        public TMP_SpriteCharacter() { elementType = TMP_TextElementType.Sprite; }
        public TMP_SpriteCharacter(uint unicode, TMP_SpriteGlyph glyph) : this() { this.unicode = unicode; this.glyph = glyph; glyphIndex = glyph?.index ?? 0; }
        public TMP_SpriteCharacter(uint unicode, TMP_SpriteAsset spriteAsset, TMP_SpriteGlyph glyph) : this(unicode, glyph) { textAsset = spriteAsset; }
    }

    public static class TMP_TextUtilities
    {
        public static int GetSimpleHashCode(string s)
        {
            int h = 0;
            foreach (char c in s ?? "") h = ((h << 5) + h) ^ c;
            return h;
        }
    }

    public class TMP_SpriteAsset : TMP_Asset
    {
        Dictionary<int, int> m_NameLookup = new();
        Dictionary<uint, int> m_UnicodeLookup = new();
        Dictionary<uint, int> m_GlyphLookup = new();
        public Texture spriteSheet { get; set; }
        public List<TMP_SpriteCharacter> spriteCharacterTable { get; set; } = new();
        public List<TMP_SpriteGlyph> spriteGlyphTable { get; set; } = new();
        public List<TMP_SpriteAsset> fallbackSpriteAssets { get; set; } = new();
        string m_Version = "1.1.0";

        public void UpdateLookupTables()
        {
            m_GlyphLookup = new Dictionary<uint, int>();
            for (int i = 0; i < spriteGlyphTable.Count; i++) m_GlyphLookup[spriteGlyphTable[i].index] = i;
            m_NameLookup = new Dictionary<int, int>();
            m_UnicodeLookup = new Dictionary<uint, int>();
            for (int i = 0; i < spriteCharacterTable.Count; i++)
            {
                TMP_SpriteCharacter c = spriteCharacterTable[i];
                c.textAsset ??= this;
                if (c.glyph == null && m_GlyphLookup.TryGetValue(c.glyphIndex, out int g)) c.glyph = spriteGlyphTable[g];
                m_NameLookup[c.hashCode] = i;
                if (c.unicode != 0 && c.unicode != 0xFFFE) m_UnicodeLookup[c.unicode] = i;
            }
        }
        public int GetSpriteIndexFromHashcode(int hashCode) => m_NameLookup.TryGetValue(hashCode, out int i) ? i : -1;
        public int GetSpriteIndexFromName(string name) => GetSpriteIndexFromHashcode(TMP_TextUtilities.GetSimpleHashCode(name));

        internal TMP_SpriteCharacter Resolve(Func<TMP_SpriteAsset, int> find, HashSet<TMP_SpriteAsset> seen)
        {
            if (!seen.Add(this)) return null;
            int i = find(this);
            if (i >= 0 && i < spriteCharacterTable.Count) return spriteCharacterTable[i];
            foreach (TMP_SpriteAsset f in fallbackSpriteAssets ?? new List<TMP_SpriteAsset>())
            {
                if (!f) continue;
                TMP_SpriteCharacter r = f.Resolve(find, seen);
                if (r != null) return r;
            }
            return null;
        }
    }

    public class TMP_FontAsset : TMP_Asset
    {
        public Font sourceFontFile { get; set; }
        public List<TMP_FontAsset> fallbackFontAssetTable { get; set; } = new();
        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false)
        {
            // TextMesh Pro looks the character up in the font asset's character table. Without a
            // source font file, this stub reports any non-control character below 0x250 as
            // present.
            if (sourceFontFile != null ? sourceFontFile.HasCharacter(character) : character < 0x250 && !char.IsControl(character)) return true;
            return searchFallbacks && fallbackFontAssetTable.Any(f => f && f != this && f.HasCharacter(character, false, tryAddCharacter));
        }
    }

    public struct TMP_CharacterInfo
    {
        public TMP_TextElementType elementType;
        public TMP_TextElement textElement;
        public bool isVisible;
        public float scale;
        public Vector3 bottomLeft, topRight;
        public Color32 color;
    }

    public class TMP_TextInfo
    {
        public int characterCount, spriteCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[8];
        public TMP_TextInfo() { }
        public void Clear() { characterCount = spriteCount = 0; }
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        string m_Text = "";
        TMP_TextInfo m_TextInfo;
        bool m_Dirty = true;
        public virtual string text { get => m_Text; set { m_Text = value ?? ""; m_Dirty = true; havePropertiesChanged = true; } }
        public TMP_FontAsset font { get; set; }
        public virtual Material fontSharedMaterial { get => m_SharedMaterial ?? font?.material; set => m_SharedMaterial = value; }
        Material m_SharedMaterial;
        /// <summary>
        /// TextMesh Pro makes an instance copy of the material when fontMaterial is read. Here it
        /// returns the shared material, and setting it replaces the shared one.
        /// </summary>
        public virtual Material fontMaterial { get => fontSharedMaterial; set => fontSharedMaterial = value; }
        public TMP_SpriteAsset spriteAsset { get => m_SpriteAsset; set { m_SpriteAsset = value; m_Dirty = true; } }
        TMP_SpriteAsset m_SpriteAsset;
        public float fontSize { get => m_FontSize; set { m_FontSize = value; m_Dirty = true; } }
        float m_FontSize = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        /// <summary>
        /// Parse ignores alignment, overflow mode, auto sizing and maxVisibleLines. In TextMesh Pro
        /// these change the layout.
        /// </summary>
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public int maxVisibleCharacters { get => m_MaxChars; set { m_MaxChars = value; m_Dirty = true; } }
        int m_MaxChars = 99999;
        public int maxVisibleLines { get; set; } = 99999;
        public bool havePropertiesChanged { get; set; }
        public new RectTransform rectTransform => transform as RectTransform;
        /// <summary>
        /// Reading textInfo here reparses whenever text, sprite asset, font size or
        /// maxVisibleCharacters changed. In TextMesh Pro it is only refreshed by a mesh update such
        /// as ForceMeshUpdate.
        /// </summary>
        public TMP_TextInfo textInfo { get { if (m_Dirty || m_TextInfo == null) Parse(); return m_TextInfo; } }
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { if (ignoreActiveState || isActiveAndEnabled || forceTextReparsing) Parse(); }

        static readonly Regex s_Tag = new(@"<(/?)([a-zA-Z\-]+)(?:=(""[^""]*""|[^\s>]*))?([^>]*)>", RegexOptions.Compiled);

        void Parse()
        {
            m_Dirty = false;
            var info = m_TextInfo ?? new TMP_TextInfo();
            info.Clear();
            var list = new List<TMP_CharacterInfo>();
            string s = m_Text ?? "";
            float x = 0f, size = Math.Max(1f, fontSize), line = 0;
            Color32 col = color;
            for (int i = 0; i < s.Length; i++)
            {
                if (richText && s[i] == '<')
                {
                    Match m = s_Tag.Match(s, i);
                    if (m.Success && m.Index == i)
                    {
                        string tag = m.Groups[2].Value.ToLowerInvariant();
                        if (tag == "sprite" && m.Groups[1].Value == "")
                        {
                            TMP_SpriteCharacter sc = ResolveSprite(m.Groups[3].Value.Trim('"'), m.Groups[4].Value);
                            if (sc != null)
                            {
                                float sw = size * (sc.glyph != null && sc.glyph.metrics.height > 0 ? sc.glyph.metrics.width / sc.glyph.metrics.height : 1f) * sc.scale;
                                list.Add(new TMP_CharacterInfo
                                {
                                    elementType = TMP_TextElementType.Sprite, textElement = sc, isVisible = true, scale = sc.scale, color = col,
                                    bottomLeft = new Vector3(x, -size * 0.2f - line * size * 1.2f), topRight = new Vector3(x + sw, size * 0.8f - line * size * 1.2f)
                                });
                                x += sw;
                                info.spriteCount++;
                            }
                        }
                        else if (tag == "br") { x = 0f; line++; }
                        else if (tag == "color" && m.Groups[1].Value == "" && ColorUtility.TryParseHtmlString(m.Groups[3].Value.Trim('"'), out Color c)) col = c;
                        else if (tag == "color" && m.Groups[1].Value == "/") col = color;
                        // Every tag that matches the pattern is dropped, including unknown ones.
                        // TextMesh Pro shows unrecognized tags as literal text.
                        i += m.Length - 1;
                        continue;
                    }
                }
                char ch = s[i];
                if (ch == '\n') { x = 0f; line++; }
                // Unlike TextMesh Pro, no glyph metrics, kerning or wrapping are used. Each
                // character advances a fixed 0.55 × size, and lines step 1.2 × size. For example,
                // size 36 gives an advance of 19.8 and a line step of 43.2.
                float w = ch == '\n' ? 0f : size * 0.55f;
                bool visible = !char.IsWhiteSpace(ch) && (font == null || font.HasCharacter(ch, true));
                list.Add(new TMP_CharacterInfo
                {
                    elementType = TMP_TextElementType.Character, textElement = new TMP_Character(ch, null) { textAsset = font },
                    isVisible = visible, scale = 1f, color = col,
                    bottomLeft = new Vector3(x, -size * 0.2f - line * size * 1.2f), topRight = new Vector3(x + w, size * 0.8f - line * size * 1.2f)
                });
                x += w;
            }
            for (int k = 0; k < list.Count; k++)
                if (k >= maxVisibleCharacters) { var c = list[k]; c.isVisible = false; list[k] = c; }
            info.characterCount = list.Count;
            info.characterInfo = list.Count > 0 ? list.ToArray() : new TMP_CharacterInfo[8];
            m_TextInfo = info;
        }

        TMP_SpriteCharacter ResolveSprite(string value, string attrs)
        {
            string name = null;
            int index = -1;
            Match nm = Regex.Match(attrs ?? "", @"name=""?([^""\s>]+)""?");
            Match im = Regex.Match(attrs ?? "", @"index=""?(\d+)""?");
            if (nm.Success) name = nm.Groups[1].Value;
            else if (im.Success) index = int.Parse(im.Groups[1].Value, CultureInfo.InvariantCulture);
            else if (!string.IsNullOrEmpty(value) && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)) index = n;
            TMP_SpriteAsset asset = m_SpriteAsset ? m_SpriteAsset : TMP_Settings.defaultSpriteAsset;
            if (!asset) return null;
            if (name != null) return asset.Resolve(a => a.GetSpriteIndexFromName(name), new HashSet<TMP_SpriteAsset>());
            if (index >= 0) return index < asset.spriteCharacterTable.Count ? asset.spriteCharacterTable[index] : null;
            return null;
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
    public class TextMeshPro : TMP_Text
    {
    }

}
