/*
 * Routes breeding through the server. A prefix on MakePregnant turns each local attempt into a
 * token-tagged request, and the server validates both animals' stored state and reserves the pair.
 * The grant returns to the requester, which rechecks its live objects and then calls the real
 * MakePregnant with Approved set so the prefix lets that call through. Pending requests expire
 * after five seconds and reservations after twenty. Tick must run regularly to register the RPCs,
 * prune both, and reset them when the world or RPC instance changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace RenteNo;

internal static class MatingAuthority
{
    private const string RequestRpc = "ZF_MatingRequest_v1";
    private const string GrantRpc = "ZF_MatingGrant_v1";
    /// <summary>
    /// Keyed by the 32-character token sent with a request; entries live only on the requesting
    /// peer.
    /// </summary>
    private static readonly Dictionary<string, Pending> pending = new Dictionary<string, Pending>();
    private static readonly PairReservations reservations = new PairReservations();
    private static ZRoutedRpc rpc;
    private static ZNet world;
    /// <summary>
    /// Non-null only during the guarded MakePregnant call in Grant, so Begin recognises that
    /// re-entry.
    /// </summary>
    internal static Procreation Approved;
    internal static Procreation ApprovedPartner;

    private sealed class Pending
    {
        internal Procreation Animal;
        internal ZDOID Partner;
        internal float Expires;
    }

    internal static void Tick()
    {
        // Without a network, ready config or routed RPC, all state is dropped so nothing carries
        // into the next session.
        if (!ZNet.instance || !Plugin.ConfigReady || ZRoutedRpc.instance == null)
        {
            rpc = null;
            world = null;
            pending.Clear();
            reservations.Clear();
            return;
        }
        if (world != ZNet.instance)
        {
            world = ZNet.instance;
            pending.Clear();
            reservations.Clear();
        }
        // Handlers are registered only when the RPC instance object changes, not on every tick.
        if (rpc != ZRoutedRpc.instance)
        {
            rpc = ZRoutedRpc.instance;
            rpc.Register<ZPackage>(RequestRpc, Request);
            rpc.Register<ZPackage>(GrantRpc, Grant);
        }

        // ToArray collects the expired keys first, since removing while enumerating the dictionary
        // would throw.
        foreach (string id in pending.Where(p => p.Value.Expires < Time.realtimeSinceStartup)
            .Select(p => p.Key).ToArray()) pending.Remove(id);
        reservations.Prune(Time.realtimeSinceStartup);
    }

    internal static bool Begin(Procreation animal)
    {
        // Animals with no sex mode that are not bears keep the game's normal breeding, and the
        // approved animal passes so Grant's own call completes.
        if ((AnimalSexState.Mode(animal) == AnimalSex.Undefined && !BearGenetics.IsBear(animal)) || ReferenceEquals(Approved, animal)) return true;
        ZDO z;
        if (!CreatureState.Owner(animal, out z) || rpc == null || !world) return false;
        var partner = AnimalSexState.Partner(animal);
        // Love points are capped one short of the requirement, for example 3 when 4 are needed;
        // the server accepts exactly this value or more. Math.Max keeps it at 0 when the
        // requirement is 0.
        z.Set(ZDOVars.s_lovePoints, Math.Max(0, animal.m_requiredLovePoints - 1));
        // At most one request is in flight per animal.
        if (!partner || pending.Values.Any(p => ReferenceEquals(p.Animal, animal))) return false;
        if (BearGenetics.IsBear(animal) && !BearGenetics.CanConceive(animal, partner)) return false;
        var view = partner.GetComponent<ZNetView>();
        if (!view || !view.IsValid()) return false;

        string id = Guid.NewGuid().ToString("N");
        pending[id] = new Pending { Animal = animal, Partner = view.GetZDO().m_uid,
            Expires = Time.realtimeSinceStartup + 5f };
        var writer = BreedingWire.New(world.GetWorldUID());
        writer.Write(id); writer.Write(z.m_uid); writer.Write(view.GetZDO().m_uid);
        // On a hosting game the request is handled locally instead of routed.
        if (world.IsServer()) Request(ZDOMan.GetSessionID(), BreedingWire.Reader(writer));
        else rpc.InvokeRoutedRPC(world.GetServerPeer().m_uid, RequestRpc, new object[] { writer });
        // The original is always blocked here; pregnancy happens only later from Grant.
        return false;
    }

    /// <summary>
    /// An animal is ready when tamed, not pregnant, its prefab has no Growup, and its last feeding
    /// lies within m_fedDuration seconds of network time. For example, a feeding 100 s ago passes
    /// with m_fedDuration 600.
    /// </summary>
    private static bool Ready(ZDO z, GameObject prefab)
    {
        var tameable = prefab.GetComponent<Tameable>();
        return tameable && z.GetBool(ZDOVars.s_tamed, false)
            && z.GetLong(ZDOVars.s_pregnant, 0L) == 0L
            && !prefab.GetComponent<Growup>()
            && (ZNet.instance.GetTime().Ticks
                - z.GetLong(ZDOVars.s_tameLastFeeding, 0L)) / (double)TimeSpan.TicksPerSecond
                <= tameable.m_fedDuration;
    }

    private static void Request(long sender, ZPackage package)
    {
        // Only the server answers requests.
        if (!world || !world.IsServer()) return;
        try
        {
            BreedingWire.Header(package, world.GetWorldUID());
            string token = package.ReadString();
            ZDOID requesterId = package.ReadZDOID(), partnerId = package.ReadZDOID();
            BreedingWire.End(package);
            // Tokens must be 32 characters, the Guid "N" length, and an animal cannot be paired
            // with itself.
            if (token.Length != 32 || requesterId == partnerId) return;
            ZDO requesterZdo = ZDOMan.instance.GetZDO(requesterId), partnerZdo = ZDOMan.instance.GetZDO(partnerId);
            // The requester must be owned by the sending peer, and both animals must share a
            // prefab.
            if (requesterZdo == null || partnerZdo == null || requesterZdo.GetOwner() != sender
                || requesterZdo.GetPrefab() != partnerZdo.GetPrefab()) return;
            GameObject prefab = ZNetScene.instance.GetPrefab(requesterZdo.GetPrefab());
            var reference = prefab ? prefab.GetComponent<Procreation>() : null;
            if (!reference || (AnimalSexState.Mode(reference) == AnimalSex.Undefined && !BearGenetics.IsBear(reference))
                || !Ready(requesterZdo, prefab) || !Ready(partnerZdo, prefab)) return;
            if (BearGenetics.IsBear(reference) && (BearGenetics.Read(requesterZdo) == null
                || BearGenetics.Read(partnerZdo) == null)) return;
            // Sexes come from the stored "zf_sex_v1" key, defaulting to 0, and distance uses the
            // synced positions against the prefab's m_partnerCheckRange.
            if (!BreedingMath.Compatible(AnimalSexState.Mode(reference), (AnimalSex)requesterZdo.GetInt("zf_sex_v1", 0),
                    (AnimalSex)partnerZdo.GetInt("zf_sex_v1", 0), true)
                || Vector3.Distance(requesterZdo.GetPosition(), partnerZdo.GetPosition())
                   > reference.m_partnerCheckRange) return;
            // Besides the love-point floor, the pair must win a reservation spanning 20 seconds,
            // which Tick prunes later.
            if (requesterZdo.GetInt(ZDOVars.s_lovePoints, 0) < reference.m_requiredLovePoints - 1
                || !reservations.Reserve(requesterId.ToString(), partnerId.ToString(),
                    Time.realtimeSinceStartup, 20d)) return;
            var grant = BreedingWire.New(world.GetWorldUID());
            grant.Write(token); grant.Write(requesterId); grant.Write(partnerId);
            // A request from this very session is granted locally.
            if (sender == ZDOMan.GetSessionID()) Grant(sender, BreedingWire.Reader(grant));
            else rpc.InvokeRoutedRPC(sender, GrantRpc, new object[] { grant });
        }
        catch (Exception e)
        {
            // Only the exception type is logged; nothing is sent back to the caller.
            Plugin.Error("Mating request rejected: " + e.GetType().Name);
        }
    }

    private static void Grant(long sender, ZPackage package)
    {
        // Grants are accepted only from the server, which on a host is this session itself.
        if (!world || sender != (world.IsServer()
            ? ZDOMan.GetSessionID() : world.GetServerPeer().m_uid)) return;
        try
        {
            BreedingWire.Header(package, world.GetWorldUID());
            string token = package.ReadString();
            ZDOID requesterId = package.ReadZDOID(), partnerId = package.ReadZDOID();
            BreedingWire.End(package);
            Pending request;
            // Unknown tokens are ignored, and the entry is removed before any other check so each
            // token works once.
            if (!pending.TryGetValue(token, out request)) return;
            pending.Remove(token);
            Procreation requester = request.Animal;
            ZDO z;
            // The live objects are rechecked because ownership, state or position may have changed
            // since the request.
            if (!requester || request.Expires < Time.realtimeSinceStartup || request.Partner != partnerId
                || !CreatureState.Owner(requester, out z) || z.m_uid != requesterId
                || !AnimalSexState.Eligible(requester)) return;

            // The partner must be loaded locally, matched by ZDO id; otherwise the grant is
            // dropped.
            var partner = Character.GetAllCharacters().Select(c => c.GetComponent<Procreation>())
                .FirstOrDefault(b => b && b.GetComponent<ZNetView>()?.GetZDO()?.m_uid == partnerId);
            if (!partner || !AnimalSexState.Eligible(partner) || !BreedingMath.Compatible(
                    AnimalSexState.Mode(requester), AnimalSexState.Read(requester), AnimalSexState.Read(partner), true)
                || Vector3.Distance(requester.transform.position, partner.transform.position) > requester.m_partnerCheckRange) return;
            if (BearGenetics.IsBear(requester) && !BearGenetics.CanConceive(requester, partner)) return;

            var prefab = ZNetScene.instance.GetPrefab(z.GetPrefab());
            var childPrefab = requester.m_offspring ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(requester.m_offspring)) : null;
            // Adults of this prefab plus offspring within m_totalCheckRange must stay below
            // m_maxCreatures; with a cap of 5, three adults and two young (5 ≥ 5) block breeding.
            if (!prefab || !childPrefab || SpawnSystem.GetNrOfInstances(prefab, requester.transform.position, requester.m_totalCheckRange, false, false)
                + SpawnSystem.GetNrOfInstances(childPrefab, requester.transform.position, requester.m_totalCheckRange, false, false) >= requester.m_maxCreatures) return;

            try
            {
                // Approved makes Begin return true for this one call, and the finally clears both
                // fields even if MakePregnant throws.
                Approved = requester; ApprovedPartner = partner;
                AccessTools.Method(typeof(Procreation), "MakePregnant").Invoke(requester, null);
                z.Set(ZDOVars.s_lovePoints, 0);
            }
            finally { ApprovedPartner = null; Approved = null; }
        }
        catch (Exception e) { Plugin.Error("Mating grant rejected: " + e.GetType().Name); }
    }
}

/// <summary>
/// Every MakePregnant call passes through Begin first.
/// </summary>
[HarmonyPatch(typeof(Procreation), "MakePregnant")]
internal static class AuthorizeMating
{
    [HarmonyPrefix]
    private static bool Prefix(Procreation __instance) => MatingAuthority.Begin(__instance);
}
