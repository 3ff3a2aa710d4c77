using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using Jotunn.Managers;

namespace RenteNo;

/// <summary>
/// Strongly typed localisation facade for the complete mod. English and French literals are committed translation sources;
/// every other language is read from the committed catalogue with an English fallback.
/// </summary>
internal static class Texts
{
    /// <summary>The single committed English↔French registry, shared with live validation, proof and translators.</summary>
    internal static readonly TranslationCatalog Catalog = new(language =>
        typeof(Texts).Assembly.GetManifestResourceStream("Ellavex.Translations." + language + ".json"));

    internal static string Language { get; private set; } = "English";

    /// <summary>Recomputes the cached language name; called at registration and on every language change.</summary>
    internal static void Refresh() => Language = TranslationCatalog.LanguageName(Localization.instance?.GetSelectedLanguage());

    /// <summary>Selects between the committed French and English literals for the active game language.</summary>
    internal static string T(string french, string english) => Catalog.Pair(Language, french, english);

    /// <summary>A predefined message together with its required formatting arguments.</summary>
    internal static string Format(string french, string english, params object[] args) =>
        string.Format(CultureInfo.CurrentCulture, T(french, english), args);

    /// <summary>The wire encoding the server really stores — each player resolves it into their own language at display time.</summary>
    internal static string Wire(string french, string english, params object[] args) =>
        LocalizedNotice.Encode(french, english, args);

    /// <summary>Resolves a possibly encoded notice for the local player; plain older notices pass through unchanged.</summary>
    internal static string Resolve(string value) => LocalizedNotice.Resolve(value, Catalog, Language);

    /// <summary>Wraps a rejection message as a localisable notice.</summary>
    internal static string ErrorNotice(string error)
    {
        // Food-prefab rejections are matched by their exact English prefix, compared ordinally, so
        // the prefab id after it can become the argument of a notice each player reads in their
        // own language.
        if (error.StartsWith("Unknown food prefab: ", StringComparison.Ordinal))
            return Wire("Identifiant de nourriture inconnu : {0}", "Unknown food prefab: {0}",
                error.Substring("Unknown food prefab: ".Length));
        // Built directly rather than through Wire so the notice can carry localizeError. The whole
        // rejection text travels as its only argument.
        return "ZF_TEXT052:" + PresetJson.ToJson(new LocalizedNotice
        {
            english = "Operation refused: {0}",
            french = "Opération refusée : {0}",
            arguments = new[] { error },
            localizeError = true,
        }, false);
    }

    /// <summary>Natural remaining-time phrase; zero or negative totals read as imminent.</summary>
    internal static string Remaining(double seconds)
    {
        if (seconds <= 0) return T("Naissance imminente", "Birth imminent");
        if (seconds < 60) return T("Moins d’une minute", "Less than a minute");
        // Minutes round up, so 61 s reads "2 min" and 3599 s becomes 60 minutes, which falls
        // through to "1 h 00 min" instead of "60 min".
        int minutes = (int)System.Math.Ceiling(seconds / 60.0);
        if (minutes < 60) return Format("{0} min", "{0} min", minutes);
        return Format("{0} h {1:00} min", "{0} h {1:00} min", minutes / 60, minutes % 60);
    }

    /// <summary>Selection-menu token for a creature sex after the heart/symbol and language-aware word are resolved.</summary>
    internal static string SexToken(SexMode mode, AnimalSex sex, bool glyph) =>
        BreedingText.Token(mode, sex, glyph, false).Replace(">Female</color>", ">" + T("Femelle", "Female") + "</color>")
            .Replace(">Male</color>", ">" + T("Mâle", "Male") + "</color>");

    /// <summary>A bound control as the player recognises it — its language's key name, not a binding path.</summary>
    internal static string Key(string action) => Localization.instance == null ? action : Localization.instance.Localize("$KEY_" + action);

    /// <summary>Resolves a core Valheim token (e.g. "$menu_controlls") through the client's own localisation table.</summary>
    internal static string L(string token) => Localization.instance == null ? token : Localization.instance.Localize(token);

