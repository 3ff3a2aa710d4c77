/*
 * Supplies the plugin's user-facing text in English, French, Russian and Chinese.
 * TranslationCatalog loads English key/value JSON from embedded resources and keeps a reverse map
 * from English text to key. It fills the other languages with entries that pass a placeholder and
 * markup check, falling back to English. Texts tracks the game's selected language, takes French
 * text from literals and looks other languages up by their English text. It also formats durations
 * and sex labels and registers item names with the Jotunn localization. Register subscribes to
 * language changes, and Dispose removes that subscription.
 */
namespace RenteNo
{
    using System;
    using System.Globalization;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Json;
    using Jotunn.Entities;
    using Jotunn.Managers;

    // Forced switching follows the selected language.
    internal static class Texts
    {
        /// <summary>
        /// Built once when the type loads; each language file is a resource named after the
        /// language, and a missing resource becomes an empty table.
        /// </summary>
        internal static readonly TranslationCatalog Catalog = new(name => typeof(Texts).Assembly.GetManifestResourceStream("Ellavex.Translations." + name + ".json"));
        internal static string Language { get; private set; } = "English";

        internal static void Refresh() => Language = TranslationCatalog.LanguageName(Localization.instance?.GetSelectedLanguage());
        /// <summary>
        /// French comes from the literal. Every other language looks up the English literal in the
        /// catalog, which returns it unchanged when it is not a catalog value.
        /// </summary>
        internal static string T(string french, string english) => Catalog.Pair(Language, french, english);
        internal static string Format(string french, string english, params object[] args) =>
            string.Format(CultureInfo.CurrentCulture, T(french, english), args);

        internal static string Wire(string french, string english, params object[] args) => LocalizedNotice.Encode(french, english, args);
        internal static string Resolve(string value) => LocalizedNotice.Resolve(value, Catalog, Language);
        /// <summary>
        /// The JSON notice carries both language templates and the error as its only argument,
        /// behind a fixed prefix.
        /// </summary>
        internal static string ErrorNotice(string error) => "ZF_TEXT052:" + PresetJson.ToJson(new LocalizedNotice
        {
            english = "Operation refused: {0}",
            french = "Opération refusée : {0}",
            arguments = [error],
            localizeError = true
        }, false);

        internal static string Remaining(double seconds)
        {
            if (seconds <= 0) return T("Naissance imminente", "Birth imminent");
            if (seconds < 60) return T("Moins d’une minute", "Less than a minute");
            // Minutes round up, so 61 seconds shows 2 min and 3661 seconds gives 62 minutes, shown
            // as 1 h 02 min; the templates are the same in both languages.
            int minutes = (int)Math.Ceiling(seconds / 60), hours = minutes / 60;
            return hours > 0 ? Format("{0} h {1:00} min", "{0} h {1:00} min", hours, minutes % 60)
                : Format("{0} min", "{0} min", minutes);
        }

        /// <summary>
        /// Only the English words inside colour tags are replaced, so the colour markup and any
        /// glyph stay as BreedingText produced them.
        /// </summary>
        internal static string SexToken(SexMode mode, AnimalSex sex, bool glyph) =>
            BreedingText.Token(mode, sex, glyph).Replace(">Female</color>", ">" + T("Femelle", "Female") + "</color>")
                .Replace(">Male</color>", ">" + T("Mâle", "Male") + "</color>");

        /// <summary>
        /// Without a Localization instance, the raw action name is returned instead of a key label.
        /// </summary>
        internal static string Key(string action) => Localization.instance != null ? Localization.instance.Localize("$KEY_" + action) : action;

        internal static string L(string token) => Localization.instance != null ? Localization.instance.Localize(token) : token;

