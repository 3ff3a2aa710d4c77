/*
 * Loads creature taming and mount rules, plus selected option values, from files in the config
 * directory, and keeps one rule set active for lookups: the local set, or on a client the server's
 * copy once it arrives. Clients resend the world id to the server at most every two seconds until
 * a reply is accepted. The server checks that id and answers with its serialized rules. Later
 * server edits increment a revision and are pushed to every ready peer. The first accepted reply
 * is installed fully through Activate, while later replies with a higher revision only reapply the
 * natural-food and activity texts through ApplyEdits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using YamlDotNet.Serialization;

namespace RenteNo;

internal static class StandaloneSettings
{
    /// <summary>
    /// Used as a character limit for serialized rules and a byte limit for each YAML file;
    /// ReadReply also derives its packet-size cap from it.
    /// </summary>
    private const int MaxBytes = 1048576;
    /// <summary>
    /// YAML deserializer, built on first file read and then reused.
    /// </summary>
    private static IDeserializer parser;
    /// <summary>
    /// Both sides register these exact names, so the query and reply only pair up when they match.
    /// </summary>
    const string Query = "ZF_StandaloneRuleQuery_v1", Reply = "ZF_StandaloneRuleReply_v1";
    /// <summary>
    /// Rules read on this machine; active is what every lookup uses and points at the server's copy
    /// once a client has received it.
    /// </summary>
    static WorldRules local = new WorldRules();
    static WorldRules active = local;
    /// <summary>
    /// Cached JSON of local, reused by SendRules whenever the per-player natural-food text equals
    /// the stored one.
    /// </summary>
    static string payload = "";
    static readonly CultureInfo Culture = CultureInfo.InvariantCulture;
    /// <summary>
    /// Server RPC that the current Received state belongs to; a different RPC object means a new
    /// connection.
    /// </summary>
    static ZRpc connection;
    /// <summary>
    /// ZNet that StartServerSession last handled, so its work runs once per server session.
    /// </summary>
    static ZNet serverSession;
    /// <summary>
    /// Unscaled time before which Tick won't resend the query.
    /// </summary>
    static float retry;
    internal static bool Received { get; private set; }
    internal static Vector3 MountAdjustment { get; private set; }
    internal static string Setting(string key, string fallback) => active.settings.TryGetValue(key, out var value) ? value : fallback;
    /// <summary>
    /// Missing, unparsable, NaN or infinite values give the fallback; under invariant culture "1.5"
    /// gives 1.5, while "1,5" fails and gives the fallback.
    /// </summary>
    internal static float Number(string key, float fallback) => float.TryParse(Setting(key, ""), NumberStyles.Float, Culture, out var value) && Finite(value) ? value : fallback;
    /// <summary>
    /// Only text that bool.TryParse accepts, such as "true" or "False", counts; anything else gives
    /// the fallback.
    /// </summary>
    internal static bool Flag(string key, bool fallback) => bool.TryParse(Setting(key, ""), out var value) ? value : fallback;
    internal static void Configure(ConfigFile config)
    {
        // File rules come first, then the two JSON rule texts are filled in from their settings
        // classes before activation and caching.
        local = Read(Path.GetDirectoryName(config.ConfigFilePath));
        local.naturalFood = NaturalFoodSettings.StartupRules();
        local.speciesActivities = SpeciesActivitySettings.StartupRules();
        Activate(local);
        payload = PresetJson.ToJson(local, false);
        // Checked again here because the natural-food and activity texts are added after Read's
        // own size check.
        if (payload.Length > MaxBytes) throw new InvalidDataException("Standalone rules exceed size limit.");
    }
    internal static void Tick()
    {
        var net = ZNet.instance;
        if (!net || net.IsServer()) return;
        var server = net.GetServerPeer();
        if (server == null || !server.IsReady()) return;
        // A new server RPC means a reconnection, so sync state is cleared and the query goes out
        // at once.
        if (!ReferenceEquals(connection, server.m_rpc)) { connection = server.m_rpc; Received = false; retry = 0f; }
        if (Received || Time.unscaledTime < retry) return;
        // Unscaled time keeps resends going even when the game's time scale is changed or paused.
        retry = Time.unscaledTime + 2f;
        // The body is only the 8-byte world id, which is what Bind's handler checks for.
        var request = new ZPackage(); request.Write(net.GetWorldUID()); server.m_rpc.Invoke(Query, request);
    }
    internal static void StartServerSession(ZNet net)
    {
        // Only the first call per server ZNet continues; it reserializes only when either JSON
        // rule text differs from the stored one.
        if (!net.IsServer() || serverSession == net) return;
        serverSession = net;
        string naturalRules = NaturalFoodSettings.StartupRules();
        string activityRules = SpeciesActivitySettings.StartupRules();
        if (naturalRules == local.naturalFood && activityRules == local.speciesActivities) return;
        local.naturalFood = naturalRules;
        local.speciesActivities = activityRules;
        Activate(local);
        payload = PresetJson.ToJson(local, false);
    }
    internal static void Bind(ZNet net, ZNetPeer peer)
    {
        // The server answers queries from this peer; a client instead listens for replies.
        if (net.IsServer()) peer.m_rpc.Register<ZPackage>(Query, (rpc, request) =>
        {
            // Drops requests sent before the peer is ready, requests arriving after ZNet was
            // replaced, and any body that isn't exactly one long equal to this world's id.
            if (!peer.IsReady() || net != ZNet.instance || request.Size() != 8 || request.ReadLong() != net.GetWorldUID()) return;
            SendRules(net, rpc);
        });
        else peer.m_rpc.Register<ZPackage>(Reply, Receive);
    }
    static void SendRules(ZNet net, ZRpc rpc)
    {
        // Natural-food rules may vary per connecting player; equal text reuses the cached payload,
        // otherwise a copy with the same revision and only that field swapped is serialized.
        string naturalRules = NaturalFoodSettings.ForConnectingPlayer(local.naturalFood);
        string rulePayload = naturalRules == local.naturalFood ? payload : PresetJson.ToJson(new WorldRules
        {
            food = local.food, mounts = local.mounts, settings = local.settings,
            naturalFood = naturalRules, speciesActivities = local.speciesActivities, revision = local.revision
        }, false);
        // The reply leads with the world id so the client can drop replies meant for another
        // world.
        var reply = new ZPackage(); reply.Write(net.GetWorldUID()); reply.Write(rulePayload); rpc.Invoke(Reply, reply);
    }
    internal static void PublishEdits()
    {
        var net = ZNet.instance;
        if (!net || !net.IsServer()) return;
        string naturalRules = NaturalFoodSettings.StartupRules();
        string activityRules = SpeciesActivitySettings.StartupRules();
        // Nothing is sent when neither JSON rule text changed since the last sync.
        if (local.naturalFood == naturalRules && local.speciesActivities == activityRules) return;
        // Computed before the fields are overwritten because it needs the old texts.
        var changed = Changed(local.naturalFood, naturalRules, local.speciesActivities, activityRules);
        // The higher revision is what lets clients that already hold rules accept this update.
        local.naturalFood = naturalRules; local.speciesActivities = activityRules; local.revision++;
        payload = PresetJson.ToJson(local, false);
        ApplyEdits(local, changed);
        foreach (var peer in net.GetConnectedPeers()) if (peer.IsReady()) SendRules(net, peer.m_rpc);
    }
    /// <summary>
    /// Returns names that were added, removed or altered between the old and new texts, comparing
    /// entries by their JSON; old {A,B} and new {B changed, C} gives {A,B,C}.
    /// </summary>
    static HashSet<string> Changed(string oldFood, string food, string oldActivities, string activities)
    {
        var result = new HashSet<string>(StringComparer.Ordinal);
        Diff(NaturalFoodRules.Parse(oldFood), NaturalFoodRules.Parse(food));
        Diff(SpeciesActivityRules.Parse(oldActivities), SpeciesActivityRules.Parse(activities));
        return result;
        void Diff<T>(Dictionary<string, T> before, Dictionary<string, T> after)
        {
            // Walking both key sets covers additions and removals; names present in both repeat,
            // but the set keeps each once.
            foreach (string name in before.Keys.Concat(after.Keys))
                if (!before.TryGetValue(name, out var old) || !after.TryGetValue(name, out var value)
                    || PresetJson.ToJson(old, false) != PresetJson.ToJson(value, false)) result.Add(name);
        }
    }
    /// <summary>
    /// Reapplies only the two JSON rule texts and swaps active; tame and mount definitions from
    /// Activate are untouched, and only the named species are retried or refreshed.
    /// </summary>
    static void ApplyEdits(WorldRules data, HashSet<string> names)
    {
        NaturalFoodSettings.Activate(data.naturalFood);
        SpeciesActivitySettings.Activate(data.speciesActivities);
        active = data;
        AutomaticSaddles.RetrySpecies(names);
        StandaloneTames.RefreshSpecies(names);
        Policy.QueueRefresh();
        MountRegistry.Queue();
    }
    static void Receive(ZRpc sender, ZPackage packet)
    {
        var net = ZNet.instance;
        if (!net || net.IsServer()) return;
        // Any exception becomes a diagnostic; one thrown before Received is set leaves it false,
        // so Tick keeps asking.
        try
        {
            var data = ReadReply(net.GetServerPeer()?.m_rpc, sender, net.GetWorldUID(), packet);
            if (data == null) return;
            if (Received)
            {
                // After the first reply, only strictly newer revisions are applied, and only as
                // edits.
                if (data.revision <= active.revision) return;
                var changed = Changed(active.naturalFood, data.naturalFood, active.speciesActivities, data.speciesActivities);
                ApplyEdits(data, changed);
                return;
            }
            Activate(data); Received = true;
            // The first reply gets full activation, and recipes and tames are refreshed if those
            // game objects already exist.
            if (ObjectDB.instance) StandaloneMounts.RefreshRecipes(ObjectDB.instance);
            if (ZNetScene.instance) StandaloneTames.Prepare(ZNetScene.instance);
            Policy.QueueRefresh(); MountRegistry.Queue();
        }
        catch (Exception exception) { MountRegistry.Diagnostic("standalone-config", "Server creature configuration could not be applied: " + exception.Message); }
    }
    internal static WorldRules ReadReply(ZRpc server, ZRpc sender, long world, ZPackage packet)
    {
        // Accepts only packets from the current server RPC that are longer than the 8-byte world
        // id and within the size cap.
        if (server == null || !ReferenceEquals(sender, server) || packet.Size() <= 8 || packet.Size() > MaxBytes * 4 + 16) return null;
        if (packet.ReadLong() != world) return null;
        string text = packet.ReadString();
        // Rejects over-long text or any bytes left after the string.
        if (text.Length > MaxBytes || packet.GetPos() != packet.Size()) return null;
        var data = PresetJson.FromJson<WorldRules>(text);
        // The three dictionaries must be present; the natural-food and activity texts may be null,
        // which Activate treats as "{}".
        return data?.food != null && data.mounts != null && data.settings != null ? data : null;
    }
    /// <summary>
    /// Servers, and the case with no ZNet, can always spawn; clients wait for server rules and
    /// plugin config.
    /// </summary>
    internal static bool CanSpawn() => !ZNet.instance || ZNet.instance.IsServer() || (Received && Plugin.ConfigReady);
    internal static void Restore()
    {
        // Falls back to local rules with sync state cleared, so the next connection requests
        // afresh.
        Received = false; connection = null; serverSession = null; retry = 0f; Activate(local);
    }
    static void Activate(WorldRules data)
    {
        SpeciesActivitySettings.Activate(data.speciesActivities ?? "{}");
        NaturalFoodSettings.Activate(data.naturalFood ?? "{}");
        active = data;
        // Definitions are rebuilt from the rule maps only for features with no external provider
        // set.
        if (Providers.Taming == null)
        {
            Providers.Tames.Clear();
            foreach (var rule in data.food) Providers.Tames[rule.Key] = Definition<TameRule>(rule.Key, rule.Value);
            Policy.LimitList(Providers.Tames);
        }
        if (Providers.Mounts == null)
        {
            AutomaticSaddles.Reset(); MountUpSetup.customMounts.Clear(); MountUpSetup.LateLoadMounts.Clear();
            // Read after active is assigned so the offset comes from the new rules' settings.
            MountAdjustment = ReadVector(Setting("Mount Point Adjustment", "0,0,0"));
            foreach (var rule in data.mounts) MountUpSetup.customMounts[rule.Key] = Definition<MountRule>(rule.Key, rule.Value);
            StandaloneMounts.BuiltIns(); Policy.LimitMounts();
        }
    }
    static WorldRules Read(string directory)
    {
        var data = new WorldRules();
        // Rule files are read only for features without an external provider.
        if (Providers.Taming == null) ReadRules<TameRule>("LetMeTameYou_*.yml", "RenteNo_Tames*.yml", data.food);
        if (Providers.Mounts == null) ReadRules<MountRule>("MountUpRestored_CustomMounts*.yml", "RenteNo_Mounts*.yml", data.mounts);
        // Only these keys, plus saddle recipe and station keys for tiers 1 to 8, are copied from
        // the cfg files, matched ignoring case.
        var vanilla = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Boar Stamina", "Wolf Stamina", "Lox Stamina Override", "Asksvin Stamina Override", "Stamina Regen Multiplier",
            "Mount Point Adjustment", "Saddle Names", "Can Attack Mounted", "Teleport Mounts", "Land Mounts can Drown",
            "Use Block Key to Perform Secondary", "Follow Distance Multiplier", "TamedFedMultiplier", "maxTamingLevel",
            "Hatchling Egg", "Hatching Time", "useTamingTool", "TamingTool Recipe", "TamingTool Station"
        };
        for (int i = 1; i <= 8; i++) vanilla.Add($"Tier {i} Saddle Recipe"); for (int i = 1; i <= 8; i++) vanilla.Add($"Tier {i} Saddle Station");
        // Files are read in this order, so a later file's value for the same key replaces an
        // earlier one.
        string[] names = { "examplemodder.LetMeTameYou.cfg", "examplemodder.MountUpRestored.cfg", "RenteNo_Options.cfg" };
        foreach (var file in names)
        {
            string path = Path.Combine(directory, file);
            if (!File.Exists(path)) continue;
            foreach (var line in File.ReadLines(path))
            { int split = line.IndexOf('='); if (split < 1) continue; string key = line.Substring(0, split).Trim(); if (vanilla.Contains(key)) data.settings[key] = line.Substring(split + 1).Trim(); }
        }
        if (PresetJson.ToJson(data, false).Length > MaxBytes) throw new InvalidDataException("Standalone rules exceed size limit.");
        return data;
        // Reads files matching the base pattern and then the own pattern, each in ordinal name
        // order, into per-entry maps of string fields.
        void ReadRules<T>(string exact, string own, Dictionary<string, Dictionary<string, string>> target) where T : new()
        {
            var groups = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
            // Only fields named like a property of T are kept.
            var fields = new HashSet<string>(typeof(T).GetProperties().Select(p => p.Name), StringComparer.Ordinal);
            foreach (string pattern in new[] { exact, own })
            {
            // Reset per pattern: within one pattern the first file to define a prefab wins, while
            // own-pattern files can overwrite base-pattern entries.
            var defined = new HashSet<string>(StringComparer.Ordinal);
            foreach (string path in Directory.GetFiles(directory, pattern).OrderBy(p => p, StringComparer.Ordinal))
            {
                Dictionary<string, Dictionary<string, object>> document;
                try
                {
                    if (new FileInfo(path).Length > MaxBytes) throw new InvalidDataException("Size limit exceeded");
                    // Tabs become two spaces before parsing.
                    using var reader = new StringReader(File.ReadAllText(path).Replace("\t", "  "));
                    document = (parser ??= new DeserializerBuilder().Build()).Deserialize<Dictionary<string, Dictionary<string, object>>>(reader);
                }
                catch (Exception exception) { Plugin.Warn($"Skipped {Path.GetFileName(path)}: " + exception.GetBaseException().Message); continue; }
                if (document == null) continue;
                foreach (var entry in document) if (entry.Key != "PrefabName")
                {
                    var entryFields = entry.Value ?? new Dictionary<string, object>();
                    var values = new Dictionary<string, string>(StringComparer.Ordinal);
                    void MergeGroup(string group)
                    {
                        if (groups.TryGetValue(group, out var inherited)) foreach (var field in inherited) values[field.Key] = field.Value;
                    }
                    // Precedence is the Default group, then listed groups in order, then the
                    // entry's own fields; if Default sets Speed=1 and group fast sets Speed=2, an
                    // entry in fast without Speed gets 2.
                    MergeGroup("Default");
                    if (entryFields.TryGetValue("groups", out var memberValue))
                        foreach (var group in Scalar(memberValue).Split(',')) MergeGroup(group.Trim());
                    foreach (var field in entryFields) if (fields.Contains(field.Key) && field.Value != null) values[field.Key] = Scalar(field.Value);
                    // group_ entries store their merged fields under the name after the prefix and
                    // define no prefab; only entries read later can inherit them.
                    if (entry.Key.StartsWith("group_", StringComparison.Ordinal)) { groups[entry.Key.Substring(6)] = values; continue; }
                    string entryName = entry.Key;
                    // Mount entries may give their prefab in a field, which replaces the entry key
                    // as the name.
                    if (typeof(T) == typeof(MountRule) && (entryFields.TryGetValue("prefabName", out var configuredPrefab) || entryFields.TryGetValue("PrefabName", out configuredPrefab)) && !string.IsNullOrWhiteSpace(Scalar(configuredPrefab))) entryName = Scalar(configuredPrefab);
                    // Each comma-separated name gets the same field map, kept only if
                    // MountBridgeRules.Prefab accepts it.
                    foreach (var item in entryName.Split(',').Select(s => s.Trim()).Where(MountBridgeRules.Prefab))
                    {
                        if (defined.Contains(item)) continue;
                        // The definition is built only to validate conversion; the string map is
                        // what gets stored.
                        try { Definition<T>(item, values); target[item] = values; defined.Add(item); }
                        catch (Exception exception) { Plugin.Warn($"{Path.GetFileName(path)} / {item}: {exception.Message}"); }
                    }
                }
            }
            }
        }
    }
    /// <summary>
    /// Maps become x,y,z text, lists join their items with commas, and other values use invariant
    /// text; {x:1,y:2,z:3} gives "1,2,3".
    /// </summary>
    static string Scalar(object value)
    {
        if (value is IDictionary map) return string.Join(",", new[] { "x", "y", "z" }.Select(k => Convert.ToString(map[k], Culture)));
        if (value is System.Collections.IEnumerable list && value is not string) return string.Join(",", list.Cast<object>().Select(Scalar));
        return Convert.ToString(value, Culture);
    }
    static bool Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);
    /// <summary>
    /// Accepts a JSON object with exactly x, y and z, or three comma-separated numbers optionally
    /// wrapped in brackets or parentheses, such as "(1, 2.5, 0)".
    /// </summary>
    internal static Vector3 ReadVector(string text)
    {
        if (text.TrimStart().StartsWith("{", StringComparison.Ordinal))
        {
            var map = PresetJson.FromJson<Dictionary<string, float>>(text);
            if (map.Count == 3 && map.Values.All(Finite)) return new Vector3(map["x"], map["y"], map["z"]);
            throw new FormatException("Expected x, y, z");
        }
        var parts = text.Trim('[', ']', '(', ')').Split(',').Select(s => float.Parse(s, Culture)).ToArray();
        if (parts.Length != 3 || !parts.All(Finite)) throw new FormatException("Expected a finite three-component vector");
        return new Vector3(parts[0], parts[1], parts[2]);
    }
    /// <summary>
    /// Builds T through reflection: PrefabName gets the id, Vector3 properties use ReadVector, and
    /// others use Convert.ChangeType with invariant culture; conversion errors reach the caller.
    /// </summary>
    static T Definition<T>(string id, Dictionary<string, string> fields) where T : new()
    {
        T value = new T();
        foreach (var prop in typeof(T).GetProperties())
        {
            if (prop.Name == "PrefabName") prop.SetValue(value, id);
            else if (fields.TryGetValue(prop.Name, out string text))
            {
                object converted = prop.PropertyType == typeof(Vector3) ? ReadVector(text) : Convert.ChangeType(text, prop.PropertyType, Culture);
                // Text like "NaN" converts to a float, so non-finite results are rejected here.
                if (converted is float number && !Finite(number)) throw new FormatException(prop.Name);
                prop.SetValue(value, converted);
            }
        }
        return value;
    }
}
