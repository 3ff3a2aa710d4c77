/*
 * Runs a self-test that forces four language choices by patching the game's selected-language
 * query, then reloads the native word tables each time. It checks that menu text, item names,
 * wrapped custom text, fonts and non-Latin marker glyphs follow the forced language. The first
 * failed check throws, with its label as the message, and ends the run. Results go to JSON, and
 * PNG icons for non-Latin languages, under the preset folder's diagnostics directory. The finally
 * block restores the original language and unpatches whatever happens.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RenteNo;

internal static class Localization052NativeRegression
{
    /// <summary>
    /// Value the Language prefix returns; Inspect changes it before each reload.
    /// </summary>
    private static string selected = "English";

    /// <summary>
    /// Counts only passing checks; a failure throws instead of returning.
    /// </summary>
    private static void Check(bool okay, string label, ref int checks)
    {
        if (!okay) throw new InvalidOperationException(label);
        checks++;
    }

    internal static int Inspect()
    {
        int checks = 0;
        var localization = Localization.instance;
        string original = localization.GetSelectedLanguage();
        var clear = AccessTools.MethodDelegate<Action<Localization>>(
            AccessTools.Method(typeof(Localization), "Clear"));
        var patcher = new Harmony("Ellavex.Localization052.Fixture");
        var rows = new List<Row>();
        // Serialized before any switch, so the end can compare the personal presets
        // string-for-string.
        string personalBefore = PresetJson.ToJson(PresetLibrary.Personal, false);
        try
        {
            // Patched before the loop so every caller of GetSelectedLanguage, Texts.Refresh
            // included, sees the forced value.
            patcher.Patch(AccessTools.Method(typeof(Localization), nameof(Localization.GetSelectedLanguage)),
                prefix: new HarmonyMethod(typeof(Localization052NativeRegression),
                    nameof(Language)));
            // The three arrays are parallel: index i pairs a language with its expected Save label
            // and saddle name.
            var languages = new[] { "English", "French", "Russian", "Chinese" };
            var saves = new[] { "Save", "Enregistrer", "Сохранить", "保存" };
            var saddles = new[] { "Makeshift saddle", "Selle de fortune", "Самодельное седло", "临时鞍具" };
            foreach (int i in Enumerable.Range(0, languages.Length))
            {
                selected = languages[i];
                // Clearing first makes SetupLanguage build the tables fresh instead of on top of
                // the previous language's words.
                clear(localization);
                Check(localization.SetupLanguage(selected), "native word tables available for " + selected, ref checks);
                Texts.Refresh();
                Check(Texts.Language == selected, "selected language API feeds Taming: " + selected, ref checks);
                Check(Texts.T("Enregistrer", "Save") == saves[i], "live menu translation " + selected, ref checks);
                Check(Texts.L("$zf_bear_saddle") == saddles[i], "Jotunn item translation follows native word table " + selected, ref checks);
                string custom = "Close · Maël Мишка 小熊";
                Check(Texts.Resolve(Texts.Wire("Monture : {0}", "Mount: {0}", custom))
                    .EndsWith(custom, StringComparison.Ordinal), "recipient language preserves custom text " + selected, ref checks);
                var font = MenuFonts.Resolve(null);
                Check(font, "native/OS font resolved for " + selected, ref checks);
                using StreamReader reader = new(typeof(Texts).Assembly.GetManifestResourceStream(
                    "Ellavex.Translations." + selected + ".json")!);
                var words = PresetJson.FromJson<Dictionary<string, string>>(reader.ReadToEnd())!;
                // Every distinct letter in the embedded catalogue's values is checked, not just a
                // sample, so the font must cover all text the catalogue can show.
                char[] catalog = string.Concat(words.Values).Where(char.IsLetter).Distinct().ToArray();
                Check(catalog.All(font.HasCharacter), "font covers every catalogue letter for " + selected, ref checks);
                bool initialRendered = false;
                // Only Russian (i = 2) and Chinese (i = 3) render an initial; the Latin languages
                // record initialRendered as false.
                if (i >= 2)
                {
                    char initial = i == 2 ? 'Г' : '灰';
                    Check(MountPortraits.Initial(initial.ToString()) == initial, "localized non-Latin initial retained", ref checks);
                    var mask = MapLetterGlyph.Mask(initial, 96);
                    // More than 30 of the 96×96 cells above 0.1 alpha is taken as a drawn glyph
                    // rather than a blank mask.
                    Check(mask != null && mask.Count(a => a > .1f) > 30, "real atlas glyph rasterized for " + selected, ref checks);
                    var icon = MountPortraits.Create("letter:" + initial, true);
                    string out052 = Path.Combine(PresetLibrary.Folder, "diagnostics", "map052-" + selected + ".png");
                    Directory.CreateDirectory(Path.GetDirectoryName(out052)!);
                    File.WriteAllBytes(out052, icon.texture.EncodeToPNG());
                    // The exported icon and its texture are destroyed so repeated runs do not
                    // accumulate them.
                    UnityEngine.Object.Destroy(icon.texture);
                    UnityEngine.Object.Destroy(icon);
                    initialRendered = true;
                }
                rows.Add(new Row
                {
                    language = selected,
                    save = saves[i],
                    saddle = Texts.L("$zf_bear_saddle"),
                    font = font.name,
                    glyphs = catalog.Length,
                    nativeWords = true,
                    initialRendered = initialRendered
                });
            }
            // German is not among the tested languages, so Texts must fall back to the English
            // text.
            selected = "German";
            Texts.Refresh();
            Check(Texts.T("Enregistrer", "Save") == "Save", "unsupported language falls back to English", ref checks);
            Check(PresetJson.ToJson(PresetLibrary.Personal, false) == personalBefore,
                "language and font changes preserve personal presets/preferences exactly", ref checks);
            string output = Path.Combine(PresetLibrary.Folder, "diagnostics", "localization052.json");
            Directory.CreateDirectory(Path.GetDirectoryName(output)!);
            File.WriteAllText(output, PresetJson.ToJson(rows, false));
            Plugin.Info("LOCALIZATION052 PASS " + checks +
                " language/native-word/font checks; selected-language return supplied, native tables and glyph atlases used; no saved language preference, loaded world or two-client claim.");
            return checks;
        }
        finally
        {
            // Restored before SetupLanguage because the prefix is still installed here and would
            // otherwise keep reporting the last test language.
            selected = original;
            clear(localization);
            localization.SetupLanguage(original);
            patcher.UnpatchSelf();
            Texts.Refresh();
        }
    }

    /// <summary>
    /// Returning false skips the original method, so the forced value becomes the result.
    /// </summary>
    private static bool Language(ref string __result)
    {
        __result = selected;
        return false;
    }

    [Serializable]
    private sealed class Row
    {
        public string language = "";
        public string save = "";
        public string saddle = "";
        public string font = "";
        public int glyphs;
        public bool nativeWords;
        public bool initialRendered;
    }
}
