// Small working replacement of the Jotunn library (Jotunn.Managers.ItemManager): custom items and recipes,
// put into ObjectDB (m_items, m_recipes) when it wakes, or at once when it already exists; item prefabs also
// go to ZNetScene through PrefabManager.
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class ItemManager
    {
        private static ItemManager instance;
        public static ItemManager Instance => instance ??= new ItemManager();

        private readonly List<CustomItem> items = new();
        private readonly List<CustomRecipe> recipes = new();

        public bool AddItem(CustomItem customItem)
        {
            if (customItem == null || !customItem.ItemPrefab)
            {
                Main.Log.LogWarning("AddItem: the custom item has no prefab.");
                return false;
            }
            if (items.Contains(customItem) || GetItem(customItem.ItemPrefab.name) != null)
            {
                Main.Log.LogWarning($"Custom item {customItem.ItemPrefab.name} was already added.");
                return false;
            }
            items.Add(customItem);
            PrefabManager.Instance.AddPrefab(customItem.ItemPrefab);
            if (customItem.Recipe != null) AddRecipe(customItem.Recipe);
            if (ObjectDB.instance) RegisterTo(ObjectDB.instance);
            return true;
        }

        public bool AddRecipe(CustomRecipe customRecipe)
        {
            if (customRecipe == null || !customRecipe.Recipe || recipes.Contains(customRecipe)) return false;
            recipes.Add(customRecipe);
            if (ObjectDB.instance) RegisterTo(ObjectDB.instance);
            return true;
        }

        public CustomItem GetItem(string itemName) => items.FirstOrDefault(i => i.ItemPrefab && i.ItemPrefab.name == itemName);

        /// <summary>Adds the items and recipes the database does not hold yet.</summary>
        internal void RegisterTo(ObjectDB db)
        {
            bool added = false;
            foreach (CustomItem item in items)
            {
                GameObject prefab = item.ItemPrefab;
                if (!prefab) continue;
                if (!db.m_items.Contains(prefab))
                {
                    GameObject known = db.GetItemPrefab(prefab.name);
                    if (known && known != prefab)
                    {
                        Main.Log.LogWarning($"ObjectDB already has an item named {prefab.name}; the custom one is not registered.");
                        continue;
                    }
                    db.m_items.Add(prefab);
                    added = true;
                }
                if (item.ItemDrop) item.ItemDrop.m_itemData.m_dropPrefab = prefab;
            }
            foreach (CustomRecipe recipe in recipes)
                if (recipe.Recipe && !db.m_recipes.Contains(recipe.Recipe)) db.m_recipes.Add(recipe.Recipe);
            // The game's private UpdateRegisters rebuilds the name lookup behind GetItemPrefab.
            if (added) AccessTools.Method(typeof(ObjectDB), "UpdateRegisters")?.Invoke(db, null);
        }
    }
}
