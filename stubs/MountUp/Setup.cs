// Small working replacement of the MountUp (MountUpRestored) mod: the mount table and how it is applied to
// creature prefabs. Setup lives in the global namespace, as the plugin reaches it without a using.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using MountUp;
using UnityEngine;
using Object = UnityEngine.Object;

public static class Setup
{
    public static Dictionary<string, Mount> customMounts = new Dictionary<string, Mount>();
    public static Dictionary<string, Mount> removeMounts = new Dictionary<string, Mount>();
    /// <summary>Species applied only by the late pass (their Tameable or saddle item may come later).</summary>
    public static List<string> LateLoadMounts = new List<string>();
    public static GameObject genericSaddlePrefab;
    public static GameObject[] tieredSaddlePrefabs = new GameObject[0];
    public static Vector3 rotationAdjust = new Vector3(0f, -90f, 180f);
    public static Vector3 posDefault = new Vector3(0f, 0.01f, 0f);
    public static ConfigEntry<Vector3> MountPointAdjustment;
    public static ConfigEntry<bool> adjustCustom;

    public static readonly string[] TierNames =
        { "Meadows Saddle", "Forest Saddle", "Swamp Saddle", "Mountain Saddle", "Plains Saddle", "Mistlands Saddle", "Ashlands Saddle", "Deep North Saddle" };
    static GameObject root;
    const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    internal static Vector3 Adjustment => MountPointAdjustment != null ? MountPointAdjustment.Value : Vector3.zero;

    /// <summary>Adds the built-in mounts; a species already declared keeps its declaration.</summary>
    public static void LoadBuiltInMounts()
    {
        Add(new Mount { PrefabName = "Wolf", mountPath = "WolfSmooth/CG/Pelvis/Spine/Spine1", saddleTier = 4, stamina = 120f,
            mountPoint = new Vector3(-0.327f, -0.127f, 0.023f), saddlePos = new Vector3(0.00398f, -0.177f, 0f), saddleScale = new Vector3(0.9f, 1.27f, 1.05f) });
        Add(new Mount { PrefabName = "Boar", mountPath = "CG/Pelvis/Spine/Spine1", saddleTier = 1, stamina = 60f,
            mountPoint = new Vector3(-0.509f, -0.2195f, 0.0495f), saddlePos = new Vector3(0.0189f, -0.283f, 0f), saddleScale = new Vector3(0.9f, 1f, 1f) });
        Add(new Mount { PrefabName = "Deer", saddleTier = 2, stamina = 150f });
        Add(new Mount { PrefabName = "Volture", saddleTier = 7, stamina = 150f, flyingStamina = 6f });
    }

    static void Add(Mount mount)
    {
        if (!customMounts.ContainsKey(mount.PrefabName)) customMounts.Add(mount.PrefabName, mount);
    }

    /// <summary>Applies the table to the creature prefabs of the running scene. The early pass
    /// (false) leaves out LateLoadMounts; the late pass (true) applies every declaration.</summary>
    public static void SetupMountable(bool late)
    {
        ZNetScene scene = ZNetScene.instance;
        if (!scene) return;
        PrepareSaddles(scene);
        EnsureItems(scene);
        foreach (var pair in customMounts.ToList())
        {
            if (!late && LateLoadMounts.Contains(pair.Key)) continue;
            GameObject prefab = scene.GetPrefab(pair.Key);
            Tameable tame = prefab ? prefab.GetComponent<Tameable>() : null;
            if (tame) MakeMountable(tame);
        }
        foreach (string name in removeMounts.Keys.ToList())
        {
            if (customMounts.ContainsKey(name)) continue;
            GameObject prefab = scene.GetPrefab(name);
            Tameable tame = prefab ? prefab.GetComponent<Tameable>() : null;
            if (!tame) continue;
            Mountable mountable = tame.GetComponent<Mountable>();
            if (mountable) mountable.Strip();
            else tame.m_saddleItem = null;
        }
    }

    /// <summary>Gives a declared creature (prefab or live) a Mountable and its saddle. A creature
    /// with its own native saddle is left alone.</summary>
    public static void MakeMountable(Tameable tame)
    {
        if (!tame || !customMounts.ContainsKey(Utils.GetPrefabName(tame.gameObject))) return;
        Mountable mountable = tame.GetComponent<Mountable>();
        if (!mountable)
        {
            if (tame.m_saddle) return;
            mountable = tame.gameObject.AddComponent<Mountable>();
        }
        mountable.Build();
    }

