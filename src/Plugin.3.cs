/*
 * Entry point of a BepInEx plugin. Awake binds the server rules, riding controls, client options
 * and placement settings into the plugin's config file. It then lets other components bind their
 * own sections and runs migrations with auto-save turned off. After that it registers texts,
 * panels, event handlers, prefab hooks and Harmony patches. Update calls each component's
 * per-frame tick in a fixed order, and ValidateRules turns the meat rule string into ValidMeats
 * again after every config change.
 */
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Utils;
using Jotunn.Managers;
using HarmonyLib;
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using UnityEngine;

namespace RenteNo
{
    /// <summary>
    /// Every client must have this plugin at a matching patch version. BetterMap is a soft
    /// dependency and may be absent, while the other listed plugins are hard requirements.
    /// </summary>
    [BepInPlugin(Id, "RenteNo", BuildVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, "2.30.2")]
    [BepInDependency("meldurson.LetMeTameYou", "0.1.0")]
    [BepInDependency("meldurson.MountUpRestored", "3.4.5")]
    [BepInDependency("xtav1m.BetterMap", BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Id is also the Harmony instance id and the GUID checked in synchronization events.
        /// BuildVersion is the declared version, which LoadedVersion compares with what BepInEx
        /// actually loaded.
        /// </summary>
        public const string Id = "RenteNo", BuildVersion = "0.1.52";
        /// <summary>
        /// Reads the metadata through Instance, so it only works once Awake has assigned Instance.
        /// </summary>
        internal static string LoadedVersion => ((BaseUnityPlugin)Instance).Info.Metadata.Version.ToString();
        internal static Plugin Instance;
        /// <summary>
        /// All of these static entries are assigned in Awake and stay null before it runs.
        /// </summary>
        internal static ConfigEntry<float> GreylingTime, GreydwarfTime, HareTime, BearTime, HarePregnancy, BearPregnancy, HareGrowth, BearGrowth, GuardRadius, BearPartnerRange, BearPopulationRange, MarkerSmallSize, MarkerLargeSize, WholeFishFactor, SerpentFactor, AddedTameSpeed, BearStamina, FollowGap, FollowResume, ReverseLimit, LoxFollowGap;
        internal static ConfigEntry<int> HareDensity, BearDensity, BjornScaleFormat;
        internal static ConfigEntry<bool> PlacementEnabled, CommonControls, MountedRangedWeapons, BearTrampling, AiTrace, Markers, SaddleTrace, ChargeEnabled, LoxPlacement;
        internal static ConfigEntry<Vector3> ModelPosition, ModelRotation, ModelScale, SeatPosition, SeatRotation, LoxModelPosition, LoxModelRotation, LoxModelScale, LoxSeatPosition, LoxSeatRotation;
        internal static ConfigEntry<float> DoubleTapWindow, DashDuration, DashSpeed, DashCooldown, DashCost;
        internal static ConfigEntry<float> ChargeDistance, ChargeLead, UiScale;
        internal static ConfigEntry<string> Meats, SaddleCost;
        internal static ConfigEntry<KeyboardShortcut> EditorKey, AdminEditorKey, RemoveModifier;
        /// <summary>
        /// Set only when Jotunn reports a synchronization that includes this plugin's GUID.
        /// </summary>
        internal static bool ConfigReady;
        /// <summary>
        /// Map from item name to tame factor, parsed from Meats. It is null after a parse failure,
        /// which the error log describes as frozen Bjorn progression.
        /// </summary>
        internal static Dictionary<string, float> ValidMeats;

        void Awake()
        {
            Instance = this;
            // Checks for a key that Awake itself binds, and does so before any Bind call writes
            // the file. This way it tells an existing config apart from a fresh one, and the
            // result is passed to MountRegistry.Configure.
            bool existingConfig = File.Exists(Config.ConfigFilePath) && File.ReadAllText(Config.ConfigFilePath).Contains("Bjorn tame budget seconds");
            Assembly asm = typeof(Plugin).Assembly;
            // The using block disposes the hash object once the log line is built.
            using (SHA256 hash = SHA256.Create())
            {
                // Logs the build identity: loaded version, assembly version, module id, path, and
                // the SHA-256 of the assembly file as uppercase hex with the dashes removed.
                Logger.LogInfo("PLUGIN BUILD version=" + LoadedVersion + " assembly=" + asm.GetName().Version + " MVID=" + asm.ManifestModule.ModuleVersionId + " location=" + asm.Location + " SHA256=" + BitConverter.ToString(hash.ComputeHash(File.ReadAllBytes(asm.Location))).Replace("-", ""));
            }
            // Seconds clamps values to 1..604800, an upper bound of seven days.
            GreylingTime = Seconds("Greyling tame seconds", 1500);
            GreydwarfTime = Seconds("Greydwarf tame seconds", 2400);
            HareTime = Seconds("Hare tame seconds", 1800);
            BearTime = Seconds("Bjorn tame budget seconds", 10800);
            // A multiplier of 2 halves the time when it is applied as a speed factor; the allowed
            // range is 0.25 to 4.
            AddedTameSpeed = Rule("Added creature tame speed multiplier", 2f, new AcceptableValueRange<float>(0.25f, 4f));
            HarePregnancy = Seconds("Hare pregnancy seconds", 10800);
            BearPregnancy = Seconds("Bjorn pregnancy seconds", 28800);
            HareGrowth = Seconds("Hare growth seconds", 5400);
            BearGrowth = Seconds("Bjorn growth seconds", 14400);
            GuardRadius = Rule("Bjorn guard radius metres", 20f, new AcceptableValueRange<float>(8, 50));
            BearTrampling = Rule("Tamed Bjorn running obstacle damage", true);
            HareDensity = Rule("Hare local breeding threshold", 8, new AcceptableValueRange<int>(2, 100));
            BearDensity = Rule("Bjorn local breeding threshold", 4, new AcceptableValueRange<int>(2, 100));
            BearPartnerRange = Rule("Bjorn partner centre search metres", 10f, new AcceptableValueRange<float>(4, 30));
            BearPopulationRange = Rule("Bjorn local population radius metres", 10f, new AcceptableValueRange<float>(4, 50));
            WholeFishFactor = Rule("Bjorn whole raw fish tame coefficient", 4f, new AcceptableValueRange<float>(1, 5));
            SerpentFactor = Rule("Bjorn raw serpent meat tame coefficient", 5f, new AcceptableValueRange<float>(1, 5));
            // Comma-separated name:factor pairs. The Fish entries use 4 and SerpentMeat uses 5,
            // matching the defaults of WholeFishFactor and SerpentFactor. ValidateRules may extend
            // this value on the server.
            Meats = Rule("Bjorn meats", "RawMeat:1,DeerMeat:1,WolfMeat:1.3333333,LoxMeat:2,Fish1:4,Fish2:4,Fish3:4,Fish4_cave:4,Fish5:4,Fish6:4,Fish7:4,Fish8:4,Fish9:4,Fish10:4,Fish11:4,Fish12:4,SerpentMeat:5");
            SaddleCost = Rule("Bjorn saddle requirements", "Iron:20,Silver:10,WolfPelt:10,DeerHide:15,LeatherScraps:20");
            BearStamina = Seconds("Bjorn riding stamina", 200);
            FollowGap = Rule("Bjorn follow collision gap", 1f, new AcceptableValueRange<float>(0.25f,5));
            FollowResume = Rule("Bjorn follow resume margin", 1.25f, new AcceptableValueRange<float>(0.25f,5));
            CommonControls = Riding("Enabled for Bjorn and Lox", true);
            // Bound directly rather than through Riding so it can carry its own description. It is
            // still admin-only.
            MountedRangedWeapons = Config.Bind("Mount Controls", "Ranged weapons while mounted", true, new ConfigDescription("Allow an equipped bow or crossbow to use the player's native attacks while controlling an existing tamed saddle mount. Does not grant mounting permission or change ammunition, reload, stamina or damage.", null, new ConfigurationManagerAttributes { IsAdminOnly = true}));
            DoubleTapWindow = Riding("Jump double tap seconds", 0.25f, new AcceptableValueRange<float>(.1f,.6f));
            DashDuration = Riding("Dash duration seconds", 0.35f, new AcceptableValueRange<float>(.05f,1));
            DashSpeed = Riding("Dash native run speed multiplier", 1.5f, new AcceptableValueRange<float>(1,3));
            DashCooldown = Riding("Dash cooldown seconds", 3f, new AcceptableValueRange<float>(.1f,30));
            DashCost = Riding("Dash saddle stamina cost", 20f, new AcceptableValueRange<float>(0,1000));
            ChargeDistance = Riding("Charge distance metres", 10f, new AcceptableValueRange<float>(2,30));
            ChargeLead = Riding("Charge fallback attack lead seconds", 0.4f, new AcceptableValueRange<float>(.05f,2));
            ChargeEnabled = Riding("Charge on all existing tamed saddle mounts", true);
            // The Client section entries have no admin-only attribute, unlike the server sections.
            UiScale = Config.Bind("Client", "Calibration UI scale", 1f, new ConfigDescription("Local panel size factor; does not change numeric precision or mount geometry.", new AcceptableValueRange<float>(0.65f, 1.6f)));
            ReverseLimit = Riding("Reverse walk speed fraction", 0.5f, new AcceptableValueRange<float>(.1f,1));
            LoxFollowGap = Rule("Lox follow collision gap", 1f, new AcceptableValueRange<float>(0.25f,5));
            Markers = Rule("Automatic adult mount map markers", true);
            MarkerSmallSize = Config.Bind("Client", "Mount minimap icon pixels", 16f, new ConfigDescription("Local pictogram size, preserves exact world position.", new AcceptableValueRange<float>(12,64)));
            MarkerLargeSize = Config.Bind("Client", "Mount large map icon pixels", 22f, new ConfigDescription("Local pictogram size; names appear on hover only.", new AcceptableValueRange<float>(12,96)));
            AiTrace = Config.Bind("Client", "Detailed AI diagnostics", false, "Local diagnostic only, sampled/state changes; not synchronized.");
            EditorKey = Config.Bind("Client", "Calibration panel shortcut", new KeyboardShortcut(KeyCode.F9), "Local shortcut. F9 opens presets, saddle and rider calibration; no BackQuote dependency.");
            AdminEditorKey = Config.Bind("Client", "Administrative panel shortcut", new KeyboardShortcut(KeyCode.F9, KeyCode.LeftShift), "Local administrator panel shortcut. Default: LeftShift + F9. Rebinding never grants administrator permissions; this shortcut takes priority if it matches the ordinary calibration shortcut.");
            RemoveModifier = Config.Bind("Client", "Saddle removal modifier", new KeyboardShortcut(KeyCode.LeftAlt), "Local keyboard modifier held with configured Use action to remove Bjorn/Lox saddle. Body rename keeps native AltPlace modifier. Gamepad keeps native alternative-use modifier.");
            SaddleTrace = Config.Bind("Client", "Saddle interaction diagnostics", true, "Temporary 0.1.5 targeted traces: Use, modifier, target, request, owner and native restitution. Disable with zf_saddle_trace off.");

            // Checked before BjornScaleFormat is bound. A file that already has "Model scale ="
            // but no format key defaults to format 0, and a fresh file gets 2. A format value
            // already stored in the file wins over either default.
            bool oldScaleFormat = File.Exists(Config.ConfigFilePath) && File.ReadAllText(Config.ConfigFilePath).Contains("Model scale =");
            BjornScaleFormat = Config.Bind("Bjorn Placement", "Scale format version", oldScaleFormat ? 0 : 2, new ConfigDescription("0 = historical absolute Bjorn local scale; 2 = factor of the captured native model reference. Automatic, backed-up host migration after the reference is available. Do not change manually.", null, new ConfigurationManagerAttributes { IsAdminOnly = true}));
            // Uses only the first three elements of the array, so a shorter array throws.
            Vector3 Vector(float[] v) => new Vector3(v[0], v[1], v[2]);
            // The factory "classic" Bjorn preset supplies only the defaults here. Values already
            // stored in the file take precedence.
            PresetRecord factory = FactoryPresets.Get("Bjorn", "classic");
            PlacementEnabled = Placement("Enabled", factory.enabled);
            ModelPosition = Placement("Model position", Vector(factory.position));
            ModelRotation = Placement("Model rotation", Vector(factory.rotation));
            ModelScale = Placement("Model scale", Vector(factory.scale));
            SeatPosition = Placement("Seat position", Vector(factory.seat));
            SeatRotation = Placement("Seat rotation", Vector(factory.seatRotation));
            // Lox placement starts disabled, with an identity transform: zero offsets and
            // rotations, unit scale.
            LoxPlacement = Config.Bind("Lox Placement", "Enabled", false, PlacementDescription());
            LoxModelPosition = Config.Bind("Lox Placement", "Model position", Vector3.zero, PlacementDescription());
            LoxModelRotation = Config.Bind("Lox Placement", "Model rotation", Vector3.zero, PlacementDescription());
            LoxModelScale = Config.Bind("Lox Placement", "Model scale", Vector3.one, PlacementDescription());
            LoxSeatPosition = Config.Bind("Lox Placement", "Seat position", Vector3.zero, PlacementDescription());
            LoxSeatRotation = Config.Bind("Lox Placement", "Seat rotation", Vector3.zero, PlacementDescription());
            // The other components bind their sections into the same config file before migrations
            // run, so the migrations can see every entry.
            AnimalSexState.Configure(Config);
            BearGenetics.Configure(Config);
            MountPacks.Configure(Config);
            MountRegistry.Configure(Config, existingConfig);
            AdministrativeTaming.Configure(Config);
            AutomaticSaddles.Configure(Config);
            MountedView.Configure(Config);
            // Auto-save is off while migrations change entries, so the file is written once by the
            // explicit Save. Auto-save is turned back on afterwards.
            Config.SaveOnConfigSet = false;
            ConfigMigrations.Apply();
            Config.Save();
            Config.SaveOnConfigSet = true;
            // Runs after the migrations so that ValidMeats reflects the migrated Meats value.
            ValidateRules();
            Texts.Register();
            MountPanel.Create();
            MountWizard.Create();
            // Fires for a change to any entry. It validates the rules again and queues refreshes
            // of policy, registry and pack recipes.
            Config.SettingChanged += (_, __) => { ValidateRules(); Policy.QueueRefresh(); MountRegistry.Queue(); MountPacks.RefreshRecipe(); };
            // Other plugins' synchronizations are ignored. Only an update that names Id marks the
            // config as ready.
            SynchronizationManager.OnConfigurationSynchronized += (_, a) => { if (a.UpdatedPluginGUIDs.Contains(Id)) { ConfigReady = true; Policy.QueueRefresh(); } };
            ServerClock.RegisterPrefab();
            // Prefab registration waits until the vanilla prefabs exist.
            PrefabManager.OnVanillaPrefabsAvailable += Saddle.Register;
            PrefabManager.OnVanillaPrefabsAvailable += MountPacks.Register;
            PrefabManager.OnVanillaPrefabsAvailable += TamingHearts.Register;
            PrefabManager.OnVanillaPrefabsAvailable += Diagnostics.Prefabs;
            // Patches are applied after every ConfigEntry field has been assigned.
            new Harmony(Id).PatchAll(typeof(Plugin).Assembly);
            Policy.LimitMounts();
            Logger.LogInfo("Built for Valheim 1.0.17; runtime " + global::Version.GetVersionString(false) + ". Test release, saddle calibration pending.");
        }
        /// <summary>
        /// Binds a Server Rules entry with the 1..604800 range.
        /// </summary>
        ConfigEntry<float> Seconds(string key, float value) => Rule(key, value, new AcceptableValueRange<float>(1, 604800));
        /// <summary>
        /// Admin-only Bjorn Placement entries, with no value range.
        /// </summary>
        ConfigEntry<T> Placement<T>(string key, T value) => Config.Bind("Bjorn Placement", key, value, new ConfigDescription("Separate model/seat placement relative to the measured Spine_02 bone, in Visual axes and units. Disabled defaults are NOT calibrated coordinates. Use the mouse panel (F9 by default).", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        static ConfigDescription PlacementDescription() => new ConfigDescription("Admin/server placement. Native Lox remains untouched until enabled. Use mouse calibration; values are in Visual axes relative to measured bone.", null, new ConfigurationManagerAttributes { IsAdminOnly = true });
        /// <summary>
        /// Admin-only Mount Controls entries. A null range means the value is not clamped.
        /// </summary>
        ConfigEntry<T> Riding<T>(string key, T value, AcceptableValueBase range = null) => Config.Bind("Mount Controls", key, value, new ConfigDescription("Server-authoritative common player-style controls for authorized tamed adult saddle mounts. Uses configured Valheim actions; flying mounts use held Jump/Crouch for vertical movement. The historical setting name is retained.", range, new ConfigurationManagerAttributes { IsAdminOnly = true}));
        /// <summary>
        /// Admin-only Server Rules entries, with an optional range.
        /// </summary>
        ConfigEntry<T> Rule<T>(string key, T value, AcceptableValueBase range = null) =>
            Config.Bind("Server Rules", key, value, new ConfigDescription("Server-authoritative gameplay setting. Reconnect after editing YAML.", range, new ConfigurationManagerAttributes { IsAdminOnly = true}));
        /// <summary>
        /// Runs each component's tick once per frame, in the fixed order listed; changing the order
        /// changes which component sees the others' updates within the same frame.
        /// </summary>
        void Update()
        {
            Texts.Refresh();
            ServerClock.Tick();
            AutomaticSaddles.Tick();
            MountRegistry.Tick();
            Policy.Tick();
            MountMarkers.Tick();
            PresetLibrary.Tick();
            PlacementAuthority.Tick();
            MountAdministration.Tick();
            AdministrativeTaming.Tick();
            MountAi.Tick();
            BreedingDiagnostics.Tick();
            PregnancyAdvance.Tick();
            AnimalSexState.Tick();
            BearGenetics.Tick();
            MountPacks.Tick();
        }
        /// <summary>
        /// The only IMGUI work is drawing marker hover text.
        /// </summary>
        void OnGUI()
        {
            MountMarkers.Hover();
        }
        /// <summary>
        /// Texts is the only component with cleanup here.
        /// </summary>
        void OnDestroy()
        {
            Texts.Dispose();
        }
        /// <summary>
        /// BearGenetics is validated first. Only the meat parsing is guarded, and only a
        /// FormatException is caught; any other exception propagates to the caller, which is Awake
        /// or the SettingChanged handler.
        /// </summary>
        static void ValidateRules()
        {
            BearGenetics.Validate();
            try
            {
                // True when no ZNet exists, as in the main menu, or when this instance is the
                // server. A connected client only parses the synchronized value and never rewrites
                // it.
                if (!ZNet.instance || ZNet.instance.IsServer())
                {
                    // If the computed string differs from the current value, Meats is overwritten
                    // with it.
                    string extended = ProgressMath.ExtendBearFoods(Meats.Value, WholeFishFactor.Value, SerpentFactor.Value);
                    if (extended != Meats.Value)
                    {
                        // The config is backed up before the overwrite, and the file is saved
                        // right after it.
                        ConfigMigrations.Backup(Instance.Config);
                        Meats.Value = extended;
                        Instance.Config.Save();
                        Info("MIGRATION additive Bjorn fish/serpent rules; unrelated values preserved.");
                    }
                }
                // Both the server and clients parse here, so every peer builds ValidMeats from the
                // same Meats string.
                ValidMeats = ProgressMath.ParseMeats(Meats.Value);
            }
            catch (FormatException error) { ValidMeats = null; Error("Invalid meat rules; Bjorn progression frozen. " + error.Message); }
        }
        /// <summary>
        /// Both helpers use the Instance logger, so they need Awake to have run first.
        /// </summary>
        internal static void Info(string message) { Instance.Logger.LogInfo(message); }
        internal static void Error(string message) { Instance.Logger.LogError(message); }
    }
}
