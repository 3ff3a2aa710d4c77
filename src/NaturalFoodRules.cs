/*
 * Defines the serialized per-species food-taming rule and validates a JSON map of such rules keyed
 * by creature prefab. Parse rejects malformed or oversized input and rewrites each rule's food
 * list into a trimmed, comma-joined form. Edit works as a compare-and-swap: the caller's expected
 * previous rule must equal the stored one, then the replacement is stored or the entry removed,
 * and the result is re-parsed before it is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace RenteNo
{
    [DataContract]
    sealed class NaturalFoodRule
    {
        [DataMember(IsRequired = true)] public string foods = "";
        [DataMember(IsRequired = true)] public int seconds;
        [DataMember(EmitDefaultValue = false)] public bool disabled;

        internal string[] Items()
        {
            // A disabled rule with an empty list and zero seconds is the only accepted empty form,
            // and it yields no items.
            if (disabled && foods == "" && seconds == 0) return new string[0];
            if (foods == null || foods.Length > 2048 || seconds < 1 || seconds > 604800)
                throw new ArgumentException("Invalid food list or base taming time (1–604800 seconds).");
            // Entries are trimmed, so " RawMeat , DeerMeat" becomes RawMeat and DeerMeat; at most
            // 64 valid prefab IDs are allowed, with no duplicates under case-sensitive comparison.
            var items = foods.Split(',').Select(s => s.Trim()).ToArray();
            if (items.Length > 64 || items.Any(id => !MountBridgeRules.Prefab(id)) ||
                items.Distinct(StringComparer.Ordinal).Count() != items.Length)
                throw new ArgumentException("Enter distinct food prefab IDs separated by commas.");
            return items;
        }

        internal bool Same(NaturalFoodRule other)
        {
            // Rules are compared field by field, and a null other never matches.
            return other != null && foods == other.foods && seconds == other.seconds &&
                disabled == other.disabled;
        }
    }

    [DataContract]
    sealed class NaturalFoodEdit
    {
        [DataMember] public NaturalFoodRule previous;
        [DataMember] public NaturalFoodRule replacement;
    }

    static class NaturalFoodRules
    {
        internal static Dictionary<string, NaturalFoodRule> Parse(string json)
        {
            if (json == null || json.Length > 32768 ||
                !json.TrimStart().StartsWith("{", StringComparison.Ordinal))
                throw new ArgumentException("Expected a JSON object of species food rules.");
            var rules = PresetJson.FromJson<Dictionary<string, NaturalFoodRule>>(json);
            if (rules == null || rules.Count > 256)
                throw new ArgumentException("Too many species food rules.");
            foreach (var pair in rules) {
                if (!MountBridgeRules.Prefab(pair.Key) || pair.Key == "Player" ||
                    pair.Value == null)
                    throw new ArgumentException("Invalid creature prefab in food rules.");
                // Items both validates and normalizes the list, so every returned rule carries its
                // trimmed food list.
                pair.Value.foods = string.Join(",", pair.Value.Items());
            }
            return rules;
        }

        internal static string Edit(string json, string species, NaturalFoodEdit edit)
        {
            if (!MountBridgeRules.Prefab(species) || species == "Player")
                throw new ArgumentException("Invalid creature prefab in food rules.");
            var rules = Parse(json);
            NaturalFoodRule current;
            rules.TryGetValue(species, out current);
            // A missing rule must be expected as null; otherwise the stored rule must equal the
            // expected one, or the edit is refused as built on stale data.
            if (!(current == null ? edit.previous == null : current.Same(edit.previous)))
                throw new InvalidOperationException("The species rule changed. Reopen the food editor.");
            if (edit.replacement == null) rules.Remove(species);
            else {
                edit.replacement.foods = string.Join(",", edit.replacement.Items());
                rules[species] = edit.replacement;
            }
            string data = PresetJson.ToJson(rules, false);
            // Re-parsing the serialized output confirms that the whole result, including the
            // 256-rule limit, still passes validation before it is returned.
            Parse(data);
            return data;
        }
    }
}
