// Small working replacement of the Jotunn library (Jotunn.Entities): a custom item cloned from a game prefab,
// its recipe, and a plugin's table of translations.
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomItem
    {
        /// <summary>
        /// Clones the game prefab <paramref name="basePrefabName"/> under the name <paramref name="name"/>,
        /// applies the config's name and description, and builds its recipe (always, even without
        /// requirements). Needs the game's prefabs: create it from OnVanillaPrefabsAvailable.
        /// </summary>
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            if (!ItemPrefab) return;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            if (!ItemDrop)
            {
                Main.Log.LogWarning($"Custom item {name}: base prefab {basePrefabName} has no ItemDrop.");
                return;
            }
            itemConfig ??= new ItemConfig();
            itemConfig.Apply(ItemDrop);
            Recipe = new CustomRecipe(itemConfig.GetRecipe(ItemDrop));
        }

        public GameObject ItemPrefab { get; set; }
        public ItemDrop ItemDrop { get; set; }
        public CustomRecipe Recipe { get; set; }

        public override string ToString() => ItemPrefab ? ItemPrefab.name : "(no prefab)";
    }

    public class CustomRecipe
    {
        public CustomRecipe(Recipe recipe) => Recipe = recipe;

        public Recipe Recipe { get; set; }

        public override string ToString() => Recipe ? Recipe.name : "(no recipe)";
    }

    /// <summary>Translations of one plugin: language -> token (without '$') -> text.</summary>
    public class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> languages = new(StringComparer.Ordinal);

        /// <summary>Adds or replaces the given tokens for the language, and applies them if it is the game's language.</summary>
        public void AddTranslation(ref string language, Dictionary<string, string> tokenValue)
        {
            if (string.IsNullOrEmpty(language)) throw new ArgumentException("A language is needed", nameof(language));
            if (tokenValue == null) throw new ArgumentNullException(nameof(tokenValue));
            if (!languages.TryGetValue(language, out var table)) languages[language] = table = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var pair in tokenValue) table[pair.Key.TrimStart('$')] = pair.Value;
            LocalizationManager.Instance.ApplyTo(Localization.instance);
        }

        internal IReadOnlyDictionary<string, string> GetTranslations(string language) =>
            languages.TryGetValue(language, out var table) ? table : new Dictionary<string, string>();
    }
}
