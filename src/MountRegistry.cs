/*
 * The server builds a snapshot of which saddle-bearing species may be ridden, with storage
 * capacity, control flags, level cap and body reference for each, and clients receive it over two
 * routed RPCs. Tick drives everything. It resets state when the network instance changes and
 * registers both handlers on each new routed RPC instance. On the server it rebuilds every 2 or 10
 * seconds; on a client it queries every 3 seconds until ready. Build compares the serialized
 * snapshot with the last one so unchanged results are not re-sent, and raises the revision on each
 * change. Lookups answer only while the snapshot's scope ends with the current world ID.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace RenteNo {
  internal static class MountRegistry {
    /// <summary>
    /// Replaced only through Accept and nulled by Reset; clients keep whatever the server last sent
    /// that passed the checks in Receive.
    /// </summary>
    internal static MountRegistrySnapshot Snapshot;
    internal static ConfigEntry<string> Allow = null;
    internal static ConfigEntry<string> CapacityJson = null;
    internal static ConfigEntry<string> TamePriority = null;
    internal static ConfigEntry<string> BreedingPriority = null;
    internal static ConfigEntry<string> MountPriority = null;
    internal static ConfigEntry<string> RideAllow = null;
    internal static ConfigEntry<string> Forbidden = null;
    internal static ConfigEntry<string> ExternalControls = null;
    internal static ConfigEntry<int> TestLevelCap = null;
    /// <summary>
    /// Ordinal lookup by prefab ID, rebuilt wholesale from the snapshot in Accept rather than
    /// edited in place.
    /// </summary>
    static Dictionary<string, MountSpeciesRecord> records = new Dictionary<string, MountSpeciesRecord>();
    static ZNet world;
    static ZRoutedRpc rpc;
    const string Query = "ZF_MountRegistryQuery_v1", Reply = "ZF_MountRegistryReply_v1";
    /// <summary>
    /// Maps a diagnostic key to the realtime second until which repeats of that key are dropped.
    /// </summary>
    static readonly Dictionary<string, float> diagnostics = new Dictionary<string, float>();
    static float nextBuild;
    static float nextQuery;
    /// <summary>
    /// While true, the next rebuild interval is 2 seconds instead of 10; Reset and Queue set it
    /// again.
    /// </summary>
    static bool dirty = true;
    internal static void Configure(ConfigFile config, bool legacy) {
      ConfigDescription D(string text) => new ConfigDescription(text, null, new ConfigurationManagerAttributes { IsAdminOnly = true });
      // The backup is taken only for legacy configs whose file does not yet contain the section,
      // before the bindings below add it.
      if (legacy && !File.ReadAllText(config.ConfigFilePath).Contains("[Mount Bridge]")) ConfigMigrations.Backup(config);
      Allow = config.Bind("Mount Bridge", "Allowed mounted prefabs", legacy ? "Bjorn,Lox,Asksvin,Moose" : "*",
        D("Species integrated with Taming's placement, storage and automatic saddle support. Comma-separated technical prefab IDs, or *. A missing species keeps its native/other-mod saddle and controls. This is not a riding ban. Existing values are retained."));
      RideAllow = config.Bind("Mount Bridge", "Allowed riding prefabs", "*",
        D("Actual server-wide mounting and saddle-equipping permission for existing native, external and generated mounts. * permits all declared mounts; an exact comma-separated list restricts riding; empty permits none. Does not create a mount or capture controls. Existing riders may dismount safely; equipment removal and cargo recovery remain available."));
      Forbidden = config.Bind("Mount Bridge", "Forbidden mounted prefabs", "",
        D("Explicit server-wide prohibition of new mounting and saddle-equipping requests, including native and other-mod mounts. Comma-separated exact prefab IDs, or * to forbid all. Empty forbids nothing. Saddle removal and cargo recovery remain available. This takes priority over both allowlists and control selections."));
      ExternalControls = config.Bind("Mount Controls", "External mounted controls prefabs", "",
        D("Explicitly opt external native/MountUpRestored mounts into Taming's movement, creature attacks and jump/charge controls. Empty preserves their own controls. Use comma-separated technical IDs or *. The species must also be integrated through Allowed mounted prefabs. Bjorn, Lox, Asksvin, Moose and Taming-created automatic mounts use the normal common-controls option. Bow/crossbow support does not require opting in here."));
      CapacityJson = config.Bind("Mount Bridge", "Species storage overrides", "{}",
        D("JSON object keyed by technical prefab: {\"Deer\":{\"slots\":6,\"columns\":3,\"pairs\":1,\"weight\":40}}. Slots and weight are per pair; weight 0 means unlimited. Unspecified species use Mount Storage settings."));
      TamePriority = config.Bind("Mount Bridge", "Owned taming rule priority", "Taming", new ConfigDescription("Only Greyling, Greydwarf, Hare and Bjorn: Taming or Dependencies. External entries are always preserved.", new AcceptableValueList<string>("Taming", "Dependencies"), new ConfigurationManagerAttributes { IsAdminOnly = true }));
      BreedingPriority = config.Bind("Mount Bridge", "Owned breeding rule priority", "Taming", new ConfigDescription("Only Taming's own species: Taming or Dependencies. Never enables breeding for other entries.", new AcceptableValueList<string>("Taming", "Dependencies"), new ConfigurationManagerAttributes { IsAdminOnly = true }));
      MountPriority = config.Bind("Mount Bridge", "Owned Bjorn mount priority", "Taming", new ConfigDescription("Taming supplies Bjorn's own saddle/stamina, or Dependencies preserves an existing Bjorn declaration. Other mount requirements are never replaced.", new AcceptableValueList<string>("Taming", "Dependencies"), new ConfigurationManagerAttributes { IsAdminOnly = true }));
      TestLevelCap = config.Bind("Mount Bridge", "Administrative fallback level cap", 3, new ConfigDescription("Explicit internal-level fallback when no loaded leveling API exposes a reliable cap. Internal level 3 normally means two stars, not three.", new AcceptableValueRange<int>(1, 1000), new ConfigurationManagerAttributes { IsAdminOnly = true }));
    }
    /// <summary>
    /// Setting nextBuild to zero makes the next server Tick rebuild at once, with the short 2
    /// second follow-up interval.
    /// </summary>
    internal static void Queue() { MountMorphology.Invalidate(); dirty = true; nextBuild = 0f; }
    /// <summary>
    /// Logs each key at most once a minute; a call at 10 s logs and blocks the same key until 70 s,
    /// while other keys still log.
    /// </summary>
    internal static void Diagnostic(string key, string message) {
      float until;
      if (diagnostics.TryGetValue(key, out until) && Time.realtimeSinceStartup < until) return;
      diagnostics[key] = Time.realtimeSinceStartup + 60f;
      Plugin.Info($"MOUNT BRIDGE {key}: {message}");
    }
    /// <summary>
    /// Clearing the fingerprint makes the next Build accept its result even if it serializes
    /// identically to the old one.
    /// </summary>
    internal static void Reset() { Snapshot = null; records.Clear(); diagnostics.Clear(); world = null; rpc = null; fingerprint = ""; nextQuery = nextBuild = 0f; dirty = true; }
    static string identity = "", fingerprint = "", scopeSuffix = "";
    static long suffixWorldId;
    /// <summary>
    /// Caches the ":worldId" string so Ready does not build a new string on every call; world 42
    /// yields ":42" until the ID changes.
    /// </summary>
    static string WorldSuffix(long worldId) {
      if (scopeSuffix.Length == 0 || worldId != suffixWorldId) { suffixWorldId = worldId; scopeSuffix = ":" + worldId; }
      return scopeSuffix;
    }
    /// <summary>
    /// A snapshot from an earlier world fails the suffix check, so every lookup below returns empty
    /// or null until a matching one arrives.
    /// </summary>
    internal static bool Ready => Snapshot != null && world && Snapshot.scope.EndsWith(WorldSuffix(world.GetWorldUID()), StringComparison.Ordinal);
    internal static string Scope => Ready ? Snapshot.scope : "";
    /// <summary>
    /// Ordered by localized display name, so the order can change with language while keys stay the
    /// same.
    /// </summary>
    internal static IEnumerable<MountSpeciesRecord> Species => Ready ? records.Values.OrderBy(r => Texts.L(r.name)) : Enumerable.Empty<MountSpeciesRecord>();
    internal static MountSpeciesRecord Get(string species) => Ready && records.TryGetValue(species, out var record) ? record : null;
    /// <summary>
    /// Build sets riding to true on every record, so this is in effect a check that the species is
    /// in the current registry.
    /// </summary>
    internal static bool Allowed(string species) => Get(species)?.riding == true;
    internal static bool Controls(string species) => Get(species)?.controls == true && RidingPermitted(species);
    internal static bool ForbiddenSpecies(string species) => Forbidden != null && MountBridgeRules.Selected(Forbidden.Value, species);
    /// <summary>
    /// A non-null per-species activity setting overrides the allowlist; only when it is null does
    /// the Allow entry decide.
    /// </summary>
    internal static bool Integrated(string species) => SpeciesActivitySettings.Riding(species) ?? MountBridgeRules.Selected(Allow.Value, species);
    /// <summary>
    /// Because ?? binds more loosely than ||, a non-null per-species setting decides alone;
    /// otherwise riding is allowed if RideAllow is unbound or selects the species. Forbidden
    /// overrides both.
    /// </summary>
    internal static bool RidingPermitted(string species) => !ForbiddenSpecies(species) && (SpeciesActivitySettings.Riding(species) ?? RideAllow == null || MountBridgeRules.Selected(RideAllow.Value, species));
    internal static bool OwnTames => TamePriority == null || TamePriority.Value == "Taming";
    internal static bool OwnBreeding => BreedingPriority == null || BreedingPriority.Value == "Taming";
    internal static bool OwnMount => MountPriority == null || MountPriority.Value == "Taming";
    /// <summary>
    /// Cached after the first call; a new identity is generated and written only when the file is
    /// absent, so an existing file is never overwritten.
    /// </summary>
    static string ServerIdentity() {
      if (identity.Length > 0) return identity;
      string file = Path.Combine(PresetLibrary.Folder, "server-identity.txt");
      if (File.Exists(file)) identity = File.ReadAllText(file).Trim();
      else { identity = Guid.NewGuid().ToString("N"); PresetLibrary.Write(file, identity); }
      // Requires the 32 hex digit "N" format; the exception is caught by the filter in Build and
      // reported as a diagnostic.
      if (!Guid.TryParseExact(identity, "N", out _)) throw new InvalidDataException("Invalid server identity; retained for manual repair");
      return identity;
    }
    static void Build() {
      try {
        var capacities = PresetJson.FromJson<Dictionary<string, StorageCapacity>>(CapacityJson.Value);
        // Any bad entry, or more than 256 entries, aborts the whole build so the previous snapshot
        // stays in place rather than a partial one.
        if (capacities == null || capacities.Count > 256 || capacities.Any(p => !MountBridgeRules.Prefab(p.Key) || p.Value == null || !p.Value.Valid())) throw new InvalidDataException("Invalid species capacity overrides; previous registry retained");
        AutomaticSaddles.Prepare();
        // Candidates are declared custom mounts plus every prefab with a native saddle; the
        // ordinal set removes species found both ways.
        var candidates = new HashSet<string>(MountUpSetup.customMounts.Keys, StringComparer.Ordinal);
        foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
          if (prefab && prefab.GetComponent<Tameable>()?.m_saddle) candidates.Add(prefab.name);
        var next = new MountRegistrySnapshot { scope = ServerIdentity() + ":" + world.GetWorldUID() };
        // Ordinal ordering keeps the serialized snapshot deterministic, which the fingerprint
        // comparison below depends on.
        foreach (string name in candidates.OrderBy(s => s, StringComparer.Ordinal)) {
          if (!MountBridgeRules.Prefab(name) || !Integrated(name) || !RidingPermitted(name)) continue;
          GameObject prefab = ZNetScene.instance.GetPrefab(name); Character character = prefab ? prefab.GetComponent<Character>() : null;
          // Missing or juvenile prefabs are skipped without ending the build; the per-name
          // diagnostic repeats at most once a minute.
          if (!prefab || !character || prefab.GetComponent<Growup>()) { Diagnostic(name, "Declared mount prefab absent or juvenile; not authorized yet."); continue; }
          Tameable tameable = prefab.GetComponent<Tameable>();
          bool dependency = MountUpSetup.customMounts.ContainsKey(name);
          // A saddle counts as native only when no provider already mounts this prefab's
          // transform.
          bool nativeSaddle = tameable && tameable.m_saddle && !Providers.Mount(prefab.transform);
          if (!MountBridgeRules.Detect(true, true, false, nativeSaddle, dependency, prefab.GetComponent<MonsterAI>())) { Diagnostic(name, "No native saddle and no supported declared MonsterAI mount; manual dependency setup required."); continue; }
          // Default slots are columns times rows; with 4 columns and 3 rows a pair gets 12 slots,
          // and per-species JSON overrides replace this.
          var defaultCapacity = new StorageCapacity { slots = MountPacks.Columns.Value * MountPacks.Rows.Value, columns = MountPacks.Columns.Value, pairs = MountPacks.MaxPairs.Value };
          Vector3 morphology = MountMorphology.Reference(prefab);
          int levelCap = MountLevelCapApi.Resolve(name, out string levelSource);
          next.species.Add(new MountSpeciesRecord {
            prefab = name, name = character.m_name, tameable = tameable || Providers.Tames.ContainsKey(name), breeding = SpeciesActivitySettings.Breeding(name) ?? prefab.GetComponent<Procreation>() != null,
            riding = true, saddles = true, storage = true, automatic = AutomaticSaddles.IsSupplied(name), controls = MountAccessRules.Controls(true, SpeciesTraits.Riding(name) || AutomaticSaddles.IsSupplied(name) || dependency && Providers.Mounts == null, MountBridgeRules.Selected(ExternalControls.Value, name), ForbiddenSpecies(name)), dependency = dependency ? Providers.Mounts == null ? "RenteNo" : "meldurson.MountUpRestored" : "native", attachment = dependency ? MountUpSetup.customMounts[name].mountPath ?? "" : "", reference = new[] { morphology.x, morphology.y, morphology.z },
            levelCap = levelCap, levelSource = levelSource,
            capacity = capacities.TryGetValue(name, out StorageCapacity custom) ? custom.Copy() : defaultCapacity });
        }
        if (!next.Valid()) throw new InvalidDataException("Invalid effective mount registry");
        string print = PresetJson.ToJson(next);
        // Identical output is skipped only while Ready; after a world change the same content is
        // accepted again under the new scope.
        if (print == fingerprint && Ready) return;
        fingerprint = print;
        // Start above the current generation so the first query after a world/server restart receives revision 1.
        next.revision = (Snapshot?.revision ?? 0) + 1;
        // Accept must come first because Send checks Ready and serializes Snapshot; every
        // connected peer then gets the new revision.
        Accept(next); foreach (ZNetPeer peer in world.GetConnectedPeers()) Send(peer.m_uid);
        Policy.QueueRefresh();
      } catch (Exception ex) when (ex is IOException || ex is ArgumentException || ex is SerializationException || ex is InvalidDataException) { Diagnostic("registry", ex.Message); }
    }
    /// <summary>
    /// The Build candidate set cannot yield duplicate prefabs, so ToDictionary gets unique keys
    /// from server-built snapshots.
    /// </summary>
    static void Accept(MountRegistrySnapshot snapshot) { Snapshot = snapshot; records = snapshot.species.ToDictionary(r => r.prefab, StringComparer.Ordinal); }
    /// <summary>
    /// Does nothing until a matching snapshot exists or the RPC is registered; the world ID leads
    /// the payload so receivers can discard stale worlds.
    /// </summary>
    static void Send(long peer) { if (!Ready || rpc == null) return; var p = new ZPackage(); p.Write(world.GetWorldUID()); p.Write(PresetJson.ToJson(Snapshot)); rpc.InvokeRoutedRPC(peer, Reply, p); }
    /// <summary>
    /// Answers only on the server, only to a connected peer, and only when the queried world ID
    /// matches the current one.
    /// </summary>
    static void ReceiveQuery(long sender, ZPackage p) { if (world && world.IsServer() && world.GetPeer(sender) != null && p.ReadLong() == world.GetWorldUID()) Send(sender); }
    static void Receive(long sender, ZPackage p) {
      // Ignores replies on the server itself and from any sender other than the server peer.
      if (!world || world.IsServer() || sender != world.GetServerPeer()?.m_uid) return;
      try {
        // Payloads over 262144 characters are dropped before parsing.
        if (p.ReadLong() != world.GetWorldUID()) return; string json = p.ReadString(); if (json.Length > 262144) return;
        var next = PresetJson.FromJson<MountRegistrySnapshot>(json);
        // Once a snapshot is held, a different scope or a lower revision is refused; an equal
        // revision is accepted again.
        if (!next.Valid() || !next.scope.EndsWith(":" + world.GetWorldUID(), StringComparison.Ordinal) || Snapshot != null && (next.scope != Snapshot.scope || next.revision < Snapshot.revision)) return;
        Accept(next); Policy.QueueRefresh();
      } catch (Exception ex) { Diagnostic("snapshot", ex.GetType().Name); }
    }
    internal static void Tick() {
      // Without a network, routed RPC or while placement is ending, state is cleared once and
      // nothing else runs.
      if (!ZNet.instance || ZRoutedRpc.instance == null || PlacementLifecycle.Ending) { if (world) Reset(); return; }
      if (world != ZNet.instance) { Reset(); world = ZNet.instance; }
      // Handlers are registered again for each new routed RPC instance, since registrations belong
      // to the instance.
      if (!ReferenceEquals(rpc, ZRoutedRpc.instance)) { rpc = ZRoutedRpc.instance; rpc.Register<ZPackage>(Query, ReceiveQuery); rpc.Register<ZPackage>(Reply, Receive); }
      if (!Plugin.ConfigReady || !ZNetScene.instance) return;
      // The next time is set before Build and dirty is cleared even when Build only logs a
      // failure, so a failed build retries after 2 seconds.
      if (world.IsServer()) { if (Time.realtimeSinceStartup >= nextBuild) { nextBuild = Time.realtimeSinceStartup + (dirty ? 2 : 10); Build(); dirty = false; } return; }
      // Clients keep querying every 3 seconds until a matching snapshot makes Ready true, then
      // stop.
      if (!Ready && Time.realtimeSinceStartup >= nextQuery) { nextQuery = Time.realtimeSinceStartup + 3f; var p = new ZPackage(); p.Write(world.GetWorldUID()); rpc.InvokeRoutedRPC(world.GetServerPeer().m_uid, Query, p); }
    }
  }

  [HarmonyPatch(typeof(Sadle), nameof(Sadle.Interact))]
  internal static class AuthorizedMountInteraction {
    /// <summary>
    /// Harmony runs higher priorities first, so this prefix runs ahead of prefixes at
    /// Priority.First. A false return skips the original Interact and reports failure. The removal
    /// modifier and the case where the local player already controls this saddle keep interaction
    /// open, so riders can still dismount and remove equipment.
    /// </summary>
    [HarmonyPrefix, HarmonyPriority(Priority.First + 10)] static bool Prefix(Sadle __instance, ref bool __result) {
      if (!__instance) { __result = false; return false; }
      Character mount = __instance.GetCharacter();
      if (mount && !NativeMountAccess.Allowed(mount) && !MountInteractions.RemovalModifierPressed && (!Player.m_localPlayer || !ReferenceEquals(Player.m_localPlayer.GetDoodadController(), __instance))) { __result = false; return false; }
      return true; }
  }
  [HarmonyPatch(typeof(Sadle), "RPC_RequestControl")]
  internal static class AuthorizedMountControl {
    /// <summary>
    /// Returning false skips the original handler, so control requests for disallowed mounts, or on
    /// a destroyed saddle, are ignored.
    /// </summary>
    [HarmonyPrefix, HarmonyPriority(Priority.First + 10)] static bool Prefix(Sadle __instance) => __instance && NativeMountAccess.Allowed(__instance.GetCharacter());
  }
}