    /// <summary>Saddle model for a declaration: tiers 1-8 use their tier model, others the generic one.</summary>
    internal static GameObject SaddleModel(Mount mount)
    {
        if (!genericSaddlePrefab) PrepareSaddles(ZNetScene.instance);
        int tier = Tier(mount);
        return tier >= 1 && tier <= tieredSaddlePrefabs.Length && tieredSaddlePrefabs[tier - 1] ? tieredSaddlePrefabs[tier - 1] : genericSaddlePrefab;
    }

    /// <summary>The item that saddles the mount: the named custom saddle, else the tier saddle.</summary>
    internal static ItemDrop SaddleItem(Mount mount)
    {
        string custom = (mount.customSaddle ?? "").Trim();
        string name = custom.Length > 0 && !custom.StartsWith("attach_", StringComparison.Ordinal) && !int.TryParse(custom, NumberStyles.Integer, CultureInfo.InvariantCulture, out _)
            ? custom : "SaddleT" + Mathf.Clamp(Tier(mount), 1, 8);
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
        if (!prefab && ZNetScene.instance) prefab = ZNetScene.instance.GetPrefab(name);
        return prefab ? prefab.GetComponent<ItemDrop>() : null;
    }

    static int Tier(Mount mount) =>
        int.TryParse((mount.customSaddle ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int tier) ? tier : mount.saddleTier;

    static Transform Root()
    {
        if (!root)
        {
            root = new GameObject("MountUp_Templates");
            root.SetActive(false);
            Object.DontDestroyOnLoad(root);
        }
        return root.transform;
    }

    /// <summary>Copies the Lox saddle as the generic model and one model per tier.</summary>
    static void PrepareSaddles(ZNetScene scene)
    {
        if (genericSaddlePrefab && tieredSaddlePrefabs.Length == TierNames.Length) return;
        // The mod's saddle models are its own assets, there from the start; the replacement copies the Lox
        // saddle, found in the scene or else among the loaded prefabs (as at the start menu).
        GameObject lox = scene ? scene.GetPrefab("Lox") : null;
        if (!lox) lox = Resources.FindObjectsOfTypeAll<GameObject>().FirstOrDefault(go => go.name == "Lox" && go.GetComponent<Tameable>());
        Tameable loxTame = lox ? lox.GetComponent<Tameable>() : null;
        if (!loxTame || !loxTame.m_saddle) return;
        GameObject source = loxTame.m_saddle.gameObject;
        genericSaddlePrefab = Object.Instantiate(source, Root(), false);
        genericSaddlePrefab.name = "MountUp_GenericSaddle";
        var tiers = new GameObject[TierNames.Length];
        for (int i = 0; i < tiers.Length; i++)
        {
            tiers[i] = Object.Instantiate(source, Root(), false);
            tiers[i].name = "MountUp_SaddleT" + (i + 1);
        }
        tieredSaddlePrefabs = tiers;
    }

    /// <summary>Adds the tier saddle items SaddleT1..SaddleT8 (copies of SaddleLox) to the item and
    /// prefab tables.</summary>
    static void EnsureItems(ZNetScene scene)
    {
        ObjectDB db = ObjectDB.instance;
        if (!db) return;
        GameObject donor = db.GetItemPrefab("SaddleLox");
        if (!donor || !donor.GetComponent<ItemDrop>()) return;
        bool added = false;
        for (int i = 0; i < TierNames.Length; i++)
        {
            string id = "SaddleT" + (i + 1);
            if (db.GetItemPrefab(id)) continue;
            // Items made for an earlier world are kept under the template root and reused.
            Transform kept = Root().Find(id);
            GameObject item = kept ? kept.gameObject : null;
            if (!item)
            {
                item = Object.Instantiate(donor, Root(), false);
                item.name = id;
                ItemDrop drop = item.GetComponent<ItemDrop>();
                drop.m_itemData = drop.m_itemData.Clone();
                drop.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)typeof(object).GetMethod("MemberwiseClone", All).Invoke(drop.m_itemData.m_shared, null);
                drop.m_itemData.m_shared.m_name = TierNames[i];
                drop.m_itemData.m_dropPrefab = item;
            }
            db.m_items.Add(item);
            if (!scene.m_prefabs.Contains(item)) scene.m_prefabs.Add(item);
            if (typeof(ZNetScene).GetField("m_namedPrefabs", All)?.GetValue(scene) is Dictionary<int, GameObject> named)
                named[id.GetStableHashCode()] = item;
            added = true;
        }
        if (added) typeof(ObjectDB).GetMethod("UpdateRegisters", All)?.Invoke(db, null);
    }
}