        internal static void Register()
        {
            // Refresh runs before subscribing so Language is correct even if no change event ever
            // fires.
            Refresh();
            Localization.OnLanguageChange += Refresh;
            MountPortraits.NonLatinGlyph = MapLetterGlyph.Mask;
            CustomLocalization localization = LocalizationManager.Instance.GetLocalization();
            // AddTranslation takes the language by ref, so a local copy is passed rather than a
            // literal.
            string selected = "English";
            localization.AddTranslation(ref selected, new System.Collections.Generic.Dictionary<string, string>
            {
                ["zf_bear_saddle"] = "Makeshift saddle",
                ["zf_bear_saddle_description"] = "A reinforced saddle with nineteen styles for horizontal adult mounts authorized by the server.",
                ["zf_back_carrier"] = "Rider carrier",
                ["zf_back_carrier_desc"] = "A shaped wooden, leather and canvas carrier for an authorized upright mount. Choose from 19 styles; equipped saddlebags attach to its backrest. Uses the makeshift saddle recipe and F9 placement controls.",
                ["zf_bear_cub"] = "Bear cub",
                ["zf_hare_baby"] = "Leveret",
                ["zf_doe"] = "Doe",
                ["zf_stag"] = "Stag",
                ["zf_mount_packs"] = "Saddlebags",
                ["zf_mount_packs_desc"] = "A pair of leather bags for an authorized, saddled adult mount. Use on the mount to equip, then use the configured inventory shortcut (TAB by default). Recovered bags retain their contents."
            });
            string selected2 = "French";
            localization.AddTranslation(ref selected2, new System.Collections.Generic.Dictionary<string, string>
            {
                ["zf_bear_saddle"] = "Selle de fortune",
                ["zf_bear_saddle_description"] = "Selle renforcée en dix-neuf styles pour les montures adultes horizontales autorisées par le serveur.",
                ["zf_back_carrier"] = "Porte-cavalier dorsal",
                ["zf_back_carrier_desc"] = "Porte-cavalier galbé en bois, cuir et toile pour une monture bipède autorisée. 19 styles ; les sacoches équipées se fixent au dossier. Même recette que la selle de fortune ; réglages dans F9.",
                ["zf_bear_cub"] = "Ourson",
                ["zf_hare_baby"] = "Levreau",
                ["zf_doe"] = "Biche",
                ["zf_stag"] = "Cerf",
                ["zf_mount_packs"] = "Sacoches",
                ["zf_mount_packs_desc"] = "Une paire de sacoches en cuir pour une monture adulte autorisée et sellée. Utiliser sur la monture pour équiper, puis le raccourci d’inventaire configuré (TAB par défaut). Les sacoches récupérées conservent leur contenu."
            });
            // Russian and Chinese reuse the catalog: each English sentence must match a value in
            // the English resource exactly, or Get returns the English sentence unchanged.
            foreach (string language in new[] { "Russian", "Chinese" })
            {
                string name = language;
                localization.AddTranslation(ref name, new System.Collections.Generic.Dictionary<string, string>
                {
                    ["zf_bear_saddle"] = Catalog.Get(name, "Makeshift saddle"),
                    ["zf_bear_saddle_description"] = Catalog.Get(name, "A reinforced saddle with nineteen styles for horizontal adult mounts authorized by the server."),
                    ["zf_back_carrier"] = Catalog.Get(name, "Rider carrier"),
                    ["zf_back_carrier_desc"] = Catalog.Get(name, "A shaped wooden, leather and canvas carrier for an authorized upright mount. Choose from 19 styles; equipped saddlebags attach to its backrest. Uses the makeshift saddle recipe and F9 placement controls."),
                    ["zf_bear_cub"] = Catalog.Get(name, "Bear cub"), ["zf_hare_baby"] = Catalog.Get(name, "Leveret"),
                    ["zf_doe"] = Catalog.Get(name, "Doe"), ["zf_stag"] = Catalog.Get(name, "Stag"),
                    ["zf_mount_packs"] = Catalog.Get(name, "Saddlebags"),
                    ["zf_mount_packs_desc"] = Catalog.Get(name, "A pair of leather bags for an authorized, saddled adult mount. Use on the mount to equip, then use the configured inventory shortcut (TAB by default). Recovered bags retain their contents.")
                });
            }
        }

        internal static void Dispose()
        {
            // Reverses Register's subscription and glyph hook, so the game's language event no
            // longer calls Refresh.
            Localization.OnLanguageChange -= Refresh;
            MountPortraits.NonLatinGlyph = null;
            MenuFonts.Dispose();
        }
    }

