// Small working replacement of the Jotunn library (Jotunn.Managers): LocalizationManager (plugin translations
// fed to the game's Localization), SynchronizationManager (admin status and the config-sync event) and
// GUIManager (blocking player input while a plugin window is open).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Networking;

namespace Jotunn.Managers
{
    public class LocalizationManager
    {
        private static LocalizationManager instance;
        public static LocalizationManager Instance => instance ??= new LocalizationManager();

        private readonly Dictionary<Assembly, CustomLocalization> localizations = new();

        /// <summary>The translation table of the calling plugin (one per assembly).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public CustomLocalization GetLocalization()
        {
            Assembly caller = Assembly.GetCallingAssembly();
            if (!localizations.TryGetValue(caller, out var localization)) localizations[caller] = localization = new CustomLocalization();
            return localization;
        }

        /// <summary>Adds the English tokens, then those of the game's selected language, to the game's table.</summary>
        internal void ApplyTo(Localization game)
        {
            if (game == null) return;
            string language = game.GetSelectedLanguage();
            foreach (var localization in localizations.Values)
            {
                foreach (var pair in localization.GetTranslations("English")) game.AddWord(pair.Key, pair.Value);
                if (language != "English")
                    foreach (var pair in localization.GetTranslations(language)) game.AddWord(pair.Key, pair.Value);
            }
        }
    }

    public class SynchronizationManager
    {
        private static SynchronizationManager instance;
        public static SynchronizationManager Instance => instance ??= new SynchronizationManager();

        /// <summary>
        /// Raised when plugin settings marked admin-only arrive from the server. In this one-process game the
        /// local world is the server and syncs to itself: raised once per ZNet, in the first frame it exists
        /// as a server, naming every loaded plugin that has admin-only entries.
        /// </summary>
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        private ZNet syncedWith;

        /// <summary>True while the local player is the server's host or on its admin list.</summary>
        public bool PlayerIsAdmin => ZNet.instance && (ZNet.instance.IsServer() || ZNet.instance.LocalPlayerIsAdminOrHost());

        internal void Tick()
        {
            ZNet net = ZNet.instance;
            if (!net)
            {
                syncedWith = null;
                return;
            }
            if (net == syncedWith || !net.IsServer()) return;
            syncedWith = net;
            var guids = new HashSet<string>(Chainloader.PluginInfos.Values
                .Where(p => p.Instance && p.Instance.Config.Any(e => e.Value.IsAdminOnly()))
                .Select(p => p.Metadata.GUID));
            Main.SafeInvoke(OnConfigurationSynchronized, this, new ConfigurationSynchronizationEventArgs(true, guids));
        }
    }

    public class GUIManager
    {
        private static int blocks;

        private GUIManager() { }

        internal static bool IsInputBlocked => blocks > 0;

        /// <summary>true blocks the player's game input (movement, actions) until a matching false.</summary>
        public static void BlockInput(bool state) => blocks = state ? blocks + 1 : Math.Max(0, blocks - 1);
    }
}