    /// <summary>
    /// Hooks language changes and adds every language row from the committed catalogue as a translation of the item,
    /// tool and tier labels.
    /// </summary>
    internal static void Register()
    {
        // Language is set before the first lookup. The same method group is subscribed here and
        // unsubscribed in Dispose, so the handler is removed cleanly.
        Refresh();
        Localization.OnLanguageChange += Refresh;
        MountPortraits.NonLatinGlyph = MapLetterGlyph.Mask;
        var localisation = LocalizationManager.Instance.GetLocalization();
        foreach (var language in TranslationCatalog.Languages)
        {
            // AddTranslation takes the language by ref and a foreach variable cannot be passed by
            // ref, so it is copied to a local first.
            var name = language;
            var table = new Dictionary<string, string>
            {
                ["zf_taming_tool"] = Catalog.Get(name, "Taming staff"), ["zf_taming_diet"] = Catalog.Get(name, "Food:"),
                ["zf_food_ai"] = Catalog.Get(name, "Food taming requires a compatible creature AI."),
                ["zf_food_config"] = Catalog.Get(name, "Set its food and taming time in Reference → Food taming."),
                ["zf_mount_config"] = Catalog.Get(name, "Choose Riding → Allow in Reference. The creature needs a compatible saddle attachment."),
            };
            // One row per TierNames index. Dictionary.Add throws on a duplicate, so TierWord must
            // give distinct keys that differ from the five fixed keys above.
            for (int tier = 0; tier < StandaloneMounts.TierNames.Length; tier++)
                table.Add(StandaloneMounts.TierWord(tier), Catalog.Get(name, StandaloneMounts.TierNames[tier]));
            localisation.AddTranslation(ref name, table);
        }
        // English and French get their committed literals directly. The later loop skips both
        // languages so these literals are not replaced by catalogue lookups.
        var english = "English";
        localisation.AddTranslation(ref english, new Dictionary<string, string>
        {
            ["zf_bear_saddle"] = "Makeshift saddle",
            ["zf_bear_saddle_description"] = "A reinforced saddle with 27 styles for horizontal adult mounts authorized by the server.",
            ["zf_back_carrier"] = "Rider carrier",
            ["zf_back_carrier_desc"] = "A shaped wooden, leather and canvas carrier for an authorized upright mount. Choose from 19 styles; equipped saddlebags attach to its backrest. Uses the makeshift saddle recipe and F9 placement controls.",
            ["zf_bear_cub"] = "Bear cub",
            ["zf_hare_baby"] = "Leveret",
            ["zf_doe"] = "Doe",
            ["zf_stag"] = "Stag",
            ["zf_mount_packs"] = "Saddlebags",
            ["zf_mount_packs_desc"] = "A pair of leather bags for an authorized, saddled adult mount. Use on the mount to equip, then use the configured inventory shortcut (TAB by default). Recovered bags retain their contents.",
        });
        var french = "French";
        localisation.AddTranslation(ref french, new Dictionary<string, string>
        {
            ["zf_bear_saddle"] = "Selle de fortune",
            ["zf_bear_saddle_description"] = "Selle renforcée en 27 styles pour les montures adultes horizontales autorisées par le serveur.",
            ["zf_back_carrier"] = "Porte-cavalier dorsal",
            ["zf_back_carrier_desc"] = "Porte-cavalier galbé en bois, cuir et toile pour une monture bipède autorisée. 19 styles ; les sacoches équipées se fixent au dossier. Même recette que la selle de fortune ; réglages dans F9.",
            ["zf_bear_cub"] = "Ourson",
            ["zf_hare_baby"] = "Levreau",
            ["zf_doe"] = "Biche",
            ["zf_stag"] = "Cerf",
            ["zf_mount_packs"] = "Sacoches",
            ["zf_mount_packs_desc"] = "Une paire de sacoches en cuir pour une monture adulte autorisée et sellée. Utiliser sur la monture pour équiper, puis le raccourci d’inventaire configuré (TAB par défaut). Les sacoches récupérées conservent leur contenu.",
        });
        foreach (var language in TranslationCatalog.Languages)
        {
            var name = language;
            if (name is "English" or "French") continue;
            localisation.AddTranslation(ref name, new Dictionary<string, string>
            {
                ["zf_bear_saddle"] = Catalog.Get(name, "Makeshift saddle"),
                ["zf_bear_saddle_description"] = Catalog.Get(name, "A reinforced saddle with 27 styles for horizontal adult mounts authorized by the server."),
                ["zf_back_carrier"] = Catalog.Get(name, "Rider carrier"),
                ["zf_back_carrier_desc"] = Catalog.Get(name, "A shaped wooden, leather and canvas carrier for an authorized upright mount. Choose from 19 styles; equipped saddlebags attach to its backrest. Uses the makeshift saddle recipe and F9 placement controls."),
                ["zf_bear_cub"] = Catalog.Get(name, "Bear cub"),
                ["zf_hare_baby"] = Catalog.Get(name, "Leveret"),
                ["zf_doe"] = Catalog.Get(name, "Doe"),
                ["zf_stag"] = Catalog.Get(name, "Stag"),
                ["zf_mount_packs"] = Catalog.Get(name, "Saddlebags"),
                ["zf_mount_packs_desc"] = Catalog.Get(name, "A pair of leather bags for an authorized, saddled adult mount. Use on the mount to equip, then use the configured inventory shortcut (TAB by default). Recovered bags retain their contents."),
            });
        }
    }

    /// <summary>Undoes <see cref="Register"/> and releases the menu fonts.</summary>
    internal static void Dispose()
    {
        // Reverses Register in the same terms: the handler comes off and the glyph hook is
        // cleared.
        Localization.OnLanguageChange -= Refresh;
        MountPortraits.NonLatinGlyph = null;
        MenuFonts.Dispose();
    }
}

