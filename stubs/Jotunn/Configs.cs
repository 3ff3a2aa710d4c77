// Small working replacement of the Jotunn library (Jotunn.Configs): item, recipe and requirement settings that
// turn into the game's item data, Recipe and Piece.Requirement. Names of items and crafting stations are
// looked up through PrefabManager when the recipe is built.
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Configs
{
    public class ItemConfig
    {
        /// <summary>Display name token of the item (e.g. "$my_item"); null keeps the cloned one.</summary>
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>Prefab name of the crafting station; null or empty: craftable without a station.</summary>
        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        /// <summary>How many items one craft makes.</summary>
        public int Amount { get; set; } = 1;
        public bool Enabled { get; set; } = true;
        public RequirementConfig[] Requirements { get; set; } = Array.Empty<RequirementConfig>();

        internal void Apply(ItemDrop item)
        {
            var shared = item.m_itemData.m_shared;
            if (Name != null) shared.m_name = Name;
            if (Description != null) shared.m_description = Description;
        }

        internal Recipe GetRecipe(ItemDrop item) => new RecipeConfig
        {
            Item = item.name,
            Amount = Amount,
            CraftingStation = CraftingStation,
            MinStationLevel = MinStationLevel,
            Enabled = Enabled,
            Requirements = Requirements
        }.GetRecipe(item);
    }

    public class RecipeConfig
    {
        /// <summary>Recipe name; default "Recipe_" + Item.</summary>
        public string Name { get; set; }
        /// <summary>Prefab name of the crafted item.</summary>
        public string Item { get; set; }
        public int Amount { get; set; } = 1;
        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        public bool Enabled { get; set; } = true;
        public RequirementConfig[] Requirements { get; set; } = Array.Empty<RequirementConfig>();

        internal Recipe GetRecipe(ItemDrop item)
        {
            if (!item) Main.Log.LogWarning($"Recipe for {Item}: item prefab not found.");
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = string.IsNullOrEmpty(Name) ? "Recipe_" + Item : Name;
            recipe.m_item = item;
            recipe.m_amount = Amount;
            recipe.m_enabled = Enabled;
            recipe.m_minStationLevel = MinStationLevel;
            if (!string.IsNullOrEmpty(CraftingStation))
            {
                recipe.m_craftingStation = PrefabManager.Instance.GetPrefab(CraftingStation)?.GetComponent<CraftingStation>();
                if (!recipe.m_craftingStation) Main.Log.LogWarning($"Recipe {recipe.name}: crafting station {CraftingStation} not found.");
            }
            var resources = new List<Piece.Requirement>();
            foreach (var requirement in Requirements ?? Array.Empty<RequirementConfig>())
            {
                var resource = requirement?.GetRequirement();
                if (resource != null) resources.Add(resource);
                else Main.Log.LogWarning($"Recipe {recipe.name}: requirement {requirement?.Item} not found; left out.");
            }
            recipe.m_resources = resources.ToArray();
            return recipe;
        }
    }

    public class RequirementConfig
    {
        public RequirementConfig(string item = "", int amount = 1, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        /// <summary>Prefab name of the item needed.</summary>
        public string Item { get; set; } = "";
        public int Amount { get; set; } = 1;
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }

        /// <summary>The game's requirement, or null when the item is unknown.</summary>
        internal Piece.Requirement GetRequirement()
        {
            var item = PrefabManager.Instance.GetPrefab(Item)?.GetComponent<ItemDrop>();
            if (!item) return null;
            return new Piece.Requirement { m_resItem = item, m_amount = Amount, m_amountPerLevel = AmountPerLevel, m_recover = Recover };
        }
    }
}
