/*
 * Loads built-in presets from an embedded JSON resource and returns the one matching a species and
 * style. The catalogue is read, validated and cached on the first request for the only supported
 * species.
 */
using System;
using System.IO;
using System.Linq;
namespace RenteNo;
[Serializable]
internal sealed class FactoryPresetSet
{
    public int format = 1;
    public System.Collections.Generic.List<PresetRecord> presets = new();
}
internal static class FactoryPresets
{
    static FactoryPresetSet catalogue;
    internal static PresetRecord Get(string species, string style)
    {
        // Other species return null without touching the resource.
        if (species != "Bjorn") return null;
        if (catalogue == null)
        {
            using Stream stream = typeof(FactoryPresets).Assembly.GetManifestResourceStream("Ellavex.Factory.Bjorn.json")
                ?? throw new InvalidDataException("Factory presets missing");
            using var reader = new StreamReader(stream);
            // If Parse throws, catalogue stays null, so the next call retries the load.
            catalogue = Parse(reader.ReadToEnd());
        }
        // Returns Copy of the matching preset, or null when no preset has that style.
        return catalogue.presets.FirstOrDefault(p => p.species == species && p.style == style)?.Copy();
    }
    internal static FactoryPresetSet Parse(string json)
    {
        // Rejected unless format is 1 and there is one preset per Makeshift style id, each valid,
        // for Bjorn and with scaleFormat 2, and with no repeated style. For example, with three
        // Makeshift ids exactly three presets with distinct styles drawn from them pass.
        FactoryPresetSet set = PresetJson.FromJson<FactoryPresetSet>(json);
        if (set == null || set.format != 1 || set.presets == null ||
            set.presets.Count != StyleIds.Makeshift.Length ||
            set.presets.Any(p => !PresetRules.Valid(p) || p.species != "Bjorn" ||
                !StyleIds.Makeshift.Contains(p.style) || p.scaleFormat != 2) ||
            set.presets.Select(p => p.style).Distinct().Count() != set.presets.Count)
            throw new InvalidDataException("Invalid factory presets");
        return set;
    }
}
