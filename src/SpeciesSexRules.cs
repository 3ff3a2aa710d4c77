/*
 * Turns the administrator's JSON map of species to sex mode into a table and resolves a species'
 * effective mode; Deer always resolves to MaleFemale.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenteNo;

internal static class SpeciesSexRules
{
    internal static Dictionary<string, SexMode> Parse(string json)
    {
        // Null or text over 32768 characters is rejected before parsing, and more than 256 entries
        // after.
        if (json == null || json.Length > 32768)
            throw new ArgumentException("Sex overrides exceed the configuration limit");
        string trimmed = json.Trim();
        if (!trimmed.StartsWith("{", StringComparison.Ordinal) ||
            !trimmed.EndsWith("}", StringComparison.Ordinal))
            throw new ArgumentException("Sex overrides must be a JSON object");
        var table = PresetJson.FromJson<Dictionary<string, string>>(json);
        if (table == null || table.Count > 256)
            throw new ArgumentException("Expected at most 256 species sex overrides");
        var output = new Dictionary<string, SexMode>(StringComparer.Ordinal);
        foreach (var entry in table)
        {
            // A single bad entry rejects the whole table: keys must be known prefabs other than
            // Player and Deer, and values must match an enum name exactly, with case.
            if (!MountBridgeRules.Prefab(entry.Key) || entry.Key == "Player" || entry.Key == "Deer" ||
                !Enum.GetNames(typeof(SexMode)).Contains(entry.Value))
                throw new ArgumentException(
                    "Invalid species/sex mode: " + entry.Key + "; use Disabled, MaleFemale or Hermaphrodite. Deer sex follows stars.");
            output[entry.Key] = (SexMode)Enum.Parse(typeof(SexMode), entry.Value);
        }
        return output;
    }

    internal static SexMode Resolve(string species, SexMode baseline, Dictionary<string, SexMode> overrides) =>
        species == "Deer" ? SexMode.MaleFemale :
        overrides.TryGetValue(species, out var mode) ? mode : baseline;
}
