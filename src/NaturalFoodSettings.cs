/*
 * Holds the active server food-taming rules, looks them up per species, and resolves each rule's
 * food IDs to item prefabs through a cache tied to the current ObjectDB. Rules come from an
 * admin-only config string: StartupRules falls back to an empty object when that string fails to
 * parse, and Activate swaps in a parsed set and drops cached lookups. On a client, lookups return
 * nothing until server settings have arrived, and administrative exclusions hide a species' rule
 * both locally and in the copy sent to connecting players. Edits are checked against live prefabs
 * and items, then written back through the compare-and-swap in NaturalFoodRules.Edit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;

namespace RenteNo
{
    // Explicit server rules set the diet and taming time; unlisted species
    // keep their inherited settings.
    static class NaturalFoodSettings
    {
        internal static ConfigEntry<string> Saved = null;
        static Dictionary<string, NaturalFoodRule> active =
            new Dictionary<string, NaturalFoodRule>(StringComparer.Ordinal);
        /// <summary>
        /// Resolved item lists keyed by a rule's normalized foods string; they are valid only for
        /// the ObjectDB held in database.
        /// </summary>
        static readonly Dictionary<string, List<ItemDrop>> resolved =
            new Dictionary<string, List<ItemDrop>>(StringComparer.Ordinal);
        static ObjectDB database;

        internal static IEnumerable<string> ActiveSpecies { get { return active.Keys; } }
        internal static bool HasRules { get { return active.Count > 0; } }

        internal static void Configure(ConfigFile config)
        {
            Saved = config.Bind("Server Rules", "Natural taming overrides", "{}",
                new ConfigDescription("Server food-taming rules keyed by adult creature prefab, e.g. {\"Troll\":{\"foods\":\"DeerMeat,RawMeat\",\"seconds\":1800}}. Explicit entries set the diet and base seconds in the running world. An explicit removeTameable rule still wins. Unlisted species inherit the active provider or native settings.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        /// <summary>
        /// The saved text is returned only when it parses; on any error it is logged and an empty
        /// rule object is returned.
        /// </summary>
        internal static string StartupRules()
        {
            try {
                NaturalFoodRules.Parse(Saved.Value);
                return Saved.Value;
            } catch (Exception ex) {
                Plugin.Error("Invalid natural taming overrides. Existing food rules retained: " + ex.Message);
                return "{}";
            }
        }

        internal static void Activate(string json)
        {
            // Parse throws on bad input before any field changes, so a failed activation keeps the
            // previous rules and cache.
            active = NaturalFoodRules.Parse(json);
            database = null;
            resolved.Clear();
        }

        internal static NaturalFoodRule Active(string species)
        {
            NaturalFoodRule rule = Current(species);
            // A disabled rule does not count as an active diet; it makes BlocksTaming true
            // instead.
            return rule == null || rule.disabled ? null : rule;
        }

        internal static bool BlocksTaming(string species)
        {
            NaturalFoodRule rule = Current(species);
            return rule != null && rule.disabled;
        }

        static NaturalFoodRule Current(string species)
        {
            NaturalFoodRule rule;
            // No rule applies when none are loaded, when no network exists, or when a client has
            // not yet received server settings.
            if (active.Count == 0 || !ZNet.instance ||
                !ZNet.instance.IsServer() && !StandaloneSettings.Received ||
                !active.TryGetValue(species, out rule)) return null;
            // Administrative exclusions outrank explicit local food overrides.
            return AdministrativeTaming.ExcludesFoodOverride(species) ? null : rule;
        }

        internal static string ForConnectingPlayer(string configured)
        {
            // When no active species is excluded, the configured text passes through unchanged;
            // otherwise excluded entries are removed and the rest are re-serialized.
            if (!active.Keys.Any(AdministrativeTaming.ExcludesFoodOverride)) return configured;
            return PresetJson.ToJson(active
                .Where(pair => !AdministrativeTaming.ExcludesFoodOverride(pair.Key))
                .ToDictionary(pair => pair.Key, pair => pair.Value,
                    StringComparer.Ordinal), false);
        }

        static List<ItemDrop> ResolveItems(ObjectDB db, NaturalFoodRule rule)
        {
            var result = new List<ItemDrop>();
            foreach (string id in rule.Items()) {
                UnityEngine.GameObject prototype = db.GetItemPrefab(id);
                // The prefab's name must equal the ID exactly, so a lookup that returns a
                // differently named object counts as unknown.
                ItemDrop item = prototype && prototype.name == id
                    ? prototype.GetComponent<ItemDrop>() : null;
                if (!item || item.m_itemData == null || item.m_itemData.m_shared == null)
                    throw new ArgumentException("Unknown food prefab: " + id);
                result.Add(item);
            }
            return result;
        }

        internal static List<ItemDrop> Items(NaturalFoodRule rule)
        {
            if (!ObjectDB.instance) return null;
            // A new ObjectDB instance invalidates every cached list.
            if (database != ObjectDB.instance) {
                database = ObjectDB.instance;
                resolved.Clear();
            }
            List<ItemDrop> cached;
            // Rules with identical foods strings share one cached list.
            if (resolved.TryGetValue(rule.foods, out cached)) return cached;
            try {
                cached = ResolveItems(database, rule);
                resolved.Add(rule.foods, cached);
                return cached;
            } catch (ArgumentException error) {
                // Failures are reported but not cached, so a later call tries the lookup again.
                MountRegistry.Diagnostic("natural-food-" + rule.foods, error.Message);
                return null;
            }
        }

        internal static bool Eligible(UnityEngine.GameObject prefab)
        {
            // Only active prefabs that have no Growup component, that carry monster or animal AI,
            // and that pass the administrative checks qualify.
            return prefab && prefab.activeSelf &&
                !prefab.GetComponent<Growup>() &&
                AdministrativeTaming.Eligible(prefab) &&
                (prefab.GetComponent<MonsterAI>() || prefab.GetComponent<AnimalAI>());
        }

        internal static void Save(string species, string data)
        {
            var edit = PresetJson.FromJson<NaturalFoodEdit>(data) ??
                throw new System.IO.InvalidDataException("Missing food edit.");
            MountAdministration.SaveServerSetting(Saved, Edited(species, edit));
        }

        internal static string Edited(string species, NaturalFoodEdit edit)
        {
            // A removal is passed on without checks; a replacement must name an eligible,
            // permitted species, and an enabled one has its foods rewritten to the resolved prefab
            // names.
            if (edit.replacement != null) {
                if (!Eligible(ZNetScene.instance.GetPrefab(species)) ||
                    !AdministrativeTaming.Permitted(species))
                    throw new InvalidOperationException("Species excluded or unsupported.");
                if (!edit.replacement.disabled) {
                    if (!ObjectDB.instance) throw new InvalidOperationException("Item database unavailable.");
                    edit.replacement.foods = string.Join(",",
                        ResolveItems(ObjectDB.instance, edit.replacement)
                            .Select(item => item.gameObject.name));
                }
            }
            return NaturalFoodRules.Edit(Saved.Value, species, edit);
        }

        internal static void Apply(Tameable tame, NaturalFoodRule rule, List<ItemDrop> foods)
        {
            MonsterAI ai = tame.GetComponent<MonsterAI>();
            if (!ai) return;
            // The taming time is always overwritten, but the consume list is replaced only when
            // its contents differ, and then with a copy, so the shared cached list is never
            // assigned directly.
            tame.m_tamingTime = rule.seconds;
            if (ai.m_consumeItems == null ||
                !ai.m_consumeItems.SequenceEqual(foods))
                ai.m_consumeItems = new List<ItemDrop>(foods);
        }
    }
}
