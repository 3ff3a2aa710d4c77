/*
 * Acts as the BepInEx entry point: on Awake it binds every setting into static entries, lets
 * several subsystems bind their own, applies config migrations with a single save, and validates
 * the Bjorn meat rules. It then registers UI, config-change and sync handlers, prefab
 * registrations and Harmony patches. From then on, Unity's Update drives a fixed sequence of
 * subsystem ticks each frame. The static entries, Instance, ValidMeats and ConfigReady are shared
 * state that other classes read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace RenteNo;

/// <summary>
/// Jotunn is a hard dependency with a minimum version; the soft dependencies only order loading
/// when those plugins are present. NetworkCompatibility makes every client and the server carry
/// this plugin with matching patch versions.
/// </summary>
[BepInPlugin(Id, "RenteNo", BuildVersion)]
[BepInDependency(Jotunn.Main.ModGuid, "2.30.2")]
[BepInDependency("meldurson.LetMeTameYou", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("meldurson.MountUpRestored", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("xtav1m.BetterMap", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("Raelaziel.OdinHorse", BepInDependency.DependencyFlags.SoftDependency)]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Id = "RenteNo", BuildVersion = "0.1.66";
    /// <summary>
    /// Reports the version from the running plugin's metadata, falling back to BuildVersion while
    /// Instance is still null (before Awake).
    /// </summary>
    internal static string LoadedVersion => (((BaseUnityPlugin)Instance)?.Info.Metadata.Version.ToString()) ?? BuildVersion;
    /// <summary>
    /// Set first thing in Awake; Info, Warn, Error and ValidateRules dereference it, so calling
    /// them before Awake throws a NullReferenceException.
    /// </summary>
    internal static Plugin Instance;
    internal static ConfigEntry<float> GreylingTime, GreydwarfTime, HareTime, BearTime, HarePregnancy, BearPregnancy, HareGrowth, BearGrowth;
    internal static ConfigEntry<int> HareDensity, BearDensity;
    internal static ConfigEntry<float> GuardRadius, BearPartnerRange, BearPopulationRange, MarkerSmallSize, MarkerLargeSize, WholeFishFactor, SerpentFactor, AddedTameSpeed;
    internal static ConfigEntry<string> Meats, SaddleCost;
    internal static ConfigEntry<float> BearStamina, RiddenStaminaRegen, RestingStaminaFloor, FollowGap, FollowResume;
    internal static ConfigEntry<bool> PlacementEnabled;
    internal static ConfigEntry<Vector3> ModelPosition, ModelRotation, ModelScale, SeatPosition, SeatRotation;
    internal static ConfigEntry<bool> CommonControls, MountedRangedWeapons, PreferExternalCombat, BearTrampling;
    internal static ConfigEntry<float> DoubleTapWindow, DashDuration, DashSpeed, DashCooldown, DashCost, ReverseLimit, LoxFollowGap;
    internal static ConfigEntry<bool> AiTrace, Markers;
    internal static ConfigEntry<KeyboardShortcut> EditorKey, AdminEditorKey, RemoveModifier;
    internal static ConfigEntry<int> BjornScaleFormat;
    internal static ConfigEntry<bool> SaddleTrace;
    internal static ConfigEntry<float> ChargeDistance, ChargeLead, UiScale;
    internal static ConfigEntry<bool> ChargeEnabled;
    internal static ConfigEntry<bool> LoxPlacement;
    internal static ConfigEntry<Vector3> LoxModelPosition, LoxModelRotation, LoxModelScale, LoxSeatPosition, LoxSeatRotation;
    /// <summary>
    /// Set true only when a Jotunn synchronization names this plugin's GUID; nothing here resets
    /// it.
    /// </summary>
    internal static bool ConfigReady;
    /// <summary>
    /// Maps meat item names to tame factors as parsed from Meats; null after a parse failure, which
    /// the logged error describes as freezing Bjorn progression.
    /// </summary>
    internal static Dictionary<string, float> ValidMeats;
    private void Awake()
    {
        // Reads only the first three elements, so a preset array shorter than three throws
        // IndexOutOfRangeException.
        static Vector3 Vector(float[] v) => new(v[0], v[1], v[2]);
        Instance = this;
        // Checked before Prepare053 and before any Bind, so it reflects the file as it was on
        // disk; true only for a config from an earlier run that already holds the Bjorn tame
        // budget key. MountRegistry.Configure receives it.
        bool existing = File.Exists(Config.ConfigFilePath) && File.ReadAllText(Config.ConfigFilePath).Contains("Bjorn tame budget seconds");
        ConfigMigrations.Prepare053(Config);
        Assembly pluginAssembly = typeof(Plugin).Assembly;
        // Logs build identity once at startup: the module version id plus a SHA-256 of the whole
        // assembly file read from disk, printed as hex with the dashes stripped.
        using (SHA256 hash = SHA256.Create()) Logger.LogInfo($"PLUGIN BUILD version={LoadedVersion} assembly={pluginAssembly.GetName().Version} MVID={pluginAssembly.ManifestModule.ModuleVersionId} location={pluginAssembly.Location} SHA256={BitConverter.ToString(hash.ComputeHash(File.ReadAllBytes(pluginAssembly.Location))).Replace("-", "")}");
        // Runs before any binding; the Taming and Mounts assemblies it exposes are named in the
        // final startup log line.
        Providers.Initialize();
        // Every Seconds entry is limited to 1 through 604800 seconds, which is seven days.
        GreylingTime = Seconds("Greyling tame seconds", 1500);
        GreydwarfTime = Seconds("Greydwarf tame seconds", 2400);
        HareTime = Seconds("Hare tame seconds", 1800);
        BearTime = Seconds("Bjorn tame budget seconds", 10800);
        AddedTameSpeed = Rule("Added creature tame speed multiplier", 2f, new AcceptableValueRange<float>(.25f, 4f));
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
        // Comma-separated Name:factor pairs parsed in ValidateRules; the fish and serpent factors
        // here match the WholeFishFactor default of 4 and the SerpentFactor default of 5.
        Meats = Rule("Bjorn meats", "RawMeat:1,DeerMeat:1,WolfMeat:1.3333333,LoxMeat:2,Fish1:4,Fish2:4,Fish3:4,Fish4_cave:4,Fish5:4,Fish6:4,Fish7:4,Fish8:4,Fish9:4,Fish10:4,Fish11:4,Fish12:4,SerpentMeat:5");
        SaddleCost = Rule("Bjorn saddle requirements", "Iron:20,Silver:10,WolfPelt:10,DeerHide:15,LeatherScraps:20");
        BearStamina = Seconds("Bjorn riding stamina", 200);
        FollowGap = Rule("Bjorn follow collision gap", 1f, new AcceptableValueRange<float>(.25f, 5));
        FollowResume = Rule("Bjorn follow resume margin", 1.25f, new AcceptableValueRange<float>(.25f, 5));
        CommonControls = Riding("Enabled for Bjorn and Lox", true);
        // Bound directly rather than through Riding so it carries its own description; it stays
        // admin-only in the same section.
        MountedRangedWeapons = Config.Bind("Mount Controls", "Ranged weapons while mounted", true, new ConfigDescription("Allow an equipped bow or crossbow to use the player's native attacks while controlling an existing tamed saddle mount. Does not grant mounting permission or change ammunition, reload, stamina or damage.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        PreferExternalCombat = Config.Bind("Mount Controls", "Prefer external mounted combat", true, new ConfigDescription("Let a recognized active external mounted-combat provider handle its configured mounts, including bows/crossbows. OdinHorse 1.9.2 is supported. Its own weapon options retain priority; no foreign configuration is changed. Otherwise Taming supplies bow/crossbow support independently of its movement controller.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        DoubleTapWindow = Riding("Jump double tap seconds", .25f, new AcceptableValueRange<float>(.1f, .6f));
        DashDuration = Riding("Dash duration seconds", .35f, new AcceptableValueRange<float>(.05f, 1));
        DashSpeed = Riding("Dash native run speed multiplier", 1.5f, new AcceptableValueRange<float>(1, 3));
        DashCooldown = Riding("Dash cooldown seconds", 3f, new AcceptableValueRange<float>(.1f, 30));
        DashCost = Riding("Dash saddle stamina cost", 20f, new AcceptableValueRange<float>(0, 1000));
        ChargeDistance = Riding("Charge distance metres", 10f, new AcceptableValueRange<float>(2, 30));
        ChargeLead = Riding("Charge fallback attack lead seconds", .4f, new AcceptableValueRange<float>(.05f, 2));
        ChargeEnabled = Riding("Charge on all existing tamed saddle mounts", true);
        RiddenStaminaRegen = Config.Bind("Mount Controls", "Mounted stamina recovery multiplier", 2f, new ConfigDescription("Multiply the saddle's normal fed or hungry recovery rate while a player is riding. 1 uses the normal rate.", new AcceptableValueRange<float>(1, 10), new ConfigurationManagerAttributes { IsAdminOnly = true }));
        RestingStaminaFloor = Config.Bind("Mount Controls", "Minimum mounted resting recovery percent per second", 2f, new ConfigDescription("Minimum base recovery as a percentage of full stamina per second for a stationary, ridden, fed mount. Hungry mounts receive half. Set 0 for multiplier alone. A multiplier of 1 or a disabled native recovery rate keeps the normal rate.", new AcceptableValueRange<float>(0, 10), new ConfigurationManagerAttributes { IsAdminOnly = true }));
        // Client-section entries carry no IsAdminOnly attribute, so each player sets them locally.
        UiScale = Config.Bind("Client", "Calibration UI scale", 1f, new ConfigDescription("Local panel size factor; does not change numeric precision or mount geometry.", new AcceptableValueRange<float>(.65f, 1.6f)));
        ReverseLimit = Riding("Reverse walk speed fraction", .5f, new AcceptableValueRange<float>(.1f, 1));
        LoxFollowGap = Rule("Lox follow collision gap", 1f, new AcceptableValueRange<float>(.25f, 5));
        Markers = Rule("Automatic adult mount map markers", true);
        MarkerSmallSize = Config.Bind("Client", "Mount minimap icon pixels", 16f, new ConfigDescription("Local pictogram size, preserves exact world position.", new AcceptableValueRange<float>(12, 64)));
        MarkerLargeSize = Config.Bind("Client", "Mount large map icon pixels", 22f, new ConfigDescription("Local pictogram size; names appear on hover only.", new AcceptableValueRange<float>(12, 96)));
        AiTrace = Config.Bind("Client", "Detailed AI diagnostics", false, "Local diagnostic only, sampled/state changes; not synchronized.");
        EditorKey = Config.Bind("Client", "Calibration panel shortcut", new KeyboardShortcut(KeyCode.F9), "Local shortcut. F9 opens presets, saddle and rider calibration; no BackQuote dependency.");
        // Shares F9 with EditorKey by default, so the two differ only by the LeftShift modifier.
        AdminEditorKey = Config.Bind("Client", "Administrative panel shortcut", new KeyboardShortcut(KeyCode.F9, KeyCode.LeftShift), "Local administrator panel shortcut. Default: LeftShift + F9. Rebinding never grants administrator permissions; this shortcut takes priority if it matches the ordinary calibration shortcut.");
        RemoveModifier = Config.Bind("Client", "Saddle removal modifier", new KeyboardShortcut(KeyCode.LeftAlt), "Local keyboard modifier held with configured Use action to remove Bjorn/Lox saddle. Body rename keeps native AltPlace modifier. Gamepad keeps native alternative-use modifier.");
        SaddleTrace = Config.Bind("Client", "Saddle interaction diagnostics", true, "Temporary 0.1.5 targeted traces: Use, modifier, target, request, owner and native restitution. Disable with zf_saddle_trace off.");
        // Read before any Model scale entry is bound here, so a match means an earlier file; those
        // keep the absolute format 0 while fresh configs default to factor format 2. The default
        // only applies when the key is absent from the file.
        bool existingBjorn = File.Exists(Config.ConfigFilePath) && File.ReadAllText(Config.ConfigFilePath).Contains("Model scale =");
        BjornScaleFormat = Config.Bind("Bjorn Placement", "Scale format version", existingBjorn ? 0 : 2, new ConfigDescription("0 = historical absolute Bjorn local scale; 2 = factor of the captured native model reference. Automatic, backed-up host migration after the reference is available. Do not change manually.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        // The classic Bjorn preset supplies the placement defaults; its float arrays become
        // Vector3 through the Vector helper.
        var classic = FactoryPresets.Get("Bjorn", "classic");
        PlacementEnabled = Placement("Enabled", classic.enabled);
        ModelPosition = Placement("Model position", Vector(classic.position));
        ModelRotation = Placement("Model rotation", Vector(classic.rotation));
        ModelScale = Placement("Model scale", Vector(classic.scale));
        SeatPosition = Placement("Seat position", Vector(classic.seat));
        SeatRotation = Placement("Seat rotation", Vector(classic.seatRotation));
        // Lox placement defaults to disabled, with zero offsets and rotations and a unit scale.
        LoxPlacement = Config.Bind("Lox Placement", "Enabled", false, PlacementDescription());
        LoxModelPosition = Config.Bind("Lox Placement", "Model position", Vector3.zero, PlacementDescription());
        LoxModelRotation = Config.Bind("Lox Placement", "Model rotation", Vector3.zero, PlacementDescription());
        LoxModelScale = Config.Bind("Lox Placement", "Model scale", Vector3.one, PlacementDescription());
        LoxSeatPosition = Config.Bind("Lox Placement", "Seat position", Vector3.zero, PlacementDescription());
        LoxSeatRotation = Config.Bind("Lox Placement", "Seat rotation", Vector3.zero, PlacementDescription());
        // Subsystems bind their own entries on the same ConfigFile; they must come before
        // ConfigMigrations.Apply and the single Save so that migrations can reach their entries.
        AnimalSexState.Configure(Config);
        BearGenetics.Configure(Config);
        MountPacks.Configure(Config);
        MountRegistry.Configure(Config, existing);
        AdministrativeTaming.Configure(Config);
        AutomaticSaddles.Configure(Config);
        NaturalFoodSettings.Configure(Config);
        SpeciesActivitySettings.Configure(Config);
        StandaloneSettings.Configure(Config);
        MountedView.Configure(Config);
        // Auto-save is turned off so the migrations can set several values with one Save at the
        // end, and turned back on so a setting changed in game is kept.
        Config.SaveOnConfigSet = false; ConfigMigrations.Apply(); Config.Save(); Config.SaveOnConfigSet = true;
        // Runs after the migrated values are saved, so parsing sees the final Meats string.
        ValidateRules();
        Texts.Register();
        MountPanel.Create();
        MountWizard.Create();
        // Any change in this config file re-validates the meat rules and queues policy, registry
        // and recipe refreshes. When ValidateRules itself writes Meats, that assignment raises
        // this event again.
        Config.SettingChanged += (_, _) => { ValidateRules(); Policy.QueueRefresh(); MountRegistry.Queue(); MountPacks.RefreshRecipe(); };
        // Synchronizations of other plugins' configs are ignored; only one naming this plugin
        // marks the config ready and refreshes policy.
        SynchronizationManager.OnConfigurationSynchronized += (_, args) => { if (args.UpdatedPluginGUIDs.Contains(Id)) { ConfigReady = true; Policy.QueueRefresh(); } };
        ServerClock.RegisterPrefab();
        // Item and prefab registration waits until vanilla prefabs exist; handlers run in the
        // order they are subscribed.
        PrefabManager.OnVanillaPrefabsAvailable += StandaloneMounts.RegisterItems;
        PrefabManager.OnVanillaPrefabsAvailable += Saddle.Register;
        PrefabManager.OnVanillaPrefabsAvailable += MountPacks.Register;
        PrefabManager.OnVanillaPrefabsAvailable += TamingHearts.Register;
        PrefabManager.OnVanillaPrefabsAvailable += Diagnostics.Prefabs;
        // Applies every Harmony patch in this assembly under the plugin id, after all entries are
        // bound and the handlers above are subscribed.
        new Harmony(Id).PatchAll(typeof(Plugin).Assembly);
        Policy.LimitMounts();
        // A null provider assembly is reported as Taming.
        Logger.LogInfo($"Taming {LoadedVersion} initialized; runtime Valheim {Version.GetVersionString(false)}; food={Providers.Taming?.GetName().Name ?? "Taming"}, saddles={Providers.Mounts?.GetName().Name ?? "Taming"}.");
    }
    private ConfigEntry<float> Seconds(string key, float value) => Rule(key, value, new AcceptableValueRange<float>(1, 604800));
    /// <summary>
    /// Admin-only entries in the Bjorn Placement section, all sharing one description.
    /// </summary>
    private ConfigEntry<T> Placement<T>(string key, T value) => Config.Bind("Bjorn Placement", key, value, new ConfigDescription("Separate model/seat placement relative to the measured Spine_02 bone, in Visual axes and units. Disabled defaults are NOT calibrated coordinates. Use the mouse panel (F9 by default).", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
    private static ConfigDescription PlacementDescription() => new("Admin/server placement. Native Lox remains untouched until enabled. Use mouse calibration; values are in Visual axes relative to measured bone.", null, new ConfigurationManagerAttributes { IsAdminOnly = true });
    /// <summary>
    /// Admin-only entries in the Mount Controls section; the range is optional and null means
    /// unconstrained.
    /// </summary>
    private ConfigEntry<T> Riding<T>(string key, T value, AcceptableValueBase range = null) => Config.Bind("Mount Controls", key, value, new ConfigDescription("Server-authoritative common player-style controls for authorized tamed adult saddle mounts. Uses configured Valheim actions; flying mounts use held Jump/Crouch for vertical movement. The historical setting name is retained.", range, new ConfigurationManagerAttributes { IsAdminOnly = true }));
    /// <summary>
    /// Admin-only entries in the Server Rules section, with an optional acceptable range.
    /// </summary>
    private ConfigEntry<T> Rule<T>(string key, T value, AcceptableValueBase range = null) => Config.Bind("Server Rules", key, value, new ConfigDescription("Server-authoritative gameplay setting. Reconnect after editing YAML.", range, new ConfigurationManagerAttributes { IsAdminOnly = true }));
    /// <summary>
    /// Runs the subsystem ticks in this fixed order every frame. StandaloneTames.Prepare is skipped
    /// while no ZNetScene instance exists.
    /// </summary>
    private void Update() { Texts.Refresh(); ServerClock.Tick(); StandaloneSettings.Tick(); if (ZNetScene.instance) StandaloneTames.Prepare(ZNetScene.instance); AutomaticSaddles.Tick(); MountRegistry.Tick(); Policy.Tick(); MountMarkers.Tick(); PresetLibrary.Tick(); PlacementAuthority.Tick(); MountAdministration.Tick(); AdministrativeTaming.Tick(); MountAi.Tick(); BreedingDiagnostics.Tick(); PregnancyAdvance.Tick(); AnimalSexState.Tick(); BearGenetics.Tick(); MountPacks.Tick(); }
    /// <summary>
    /// Hover drawing lives in OnGUI because Unity's immediate-mode GUI calls are only valid there;
    /// Unity may call it more than once per frame.
    /// </summary>
    private void OnGUI() => MountMarkers.Hover();
    /// <summary>
    /// Releases the resources registered by Texts when the plugin object is destroyed.
    /// </summary>
    private void OnDestroy() => Texts.Dispose();
    /// <summary>
    /// Re-derives ValidMeats from the current Meats string; it runs at startup and on every setting
    /// change.
    /// </summary>
    private static void ValidateRules()
    {
        // Genetics validation runs first and sits outside the try, so any exception it throws is
        // not caught here.
        BearGenetics.Validate();
        // Only a server, or a game with no ZNet yet, extends Meats with fish and serpent rules
        // from the two coefficients. When the result differs, the config is backed up, the new
        // string is stored and saved, and the migration is logged. Clients only parse the value
        // they have.
        try { if (!ZNet.instance || ZNet.instance.IsServer()) { string migrated = ProgressMath.ExtendBearFoods(Meats.Value, WholeFishFactor.Value, SerpentFactor.Value); if (migrated != Meats.Value) { ConfigMigrations.Backup(Instance.Config); Meats.Value = migrated; Instance.Config.Save(); Info("MIGRATION additive Bjorn fish/serpent rules; unrelated values preserved."); } } ValidMeats = ProgressMath.ParseMeats(Meats.Value); }
        catch (FormatException ex) { ValidMeats = null; Error("Invalid meat rules; Bjorn progression frozen. " + ex.Message); }
    }
    /// <summary>
    /// These logging helpers route through the plugin's BepInEx logger via Instance.
    /// </summary>
    internal static void Info(string message) => Instance.Logger.LogInfo(message);
    internal static void Warn(string message) => Instance.Logger.LogWarning(message);
    internal static void Error(string message) => Instance.Logger.LogError(message);
}
