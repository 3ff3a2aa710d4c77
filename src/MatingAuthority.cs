/*
 * Makes the server decide which pregnancies happen, for creatures with a sex mode or bear
 * genetics. The MakePregnant prefix sends every native attempt to Begin. Begin blocks the attempt,
 * holds love points one short of the requirement, stores a pending token and sends a request. The
 * server's Request re-checks both animals from their ZDOs, reserves the pair and answers the
 * sender. Grant matches the token, re-checks locally and calls MakePregnant again with Approved
 * set, so Begin lets that call through. Tick registers the RPCs on each new ZRoutedRpc and expires
 * tokens. Until it has run, Begin refuses every attempt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace RenteNo
{
    internal static class MatingAuthority
    {
        private const string RequestRpc = "ZF_MatingRequest_v1";
        private const string GrantRpc = "ZF_MatingGrant_v1";
        /// <summary>
        /// Outstanding requests keyed by a 32-character hex id. Each expires 5 seconds of real time
        /// after it is created.
        /// </summary>
        private static readonly Dictionary<string, Pending> pending = new Dictionary<string, Pending>();
        private static readonly PairReservations reservations = new PairReservations();
        private static ZRoutedRpc rpc; private static ZNet world;
        /// <summary>
        /// Non-null only during the granted MakePregnant call inside Grant.
        /// </summary>
        internal static Procreation Approved, ApprovedPartner;

        internal static void Tick()
        {
            if (!ZNet.instance || !Plugin.ConfigReady || ZRoutedRpc.instance == null)
            { rpc = null; world = null; pending.Clear(); reservations.Clear(); return; }
            // A new ZNet instance means a different session, so the old tokens no longer apply.
            if (world != ZNet.instance) { world = ZNet.instance; pending.Clear(); reservations.Clear(); }
            // Handlers are registered once per router instance. A replaced router gets them again.
            if (!ReferenceEquals(rpc, ZRoutedRpc.instance))
            {
                rpc = ZRoutedRpc.instance;
                rpc.Register<ZPackage>(RequestRpc, Request); rpc.Register<ZPackage>(GrantRpc, Grant);
            }
            float now = Time.realtimeSinceStartup;
            foreach (string key in pending.Where(p => p.Value.Expires < now).Select(p => p.Key).ToArray()) pending.Remove(key);
            reservations.Prune(now);
        }

        internal static bool Begin(Procreation animal)
        {
            // An explicit false for the species blocks breeding. Any other value goes on to the
            // checks below.
            if (SpeciesActivitySettings.Breeding(Utils.GetPrefabName(animal.gameObject)) == false) return false;
            // Creatures with no sex mode that are not bears keep the game's own breeding.
            if (AnimalSexState.Mode(animal) == 0 && !BearGenetics.IsBear(animal)) return true;
            if (Approved == animal) return true;
            if (!CreatureState.Owner(animal, out ZDO own) || rpc == null || !world)
                return false;
            Procreation partner = AnimalSexState.Partner(animal);
            // Holding points at the requirement minus one blocks the native trigger, while the
            // server's check of at least requirement−1 still passes. For example, a requirement of
            // 4 leaves 3. Math.Max keeps a requirement of 0 from going negative.
            own.Set(ZDOVars.s_lovePoints, Math.Max(0, animal.m_requiredLovePoints - 1), false);
            // Only one request per animal may be outstanding.
            if (!partner || pending.Values.Any(p => p.Animal == animal)) return false;
            if (BearGenetics.IsBear(animal) && !BearGenetics.CanConceive(animal, partner)) return false;
            ZNetView other = partner.GetComponent<ZNetView>();
            if (!other || !other.IsValid()) return false;
            string id = Guid.NewGuid().ToString("N");
            pending[id] = new Pending { Animal = animal,
                Partner = other.GetZDO().m_uid, Expires = Time.realtimeSinceStartup + 5f };
            ZPackage p = BreedingWire.New(world.GetWorldUID());
            p.Write(id); p.Write(own.m_uid); p.Write(other.GetZDO().m_uid);
            // The host handles its own request directly, with its session id as the sender.
            if (world.IsServer()) Request(ZDOMan.GetSessionID(), BreedingWire.Reader(p));
            else rpc.InvokeRoutedRPC(world.GetServerPeer().m_uid, RequestRpc, p);
            // Always false: pregnancy only happens later, through Grant.
            return false;
        }

        /// <summary>
        /// Tamed, not pregnant, not a prefab that grows up, and fed within m_fedDuration. Ticks
        /// divided by 1e7 gives seconds, so feeding 300 s ago gives 300 ≤ m_fedDuration.
        /// </summary>
        private static bool Ready(ZDO z, GameObject prefab)
        {
            Tameable tame = prefab.GetComponent<Tameable>();
            return tame && z.GetBool(ZDOVars.s_tamed, false) && z.GetLong(ZDOVars.s_pregnant, 0L) == 0L &&
                !prefab.GetComponent<Growup>() &&
                (ZNet.instance.GetTime().Ticks - z.GetLong(ZDOVars.s_tameLastFeeding, 0L)) / 1e7 <= tame.m_fedDuration;
        }

        private static void Request(long sender, ZPackage p)
        {
            if (!world || !world.IsServer()) return;
            try
            {
                BreedingWire.Header(p, world.GetWorldUID());
                string id = p.ReadString(); ZDOID first = p.ReadZDOID(), second = p.ReadZDOID();
                BreedingWire.End(p);
                // 32 characters matches the Guid "N" format. Pairing a ZDO with itself is
                // rejected.
                if (id.Length != 32 || first == second) return;
                ZDO a = ZDOMan.instance.GetZDO(first), b = ZDOMan.instance.GetZDO(second);
                // The sender must own the first animal, and both animals must share a prefab.
                if (a == null || b == null || a.GetOwner() != sender || a.GetPrefab() != b.GetPrefab()) return;
                GameObject prefab = ZNetScene.instance.GetPrefab(a.GetPrefab());
                var animal = prefab ? prefab.GetComponent<Procreation>() : null;
                // The reservation comes last, so a pair is held only after every other check has
                // passed.
                if (!animal || (AnimalSexState.Mode(animal) == 0 && !BearGenetics.IsBear(animal)) ||
                    !Ready(a, prefab) || !Ready(b, prefab) ||
                    (BearGenetics.IsBear(animal) && (BearGenetics.Read(a) == null || BearGenetics.Read(b) == null)) ||
                    !BreedingMath.Compatible(AnimalSexState.Mode(animal),
                        (AnimalSex)a.GetInt("zf_sex_v1", 0),
                        (AnimalSex)b.GetInt("zf_sex_v1", 0), true) ||
                    Vector3.Distance(a.GetPosition(), b.GetPosition()) > animal.m_partnerCheckRange ||
                    a.GetInt(ZDOVars.s_lovePoints, 0) < animal.m_requiredLovePoints - 1 ||
                    !reservations.Reserve(first.ToString(), second.ToString(), Time.realtimeSinceStartup, 20)) return;
                ZPackage grant = BreedingWire.New(world.GetWorldUID());
                grant.Write(id); grant.Write(first); grant.Write(second);
                // A grant for the host itself is handled locally instead of being routed.
                if (sender == ZDOMan.GetSessionID()) Grant(sender, BreedingWire.Reader(grant));
                else rpc.InvokeRoutedRPC(sender, GrantRpc, grant);
            }
            catch (Exception e) { Plugin.Error("Mating request rejected: " + e.GetType().Name); }
        }

        private static void Grant(long sender, ZPackage p)
        {
            // Grants are accepted only from the server, or from this peer's own session when it is
            // the host.
            if (!world || sender != (world.IsServer() ? ZDOMan.GetSessionID() : world.GetServerPeer().m_uid)) return;
            try
            {
                BreedingWire.Header(p, world.GetWorldUID());
                string id = p.ReadString(); ZDOID owner = p.ReadZDOID(), beloved = p.ReadZDOID();
                BreedingWire.End(p);
                // The token is removed before the remaining checks, so each id can grant at most
                // once.
                if (!pending.TryGetValue(id, out Pending token)) return;
                pending.Remove(id);
                Procreation animal = token.Animal;
                if (!animal || token.Expires < Time.realtimeSinceStartup || token.Partner != beloved ||
                    !CreatureState.Owner(animal, out ZDO z) || z.m_uid != owner || !AnimalSexState.Eligible(animal))
                    return;
                // The partner is searched for among the loaded characters by its ZDO id.
                Procreation other = Character.GetAllCharacters().Select(c => c.GetComponent<Procreation>())
                    .FirstOrDefault(c => c && c.GetComponent<ZNetView>()?.GetZDO()?.m_uid == beloved);
                if (!other || !AnimalSexState.Eligible(other) ||
                    !BreedingMath.Compatible(AnimalSexState.Mode(animal), AnimalSexState.Read(animal), AnimalSexState.Read(other), true) ||
                    Vector3.Distance(animal.transform.position, other.transform.position) > animal.m_partnerCheckRange)
                    return;
                if (BearGenetics.IsBear(animal) && !BearGenetics.CanConceive(animal, other)) return;
                GameObject parent = ZNetScene.instance.GetPrefab(z.GetPrefab()),
                    offspring = animal.m_offspring ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(animal.m_offspring)) : null;
                // The cap counts adults and offspring within m_totalCheckRange. Reaching
                // m_maxCreatures refuses the birth.
                if (!parent || !offspring || SpawnSystem.GetNrOfInstances(parent, animal.transform.position,
                    animal.m_totalCheckRange, false, false) + SpawnSystem.GetNrOfInstances(offspring,
                    animal.transform.position, animal.m_totalCheckRange, false, false) >= animal.m_maxCreatures)
                    return;
                try
                {
                    // The finally block clears both fields even if the reflective call throws.
                    Approved = animal; ApprovedPartner = other;
                    AccessTools.Method(typeof(Procreation), "MakePregnant").Invoke(animal, null);
                    z.Set(ZDOVars.s_lovePoints, 0, false); // exactly one granted pregnancy per love token
                }
                finally { ApprovedPartner = null; Approved = null; }
            }
            catch (Exception e) { Plugin.Error("Mating grant rejected: " + e.GetType().Name); }
        }

        private sealed class Pending { internal Procreation Animal; internal ZDOID Partner; internal float Expires; }
    }

    /// <summary>
    /// Every native MakePregnant call goes through Begin, which decides whether the original runs.
    /// </summary>
    [HarmonyPatch(typeof(Procreation), "MakePregnant")]
    internal static class AuthorizeMating
    {
        [HarmonyPrefix]
        private static bool Prefix(Procreation __instance)
        {
            return MatingAuthority.Begin(__instance);
        }
    }
}
