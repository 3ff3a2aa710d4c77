// Small working replacement of the Jotunn library: ZNetExtension (Jotunn), the config sync event arguments
// (Jotunn.Networking), the admin-only test of a config entry (Jotunn.Extensions), NetworkCompatibility
// (Jotunn.Utils) and ConfigurationManagerAttributes (global namespace, as plugins use it with only the
// BepInEx.Configuration using).
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;

namespace Jotunn
{
    public static class ZNetExtension
    {
        /// <summary>True when <paramref name="uid"/> is a connected peer whose host is on the server's admin list.</summary>
        public static bool IsAdmin(this ZNet self, long uid)
        {
            if (!self || self.GetPeer(uid) == null) return false;
            // The stand-in game names a peer's host by its uid text and keeps admins in the private m_adminList.
            var admins = AccessTools.Field(typeof(ZNet), "m_adminList")?.GetValue(self) as IEnumerable<string>;
            return admins != null && admins.Contains(uid.ToString());
        }
    }
}

namespace Jotunn.Networking
{
    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
        public ConfigurationSynchronizationEventArgs(bool initialSynchronization, HashSet<string> updatedPluginGUIDs)
        {
            InitialSynchronization = initialSynchronization;
            UpdatedPluginGUIDs = updatedPluginGUIDs;
        }

        /// <summary>True for the first sync after joining a world.</summary>
        public bool InitialSynchronization { get; }

        /// <summary>GUIDs of the plugins whose settings were synchronized.</summary>
        public HashSet<string> UpdatedPluginGUIDs { get; }
    }
}

namespace Jotunn.Extensions
{
    public static class ConfigEntryBaseExtension
    {
        /// <summary>True when the entry carries ConfigurationManagerAttributes { IsAdminOnly = true }.</summary>
        public static bool IsAdminOnly(this ConfigEntryBase entry) =>
            entry.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(a => a.IsAdminOnly);
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        NotEnforced,
        EveryoneMustHaveMod
    }

    public enum VersionStrictness
    {
        None,
        Patch
    }

    /// <summary>How strictly server and clients must share the plugin; one process here, so nothing is checked.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }

        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }
}

/// <summary>Extra settings for a config entry, passed among ConfigDescription tags.</summary>
public class ConfigurationManagerAttributes
{
    /// <summary>The server's value wins and only admins may change it (Jotunn syncs these entries).</summary>
    public bool IsAdminOnly { get; set; }
}
