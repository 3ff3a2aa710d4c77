/*
 * Runs the administrator tame command as a server-mediated exchange. The admin client sends
 * creature IDs to the server, which filters them and asks each creature's owning peer to tame it.
 * Owners acknowledge back, and the server returns a summary to the admin. Batches, pending
 * callbacks, replay keys and per-sender rate limits are held in static dictionaries. Tick expires
 * them, and Reset clears them whenever networking, config or the routed RPC is not ready. Every
 * message begins with the world UID and registry scope, so packets from another world or scope are
 * dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace RenteNo;

internal static class AdministrativeTaming
{
    /// <summary>
    /// ZDO flag set when this code adds the Tameable, letting Ensure re-add the component after the
    /// creature is loaded again.
    /// </summary>
    internal const string Created = "zf_admin_tame_v1";
    private const string RequestRpc = "ZF_AdminTameRequest_v1", GrantRpc = "ZF_AdminTameGrant_v1",
        AckRpc = "ZF_AdminTameAck_v1", ResultRpc = "ZF_AdminTameResult_v1";
    /// <summary>
    /// Bound in Configure; until then CurrentRules sees null and returns null, which denies every
    /// species.
    /// </summary>
    internal static ConfigEntry<string> Allowed = null!;
    internal static ConfigEntry<string> Forbidden = null!;
    /// <summary>
    /// Parsed rules cached against the joined config text. The value stays null after a parse
    /// failure, so taming is refused until the text changes.
    /// </summary>
    private static AdminTameRules? rules;
    private static string parsed = "";
    private static ZNet? world;
    private static ZRoutedRpc? rpc;
    /// <summary>
    /// Server state for one request. Waiting maps each target to the peer that owned it when its
    /// grant was sent. Confirming holds positive acks whose tamed state has not reached the server
    /// yet, storing the owner's fresh flag.
    /// </summary>
    private sealed class Batch
    {
        internal long Client;
        internal float Until;
        internal int Changed;
        internal int Skipped;
        internal readonly Dictionary<ZDOID, long> Waiting = new();
        internal readonly Dictionary<ZDOID, bool> Confirming = new();
    }
    /// <summary>
    /// Admin-side pending result, removed before Done runs so Result, Deliver or the Tick timeout
    /// each fire it at most once.
    /// </summary>
    private sealed class Callback
    {
        internal float Until;
        internal Action<bool, string> Done = null!;
    }
    /// <summary>
    /// Records which routed RPC instances already have the four handlers. A new instance after
    /// reconnecting is registered again, and the same instance is never registered twice.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ZRoutedRpc, object> registered = new();
    private static readonly Dictionary<string, Batch> batches = new();
    private static readonly Dictionary<string, Callback> callbacks = new();
    /// <summary>
    /// Owner-side replay guard: "id/uid" keys mapped to an expiry 30 seconds ahead.
    /// </summary>
    private static readonly Dictionary<string, float> seen = new();
    /// <summary>
    /// Per-sender time before which a new request is answered with a wait notice.
    /// </summary>
    private static readonly Dictionary<long, float> rates = new();
    /// <summary>
    /// Catalog cache plus the scene, rules text, prefab count and expiry that decide when it is
    /// rebuilt.
    /// </summary>
    private static ZNetScene? catalogScene;
    private static string catalogRules = "";
    private static int catalogSize;
    private static float catalogUntil;
    private static string[] catalog = Array.Empty<string>();
    /// <summary>
    /// Calls the game's non-public Tame and reads private references. Grant compares these so it
    /// only tames when the components point at this same creature and view.
    /// </summary>
    private static readonly System.Action<Tameable> NativeTame =
        AccessTools.MethodDelegate<System.Action<Tameable>>(AccessTools.Method(typeof(Tameable), "Tame"));
    private static readonly AccessTools.FieldRef<BaseAI, Tameable> AITame = AccessTools.FieldRefAccess<BaseAI, Tameable>("m_tamable");
    private static readonly AccessTools.FieldRef<BaseAI, Character> AICharacter = AccessTools.FieldRefAccess<BaseAI, Character>("m_character");
    private static readonly AccessTools.FieldRef<BaseAI, ZNetView> AIView = AccessTools.FieldRefAccess<BaseAI, ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<Tameable, Character> TameCharacter = AccessTools.FieldRefAccess<Tameable, Character>("m_character");
    private static readonly AccessTools.FieldRef<Tameable, MonsterAI> TameAI = AccessTools.FieldRefAccess<Tameable, MonsterAI>("m_monsterAI");
    private static readonly AccessTools.FieldRef<Tameable, ZNetView> TameView = AccessTools.FieldRefAccess<Tameable, ZNetView>("m_nview");

    internal static void Configure(ConfigFile config)
    {
        // Marks both settings as admin-only for the configuration manager.
        ConfigDescription Rule(string text) => new(text, null, new ConfigurationManagerAttributes { IsAdminOnly = true });
        Allowed = config.Bind("Administrative Taming", "Allowed prefabs", "*", Rule("Species allowed for the administrator tame command and creature catalog. * allows supported loaded AI creatures; an empty list allows none. Use exact prefab IDs separated by commas. Does not add food, breeding or mounting rights."));
        Forbidden = config.Bind("Administrative Taming", "Forbidden prefabs", "", Rule("Comma-separated exact prefab IDs excluded from administrative tame. Exclusions take priority over Allowed prefabs, including *. * forbids all. LetMeTameYou removeTameable exclusions also take priority. Existing pets are retained."));
    }

    /// <summary>
    /// Reparses only when either value changes. An ArgumentException is logged once per change and
    /// leaves rules null. Permitted is then false and ExcludesFoodOverride true for every species.
    /// </summary>
    private static AdminTameRules? CurrentRules()
    {
        if (Allowed is null || Forbidden is null) return null;
        var text = Allowed.Value + "\n" + Forbidden.Value;
        if (text != parsed)
        {
            parsed = text;
            rules = null;
            try { rules = new(Allowed.Value, Forbidden.Value); }
            catch (ArgumentException e)
            {
                MountRegistry.Diagnostic("admin-tame-config",
                    e.Message + "; administrative taming refused until corrected.");
            }
        }
        return rules;
    }

    /// <summary>
    /// Requires a rules object that allows the species and no provider rule with removeTameable
    /// set.
    /// </summary>
    internal static bool Permitted(string species) =>
        CurrentRules()?.Allows(species) == true
        && (!Providers.Tames.TryGetValue(species, out var rule) || !rule.removeTameable);

    /// <summary>
    /// The != false test treats missing rules as excluding, so a failed config blocks the food
    /// override too.
    /// </summary>
    internal static bool ExcludesFoodOverride(string species) =>
        CurrentRules()?.Excludes(species) != false
        || Providers.Tames.TryGetValue(species, out var rule) && rule.removeTameable;

    /// <summary>
    /// Requires a Character and a BaseAI but no Player. Supported also requires MonsterAI, which
    /// Grant checks against the AI's own references.
    /// </summary>
    internal static bool Eligible(GameObject? prefab) =>
        (bool)prefab && prefab!.GetComponent<Character>() && !prefab.GetComponent<Player>() && prefab.GetComponent<BaseAI>();
    internal static bool Supported(GameObject? prefab) => Eligible(prefab) && prefab!.GetComponent<MonsterAI>();
    internal static bool CanTame(string species)
    {
        var scene = ZNetScene.instance;
        var prefab = scene ? scene.GetPrefab(species) : null;
        return (bool)prefab && Permitted(species) && Supported(prefab);
    }
    /// <summary>
    /// Rebuilt when the scene instance, the rules text or the prefab count changes, or 2 seconds
    /// after the last build; otherwise the cached array is returned. Prefabs with Growup are left
    /// out, and names are deduplicated and sorted ordinally.
    /// </summary>
    internal static IEnumerable<string> Catalog()
    {
        var scene = ZNetScene.instance;
        if (!scene) return Array.Empty<string>();
        var text = Allowed.Value + "\n" + Forbidden.Value;
        if (!ReferenceEquals(catalogScene, scene) || catalogRules != text || catalogSize != scene.m_prefabs.Count || Time.realtimeSinceStartup >= catalogUntil)
        {
            catalogScene = scene;
            catalogRules = text;
            catalogSize = scene.m_prefabs.Count;
            catalogUntil = Time.realtimeSinceStartup + 2f;
            catalog = scene.m_prefabs.Where(p => Eligible(p) && !p.GetComponent<Growup>() && Permitted(p.name))
                .Select(p => p.name).Distinct(StringComparer.Ordinal).OrderBy(n => n, StringComparer.Ordinal).ToArray();
        }
        return catalog;
    }

    /// <summary>
    /// Per-frame driver. It resets when networking, config or the registry isn't ready, and resets
    /// on a new ZNet. It registers handlers once per RPC instance, settles delayed confirmations,
    /// expires batches and callbacks, and prunes replay keys.
    /// </summary>
    internal static void Tick()
    {
        if (!ZNet.instance! || !Plugin.ConfigReady || !MountRegistry.Ready || ZRoutedRpc.instance is null)
        { Reset(); return; }
        if (!ReferenceEquals(world, ZNet.instance)) { Reset(); world = ZNet.instance; }
        rpc = ZRoutedRpc.instance;
        if (!registered.TryGetValue(rpc!, out _))
        {
            rpc!.Register<ZPackage>(RequestRpc, Receive);
            rpc.Register<ZPackage>(GrantRpc, Grant);
            rpc.Register<ZPackage>(AckRpc, Ack);
            rpc.Register<ZPackage>(ResultRpc, Result);
            registered.Add(rpc, new());
        }
        if (batches.Count == 0 && callbacks.Count == 0 && seen.Count == 0) return;
        // Acks that arrived before the owner's tamed state are counted once that state is seen here.
        foreach (var entry in batches.ToArray())
            foreach (var item in entry.Value.Confirming.ToArray())
            {
                var zdo = ZDOMan.instance.GetZDO(item.Key);
                // Counts the ack only once the server's copy shows tamed and the recorded owner
                // still owns it; otherwise it is retried next frame.
                if (zdo is null || !zdo.GetBool(ZDOVars.s_tamed) || !entry.Value.Waiting.TryGetValue(item.Key, out var peer) || zdo.GetOwner() != peer) continue;
                entry.Value.Confirming.Remove(item.Key); entry.Value.Waiting.Remove(item.Key);
                if (item.Value) entry.Value.Changed++; else entry.Value.Skipped++;
                Finish(entry.Key);
            }
        // A batch past its 8-second deadline counts every target still waiting as skipped. For
        // example, 2 changed with 3 waiting reports 2 tamed and 3 more skipped.
        foreach (var id in batches.Where(b => b.Value.Until < Time.realtimeSinceStartup).Select(b => b.Key).ToArray())
        { batches[id].Skipped += batches[id].Waiting.Count; batches[id].Waiting.Clear(); Finish(id); }
        // Admin-side requests get 12 seconds, longer than the server's 8-second batch, so a normal
        // result usually arrives before this timeout.
        foreach (var id in callbacks.Where(c => c.Value.Until < Time.realtimeSinceStartup).Select(c => c.Key).ToArray())
        { var value = callbacks[id]; callbacks.Remove(id); value.Done(false, Texts.T("Délai dépassé : vérifier les créatures avant de relancer tame.", "Timeout: inspect the creatures before retrying tame.")); }
        foreach (var id in seen.Where(s => s.Value < Time.realtimeSinceStartup).Select(s => s.Key).ToArray()) seen.Remove(id);
    }
    /// <summary>
    /// Drops all in-flight state without running pending callbacks; the registered table is kept so
    /// a still-live RPC instance is not registered twice.
    /// </summary>
    internal static void Reset() {
        world = null;
        rpc = null;
        catalogScene = null;
        catalog = Array.Empty<string>();
        batches.Clear();
        callbacks.Clear();
        rates.Clear();
        seen.Clear();
    }
    /// <summary>
    /// Header and HeaderValid must write and read the same two fields in this order; HeaderValid
    /// consumes them, so callers continue reading at the payload.
    /// </summary>
    private static void Header(ZPackage p) { p.Write(world!.GetWorldUID()); p.Write(MountRegistry.Scope); }
    private static bool HeaderValid(ZPackage p) => world && p.ReadLong() == world!.GetWorldUID() && p.ReadString() == MountRegistry.Scope;
    /// <summary>
    /// Accepts only the server's session ID; on a host that is the local session.
    /// </summary>
    private static bool Server(long sender) => world && sender == (world!.IsServer() ? ZDOMan.GetSessionID() : world.GetServerPeer()?.m_uid);

    /// <summary>
    /// Returns false without calling done when not admin, not connected, or 16 callbacks are
    /// already pending; the caller then shows its own notice. Targets are deduplicated and capped
    /// at 64, matching the server's count limit. On a host, Receive gets a new package built from
    /// the bytes, so reading starts at the header.
    /// </summary>
    internal static bool Request(IEnumerable<ZDOID> targets, Action<bool, string> done)
    {
        if (!SynchronizationAccess.Admin || !world || rpc is null || callbacks.Count >= 16 || (!world!.IsServer() && world.GetServerPeer() is null)) return false;
        var array = targets.Distinct().Take(64).ToArray();
        // With no targets, done runs at once and no callback is stored.
        if (array.Length == 0) { done(false, Texts.T("Aucune créature proche à apprivoiser.", "No nearby creature to tame.")); return true; }
        var id = Guid.NewGuid().ToString("N");
        callbacks[id] = new Callback { Until = Time.realtimeSinceStartup + 12f, Done = done };
        var p = new ZPackage(); Header(p); p.Write(id); p.Write(array.Length); foreach (var value in array) p.Write(value);
        if (world.IsServer()) Receive(ZDOMan.GetSessionID(), new ZPackage(p.GetArray()));
        else rpc.InvokeRoutedRPC(world.GetServerPeer()!.m_uid, RequestRpc, p);
        return true;
    }

    /// <summary>
    /// The radius is clamped to 0–20 (50 becomes 20), matching the server's 20-unit check. Distance
    /// is measured from the local player, not from point. This only picks candidates, and the
    /// server repeats the checks.
    /// </summary>
    internal static void Around(Vector3 point, float radius)
    {
        var player = Player.m_localPlayer;
        if (!player || !SynchronizationAccess.Admin) { Notice(Texts.T("tame est réservé aux administrateurs du serveur.", "tame requires server administrator access.")); return; }
        var range = Mathf.Clamp(radius, 0f, 20f);
        var targets = Character.GetAllCharacters().Where(c => (bool)c && !c.IsPlayer() && !c.IsDead() && !c.IsTamed()
            && Supported(c.gameObject) && Permitted(Utils.GetPrefabName(c.gameObject)) && Vector3.Distance(c.transform.position, player.transform.position) <= range)
            .Select(c => c.GetComponent<ZNetView>()).Where(v => (bool)v && v.IsValid()).Select(v => v.GetZDO().m_uid).ToArray();
        if (!Request(targets, (_, text) => Notice(text))) Notice(Texts.T("Autorité d’apprivoisement en cours de synchronisation.", "Taming authority is synchronizing."));
    }
    private static void Notice(string text) { if (Console.instance) Console.instance.Print(text); if (MessageHud.instance) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text); }

    private static void Receive(long sender, ZPackage p)
    {
        // Server-side handler. It needs an admin sender and a package of at most 4096 bytes.
        if (!world || !world!.IsServer() || !PlacementAuthority.Admin(sender) || p.Size() > 4096) return;
        try
        {
            if (!HeaderValid(p) || !PlacementAuthority.PlayerContext(sender, out _, out var _, out var point)) return;
            var id = p.ReadString(); var count = p.ReadInt();
            // Rejects a malformed ID, a count outside 1–64, a reused batch ID, or more than 32
            // open batches.
            if (!Guid.TryParseExact(id, "N", out _) || count is < 1 or > 64 || batches.ContainsKey(id) || batches.Count >= 32) return;
            var targets = new List<ZDOID>(); for (var i = 0; i < count; i++) targets.Add(p.ReadZDOID());
            // Trailing bytes reject the request, and the rate stamp is only set after parsing
            // succeeds.
            if (p.GetPos() != p.Size()) return;
            if (rates.TryGetValue(sender, out var last) && last > Time.realtimeSinceStartup) { Deliver(sender, id, false, "Please wait / Patienter."); return; }
            rates[sender] = Time.realtimeSinceStartup + .5f;
            var batch = new Batch { Client = sender, Until = Time.realtimeSinceStartup + 8f };
            batches[id] = batch;
            // Each target is skipped unless its prefab is supported and permitted and its position
            // is finite. It must also be alive, within 20 units of the sender, and owned by this
            // server or a connected peer. Survivors record the owner whose ack will be accepted.
            foreach (var uid in targets.Distinct())
            {
                var zdo = ZDOMan.instance.GetZDO(uid); var prefab = zdo is null ? null : ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                var owner = zdo?.GetOwner() ?? 0;
                if (zdo is null || !prefab || !Supported(prefab) || !Permitted(prefab!.name) || !SaddleGeometry.Finite(zdo.GetPosition())
                    || !CreatureState.Alive(zdo) || Vector3.Distance(point, zdo.GetPosition()) > 20f
                    || owner is 0 || (owner != ZDOMan.GetSessionID() && world.GetPeer(owner) is null)) { batch.Skipped++; continue; }
                batch.Waiting[uid] = owner;
            }
            foreach (var item in batch.Waiting.ToArray())
            {
                var req = new ZPackage(); Header(req); req.Write(id); req.Write(item.Key); req.Write(point);
                if (item.Value == ZDOMan.GetSessionID()) Grant(ZDOMan.GetSessionID(), new ZPackage(req.GetArray()));
                else rpc!.InvokeRoutedRPC(item.Value, GrantRpc, req);
            }
            // Covers the case where every target was skipped, so the admin still gets a result
            // with 0 tamed. If local grants already finished the batch, this does nothing.
            Finish(id);
        }
        catch (Exception e) when (e is ArgumentException or EndOfStreamException or InvalidOperationException) { MountRegistry.Diagnostic("admin-tame-request", e.GetType().Name + ": " + e.Message); }
    }

    /// <summary>
    /// Owner-side handler. Each id/uid pair is acted on once per 30 seconds, and new keys are
    /// refused once 2048 are held. It re-checks the live instance: owned view, alive, AI wired to
    /// this character and view, permitted, and within 20 units of the request point.
    /// </summary>
    private static void Grant(long sender, ZPackage p)
    {
        if (!Server(sender) || p.Size() > 1024) return;
        string id = "";
        ZDOID uid = default;
        var ok = false;
        var fresh = false;
        try
        {
            if (!HeaderValid(p)) return;
            id = p.ReadString(); uid = p.ReadZDOID(); var point = p.ReadVector3();
            if (!Guid.TryParseExact(id, "N", out _) || p.GetPos() != p.Size() || !SaddleGeometry.Finite(point)) return;
            var key = $"{id}/{uid}"; if (seen.ContainsKey(key)) return;
            if (seen.Count >= 2048) { return; }
            seen[key] = Time.realtimeSinceStartup + 30f;
            var instance = ZNetScene.instance.FindInstance(uid);
            var c = instance ? instance.GetComponent<Character>() : null;
            var view = c ? c!.GetComponent<ZNetView>() : null;
            var monster = c ? c!.GetComponent<MonsterAI>() : null;
            if (c && view && view!.IsValid() && view.IsOwner() && !c!.IsDead() && monster && AICharacter(monster!) == c
                && AIView(monster!) == view && Game.instance && Supported(c.gameObject) && Permitted(Utils.GetPrefabName(c.gameObject))
                && Vector3.Distance(c.transform.position, point) <= 20f)
            {
                var tamedBefore = c.IsTamed();
                var hadTameable = (bool)c.GetComponent<Tameable>();
                // The flag is set before Ensure, because Ensure only attaches a Tameable to an
                // untamed creature when this flag is present.
                if (!hadTameable) view.GetZDO().Set(Created, true);
                var tameable = Ensure(c);
                if (tameable && TameCharacter(tameable!) == c && TameAI(tameable!) == monster && TameView(tameable!) == view)
                {
                    if (!tamedBefore) NativeTame(tameable!);
                    ok = c.IsTamed();
                    // Fresh is true when this call tamed the creature or added its Tameable; an
                    // already-tamed creature with a Tameable acks ok but not fresh.
                    fresh = ok && (!tamedBefore || !hadTameable);
                    if (ok) ZDOMan.instance.ForceSendZDO(uid);
                }
            }
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or EndOfStreamException) { MountRegistry.Diagnostic("admin-tame-owner", e.GetType().Name + ": " + e.Message); }
        // Reached when the checks finish or throw after the ID was read; the returns above send no
        // ack, leaving that target to the batch timeout.
        if (id.Length == 32)
        {
            var ack = new ZPackage(); Header(ack); ack.Write(id); ack.Write(uid); ack.Write(ok); ack.Write(fresh);
            if (world!.IsServer()) Ack(ZDOMan.GetSessionID(), new ZPackage(ack.GetArray()));
            else rpc!.InvokeRoutedRPC(world.GetServerPeer()!.m_uid, AckRpc, ack);
        }
    }

    /// <summary>
    /// Counts only an ack from the peer recorded in Waiting. A positive ack whose ZDO is not yet
    /// tamed on the server goes to Confirming for Tick. Otherwise success requires the server's
    /// copy to show the recorded owner and tamed flag. An ok but not fresh ack counts as skipped.
    /// </summary>
    private static void Ack(long sender, ZPackage p)
    {
        if (!world || !world!.IsServer() || p.Size() > 1024) return;
        try
        {
            if (!HeaderValid(p)) return;
            var id = p.ReadString(); var uid = p.ReadZDOID(); var ok = p.ReadBool(); var fresh = p.ReadBool();
            if (p.GetPos() != p.Size() || !batches.TryGetValue(id, out var batch) || !batch.Waiting.TryGetValue(uid, out var peer) || sender != peer) return;
            var zdo = ZDOMan.instance.GetZDO(uid);
            // The owner's forced send may arrive after this ack; Tick rechecks until the batch expires.
            if (ok && zdo is not null && zdo.GetOwner() == peer && !zdo.GetBool(ZDOVars.s_tamed)) { batch.Confirming[uid] = fresh; return; }
            ok = ok && zdo is not null && zdo.GetOwner() == peer && zdo.GetBool(ZDOVars.s_tamed);
            batch.Waiting.Remove(uid);
            if (ok && fresh) batch.Changed++; else batch.Skipped++;
            Finish(id);
        }
        catch (Exception e) when (e is ArgumentException or EndOfStreamException) { MountRegistry.Diagnostic("admin-tame-ack", e.GetType().Name); }
    }
    /// <summary>
    /// Delivers once no target is waiting; overall success means at least one creature changed.
    /// </summary>
    private static void Finish(string id)
    {
        if (!batches.TryGetValue(id, out var batch) || batch.Waiting.Count > 0) return;
        batches.Remove(id);
        Deliver(batch.Client, id, batch.Changed > 0,
            Texts.T("Créatures apprivoisées : ", "Creatures tamed: ") + batch.Changed + Texts.T(" ; ignorées (déjà apprivoisées, interdites, indisponibles ou non prises en charge) : ", "; skipped (already tamed, forbidden, unavailable or unsupported): ") + batch.Skipped);
    }
    /// <summary>
    /// On the admin's own machine the callback runs directly; otherwise the result goes to the
    /// client through the result RPC.
    /// </summary>
    private static void Deliver(long client, string id, bool okay, string text)
    {
        if (client == ZDOMan.GetSessionID()) { if (callbacks.TryGetValue(id, out var value)) { callbacks.Remove(id); value.Done(okay, text); } return; }
        var p = new ZPackage(); Header(p); p.Write(id); p.Write(okay); p.Write(text);
        rpc!.InvokeRoutedRPC(client, ResultRpc, p);
    }
    private static void Result(long sender, ZPackage p)
    {
        // Accepted only from the server, with exact length and text of at most 2048 characters;
        // unknown IDs are ignored.
        if (!Server(sender) || p.Size() > 8192) return;
        try { if (HeaderValid(p)) { var id = p.ReadString(); var ok = p.ReadBool(); var text = p.ReadString(); if (p.GetPos() == p.Size() && text.Length <= 2048 && callbacks.TryGetValue(id, out var value)) { callbacks.Remove(id); value.Done(ok, text); } } }
        catch (Exception e) when (e is ArgumentException or EndOfStreamException) { MountRegistry.Diagnostic("admin-tame-result", e.GetType().Name); }
    }

    /// <summary>
    /// Returns an existing Tameable. Otherwise it attaches one only when the ZDO carries Created,
    /// or carries zf_food_tamed_v1 together with the tamed flag; any other case gives null.
    /// </summary>
    internal static Tameable? Ensure(Character c)
    {
        if (!c || !Supported(c.gameObject)) return null;
        if (c.GetComponent<Tameable>()) return c.GetComponent<Tameable>();
        var view = c.GetComponent<ZNetView>();
        if (!view || !view.IsValid()) return null;
        var zdo = view.GetZDO();
        if (!zdo.GetBool(Created) && (!zdo.GetBool("zf_food_tamed_v1") || !zdo.GetBool(ZDOVars.s_tamed))) return null;
        return Attach(c);
    }
    /// <summary>
    /// Adds a commandable Tameable and stores it in the AI's private tame field. Tamed and pet
    /// effects are copied from the Boar prefab's Tameable when that prefab and component exist.
    /// </summary>
    internal static Tameable Attach(Character c)
    {
        var tameable = c.gameObject.AddComponent<Tameable>();
        tameable.m_commandable = true;
        var ai = c.GetComponent<BaseAI>();
        AITame(ai) = tameable;
        var sample = ZNetScene.instance ? ZNetScene.instance.GetPrefab("Boar")?.GetComponent<Tameable>() : null;
        if (sample)
        {
            tameable.m_tamedEffect = sample!.m_tamedEffect;
            tameable.m_petEffect = sample.m_petEffect;
        }
        return tameable;
    }
}
