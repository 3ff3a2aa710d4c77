/*
 * Answers admin console requests for read-only snapshots of nearby breeding animals or Bjorn
 * defense state, gathered from whichever peer owns each creature, and observes each owned Bjorn's
 * native procreation attempts. A request goes from the issuing admin to the server (Query). The
 * server records it and fans it out to itself and every connected peer (OwnerQuery). Each owner
 * sends one Reply per animal back to the server, which logs it and either prints it locally or
 * relays it to the asking client (Result). Tick must run regularly to bind the handlers, reset
 * state on session changes and expire requests.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
namespace RenteNo;

internal static class BreedingDiagnostics
{
    /// <summary>
    /// Server-side record of one pending query: the asking peer, the realtime at which it expires,
    /// the search centre, and the language and report kind the owners should use.
    /// </summary>
    private sealed class Request { internal long Client; internal float Expires; internal Vector3 Position; internal bool French; internal bool Defense; }
    /// <summary>
    /// Routed RPC names registered in Tick; a peer can only send to or receive from another peer
    /// that registers the same strings.
    /// </summary>
    private const string Query = "ZF_BreedingQuery_v2", OwnerQuery = "ZF_BreedingOwnerQuery_v2", Reply = "ZF_BreedingReply_v2", Result = "ZF_BreedingResult_v2";
    /// <summary>
    /// Per-ZDO observation of procreation attempts on this peer: call count, realtime of the last
    /// call, gap between the last two calls, next forced log time and the last logged state key.
    /// </summary>
    private sealed class Attempts { internal int Count; internal float Last, Interval, NextLog; internal string State = ""; }
    /// <summary>
    /// Last seen routed RPC and network instances; Tick compares them with the live singletons to
    /// detect a new session.
    /// </summary>
    private static ZRoutedRpc rpc; private static ZNet world;
    /// <summary>
    /// Pending requests keyed by the 32-character request id; only the server adds to it.
    /// </summary>
    private static readonly Dictionary<string, Request> requests = new();
    /// <summary>
    /// Attempt records keyed by ZDO id, created in Before and read by After and Describe.
    /// </summary>
    private static readonly Dictionary<ZDOID, Attempts> attempts = new();
    /// <summary>
    /// Id of the last request issued from this console; replies or results for any other id are not
    /// printed, so a new command silences the previous one.
    /// </summary>
    private static string localRequest = "";
    private static System.Action<string> output;
    internal static void Tick()
    {
        // Leaving a world, losing config readiness or losing the routed RPC drops every cached
        // reference and table, so the next session starts clean and registers its handlers again.
        if (!ZNet.instance || !Plugin.ConfigReady || ZRoutedRpc.instance == null) { rpc = null; world = null; requests.Clear(); attempts.Clear(); output = null; return; }
        // A different network instance means a new session whose peers and ZDOs no longer match
        // the stored requests and attempt records.
        if (world != ZNet.instance) { world = ZNet.instance; requests.Clear(); attempts.Clear(); }
        // Handlers belong to one routed RPC instance, so they are registered once per instance
        // rather than on every tick.
        if (rpc != ZRoutedRpc.instance)
        {
            rpc = ZRoutedRpc.instance;
            rpc.Register<ZPackage>(Query, ReceiveQuery);
            rpc.Register<ZPackage>(OwnerQuery, ReceiveOwnerQuery);
            rpc.Register<ZPackage>(Reply, ReceiveReply);
            rpc.Register<ZPackage>(Result, ReceiveResult);
        }
        // Keys are copied to an array before removal because the dictionary cannot change while it
        // is enumerated. A request created at 100.0 s expires at 110.0 s and is removed on the
        // first tick after that.
        foreach (string k in requests.Where(p => Time.realtimeSinceStartup > p.Value.Expires).Select(p => p.Key).ToArray()) requests.Remove(k);
    }

    internal static void Register()
    {
        PregnancyAdvance.Register();
        // Both commands share QuerySnapshot; true asks for Bjorn defense reports, false for
        // breeding reports.
        new Terminal.ConsoleCommand("zf_defense", Texts.T("Administrateur : diagnostic de défense des Bjorn à 50 m, lu par leur pair autoritaire.", "Admin: owner-authoritative Bjorn defense snapshots within 50m, read-only."),
            args => QuerySnapshot(s=>args.Context.AddString(s), true));
        new Terminal.ConsoleCommand("zf_breeding", Texts.T("Administrateur : diagnostic des animaux chargés à 50 m, relevé par leur propriétaire réseau. Lecture seule.", "Admin: read-only owner snapshots of loaded animals within 50m."),
            args => QuerySnapshot(s=>args.Context.AddString(s), false));
    }

    private static void QuerySnapshot(System.Action<string> write, bool defense)
    {
        // Without admin rights, a local player or bound handlers, only a message is printed and no
        // request is sent.
        if (!SynchronizationAccess.Admin || !Player.m_localPlayer || rpc == null) { write(Texts.T("Entrer dans un monde avec les droits administrateur.", "Enter a world with administrator access.")); return; }
        // Format "N" yields 32 hex digits with no dashes, the exact id length every receiver
        // requires.
        localRequest = Guid.NewGuid().ToString("N");
        // Replaces the callback, so only the console of the most recent command receives output.
        output = s => write(s);
        ZPackage p = BreedingWire.New(world.GetWorldUID());
        // After the world header the payload is id, French flag, defense flag, in the order
        // ReceiveQuery reads them; the flag is true when the current language resolves to French.
        p.Write(localRequest); p.Write(Texts.T("fr", "en") == "fr"); p.Write(defense);
        output(Texts.T("Relevé en lecture seule demandé aux propriétaires réseau (50 m). Aucun état modifié.", "Read-only owner snapshots requested (50m). No state changed."));
        // A host handles its own query directly, reading the package through BreedingWire.Reader
        // instead of sending it.
        if (world.IsServer()) ReceiveQuery(ZDOMan.GetSessionID(), BreedingWire.Reader(p));
        else rpc.InvokeRoutedRPC(world.GetServerPeer().m_uid, Query, p);
    }
    /// <summary>
    /// On the host the server is its own session id; on a client it is the server peer's uid, and
    /// with no server peer the comparison with null is false.
    /// </summary>
    private static bool ServerSender(long sender) => world.IsServer() ? sender == ZDOMan.GetSessionID() : sender == world.GetServerPeer()?.m_uid;
    private static void ReceiveQuery(long sender, ZPackage p)
    {
        // Runs only on the server; any exception while parsing or handling is caught and logged by
        // type name only.
        if (!world || !world.IsServer()) return; try
        {
            BreedingWire.Header(p, world.GetWorldUID()); string id = p.ReadString(); bool fr = p.ReadBool(), defense = p.ReadBool(); BreedingWire.End(p);
            // Caps pending requests at 32 across all clients and ignores ids of any other length.
            if (id.Length != 32 || requests.Count >= 32) return; bool self = sender == ZDOMan.GetSessionID(); ZNetPeer peer = world.GetPeer(sender);
            // A remote sender must be a connected peer that passes the admin check; the host's own
            // query skips it.
            if (!self && (peer == null || !Jotunn.ZNetExtension.IsAdmin(world, sender))) return;
            // With a 10 s lifetime, more than 9 s left means the same client asked under 1 s ago.
            // Asking at 50.0 s and again at 50.6 s leaves 9.4 s, so the second request is dropped.
            if (requests.Values.Any(r => r.Client == sender && r.Expires - Time.realtimeSinceStartup > 9f)) return;
            // The search centre is the host player's position for its own query, otherwise the
            // peer's reference position.
            Request request = new() { Client = sender, Expires = Time.realtimeSinceStartup + 10f, French = fr, Defense = defense, Position = self && Player.m_localPlayer ? Player.m_localPlayer.transform.position : peer.m_refPos }; requests[id] = request;
            ZPackage q = BreedingWire.New(world.GetWorldUID()); q.Write(id); q.Write(request.Position); q.Write(fr); q.Write(defense);
            // The server owns creatures too, so it answers the fan-out itself, reading from a
            // separate package built from q's bytes rather than from q.
            ReceiveOwnerQuery(ZDOMan.GetSessionID(), new(q.GetArray()));
            foreach (ZNetPeer c in world.GetConnectedPeers()) rpc.InvokeRoutedRPC(c.m_uid, OwnerQuery, q);
        }
        catch (Exception e) { Plugin.Error("Breeding query rejected: " + e.GetType().Name); }
    }

    private static void ReceiveOwnerQuery(long sender, ZPackage p)
    {
        // Runs on every peer, host included, but only for messages coming from the server.
        if (!world || !ServerSender(sender)) return; try
        {
            BreedingWire.Header(p, world.GetWorldUID()); string id = p.ReadString(); Vector3 pos = p.ReadVector3(); bool fr = p.ReadBool(), defense = p.ReadBool(); BreedingWire.End(p);
            if (id.Length != 32) return;
            // Defense queries select creatures identified as Bjorn, breeding queries any with an
            // active sex mode or a Procreation component. Only creatures this peer owns within 50
            // m of the centre count, at most 20, so a request yields a bounded number of replies.
            Character[] animals = Character.GetAllCharacters().Where(c => defense ? CreatureState.Is(c, "Bjorn") : AnimalSexState.Mode(c) != SexMode.Off || c.GetComponent<Procreation>()).Where(c => CreatureState.Owner(c, out _) && Vector3.Distance(c.transform.position, pos) <= 50f).Take(20).ToArray();
            // A peer with no matching creature sends nothing; no empty answer reaches the asker.
            if (animals.Length == 0) return;
            foreach (Character animal in animals)
            {
                string report = defense ? BearDefense.Describe(animal) : Describe(animal, fr);
                ZPackage q = BreedingWire.New(world.GetWorldUID()); q.Write(id); q.Write(report);
                // One Reply per animal, each checked on the server against the 32768-character
                // limit on its own.
                if (world.IsServer()) ReceiveReply(ZDOMan.GetSessionID(), BreedingWire.Reader(q)); else rpc.InvokeRoutedRPC(world.GetServerPeer().m_uid, Reply, q);
            }
        }
        catch (Exception e) { Plugin.Error("Breeding owner snapshot failed: " + e); }
    }

    private static void ReceiveReply(long sender, ZPackage p)
    {
        // Server only; the sender must be the host itself or a currently connected peer.
        if (!world || !world.IsServer() || (sender != ZDOMan.GetSessionID() && world.GetPeer(sender) == null)) return; try
        {
            BreedingWire.Header(p, world.GetWorldUID()); string id = p.ReadString(), text = p.ReadString(); BreedingWire.End(p);
            // Replies over 32768 characters, for unknown ids or after the 10 s window are dropped.
            // The request stays, so several owners can answer the same id.
            if (text.Length > 32768 || !requests.TryGetValue(id, out Request request) || Time.realtimeSinceStartup > request.Expires) return;
            Plugin.Info((request.Defense ? "DEFENSE ADMIN" : "BREEDING ADMIN") + " ownerSnapshotPeer=" + sender + "\n" + text);
            // A host request is printed only while it is still the latest one issued here; remote
            // clients get the text relayed as a Result.
            if (request.Client == ZDOMan.GetSessionID()) { if (id == localRequest) output?.Invoke(text); }
            else { ZPackage q = BreedingWire.New(world.GetWorldUID()); q.Write(id); q.Write(text); rpc.InvokeRoutedRPC(request.Client, Result, q); }
        }
        catch (Exception e) { Plugin.Error("Breeding reply rejected: " + e.GetType().Name); }
    }

    private static void ReceiveResult(long sender, ZPackage p)
    {
        // Client only, from the server; the same id and length checks as on the host apply before
        // printing.
        if (!world || world.IsServer() || !ServerSender(sender)) return; try
        {
            BreedingWire.Header(p, world.GetWorldUID()); string id = p.ReadString(), text = p.ReadString(); BreedingWire.End(p);
            if (id == localRequest && text.Length <= 32768) { output?.Invoke(text); Plugin.Info("BREEDING ADMIN\n" + text); }
        }
        catch (Exception e) { Plugin.Error("Breeding result rejected: " + e.GetType().Name); }
    }

    /// <summary>
    /// Builds the multi-line report for one creature from its ZDO, taming, AI and Procreation
    /// state, collecting every reason found that could block breeding; used for remote snapshots
    /// and periodic owner logs.
    /// </summary>
    internal static string Describe(Character c, bool fr)
    {
        // Chooses the text by the asker's language flag, not by this peer's language.
        string T(string a, string b) => fr ? a : b;
        ZNetView view = c.GetComponent<ZNetView>(); if (!view || !view.IsValid()) return T("Bjorn : ZNetView invalide.", "Bjorn: invalid ZNetView.");
        ZDO zdo = view.GetZDO(); Tameable tame = c.GetComponent<Tameable>(); MonsterAI ai = c.GetComponent<MonsterAI>(); Procreation p = c.GetComponent<Procreation>();
        bool pregnant = zdo.GetLong(ZDOVars.s_pregnant, 0) != 0, hungry = !tame || tame.IsHungry(), alerted = ai && ai.IsAlerted();
        // A non-owner view is flagged because only the owner's values are authoritative.
        List<string> reasons = new(); if (!view.IsOwner()) reasons.Add(T("Relevé local non autoritaire", "Non-authoritative local snapshot")); if (!c.IsTamed()) reasons.Add(T("Non apprivoisé", "Not tamed")); if (c.GetComponent<Growup>()) reasons.Add(T("Pas adulte", "Not adult")); if (!p) reasons.Add(T("Composant Procreation absent", "Missing Procreation"));
        string basic = $"{AnimalSexState.Species(c)} {tame?.GetHoverName()} ZDO={zdo.m_uid} owner={zdo.GetOwner()} authoritative={view.IsOwner()} pos={c.transform.position.ToString("F2")}\n" + T($"Adulte={!c.GetComponent<Growup>()}, apprivoisé={c.IsTamed()}, nourri={!hungry}, alerte={alerted}, cible hostile={ai?.GetTargetCreature()?.name ?? "aucune"}, cible statique={ai?.GetStaticTarget()?.name ?? "aucune"}", $"Adult={!c.GetComponent<Growup>()}, tamed={c.IsTamed()}, fed={!hungry}, alerted={alerted}, hostileTarget={ai?.GetTargetCreature()?.name ?? "none"}, staticTarget={ai?.GetStaticTarget()?.name ?? "none"}");
        // Without Procreation no breeding figures exist, so only the basic line and reasons are
        // returned.
        if (!p) return basic + "\n" + string.Join("; ", reasons);
        // The offspring prefab is valid when it is networked and, when CreatureState.Breeding
        // holds, also a Character whose Growup turns into this creature's own prefab.
        GameObject own = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(c.gameObject)); GameObject off = p.m_offspring ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(p.m_offspring)) : null; bool prefab = off && off.GetComponent<ZNetView>() && (!CreatureState.Breeding(c) || (off.GetComponent<Growup>() && off.GetComponent<Growup>().m_grownPrefab == own && off.GetComponent<Character>()));
        if (!prefab) reasons.Add(CreatureState.Is(c, "Bjorn") ? T("Prefab ourson absent/incompatible : naissance suspendue sans effacer la gestation", "Missing/incompatible cub prefab: birth suspended without clearing pregnancy") : T("Prefab de progéniture absent/incompatible", "Missing/incompatible offspring prefab"));
        int ownCount = own ? SpawnSystem.GetNrOfInstances(own, c.transform.position, p.m_totalCheckRange, false, false) : 0, offCount = off ? SpawnSystem.GetNrOfInstances(off, c.transform.position, p.m_totalCheckRange, false, false) : 0;
        // The final true restricts the count to procreation-ready instances, self included, so a
        // single other partner yields 2.
        int partners = own ? SpawnSystem.GetNrOfInstances(own, c.transform.position, p.m_partnerCheckRange, false, true) : 0;
        // Start blockers are listed only while not pregnant. With maxCreatures 4, 3 adults and 1
        // young nearby give 3+1 >= 4, adding the threshold reason.
        if (!pregnant) { if (alerted) reasons.Add(T("Alerte", "Alerted")); if (hungry) reasons.Add(T("Affamé", "Hungry")); if (ownCount + offCount >= p.m_maxCreatures) reasons.Add(T("Seuil local atteint, adultes et petits compris", "Local threshold reached, adults and cubs included")); if (partners < 2) reasons.Add(T("Aucun partenaire prêt : il faut 2 adultes prêts, soi compris", "No ready partner: 2 ready adults including self required")); }
        string whole = pregnant ? FormatProgress(zdo,p,T) : T($"Pas de gestation. Progression {p.GetLovePoints()}/{p.m_requiredLovePoints}.", $"Not pregnant. Progress {p.GetLovePoints()}/{p.m_requiredLovePoints}.");
        // When CreatureState.Breeding does not hold, the native timestamp and network time replace
        // FormatProgress's text. A 600 s duration with 150 s elapsed passes 450 s to
        // BreedingMath.Remaining.
        if (pregnant && !CreatureState.Breeding(c)) { double elapsed = NativePregnancy.AgeSeconds(zdo, ZNet.instance.GetTime().Ticks); whole = T("GESTATION (horloge native) : ", "PREGNANT (native clock): ") + BreedingMath.Remaining(p.m_pregnancyDuration - elapsed, fr); }
        // a stays null when this peer never saw an attempt; the report then shows 0.
        attempts.TryGetValue(zdo.m_uid, out Attempts a);
        // pregnancyChance is shown as a skip probability: 0.3 is reported as a 70% chance to
        // progress per eligible attempt.
        string observation = T($"Recherche centres={p.m_partnerCheckRange:0.##} m ; prêts={partners} (soi compris). Population locale={ownCount}+{offCount} / seuil {p.m_maxCreatures}, rayon={p.m_totalCheckRange:0.##} m ; aucune limite globale.\nPrefab={off?.name ?? "ABSENT"}, valide={prefab}, croissance={off?.GetComponent<Growup>()?.m_growTime} s. Probabilité native de progression={(1f - p.m_pregnancyChance) * 100f:0.#}% par tentative éligible (champ pregnancyChance={p.m_pregnancyChance} = probabilité de saut). Intervalle déclaré={p.m_updateInterval}s ; intervalle observé={(a != null ? a.Interval : 0f):0.##}s ; tentatives observées sur ce client={(a != null ? a.Count : 0)}.",
            $"Centre search={p.m_partnerCheckRange:0.##}m; ready={partners} (self included). Local population={ownCount}+{offCount} / threshold {p.m_maxCreatures}, radius={p.m_totalCheckRange:0.##}m; no global limit.\nPrefab={off?.name ?? "MISSING"}, valid={prefab}, growth={off?.GetComponent<Growup>()?.m_growTime}s. Native progress chance={(1f - p.m_pregnancyChance) * 100f:0.#}% per eligible attempt (pregnancyChance={p.m_pregnancyChance} is skip probability). Declared interval={p.m_updateInterval}s; observed interval={(a != null ? a.Interval : 0f):0.##}s; attempts observed on this client={(a != null ? a.Count : 0)}.");
        // Lists up to 20 other creatures of the same species within 50 m whatever their owner,
        // with the fields that decide compatibility and readiness; a missing Procreation is shown
        // rather than skipped.
        IEnumerable<string> list = Character.GetAllCharacters().Where(x => x != c && AnimalSexState.Species(x) == AnimalSexState.Species(c) && Vector3.Distance(x.transform.position, c.transform.position) <= 50f).Take(20)
            .Select(x => { Tameable t = x.GetComponent<Tameable>(); Procreation q = x.GetComponent<Procreation>(); ZNetView v = x.GetComponent<ZNetView>(); return $"{v?.GetZDO()?.m_uid}: sex={AnimalSexState.Read(x)} compatible={BreedingMath.Compatible(AnimalSexState.Mode(c), AnimalSexState.Read(c), AnimalSexState.Read(x), true)} alert={x.GetComponent<BaseAI>()?.IsAlerted()} inPartnerRange={Vector3.Distance(x.transform.position, c.transform.position) <= p.m_partnerCheckRange} distance={Vector3.Distance(x.transform.position, c.transform.position):0.##}m tamed={x.IsTamed()} hungry={t?.IsHungry().ToString() ?? "?"} pregnant={v && v.IsValid() && v.GetZDO().GetLong(ZDOVars.s_pregnant, 0) != 0} ready={q?.ReadyForProcreation().ToString() ?? "missing Procreation (native count includes it)"}"; });
        AnimalSex sex = AnimalSexState.Read(c); SexMode mode = AnimalSexState.Mode(c); Procreation partner = AnimalSexState.Partner(p);
        // Hermaphrodite mode reports that sex whatever is stored; an unknown sex in M/F mode shows
        // as synchronizing.
        string sexDiagnostic = (fr ? "Mode=" : "Mode=") + (mode == SexMode.Off ? T("Désactivé", "Disabled") : mode == SexMode.Hermaphrodite ? T("Hermaphrodite", "Hermaphrodite") : "M/F") +
            T(", sexe=", ", sex=") + (mode == SexMode.Hermaphrodite ? T("Hermaphrodite", "Hermaphrodite") : sex == AnimalSex.Female ? T("Femelle", "Female") : sex == AnimalSex.Male ? T("Mâle", "Male") : T("En synchronisation", "Synchronizing")) +
            T(", partenaire compatible=", ", compatible partner=") + (partner?.GetComponent<ZNetView>()?.GetZDO()?.m_uid.ToString() ?? T("aucun", "none"));
        // With no compatible partner, the reason tells a creature that cannot carry apart from one
        // that simply has no suitable partner nearby.
        if (!pregnant && AnimalSexState.Mode(c) != SexMode.Off && !partner) reasons.Add(!BreedingMath.CanCarry(AnimalSexState.Mode(c), AnimalSexState.Read(c)) ? T("Mâle : gestation réservée aux femelles", "Male: only females carry pregnancy") : T("Aucun partenaire compatible de sexe, adulte, nourri, calme, non gestant dans le rayon", "No sex-compatible, adult, fed, calm, non-pregnant partner within range"));
        // With no reason found, the diagnosis says only the native timer or random roll remains.
        return basic + "\n" + sexDiagnostic + "\n" + whole + "\n" + observation + "\n" + T("Partenaires : ", "Partners: ") + string.Join("; ", list) + "\n" + T("Diagnostic : ", "Diagnosis: ") + (reasons.Count > 0 ? string.Join("; ", reasons) : pregnant ? T("Gestation en cours ; attente de l'échéance et de la prochaine tentative native.", "Pregnancy active; waiting for due time and the next native attempt.") : T("Conditions remplies ; attente de la prochaine tentative et du tirage aléatoire natif.", "Conditions met; waiting for next native attempt/random roll."));
    }
    /// <summary>
    /// Reports elapsed and remaining time from the stored start and the server clock, clamping
    /// remaining at zero; a 3600 s duration at age 4000 s shows 00:00:00. Without clock or start it
    /// says so instead.
    /// </summary>
    private static string FormatProgress(ZDO z, Procreation p, System.Func<string,string,string> T)
    {
        long start = z.GetLong("zf_pregnancy_start_v1", -1L);
        return (ServerClock.TryNow(out long now) && CreatureState.HasPregnancyStart(z))
            ? T($"GESTATION : écoulé {TimeSpan.FromSeconds(ProgressMath.AgeSeconds(now, start))}, restant {TimeSpan.FromSeconds(Math.Max(0d, p.m_pregnancyDuration - ProgressMath.AgeSeconds(now, start)))} (heures réelles ; arrêt serveur exclu)", $"PREGNANT: elapsed {TimeSpan.FromSeconds(ProgressMath.AgeSeconds(now, start))}, remaining {TimeSpan.FromSeconds(Math.Max(0d, p.m_pregnancyDuration - ProgressMath.AgeSeconds(now, start)))} (real hours; server downtime excluded)")
            : T("Gestation native enregistrée ; horloge ou début réel pas encore disponible.", "Native pregnancy recorded; real clock/start not yet available.");
    }
    /// <summary>
    /// Prefix result for Procreate: true lets the native method run. Creatures other than Bjorn, or
    /// a Bjorn this peer does not own, pass through unchanged.
    /// </summary>
    internal static bool Before(Procreation p)
    {
        if (!CreatureState.Is(p, "Bjorn") || !CreatureState.Owner(p, out ZDO zdo)) return true;
        // Returning false skips only this native attempt; the ZDO and its pregnancy data stay as
        // they are.
        if (!p.GetComponent<Tameable>()) { Plugin.Error("BREEDING Bjorn has Procreation without Tameable; attempt suspended, ZDO retained."); return false; }
        Policy.RefreshBear(p.GetComponent<Tameable>()); GameObject ownPrefab = ZNetScene.instance.GetPrefab("Bjorn"), offPrefab = p.m_offspring ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(p.m_offspring)) : null;
        if (!attempts.TryGetValue(zdo.m_uid, out Attempts a)) attempts[zdo.m_uid] = a = new Attempts();
        // The first call gets interval 0; calls at 100 s and 130 s give Count 2 and Interval 30.
        float now = Time.realtimeSinceStartup; a.Interval = a.Count > 0 ? now - a.Last : 0f; a.Last = now; a.Count++;
        // The native attempt runs only when the cub prefab grows into the Bjorn prefab and has
        // Character and ZNetView; otherwise it is skipped.
        bool ready = ownPrefab && offPrefab && offPrefab.GetComponent<Growup>() && offPrefab.GetComponent<Growup>().m_grownPrefab == ownPrefab && offPrefab.GetComponent<Character>() && offPrefab.GetComponent<ZNetView>();
        // Writes the resolved prefabs into Procreation's private fields so the native method uses
        // these instances.
        if (ready) { Traverse.Create(p).Field<GameObject>("m_myPrefab").Value = ownPrefab; Traverse.Create(p).Field<GameObject>("m_offspringPrefab").Value = offPrefab; }
        return ready;
    }
    internal static void After(Procreation p)
    {
        // Postfixes also run when the prefix skipped the native call; without a record from Before
        // nothing is logged.
        if (!CreatureState.Is(p, "Bjorn") || !CreatureState.Owner(p, out ZDO zdo) || !p.GetComponent<Tameable>() || !p.GetComponent<BaseAI>() || !attempts.TryGetValue(zdo.m_uid, out Attempts a)) return;
        string state = zdo.GetLong(ZDOVars.s_pregnant, 0) + ":" + p.GetLovePoints() + ":" + p.GetComponent<Tameable>().IsHungry() + ":" + p.GetComponent<BaseAI>().IsAlerted();
        // Logs a full report when the pregnant, love, hungry and alerted key changes, otherwise at
        // most once per 60 s.
        if (state != a.State || Time.realtimeSinceStartup >= a.NextLog) { a.State = state; a.NextLog = Time.realtimeSinceStartup + 60f; Plugin.Info("BREEDING OWNER\n" + Describe(p.GetComponent<Character>(), Texts.T("fr", "en") == "fr")); }
    }
}

[HarmonyPatch(typeof(Procreation), "Procreate")]
internal static class BreedingObservation
{
    /// <summary>
    /// Ordered last among prefixes on Procreate, so its skip decision comes after the others.
    /// </summary>
    [HarmonyPrefix, HarmonyPriority(Priority.Last)]
    private static bool Prefix(Procreation __instance) => BreedingDiagnostics.Before(__instance);
    [HarmonyPostfix]
    private static void Postfix(Procreation __instance) => BreedingDiagnostics.After(__instance);
}