/// <summary>
/// Immutable committed localisation catalogue. English literals are its keys; every other language falls back to English
/// for any row that is missing or whose placeholders and markup differ.
/// </summary>
internal sealed class TranslationCatalog
{
    /// <summary>Supported picker languages in first-party project order.</summary>
    internal static readonly string[] Languages = { "English", "French", "Russian", "Chinese", "German", "Spanish" };
    /// <summary>
    /// Maps language to (key → text). After construction, every language in Languages holds every
    /// English key, so the indexer in Get cannot miss for them.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, string>> values = new(StringComparer.Ordinal);
    /// <summary>
    /// Reverse map from English text to key. If two keys share the same English text, the one
    /// enumerated last wins.
    /// </summary>
    private readonly Dictionary<string, string> keys = new(StringComparer.Ordinal);
    internal TranslationCatalog(Func<string, Stream?> resource)
    {
        // English is read outside the try, so a malformed English file throws out of the
        // constructor and fails initialisation of Texts.Catalog.
        var english = Read(resource("English"));
        values["English"] = english;
        foreach (var kv in english) keys[kv.Value] = kv.Key;
        foreach (var language in Languages.Skip(1))
        {
            // A missing, partial, invalid or placeholder-changing row cannot throw or change formatting. Exact-matching
            // values are retained and the impacted remainder is English.
            Dictionary<string, string> committed;
            // Only SerializationException is absorbed. Any other exception from opening or reading
            // a language file still propagates.
            try { committed = Read(resource(language)); }
            catch (SerializationException) { committed = new Dictionary<string, string>(); }
            // Each row is checked on its own, so one bad row falls back to English without
            // discarding the valid rows around it.
            foreach (var kv in english) if (!committed.TryGetValue(kv.Key, out var text) || !Usable(text, kv.Value)) committed[kv.Key] = kv.Value;
            values[language] = committed;
        }
    }

    /// <summary>
    /// Canonical names match case-sensitively first. Anything else is trimmed and lowercased, so "
    /// FR " gives French, while "fr-CA", null or any unlisted value gives English.
    /// </summary>
    internal static string LanguageName(string? value) => value switch
    {
        "English" or "French" or "Russian" or "Chinese" or "German" or "Spanish" => value,
        _ => (value ?? "").Trim().ToLowerInvariant() switch
        {
            "french" or "fr" => "French",
            "german" or "de" or "de-de" or "de-at" or "de-ch" => "German",
            "es-419" or "es" or "es-es" or "es-mx" or "spanish" => "Spanish",
            "ru" or "russian" => "Russian",
            "zh" or "zh-cn" or "chinese" or "zh-hans" or "chinese_simplified" or "chinese (simplified)" => "Chinese",
            _ => "English"
        }
    };

    private static Dictionary<string, string> Read(Stream? stream)
    {
        // A missing resource yields an empty table. For English this leaves keys empty, and then
        // Get returns every input unchanged.
        if (stream == null) return new();
        using (stream)
        {
            // The simple dictionary format reads a flat JSON object of "key": "text" pairs rather
            // than a list of Key/Value records.
            var serializer = new DataContractJsonSerializer(typeof(Dictionary<string, string>),
                new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
            return serializer.ReadObject(stream) is Dictionary<string, string> value ? value : new();
        }
    }
    /// <summary>
    /// Placeholders (with their format specifiers), color tags and b/i tags are sorted before
    /// joining. Word order may differ between languages, but the set must match: "{1} de {0}" and
    /// "{0} of {1}" both give "{0}|{1}".
    /// </summary>
    private static string Signature(string text) =>
        string.Join("|", System.Text.RegularExpressions.Regex
            .Matches(text, @"\{[0-9]+(?:[^{}]*)\}|</?color(?:=[^>]*)?>|</?[bi]>").Cast<System.Text.RegularExpressions.Match>()
            .Select(m => m.Value).OrderBy(s => s, StringComparer.Ordinal));

    internal static bool Usable(string text, string reference) {
        if (string.IsNullOrWhiteSpace(text) || Signature(text) != Signature(reference)) return false;
        // A trial format with 16 null arguments catches brace errors the regex misses. Any
        // placeholder index of 16 or more throws, so that row is rejected.
        try { _ = string.Format(CultureInfo.InvariantCulture, text, new object[16]); return true; }
        catch (FormatException) { return false; }
    }
    /// <summary>
    /// Text that is not an English row comes back as given, and an unrecognised language name reads
    /// as English.
    /// </summary>
    internal string Get(string language, string english) =>
        keys.TryGetValue(english, out var key) ? values[LanguageName(language)][key] : english;

    /// <summary>
    /// French always uses the caller's literal and never the catalogue.
    /// </summary>
    internal string Pair(string language, string french, string english) =>
        LanguageName(language) == "French" ? french : Get(language, english);

    internal string Format(string language, string english, params object[] args) =>
        string.Format(CultureInfo.CurrentCulture, Get(language, english), args);

    internal int Count => keys.Count;
}
