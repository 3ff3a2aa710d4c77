/*
 * Loads the preset catalogue once from an embedded JSON resource, checks it, and returns the entry
 * that matches a species and style. Get returns null for any species other than Bjorn. Parse
 * throws InvalidDataException unless the set has format 1, exactly one preset per Bjorn style id,
 * and each preset passes PresetRules with scale format 2.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RenteNo
{
    [Serializable]
    internal sealed class FactoryPresetSet
    {
        public int format = 1;
        public List<PresetRecord> presets = new List<PresetRecord>();
    }

    internal static class FactoryPresets
    {
        private static FactoryPresetSet catalogue;

        internal static PresetRecord Get(string species, string style)
        {
            if (species != "Bjorn") return null;
            // If Parse throws, the catalogue stays null, so the next call reads and parses the
            // resource again.
            if (catalogue == null)
            {
                using (Stream stream = typeof(FactoryPresets).Assembly.GetManifestResourceStream("Ellavex.Factory.Bjorn.json") ?? throw new InvalidDataException("Factory presets missing"))
                using (StreamReader reader = new StreamReader(stream))
                    catalogue = Parse(reader.ReadToEnd());
            }
            // Null when no preset has this style.
            return catalogue.presets.FirstOrDefault(p => p.species == species && p.style == style)?.Copy();
        }

        internal static FactoryPresetSet Parse(string json)
        {
            FactoryPresetSet set = PresetJson.FromJson<FactoryPresetSet>(json);
            // Comparing the count of distinct styles with the preset count rejects duplicate
            // styles. Together with the length check, this means each style id appears exactly
            // once.
            if (set == null || set.format != 1 || set.presets == null || set.presets.Count != StyleIds.For("Bjorn").Length
                || set.presets.Any(p => !PresetRules.Valid(p) || p.species != "Bjorn" || p.scaleFormat != 2)
                || set.presets.Select(p => p.style).Distinct().Count() != set.presets.Count)
                throw new InvalidDataException("Invalid factory presets");
            return set;
        }
    }
}