    internal sealed class TranslationCatalog
    {
        /// <summary>
        /// English must stay first, because the constructor reads it as the reference and skips it
        /// when loading the others.
        /// </summary>
        internal static readonly string[] Languages = ["English", "French", "Russian", "Chinese"];
        private readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>> values = new(StringComparer.Ordinal);
        /// <summary>
        /// Reverse map from English text to key; if two keys share the same text, the one
        /// enumerated last wins.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, string> keys = new(StringComparer.Ordinal);

        internal TranslationCatalog(Func<string, System.IO.Stream> resource)
        {
            System.Collections.Generic.Dictionary<string, string> english = Read(resource("English"));
            values["English"] = english;
            foreach (var pair in english) keys[pair.Value] = pair.Key;
            foreach (string language in Languages.Skip(1)) // missing/invalid lines fall back to English
            {
                System.Collections.Generic.Dictionary<string, string> local;
                // A malformed translation file yields an empty table, so every line falls back to
                // English; other exception types, and a malformed English file, propagate.
                try { local = Read(resource(language)); } catch (SerializationException) { local = new(); }
                foreach (var pair in english)
                    if (!local.TryGetValue(pair.Key, out string translated) || !Usable(translated, pair.Value)) local[pair.Key] = pair.Value;
                values[language] = local;
            }
        }

        /// <summary>
        /// Matching is trimmed and lower-cased, for example " ZH-CN " gives Chinese; null, empty or
        /// unknown names map to English.
        /// </summary>
        internal static string LanguageName(string value) => (value ?? "").Trim().ToLowerInvariant() switch
        {
            "french" or "fr" => "French",
            "ru" or "russian" => "Russian",
            "zh" or "chinese" or "zh-hans" or "chinese_simplified" or "chinese (simplified)" or "zh-cn" => "Chinese",
            _ => "English"
        };

        private static System.Collections.Generic.Dictionary<string, string> Read(System.IO.Stream stream)
        {
            if (stream == null) return new();
            // UseSimpleDictionaryFormat reads a plain JSON object of string pairs; the stream is
            // disposed, and a null result becomes an empty table.
            using (stream) return (System.Collections.Generic.Dictionary<string, string>)new DataContractJsonSerializer(
                typeof(System.Collections.Generic.Dictionary<string, string>),
                new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true }).ReadObject(stream) ?? new();
        }

        /// <summary>
        /// Collects numbered placeholders with any format suffix, colour tags and b/i tags, then
        /// sorts them. A translation may reorder these but must keep the same set and counts.
        /// </summary>
        private static string Signature(string text) => string.Join("|",
            System.Text.RegularExpressions.Regex.Matches(text, @"\{[0-9]+(?:[^{}]*)\}|</?color(?:=[^>]*)?>|</?[bi]>")
            .Cast<System.Text.RegularExpressions.Match>().Select(m => m.Value).OrderBy(s => s, StringComparer.Ordinal));

        internal static bool Usable(string text, string reference)
        {
            if (string.IsNullOrWhiteSpace(text) || Signature(text) != Signature(reference)) return false;
            // A trial format with sixteen null arguments rejects stray braces and placeholder
            // indexes above 15.
            try { string.Format(CultureInfo.InvariantCulture, text, new object[16]); return true; }
            catch (FormatException) { return false; }
        }
        /// <summary>
        /// Language names pass through LanguageName, so Get("fr", ...) reads the French table.
        /// </summary>
        internal string Get(string language, string english) => keys.TryGetValue(english, out string key)
            ? values[LanguageName(language)][key] : english;
        internal string Pair(string language, string french, string english) => LanguageName(language) == "French" ? french : Get(language, english);
        internal string Format(string language, string english, params object[] args) => string.Format(CultureInfo.CurrentCulture, Get(language, english), args);
        /// <summary>
        /// Counts distinct English values, which is fewer than the number of keys when two keys
        /// share a text.
        /// </summary>
        internal int Count => keys.Count;
    }
}
