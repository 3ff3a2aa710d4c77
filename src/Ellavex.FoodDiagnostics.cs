/*
 * Runs only in batch mode and self-tests ground-food handling on an inactive fixture. First it
 * checks that BearFood.GroundFood rejects a fish that was not picked up or is in water, and
 * accepts a picked-up fish out of water. Then, for each listed meat prefab and each quality level,
 * it checks that two native RemoveOne calls take a stack of 3 down to 1 without changing quality.
 * It also checks that the item keeps its flags after an ItemData Save and Load roundtrip. The
 * counts are logged on success, and the first failing check throws and is logged as an error.
 */
using HarmonyLib;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RenteNo
{
    internal static class FoodDiagnostics
    {
        /// <summary>
        /// Version passed to ItemData.Load when reading the saved package back.
        /// </summary>
        private const Version.Item SavedItemVersion = (Version.Item)109;

        internal static void Inspect()
        {
            if (!Application.isBatchMode) return;
            GameObject fixture = new GameObject("Ellavex_FoodFixture_017");
            // Kept inactive so the added components stay out of play, as the final log message
            // notes.
            fixture.SetActive(false);
            try
            {
                int checks = 0;
                int cases = 0;
                ItemDrop drop = fixture.AddComponent<ItemDrop>();
                drop.m_itemData = PrefabManager.Instance.GetPrefab("Fish1").GetComponent<ItemDrop>().m_itemData.Clone();
                Fish fish = fixture.AddComponent<Fish>();
                // Sets the private water field through Traverse. The negative value drives the
                // out-of-water cases and the positive value the in-water case.
                Traverse.Create(fish).Field<float>("m_inWater").Value = -100f;
                drop.m_itemData.m_pickedUp = false;
                if (BearFood.GroundFood(drop)) throw new Exception("Wild/beached fish incorrectly accepted");
                checks++;
                drop.m_itemData.m_pickedUp = true;
                if (!BearFood.GroundFood(drop)) throw new Exception("Caught ground fish incorrectly rejected");
                checks++;
                Traverse.Create(fish).Field<float>("m_inWater").Value = 100f;
                if (BearFood.GroundFood(drop)) throw new Exception("Fish in water incorrectly accepted");
                checks++;
                // Removing Fish makes the later cases test plain item drops.
                UnityEngine.Object.DestroyImmediate(fish);
                // Only the keys of the parsed name:value pairs are used here. SerpentMeat is
                // exempt from the Fish item-type check.
                foreach (KeyValuePair<string, float> meat in ProgressMath.ParseMeats("Fish1:4,Fish2:4,Fish3:4,Fish4_cave:4,Fish5:4,Fish6:4,Fish7:4,Fish8:4,Fish9:4,Fish10:4,Fish11:4,Fish12:4,SerpentMeat:5"))
                {
                    GameObject prefab = PrefabManager.Instance.GetPrefab(meat.Key);
                    ItemDrop item = prefab ? prefab.GetComponent<ItemDrop>() : null;
                    if (!item) throw new Exception("Missing inspected food: " + meat.Key);
                    if (meat.Key != "SerpentMeat" && item.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Fish)
                        throw new Exception("Wrong whole fish item type: " + meat.Key);
                    for (int quality = 1; quality <= item.m_itemData.m_shared.m_maxQuality; quality++)
                    {
                        cases++;
                        // Each case starts from a fresh clone of the prefab data, so no earlier
                        // change carries over. A stack of 3 lets two removals run without reaching
                        // the last item.
                        drop.m_itemData = item.m_itemData.Clone();
                        drop.m_itemData.m_dropPrefab = prefab;
                        drop.m_itemData.m_quality = quality;
                        drop.m_itemData.m_stack = 3;
                        drop.m_itemData.m_pickedUp = true;
                        if (!drop.RemoveOne() || drop.m_itemData.m_stack != 2 || drop.m_itemData.m_quality != quality)
                            throw new Exception("First native RemoveOne failed: " + meat.Key);
                        checks++;
                        if (!drop.RemoveOne() || drop.m_itemData.m_stack != 1 || drop.m_itemData.m_quality != quality)
                            throw new Exception("Second native RemoveOne failed: " + meat.Key);
                        checks++;
                        ZPackage package = new ZPackage();
                        drop.m_itemData.Save(package);
                        ItemDrop.ItemData loaded = new ItemDrop.ItemData();
                        // A new package is built from the saved bytes, so reading starts at the
                        // beginning rather than where writing stopped.
                        ItemDrop.ItemData.Load(new ZPackage(package.GetArray()), loaded, SavedItemVersion);
                        if (!loaded.m_pickedUp || loaded.m_quality != quality || loaded.m_stack != 1)
                            throw new Exception("ItemData roundtrip failed: " + meat.Key);
                        checks++;
                    }
                }
                Plugin.Info(string.Format("ISOLATED FOOD {0} actual prefab/quality cases, {1} native stack-decrement/ItemData serialization checks passed. Inactive menu fixture: no last-item destruction, ownership transfer, animal meal or world tested.", cases, checks));
            }
            catch (Exception ex)
            {
                Plugin.Error("Isolated food diagnostics FAILED: " + ex);
            }
            finally
            {
                // Runs after success or failure, so the fixture is destroyed either way.
                UnityEngine.Object.Destroy(fixture);
            }
        }
    }
}
