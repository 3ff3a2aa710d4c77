/*
 * Holds per-species activity permissions as a JSON object keyed by creature prefab. Parse enforces
 * the size, shape and field limits. Edit applies one compare-and-set change to riding or breeding,
 * drops entries that set nothing, and re-validates the serialized result before returning it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace RenteNo
{
    [DataContract]
    internal sealed class SpeciesActivities
    {
        /// <summary>
        /// A null value means unset. EmitDefaultValue false leaves null, false and zero fields out
        /// of the JSON.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public bool? breeding;

        [DataMember(EmitDefaultValue = false)]
        public bool? riding;

        [DataMember(EmitDefaultValue = false)]
        public bool keepYoung;

        /// <summary>
        /// Parse only accepts the range 0 to 2.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public int spawnPairs;
    }

    [DataContract]
    internal sealed class SpeciesActivityEdit
    {
        /// <summary>
        /// previous is the value the editor saw. Both members must be present in the JSON, though
        /// either may be null.
        /// </summary>
        [DataMember(IsRequired = true)]
        public bool? previous;

        [DataMember(IsRequired = true)]
        public bool? replacement;
    }

    internal static class SpeciesActivityRules
    {
        internal static Dictionary<string, SpeciesActivities> Parse(string json)
        {
            // Null input, more than 65536 characters, or text not starting with '{' after
            // whitespace all raise the same error.
            if (json == null || json.Length > 65536
                || !json.TrimStart().StartsWith("{",
                    StringComparison.Ordinal))
                throw new ArgumentException("Invalid species permissions.");
            Dictionary<string, SpeciesActivities> result
                = PresetJson.FromJson<Dictionary<string, SpeciesActivities>>(json);
            // At most 512 species are accepted. Every key must pass MountBridgeRules.Prefab and
            // must not be "Player", and no value may be null.
            if (result == null || result.Count > 512)
                throw new ArgumentException("Invalid species permissions.");
            foreach (KeyValuePair<string, SpeciesActivities> pair in result)
            {
                if (!MountBridgeRules.Prefab(pair.Key)
                    || pair.Key == "Player" || pair.Value == null
                    || pair.Value.spawnPairs < 0
                    || pair.Value.spawnPairs > 2)
                    throw new ArgumentException("Invalid species permissions.");
            }
            return result;
        }

        internal static string Edit(
            string json,
            string species,
            bool riding,
            SpeciesActivityEdit change,
            bool keepYoung)
        {
            if (!MountBridgeRules.Prefab(species) || species == "Player")
                throw new ArgumentException("Invalid creature prefab.");
            Dictionary<string, SpeciesActivities> values = Parse(json);
            if (!values.TryGetValue(species, out SpeciesActivities entry))
                entry = new SpeciesActivities();
            // This is a compare-and-set. If the stored value is true but the editor saw null, the
            // call throws and nothing changes.
            bool? current = riding ? entry.riding : entry.breeding;
            if (current != change.previous)
                throw new InvalidOperationException(
                    "Another administrator changed this setting. "
                    + "Reopen the species editor.");
            if (riding)
                entry.riding = change.replacement;
            else
            {
                entry.breeding = change.replacement;
                // keepYoung can only be switched on here, and only when breeding is set to true. A
                // false or null replacement leaves it as it was.
                entry.keepYoung |= keepYoung
                    && change.replacement.GetValueOrDefault();
            }
            // Entries with nothing set are removed so the JSON holds only meaningful species.
            if (entry.riding.HasValue || entry.breeding.HasValue
                || entry.keepYoung || entry.spawnPairs != 0)
                values[species] = entry;
            else
                values.Remove(species);
            string result = PresetJson.ToJson(values, false);
            // The output is parsed again, so a result that would break Parse's limits throws
            // instead of being returned.
            Parse(result);
            return result;
        }
    }
}
