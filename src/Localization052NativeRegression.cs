/*
 * Runs a self-check of localization against the game's real word tables, language by language. A
 * temporary Harmony prefix makes Localization.GetSelectedLanguage return the `selected` field. For
 * each catalogue language the native tables are cleared and rebuilt, and then menu text, item
 * names, interpolated notices, font coverage and, for Russian and Chinese, a rasterized map
 * initial are compared with expected values. Any failed check throws with its label. On success a
 * per-language JSON report goes to the diagnostics folder. The finally block always restores the
 * original language, removes the patch and refreshes Texts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RenteNo
{
    // Temporarily installs an isolated native-selection return, exercises native
    // Localization word tables through the same seam as the Language API, then
    // restores both. No game preference file is read or written.
    internal static class Localization052NativeRegression
    {
        /// <summary>
        /// Value handed back by the Language prefix. It changes on every pass of the loop and is
        /// reset in finally.
        /// </summary>
        private static string selected = "English";

        /// <summary>
        /// Harmony prefix: returning false skips the real GetSelectedLanguage, so every caller gets
        /// `selected`.
        /// </summary>
        private static bool Language(ref string __result)
        {
            __result = selected;
            return false;
        }

        internal static int Inspect()
        {
            // Counts only checks that passed. Check throws InvalidOperationException carrying the
            // label on the first failure, which ends the run but still reaches finally.
            int checks = 0;
            // Local function to count checks
            void Check(bool okay, string label)
            {
                if (!okay) throw new InvalidOperationException(label);
                checks++;
            }

            Localization native = Localization.instance;
            // The real selection is captured before patching so that finally can restore it.
            string original = native.GetSelectedLanguage();
            // Binds Localization's non-public Clear. It is called before each SetupLanguage so
            // that no words carry over from the previous language.
            var clear = AccessTools.MethodDelegate<Action<Localization>>(
                AccessTools.Method(typeof(Localization), "Clear"));
            Harmony harmony = new Harmony("Ellavex.Localization052.Fixture");
            var rows = new List<Row>();
            // Snapshot of the personal presets, compared at the end to prove that the language and
            // font changes left them untouched.
            string presetsBefore = PresetJson.ToJson(PresetLibrary.Personal, false);
            try
            {
                harmony.Patch(AccessTools.Method(typeof(Localization), "GetSelectedLanguage"),
                    prefix: new HarmonyMethod(typeof(Localization052NativeRegression), nameof(Language)));
                // Expected Save label and bear saddle name for each language. A catalogue language
                // missing here makes the indexer throw KeyNotFoundException.
                var expected = new Dictionary<string, (string Save, string Saddle)>
                {
                    ["English"] = ("Save", "Makeshift saddle"),
                    ["French"] = ("Enregistrer", "Selle de fortune"),
                    ["Russian"] = ("Сохранить", "Самодельное седло"),
                    ["Chinese"] = ("保存", "临时鞍具"),
                    ["German"] = ("Speichern", "Behelfssattel"),
                    ["Spanish"] = ("Guardar", "Silla improvisada")
                };
                foreach (string language in TranslationCatalog.Languages)
                {
                    selected = language;
                    clear(native);
                    // SetupLanguage must succeed for each language. A false return fails the run.
                    Check(native.SetupLanguage(selected), "native word tables available for " + selected);
                    Texts.Refresh();
                    // After Refresh, Texts must report the language that the patched call now
                    // returns.
                    Check(Texts.Language == selected, "selected language API feeds Taming: " + selected);
                    Check(Texts.T("Enregistrer", "Save") == expected[language].Save,
                        "live menu translation " + selected);
                    Check(Texts.L("$zf_bear_saddle") == expected[language].Saddle,
                        "Jotunn item translation follows native word table " + selected);
                    Check(Texts.L("$zf_taming_tool") == Texts.Catalog.Get(language, "Taming staff"),
                        "taming staff " + selected);
                    // Each biome saddle tier token must resolve to the catalogue entry for its
                    // tier name in the same language.
                    for (int i = 0; i < StandaloneMounts.TierNames.Length; i++)
                        Check(Texts.L("$" + StandaloneMounts.TierWord(i)) ==
                            Texts.Catalog.Get(language, StandaloneMounts.TierNames[i]),
                            "biome saddle " + i + " " + selected);
                    // German and Spanish get extra spot checks on menu, admin and item strings.
                    if (language == "German" || language == "Spanish")
                    {
                        bool german = language == "German";
                        Check(Texts.T("Carte et favoris", "Map and favorites") ==
                            (german ? "Karte und Favoriten" : "Mapa y favoritos"), "F9 map " + selected);
                        Check(Texts.T("Créer un animal de test apprivoisé", "Create a tamed test animal") ==
                            (german ? "Gezähmtes Testtier erstellen" : "Crear un animal de prueba domesticado"),
                            "administrator action " + selected);
                        Check(Texts.L("$zf_back_carrier") == (german ? "Rückentrage" : "Asiento dorsal"), "carrier " + selected);
                        Check(Texts.L("$zf_mount_packs") == (german ? "Satteltaschen" : "Alforjas"), "bags " + selected);
                    }
                    // The argument mixes Latin accents, Cyrillic and CJK, so the check shows that
                    // custom text passes through Wire and Resolve unchanged in every recipient
                    // language.
                    string interpolated = "Close · Maël Мишка 小熊";
                    Check(Texts.Resolve(Texts.Wire("Identifiant de nourriture inconnu : {0}",
                        "Unknown food prefab: {0}", interpolated)) ==
                        Texts.Catalog.Format(language, "Unknown food prefab: {0}", interpolated),
                        "recipient language preserves custom text " + selected);
                    // The font is resolved with a null argument, the same way MapLetterGlyph
                    // resolves it.
                    var font = MenuFonts.Resolve(null);
                    Check(font, "native/OS font resolved for " + selected);
                    using (Stream resource = typeof(Texts).Assembly.GetManifestResourceStream(
                        "Ellavex.Translations." + selected + ".json"))
                    using (var reader = new StreamReader(resource))
                    {
                        // Reads the embedded translation JSON for the language and collects every
                        // distinct letter found in its values. A missing resource leaves the
                        // stream null and makes the reader throw.
                        char[] glyphs = PresetJson.FromJson<Dictionary<string, string>>(reader.ReadToEnd())
                            .Values.SelectMany(v => v).Where(char.IsLetter).Distinct().ToArray();
                        Check(glyphs.All(font.HasCharacter), "font covers every catalogue letter for " + selected);
                        if (language == "German" || language == "Spanish")
                        {
                            // Hand-picked accented letters and punctuation are checked as well.
                            char[] sample = language == "German" ? "ÄÖÜäöüß„“".ToCharArray()
                                : "ÁÉÍÓÚÜÑáéíóúüñ¿¡«»".ToCharArray();
                            Check(sample.All(font.HasCharacter), "font covers accents and punctuation for " + selected);
                        }
                        bool initialRendered = false;
                        if (language == "Russian" || language == "Chinese")
                        {
                            char initial = language == "Russian" ? 'Г' : '灰';
                            Check(MountPortraits.Initial(initial.ToString()) == initial,
                                "localized non-Latin initial retained");
                            // Rasterizes the initial at 96×96. More than 30 pixels with alpha
                            // above 0.1 counts as a real glyph. Mask returns null without a
                            // graphics device, so this check fails in headless runs.
                            var sourceMask = MapLetterGlyph.Mask(initial, 96);
                            Check(sourceMask != null && sourceMask.Count(a => a > .1f) > 30,
                                "real atlas glyph rasterized for " + selected);
                            Sprite letter = MountPortraits.Create("letter:" + initial, true);
                            string image = Path.Combine(PresetLibrary.Folder, "diagnostics", "map052-" + language + ".png");
                            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(image));
                            // The rendered letter is saved as a PNG for inspection, then its
                            // texture and sprite are destroyed.
                            System.IO.File.WriteAllBytes(image, letter.texture.EncodeToPNG());
                            UnityEngine.Object.Destroy(letter.texture);
                            UnityEngine.Object.Destroy(letter);
                            initialRendered = true;
                        }
                        rows.Add(new Row { language = language,
                            save = expected[language].Save,
                            saddle = Texts.L("$zf_bear_saddle"), font = font.name, glyphs = glyphs.Length,
                            nativeWords = true, initialRendered = initialRendered });
                    }
                }
                // A language without an entry in the expected table must fall back to English.
                selected = "Italian";
                Texts.Refresh();
                Check(Texts.T("Enregistrer", "Save") == "Save", "unsupported language falls back to English");
                Check(PresetJson.ToJson(PresetLibrary.Personal, false) == presetsBefore,
                    "language and font changes preserve personal presets/preferences exactly");
                string report = Path.Combine(PresetLibrary.Folder, "diagnostics", "localization052.json");
                Directory.CreateDirectory(Path.GetDirectoryName(report));
                // The report holds one Row per language that passed.
                File.WriteAllText(report, PresetJson.ToJson(rows, false));
                Plugin.Info("LOCALIZATION052 PASS " + checks +
                    " language/native-word/font checks; selected-language return supplied, " +
                    "native tables and glyph atlases used; no saved language preference, " +
                    "loaded world or two-client claim.");
                return checks;
            }
            finally
            {
                // The original language is set up while the prefix is still active, because the
                // patched call returns `selected` during SetupLanguage. Unpatching comes next,
                // then Refresh.
                selected = original;
                clear(native);
                native.SetupLanguage(original);
                harmony.UnpatchSelf();
                Texts.Refresh();
            }
        }
        /// <summary>
        /// One report row per language. Serializable so that PresetJson can write it.
        /// </summary>
        [Serializable]
        private sealed class Row
        {
            public string language = "", save = "", saddle = "", font = "";
            public int glyphs;
            public bool nativeWords;
            public bool initialRendered;
        }
    }
}
