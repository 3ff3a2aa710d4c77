/*
 * Only in batch mode, checks fish acceptance and item stacking against real prefabs, using
 * components on an inactive host. First it changes a fixture Fish's picked-up and water state to
 * confirm that BearFood.GroundFood accepts only a caught fish out of water. Then, for each listed
 * food and each quality level, it checks that two RemoveOne calls take a stack of 3 down to 1
 * while keeping quality, and that ItemData survives a Save/Load roundtrip. The first failed check
 * throws and is logged as an error; success logs the case and check counts.
 */
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace RenteNo;

internal static class FoodDiagnostics
{
    internal static void Inspect()
    {
        if (!Application.isBatchMode) return;
        // A visible item would join the main-menu item manager/container. Keep every fixture out of the world.
        GameObject host = new("Ellavex_FoodFixture_017"); host.SetActive(false);
        try
        {
            int stackChecks = 0, completeCases = 0;
            var drop = host.AddComponent<ItemDrop>();
            drop.m_itemData = PrefabManager.Instance.GetPrefab("Fish1").GetComponent<ItemDrop>().m_itemData.Clone();
            var fixtureFish = host.AddComponent<Fish>();
            // m_inWater is written through Traverse. These checks treat -100 as out of water and
            // 100 as in water.
            Traverse.Create(fixtureFish).Field<float>("m_inWater").Value = -100f;
            drop.m_itemData.m_pickedUp = false;
            if (BearFood.GroundFood(drop)) throw new System.Exception("Wild/beached fish incorrectly accepted");
            stackChecks++;
            drop.m_itemData.m_pickedUp = true;
            if (!BearFood.GroundFood(drop)) throw new System.Exception("Caught ground fish incorrectly rejected");
            stackChecks++;
            Traverse.Create(fixtureFish).Field<float>("m_inWater").Value = 100f;
            if (BearFood.GroundFood(drop)) throw new System.Exception("Fish in water incorrectly accepted");
            stackChecks++;
            // DestroyImmediate removes the Fish at once, unlike Destroy, which waits until the end
            // of the frame.
            Object.DestroyImmediate(fixtureFish);
            // Only the keys are used here, as prefab names. SerpentMeat is exempt from the Fish
            // item-type check below.
            foreach (var pair in ProgressMath.ParseMeats("Fish1:4,Fish2:4,Fish3:4,Fish4_cave:4,Fish5:4,Fish6:4,Fish7:4,Fish8:4,Fish9:4,Fish10:4,Fish11:4,Fish12:4,SerpentMeat:5"))
            {
                var source = PrefabManager.Instance.GetPrefab(pair.Key);
                var sourceDrop = source ? source.GetComponent<ItemDrop>() : null;
                if (!sourceDrop) throw new System.Exception("Missing inspected food: " + pair.Key);
                if (pair.Key != "SerpentMeat" && sourceDrop.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Fish)
                    throw new System.Exception("Wrong whole fish item type: " + pair.Key);
                // Quality runs from 1 to m_maxQuality inclusive. A prefab whose maximum quality is
                // below 1 adds no cases.
                for (int quality = 1; quality <= sourceDrop.m_itemData.m_shared.m_maxQuality; quality++)
                {
                    completeCases++;
                    drop.m_itemData = sourceDrop.m_itemData.Clone();
                    drop.m_itemData.m_dropPrefab = source;
                    drop.m_itemData.m_quality = quality;
                    // Starting at 3 lets two decrements leave one item, so the last-item path of
                    // RemoveOne is never reached.
                    drop.m_itemData.m_stack = 3;
                    drop.m_itemData.m_pickedUp = true;
                    if (!drop.RemoveOne() || drop.m_itemData.m_stack != 2 || drop.m_itemData.m_quality != quality) throw new System.Exception("First native RemoveOne failed: " + pair.Key);
                    stackChecks++;
                    if (!drop.RemoveOne() || drop.m_itemData.m_stack != 1 || drop.m_itemData.m_quality != quality) throw new System.Exception("Second native RemoveOne failed: " + pair.Key);
                    stackChecks++;
                    var package = new ZPackage(); drop.m_itemData.Save(package);
                    // The saved bytes are copied into a fresh package so Load reads from a new
                    // buffer, using the current version.
                    var loaded = new ItemDrop.ItemData(); ItemDrop.ItemData.Load(new ZPackage(package.GetArray()), loaded, Version.CurrentVersion);
                    if (!loaded.m_pickedUp || loaded.m_quality != quality || loaded.m_stack != 1) throw new System.Exception("ItemData roundtrip failed: " + pair.Key);
                    stackChecks++;
                }
            }
            // completeCases counts prefab/quality pairs. stackChecks adds the three GroundFood
            // checks to three checks per case.
            Plugin.Info($"ISOLATED FOOD {completeCases} actual prefab/quality cases, {stackChecks} native stack-decrement/ItemData serialization checks passed. Inactive menu fixture: no last-item destruction, ownership transfer, animal meal or world tested.");
        }
        catch (System.Exception error) { Plugin.Error("Isolated food diagnostics FAILED: " + error); }
        finally { Object.Destroy(host); }
    }
}
