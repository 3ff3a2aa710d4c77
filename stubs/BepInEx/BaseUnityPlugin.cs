// Stand-in of the BepInEx mod loader (BepInEx): the plugin base class, the plugin attributes, PluginInfo
// and Paths.
//
// Host hook: Paths.SetRoot(gameRootFolder) chooses the game folder; BepInEx/config, BepInEx/plugins and
// BepInEx/LogOutput.log live under it. Call it before Chainloader.Load. Default: the folder of the running
// program (AppContext.BaseDirectory), as BepInEx sits next to the game's executable.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException($"{GetType().FullName} inherits from BaseUnityPlugin but has no BepInPlugin attribute.");
            // A plugin loaded by the Chainloader finds its PluginInfo registered already; one added by hand
            // gets a new one.
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info) || (info.Instance != null && (bool)info.Instance))
            {
                info = new PluginInfo(metadata, GetType().GetCustomAttributes<BepInDependency>(), GetType().Assembly.Location);
                Chainloader.PluginInfos[metadata.GUID] = info;
            }
            info.Instance = this;
            Info = info;
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var parsed) ? parsed : null;
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            /// <summary>The plugin is not loaded without this one.</summary>
            HardDependency = 1,
            /// <summary>Loaded first when present; not required.</summary>
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
            MinimumVersion = new Version(0, 0);
        }

        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) : this(DependencyGUID)
        {
            MinimumVersion = Version.Parse(MinimumDependencyVersion);
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public Version MinimumVersion { get; }
    }

    public class PluginInfo
    {
        internal PluginInfo(BepInPlugin metadata, IEnumerable<BepInDependency> dependencies, string location)
        {
            Metadata = metadata;
            Dependencies = dependencies;
            Location = location;
        }

        public BepInPlugin Metadata { get; }
        public IEnumerable<BepInDependency> Dependencies { get; }
        public string Location { get; }
        public BaseUnityPlugin Instance { get; internal set; }

        public override string ToString() => $"{Metadata.Name} {Metadata.Version}";
    }

    public static class Paths
    {
        public static string GameRootPath { get; private set; } = AppContext.BaseDirectory;
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");

        /// <summary>Host hook: the game folder under which BepInEx/config, BepInEx/plugins and the log live.</summary>
        public static void SetRoot(string gameRootFolder) => GameRootPath = Path.GetFullPath(gameRootFolder);
    }
}
