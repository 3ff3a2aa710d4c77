// Stand-in of the BepInEx mod loader (BepInEx.Bootstrap): loads plugins the way the Chainloader does.
//
// Host hook: Chainloader.Load(params Assembly[] assemblies) - pass every installed plugin assembly
// (e.g. Jotunn's, the plugin's, optional LetMeTameYou/MountUp). It finds the BaseUnityPlugin classes that
// carry [BepInPlugin], orders them so dependencies (hard and soft) load first, skips a plugin whose hard
// dependency is missing or too old (logged as an error), registers each PluginInfo in PluginInfos and adds
// the plugin as a component of the "BepInEx_Manager" GameObject, so its Awake runs there and then. The
// first call also adds a disk log listener writing BepInEx/LogOutput.log. Set Paths.SetRoot first.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = Logging.Logger.CreateLogSource("BepInEx");
        private static bool diskLogAdded;

        /// <summary>Loaded plugins by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

        /// <summary>The GameObject every plugin is a component of.</summary>
        public static GameObject ManagerObject { get; private set; }

        /// <summary>Host hook: loads the plugins found in these assemblies; returns those that loaded.</summary>
        public static List<PluginInfo> Load(params Assembly[] assemblies)
        {
            AddDiskLog();
            var candidates = new Dictionary<string, (PluginInfo Info, Type Type)>(StringComparer.Ordinal);
            foreach (var assembly in assemblies.Distinct())
            {
                foreach (var type in assembly.GetTypes().OrderBy(t => t.FullName, StringComparer.Ordinal))
                {
                    if (type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                    var metadata = type.GetCustomAttribute<BepInPlugin>();
                    if (metadata == null) continue;
                    var info = new PluginInfo(metadata, type.GetCustomAttributes<BepInDependency>().ToArray(), assembly.Location);
                    if (IsLoaded(metadata.GUID, out _) || candidates.ContainsKey(metadata.GUID))
                    {
                        Log.LogWarning($"Skipping [{info}] because a plugin with the same GUID ({metadata.GUID}) is already loaded.");
                        continue;
                    }
                    candidates.Add(metadata.GUID, (info, type));
                }
            }
            Log.LogInfo($"{candidates.Count} plugin{(candidates.Count == 1 ? "" : "s")} to load");

            var loaded = new List<PluginInfo>();
            foreach (string guid in Order(candidates))
            {
                var (info, type) = candidates[guid];
                var missing = info.Dependencies
                    .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0)
                    .Where(d => !IsLoaded(d.DependencyGUID, out var dep) || dep.Metadata.Version == null || dep.Metadata.Version < d.MinimumVersion)
                    .Select(d => d.MinimumVersion > new Version(0, 0) ? $"{d.DependencyGUID} (v{d.MinimumVersion} or newer)" : d.DependencyGUID)
                    .ToArray();
                if (missing.Length > 0)
                {
                    Log.LogError($"Could not load [{info}] because it has missing dependencies: {string.Join(", ", missing)}");
                    continue;
                }
                Log.LogInfo($"Loading [{info}]");
                PluginInfos[guid] = info;
                try
                {
                    if (!ManagerObject)
                    {
                        ManagerObject = new GameObject("BepInEx_Manager");
                        UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
                    }
                    ManagerObject.AddComponent(type);
                    if (info.Instance == null) throw new InvalidOperationException("the plugin component was not created");
                    loaded.Add(info);
                }
                catch (Exception ex)
                {
                    PluginInfos.Remove(guid);
                    Log.LogError($"Error loading [{info}]: {(ex is TargetInvocationException { InnerException: not null } tie ? tie.InnerException : ex)}");
                }
            }
            Log.LogMessage("Chainloader startup complete");
            return loaded;
        }

        /// <summary>A plugin counts as loaded while its component lives (a host may destroy it and load again).</summary>
        private static bool IsLoaded(string guid, out PluginInfo info) =>
            PluginInfos.TryGetValue(guid, out info) && info.Instance != null && (bool)info.Instance;

        /// <summary>Candidates in load order: each after the candidates it depends on (hard or soft).</summary>
        private static List<string> Order(Dictionary<string, (PluginInfo Info, Type Type)> candidates)
        {
            var order = new List<string>();
            var state = new Dictionary<string, bool>(); // false = being visited, true = done
            void Visit(string guid, string from)
            {
                if (state.TryGetValue(guid, out bool done))
                {
                    if (!done) Log.LogError($"Dependency cycle between {from} and {guid}; load order between them is arbitrary.");
                    return;
                }
                state[guid] = false;
                foreach (var dependency in candidates[guid].Info.Dependencies)
                    if (candidates.ContainsKey(dependency.DependencyGUID)) Visit(dependency.DependencyGUID, guid);
                state[guid] = true;
                order.Add(guid);
            }
            foreach (string guid in candidates.Keys.OrderBy(g => g, StringComparer.Ordinal)) Visit(guid, guid);
            return order;
        }

        private static void AddDiskLog()
        {
            if (diskLogAdded) return;
            diskLogAdded = true;
            try { Logging.Logger.Listeners.Add(new DiskLogListener("LogOutput.log")); }
            catch (Exception ex) { Log.LogWarning("Disk log unavailable: " + ex.Message); }
        }
    }
}
