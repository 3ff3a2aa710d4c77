// Small working replacement of the Jotunn library (Jotunn.Managers.PrefabManager): custom prefabs (kept
// under an inactive container), clones of the game's prefabs, prefab lookup, and the
// OnVanillaPrefabsAvailable event (raised by Jotunn.Main's ObjectDB hook at each start menu; see Main.cs).
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private static PrefabManager instance;
        public static PrefabManager Instance => instance ??= new PrefabManager();

        /// <summary>Raised when the game's prefabs are loaded and can be cloned: at each start menu.</summary>
        public static event Action OnVanillaPrefabsAvailable;

        private readonly Dictionary<string, GameObject> prefabs = new(StringComparer.Ordinal);
        private GameObject container;

        /// <summary>Inactive parent of cloned prefabs, so their components do not wake up.</summary>
        internal Transform PrefabContainer
        {
            get
            {
                if (!container)
                {
                    container = new GameObject("Prefabs");
                    container.SetActive(false);
                    Object.DontDestroyOnLoad(container);
                }
                return container.transform;
            }
        }

        /// <summary>
        /// Registers a prefab and moves it under the inactive container (so it never wakes and outlives its
        /// former parent); it goes into ZNetScene now if the scene exists, else when it wakes.
        /// </summary>
        public void AddPrefab(GameObject prefab)
        {
            if (!prefab)
            {
                Main.Log.LogWarning("AddPrefab: no prefab given.");
                return;
            }
            if (prefabs.TryGetValue(prefab.name, out GameObject existing) && existing)
            {
                if (existing != prefab) Main.Log.LogWarning($"Prefab {prefab.name} already exists; not added again.");
                return;
            }
            prefabs[prefab.name] = prefab;
            if (prefab.transform.parent != PrefabContainer) prefab.transform.SetParent(PrefabContainer, false);
            if (ZNetScene.instance) RegisterTo(ZNetScene.instance);
        }

        /// <summary>
        /// A prefab added through this manager, else one of ZNetScene, else an ObjectDB item, else any loaded
        /// GameObject of that name (the cache of loaded assets), prefab roots first.
        /// </summary>
        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (prefabs.TryGetValue(name, out GameObject custom) && custom) return custom;
            if (ZNetScene.instance)
            {
                GameObject scenePrefab = ZNetScene.instance.GetPrefab(name);
                if (scenePrefab) return scenePrefab;
            }
            if (ObjectDB.instance)
            {
                GameObject item = ObjectDB.instance.GetItemPrefab(name);
                if (item) return item;
            }
            GameObject loaded = null;
            foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>())
            {
                if (go.name != name) continue;
                // A prefab root: no parent, or held directly in an inactive top-level container (not a bone inside one).
                Transform parent = go.transform.parent;
                if (!parent || !parent.parent && !parent.gameObject.activeSelf) return go;
                if (!loaded) loaded = go;
            }
            return loaded;
        }

        /// <summary>A copy of the named prefab under the inactive container, named <paramref name="name"/>; not registered.</summary>
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject source = GetPrefab(baseName);
            if (!source)
            {
                Main.Log.LogWarning($"Could not clone {name}: base prefab {baseName} not found.");
                return null;
            }
            return CreateClonedPrefab(name, source);
        }

        public GameObject CreateClonedPrefab(string name, GameObject prefab)
        {
            if (!prefab) throw new ArgumentNullException(nameof(prefab));
            GameObject clone = Object.Instantiate(prefab, PrefabContainer, false);
            clone.name = name;
            return clone;
        }

        internal static void RaiseVanillaPrefabsAvailable() => Main.SafeInvoke(OnVanillaPrefabsAvailable);

        /// <summary>Adds every registered prefab the scene does not know yet (by name).</summary>
        internal void RegisterTo(ZNetScene scene)
        {
            var named = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs")?.GetValue(scene) as IDictionary<int, GameObject>;
            foreach (GameObject prefab in prefabs.Values)
            {
                if (!prefab) continue;
                int hash = prefab.name.GetStableHashCode();
                GameObject known = named != null && named.TryGetValue(hash, out GameObject p) ? p : scene.GetPrefab(hash);
                if (known)
                {
                    if (known != prefab) Main.Log.LogWarning($"ZNetScene already has a prefab named {prefab.name}; the custom one is not registered.");
                    continue;
                }
                List<GameObject> list = prefab.GetComponent<ZNetView>() ? scene.m_prefabs : scene.m_nonNetViewPrefabs;
                if (!list.Contains(prefab)) list.Add(prefab);
                if (named != null) named[hash] = prefab;
            }
        }
    }
}
