using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RenteNo;

/// <summary>
/// Picks an IMGUI font per language that actually has its glyphs, owning and destroying any OS
/// fonts it creates.
/// </summary>
internal static class MenuFonts
{
    private static readonly Dictionary<string, Font> fonts = new Dictionary<string, Font>();
    private static readonly Dictionary<string, float> retryAfter =
        new Dictionary<string, float>();
    private static readonly Dictionary<int, Font> originals = new Dictionary<int, Font>();
    private static readonly List<Font> owned = new List<Font>();
    private static readonly HashSet<string> warned = new HashSet<string>();

    // Sample letters a font must have to be used for the language.
    private static string Probe(string language) =>
        language == "Russian" ? "ЯяЖжЁёЙйДдЮюЫы" :
        language == "Chinese" ? "中文驯服骑手鞍包收藏预设" :
        // Accented Latin letters used by both supported catalogues.
        "éèêàùçœÉ";

    private static bool Supports(Font font, string language) =>
        font && Probe(language).All(font.HasCharacter);

    internal static Font Resolve(Font fallback)
    {
        string language = Texts.Language;
        if (fonts.TryGetValue(language, out Font cached) && cached) return cached;
        // After a failed search the fallback is returned for 5 seconds instead of scanning OS
        // fonts every frame.
        if (retryAfter.TryGetValue(language, out float blockedUntil) &&
            Time.unscaledTime < blockedUntil) return fallback;
        // Keep the game's own face whenever it already has the language's
        // glyphs; OS fonts are used only for real gaps.
        if (Supports(fallback, language))
            return fonts[language] = fallback;

        // Reuse any already loaded font that covers the language before
        // creating one from the OS.
        var loaded = Resources.FindObjectsOfTypeAll<Font>()
            .FirstOrDefault(f => Supports(f, language));
        if (!loaded)
        {
            // Preferred family names in order; only ones the OS reports as installed are tried.
            string[] wanted = language == "Chinese"
                ? new[] { "Microsoft YaHei UI", "Microsoft YaHei", "Noto Sans CJK SC", "Noto Sans SC",
                    "PingFang SC", "WenQuanYi Zen Hei", "SimHei", "SimSun", "Arial Unicode MS" }
                : new[] { "Arial", "Segoe UI", "Noto Sans", "DejaVu Sans", "Liberation Sans" };
            string[] installed = Font.GetOSInstalledFontNames();
            foreach (string name in wanted.Where(p => installed.Any(n =>
                string.Equals(n, p, System.StringComparison.OrdinalIgnoreCase))))
            {
                Font candidate = Font.CreateDynamicFontFromOSFont(name, 16);
                if (Supports(candidate, language))
                {
                    candidate.hideFlags = HideFlags.HideAndDontSave;
                    candidate.name = "RenteNo " + language; owned.Add(candidate);
                    loaded = candidate; break;
                }
                // Candidates missing the probe letters are destroyed at once, so only kept fonts
                // stay in the owned list.
                if (candidate) Object.Destroy(candidate);
            }
        }
        if (loaded) fonts[language] = loaded;
        else
        {
            retryAfter[language] = Time.unscaledTime + 5f;
            // The missing-font notice is logged once per language until Dispose.
            if (warned.Add(language)) Plugin.Info("No IMGUI font covers " + language +
                ". Install Noto Sans / Noto Sans CJK SC and reopen the menu; game language selection is unchanged.");
        }
        return loaded ? loaded : fallback;
    }

    internal static void Apply(GUISkin skin)
    {
        // The skin's first font is remembered by instance id so later calls resolve from it, not
        // from an earlier replacement.
        if (!originals.TryGetValue(skin.GetInstanceID(), out Font def))
            originals[skin.GetInstanceID()] = def = skin.font;
        Font replacement = Resolve(def);
        if (!replacement) return;
        skin.font = replacement;
        // The skin's global font alone does not reach styles that name their
        // own font, so every built-in and custom style is set as well.
        foreach (var style in new[] { skin.label, skin.button, skin.box, skin.window,
                     skin.toggle, skin.textField, skin.textArea })
            style.font = replacement;
        foreach (GUIStyle style in skin.customStyles)
            style.font = replacement;
    }

    internal static void Apply(GUIStyle style)
    {
        Font replacement = Resolve(style.font ? style.font : GUI.skin.font);
        if (replacement)
            style.font = replacement;
    }

    // Destroy the fonts created here and forget every cached choice.
    internal static void Dispose()
    {
        foreach (Font font in owned) if (font) Object.Destroy(font);
        owned.Clear(); fonts.Clear(); originals.Clear(); retryAfter.Clear();
        warned.Clear();
    }
}
