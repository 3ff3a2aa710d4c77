/*
 * Adds a forge-crafted saddle item cloned from the vanilla SaddleLox, with its cost parsed from a
 * config string. Register creates the item once, gives it its own display name and then checks
 * that the vanilla SaddleLox name was not changed along with it. RefreshRecipe resolves the parsed
 * cost against ObjectDB and writes it into the recipe. It then sets the display name again on
 * matching items in loaded objects, character inventories and containers. A Harmony postfix
 * renames each ItemDrop as it wakes.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace RenteNo;

internal static class Saddle
{
    internal const string Id = "Ellavex_BjornSaddle";
    internal const string DisplayName = "$zf_bear_saddle";
    private static CustomItem item;

    internal static void Register()
    {
        // The second and later calls return at once after item has been assigned.
        if (item != null)
        {
            return;
        }
        try
        {
            ItemConfig config = new()
            {
                Name = Saddle.DisplayName,
                Description = "$zf_bear_saddle_description",
                CraftingStation = "forge",
                MinStationLevel = 2,
                Amount = 1,
                Requirements = Saddle.Requirements()
            };
            item = new(Id, "SaddleLox", config);
            ItemManager.Instance.AddItem(item);
            item.ItemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name = DisplayName;
            SaddleStyles.Register(item.ItemPrefab, "Bjorn"); SaddleStyles.Register(PrefabManager.Instance.GetPrefab("SaddleLox"), "Lox"); BackCarrier.Register(); Policy.LimitMounts();
            Policy.QueueRefresh();
            Plugin.Info("Registered " + Id + " from vanilla SaddleLox; visible name=" + DisplayName);
            // If the clone shared its item data with SaddleLox, the rename above would show up on
            // the vanilla prefab; that case throws and is logged in the catch.
            ItemDrop nativeLox = PrefabManager.Instance.GetPrefab("SaddleLox").GetComponent<ItemDrop>();
            if (nativeLox.m_itemData.m_shared.m_name == DisplayName)
            {
                throw new InvalidOperationException("Native SaddleLox name was changed unexpectedly.");
            }
            Plugin.Info("Native SaddleLox visible name preserved: " + nativeLox.m_itemData.m_shared.m_name);
        }
        catch (Exception ex) { Plugin.Error("Saddle registration failed: " + ex); }
    }

    internal static RequirementConfig[] Requirements()
    {
        List<RequirementConfig> requirements = new();
        HashSet<string> unique = new(StringComparer.Ordinal);
        // The cost is comma-separated Prefab:amount pairs, for example "Iron:10, DeerHide:4",
        // which gives two requirements; whitespace is trimmed only around each whole pair.
        foreach (string raw in Plugin.SaddleCost.Value.Split(','))
        {
            string[] part = raw.Trim().Split(':');
            // NumberStyles.None rejects signs and spaces, so "Iron: 10" fails; amounts must be 1
            // to 10000, and a repeated prefab or an empty string throws.
            if (part.Length != 2 || !unique.Add(part[0]) || !int.TryParse(part[1], NumberStyles.None, CultureInfo.InvariantCulture, out int amount) || amount < 1 || amount > 10000)
            {
                throw new FormatException("Saddle requirements must be unique Prefab:positiveAmount pairs.");
            }
            requirements.Add(new RequirementConfig(part[0], amount));
        }
        return requirements.ToArray();
    }

    internal static void RefreshRecipe()
    {
        if (item == null || item.Recipe == null || !ObjectDB.instance)
        {
            return;
        }
        // Every requirement is resolved before anything is assigned, so one missing material
        // throws and leaves the recipe's current resources in place.
        List<Piece.Requirement> resolved = new();
        foreach (RequirementConfig requirement in Requirements())
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(requirement.Item);
            if (!prefab || !prefab.GetComponent<ItemDrop>())
            {
                throw new InvalidOperationException("Missing saddle material " + requirement.Item);
            }
            resolved.Add(new Piece.Requirement { m_resItem = prefab.GetComponent<ItemDrop>(), m_amount = requirement.Amount, m_amountPerLevel = 0, m_recover = false });
        }
        item.Recipe.Recipe.m_resources = resolved.ToArray(); item.Recipe.Recipe.m_enabled = true; BackCarrier.RefreshRecipe();
        // FindObjectsOfTypeAll also returns inactive objects and prefab assets, so loaded prefabs
        // are renamed as well.
        foreach (ItemDrop drop in Resources.FindObjectsOfTypeAll<ItemDrop>())
        {
            Rename(drop.m_itemData);
        }
        // Old item instances keep the prefab's unlocalized name; restore only the
        // display name while retaining their prefab identity and all saved state.
        foreach (Humanoid user in Resources.FindObjectsOfTypeAll<Humanoid>())
        {
            if (user.GetInventory() != null) foreach (ItemDrop.ItemData data in user.GetInventory().GetAllItems()) Rename(data);
        }
        foreach (Container container in Resources.FindObjectsOfTypeAll<Container>())
        {
            if (container.GetInventory() != null) foreach (ItemDrop.ItemData data in container.GetInventory().GetAllItems()) Rename(data);
        }
    }

    internal static void Rename(ItemDrop.ItemData data)
    {
        // Only item data whose drop prefab name equals the saddle Id gets the display name.
        if (data != null && (bool)data.m_dropPrefab && Utils.GetPrefabName(data.m_dropPrefab) == Id)
            data.m_shared.m_name = DisplayName;
    }
}

[HarmonyPatch(typeof(ItemDrop), "Awake")]
internal static class RenameExistingDrop
{
    [HarmonyPostfix]
    private static void Postfix(ItemDrop __instance) { Saddle.Rename(__instance.m_itemData); }
}
