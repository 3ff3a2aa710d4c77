/*
 * Lets an administrator's client ask the server to run creature administration operations over
 * routed RPCs, with each result returned to a callback keyed by a request id. The operations are
 * capacity and sex-rule edits, species-rule edits, spawning a signed test animal, despawning, and
 * driving a motion. Tick must run regularly, since it ties all state to the current ZNet and
 * ZRoutedRpc instances and registers the three handlers once per RPC instance. Request writes a
 * header of world UID and registry scope, then either calls Receive directly on a server or routes
 * the packet to the server peer. Receive checks sender, header, payload and a half-second
 * per-sender rate limit, dispatches the operation and answers through Deliver. Spawned animals
 * carry an HMAC marker and are journalled per scope, so a repeated request id never creates a
 * second animal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RenteNo
{
    /// <summary>
    /// Collects per-species level caps from other plugins; registering again under the same plugin
    /// id replaces the earlier resolver, and each registration calls MountRegistry.Queue.
    /// </summary>
    public static class MountLevelCapApi
    {
        private static readonly Dictionary<string, Func<string, int?>> providers = new Dictionary<string, Func<string, int?>>();
        public static void Register(string pluginId, Func<string, int?> resolver)
        {
            // An empty or whitespace plugin id, or a null resolver, throws before anything is
            // stored.
            if (string.IsNullOrWhiteSpace(pluginId) || resolver == null) throw new ArgumentException("Level-cap provider");
            providers[pluginId] = resolver;
            MountRegistry.Queue();
        }
        /// <summary>
        /// The lowest value in 1..1000 across all providers wins. For example, providers returning
        /// 40, 1500 and null give 40, because 1500 is out of range and null is skipped. A provider
        /// that throws is logged and skipped.
        /// </summary>
        internal static int Resolve(string species, out string source)
        {
            int cap = int.MaxValue; source = "";
            foreach (KeyValuePair<string, Func<string, int?>> provider in providers)
            {
                try
                {
                    int? v = provider.Value(species);
                    // The strict comparison keeps the first provider seen on a tie, in dictionary
                    // enumeration order.
                    if (v.HasValue && v.Value >= 1 && v.Value <= 1000 && v.Value < cap) { cap = v.Value; source = provider.Key; }
                }
                catch (Exception e) { MountRegistry.Diagnostic("level-cap-" + provider.Key, e.GetType().Name + "; explicit administrative fallback retained."); }
            }
            // int.MaxValue is the sentinel for no provider contributing, in which case the
            // configured TestLevelCap is returned.
            if (cap != int.MaxValue) return cap;
            source = "administrative fallback";
            return MountRegistry.TestLevelCap.Value;
        }
    }
    /// <summary>
    /// Journal of spawn request ids, each mapped to "pending" or to the created ZDOID string,
    /// stored as JSON in one file per registry scope.
    /// </summary>
    [Serializable]
    internal sealed class TestSpawnReceipts
    {
        public Dictionary<string, string> created = new Dictionary<string, string>();
    }
    internal static class MountAdministration
    {
        /// <summary>
        /// ZDO key whose value is "guid|signature", written on spawned test animals and verified by
        /// Marked.
        /// </summary>
        internal const string Marker = "zf_wizard_test_v1";
        private const string RequestRpc = "ZF_MountAdminRequest_v1";
        private const string ResultRpc = "ZF_MountAdminResult_v1";
        private const string MotionRpc = "ZF_MountAdminMotion_v1";
        private static ZNet world;
        private static ZRoutedRpc rpc;
        /// <summary>
        /// Pending callbacks keyed by 32-character request id; Request refuses to send once 32 are
        /// outstanding.
        /// </summary>
        private static readonly Dictionary<string, Action<bool, string, ZDOID>> callbacks = new Dictionary<string, Action<bool, string, ZDOID>>();
        /// <summary>
        /// Per-sender realtime before which the next request is refused.
        /// </summary>
        private static readonly Dictionary<long, float> rate = new Dictionary<long, float>();
        /// <summary>
        /// Scope whose journal is currently loaded into receipts; an empty value forces
        /// EnsureReceipts to reload.
        /// </summary>
        private static string receiptScope = "";
        private static TestSpawnReceipts receipts = new TestSpawnReceipts();
        /// <summary>
        /// Cached signing key, filled by the first Secret call.
        /// </summary>
        private static byte[] secret;
        /// <summary>
        /// Colons in the scope become underscores so the scope can serve as a file name.
        /// </summary>
        private static string ReceiptFile { get { return Path.Combine(PresetLibrary.Folder, "wizard-tests", MountRegistry.Scope.Replace(':', '_') + ".json"); } }

        /// <summary>
        /// When the network or registry is not ready, pending callbacks are dropped without ever
        /// being invoked. A new ZNet instance also clears callbacks, rate limits and the loaded
        /// journal scope.
        /// </summary>
        internal static void Tick()
        {
            if (!ZNet.instance || ZRoutedRpc.instance == null || !MountRegistry.Ready) { world = null; rpc = null; callbacks.Clear(); rate.Clear(); receiptScope = ""; return; }
            if (world != ZNet.instance) { world = ZNet.instance; callbacks.Clear(); rate.Clear(); receiptScope = ""; }
            // Handlers are registered once per ZRoutedRpc instance, so a new instance after
            // reconnecting gets them again.
            if (rpc != ZRoutedRpc.instance)
            {
                rpc = ZRoutedRpc.instance;
                rpc.Register<ZPackage>(RequestRpc, Receive);
                rpc.Register<ZPackage>(ResultRpc, Result);
                rpc.Register<ZPackage>(MotionRpc, Motion);
            }
        }
        /// <summary>
        /// Header and ReadHeader must keep the same field order; a packet from another world or
        /// scope is ignored.
        /// </summary>
        private static void Header(ZPackage p) { p.Write(world.GetWorldUID()); p.Write(MountRegistry.Scope); }
        /// <summary>
        /// Returns false before reading anything when there is no world.
        /// </summary>
        private static bool ReadHeader(ZPackage p) { return world && p.ReadLong() == world.GetWorldUID() && p.ReadString() == MountRegistry.Scope; }
        /// <summary>
        /// Returns false without sending when the caller is not admin, there is no world or RPC, or
        /// 32 callbacks are pending. The callback is stored first because on a server Receive may
        /// answer synchronously.
        /// </summary>
        internal static bool Request(string operation, string species, int level, ZDOID target, string data, Action<bool, string, ZDOID> callback)
        {
            if (!SynchronizationAccess.Admin || !world || rpc == null || callbacks.Count >= 32) return false;
            string id = Guid.NewGuid().ToString("N");
            callbacks[id] = callback;
            ZPackage p = new ZPackage();
            Header(p); p.Write(id); p.Write(operation); p.Write(species); p.Write(level); p.Write(target); p.Write(data);
            // A new ZPackage over the written bytes gives Receive a read position at the start.
            if (world.IsServer()) Receive(ZDOMan.GetSessionID(), new ZPackage(p.GetArray()));
            else rpc.InvokeRoutedRPC(world.GetServerPeer().m_uid, RequestRpc, p);
            return true;
        }
        /// <summary>
        /// Loads the journal at most once per scope. A null map or more than 4096 entries throws
        /// and leaves the previous journal and scope in place.
        /// </summary>
        private static void EnsureReceipts()
        {
            if (receiptScope == MountRegistry.Scope) return;
            TestSpawnReceipts loaded = File.Exists(ReceiptFile) ? PresetJson.FromJson<TestSpawnReceipts>(File.ReadAllText(ReceiptFile)) : new TestSpawnReceipts();
            if (loaded.created == null || loaded.created.Count > 4096) throw new InvalidDataException("Invalid test creation journal; original retained");
            receipts = loaded;
            receiptScope = MountRegistry.Scope;
        }
        /// <summary>
        /// The 32-byte key is read from a base64 file, or generated with RandomNumberGenerator and
        /// written when the file is absent; any other length throws.
        /// </summary>
        private static byte[] Secret()
        {
            if (secret != null) return secret;
            string file = Path.Combine(PresetLibrary.Folder, "wizard-secret.txt");
            if (File.Exists(file)) secret = Convert.FromBase64String(File.ReadAllText(file));
            else { secret = new byte[32]; using (RandomNumberGenerator g = RandomNumberGenerator.Create()) g.GetBytes(secret); PresetLibrary.Write(file, Convert.ToBase64String(secret)); }
            if (secret.Length != 32) throw new InvalidDataException("Invalid test marker signing secret; original retained");
            return secret;
        }
        /// <summary>
        /// HMAC-SHA256 over scope, id and species, so a marker only verifies in the same scope and
        /// for the same species.
        /// </summary>
        private static string Sign(string id, string species)
        {
            using (HMACSHA256 h = new HMACSHA256(Secret())) return Convert.ToBase64String(h.ComputeHash(Encoding.UTF8.GetBytes(MountRegistry.Scope + "|" + id + "|" + species)));
        }
        /// <summary>
        /// Valid only when the marker splits into exactly two parts, the first a GUID in "N" format
        /// and the second the recomputed signature; an empty marker yields one part and fails.
        /// </summary>
        private static bool Marked(ZDO z, string species)
        {
            string m = z.GetString(Marker, "");
            string[] parts = m.Split('|');
            Guid g;
            return parts.Length == 2 && Guid.TryParseExact(parts[0], "N", out g) && parts[1] == Sign(parts[0], species);
        }
        /// <summary>
        /// Saddlebag pairs a species may carry: the capacity of its registry record when storage is
        /// allowed there, otherwise none.
        /// </summary>
        internal static int PackLimit(string species)
        {
            MountSpeciesRecord record = MountRegistry.Get(species);
            return record != null && record.storage ? record.capacity.pairs : 0;
        }
        /// <summary>
        /// Single-setting form; every call does its own backup and save.
        /// </summary>
        internal static void SaveServerSetting(ConfigEntry<string> entry, string value) { SaveServerSettings((entry, value)); }
        /// <summary>
        /// The config is backed up once, every value is written and the file saved once; the edited
        /// species rules are then published to the rules in force and to the connected clients.
        /// </summary>
        internal static void SaveServerSettings(params (ConfigEntry<string> entry, string value)[] settings)
        {
            ConfigMigrations.Backup(Plugin.Instance.Config);
            foreach ((ConfigEntry<string> entry, string value) in settings) entry.Value = value;
            Plugin.Instance.Config.Save();
            StandaloneSettings.PublishEdits();
        }
        /// <summary>
        /// Checks only that a marker is present, not the signature that Marked verifies.
        /// </summary>
        internal static bool TestMarker(Character c)
        {
            ZNetView view = c ? c.GetComponent<ZNetView>() : null;
            return view && view.IsValid() && view.GetZDO().GetString(Marker, "").Length > 0;
        }
        /// <summary>
        /// True when the ZDO shows a saddle, pack flags, pack pairs, pack items or first pack
        /// storage data, or MountPacks.Foreign reports the creature. It is also true when a
        /// humanoid carries any item whose shared name is not among its prefab's default, random or
        /// unarmed items.
        /// </summary>
        internal static bool RealEquipment(GameObject go, GameObject prefab, ZDO z)
        {
            bool real = z.GetBool(ZDOVars.s_haveSaddleHash, false) || z.GetBool("zf_mount_packs_v1", false) || z.GetInt("zf_mount_pack_pairs_v1", 0) > 0 || (z.GetByteArray("zf_mount_pack_items_v1", null)?.Length ?? 0) > 0 || (z.GetByteArray(MountPackStorage.DataKey(1), null)?.Length ?? 0) > 0 || MountPacks.Foreign(go.GetComponent<Character>());
            Humanoid h = go.GetComponent<Humanoid>(), p = prefab.GetComponent<Humanoid>();
            if (h && p)
            {
                // Gathers the shared names of every default and random item on the prefab,
                // skipping entries without an ItemDrop. A creature carrying only its default club
                // therefore is not counted, but one also carrying an extra shield is.
                HashSet<string> defaults = new HashSet<string>((p.m_defaultItems ?? new GameObject[0]).Concat(p.m_randomWeapon ?? new GameObject[0]).Concat(p.m_randomArmor ?? new GameObject[0]).Concat(p.m_randomShield ?? new GameObject[0]).Concat((p.m_randomSets ?? new Humanoid.ItemSet[0]).SelectMany(s => s.m_items ?? new GameObject[0])).Concat((p.m_randomItems ?? new Humanoid.RandomItem[0]).Select(i => i.m_prefab)).Where(g => g && g.GetComponent<ItemDrop>()).Select(g => g.GetComponent<ItemDrop>().m_itemData.m_shared.m_name));
                if (p.m_unarmedWeapon) defaults.Add(p.m_unarmedWeapon.m_itemData.m_shared.m_name);
                real |= h.GetInventory().GetAllItems().Any(i => !defaults.Contains(i.m_shared.m_name));
            }
            return real;
        }
        /// <summary>
        /// Checks in order: no player or rider, then the rule for the operation, then no real
        /// equipment.
        /// </summary>
        internal static void ValidateDespawn(string operation, string confirmation, string species, GameObject go, GameObject prefab, ZDO z)
        {
            if (go.GetComponent<Player>() || z.GetLong(ZDOVars.s_user, 0L) != 0L) throw new InvalidOperationException("Occupied or player target");
            // Plain "despawn" is limited to animals with a valid signed marker from this scope and
            // species.
            if (operation == "despawn" && !Marked(z, species)) throw new InvalidOperationException("Not created by the administration menu; select it under Natural creatures and confirm its removal / Créature non créée par ce menu : utiliser Créatures naturelles et confirmer");
            // Any other operation must be "despawnNatural" with a confirmation equal to the
            // target's ZDOID text; a "despawn" request skips this check.
            if (operation != "despawn" && (operation != "despawnNatural" || confirmation != z.m_uid.ToString())) throw new InvalidOperationException("Explicit confirmation for this exact creature is required");
            if (RealEquipment(go, prefab, z)) throw new InvalidOperationException("Remove real equipment and recover cargo before despawning / Retirer le matériel et récupérer le contenu avant suppression");
        }
        /// <summary>
        /// Runs only on the server for an admin sender. A failure after the request id is read
        /// replies to the client; earlier failures are only logged.
        /// </summary>
        private static void Receive(long sender, ZPackage p)
        {
            if (!world || !world.IsServer() || !PlacementAuthority.Admin(sender)) return;
            string id = "";
            ZDOID created = default(ZDOID);
            try
            {
                if (!ReadHeader(p)) return;
                long admin; Vector3 at; ZDO ownerHint;
                if (!PlacementAuthority.PlayerContext(sender, out ownerHint, out admin, out at)) return;
                id = p.ReadString(); string operation = p.ReadString(), species = p.ReadString(); int level = p.ReadInt(); ZDOID target = p.ReadZDOID(); string data = p.ReadString();
                Guid parsed;
                // Requires a 32-character "N" GUID, a bridge prefab species, data of at most 32768
                // characters, and a fully consumed package.
                if (!Guid.TryParseExact(id, "N", out parsed) || !MountBridgeRules.Prefab(species) || data.Length > 32768 || p.GetPos() != p.Size()) return;
                float next;
                // Half-second realtime window per sender; a refused request does not extend it.
                if (rate.TryGetValue(sender, out next) && Time.realtimeSinceStartup < next) { Deliver(sender, id, false, Texts.Wire("Patienter.", "Please wait."), created); return; }
                rate[sender] = Time.realtimeSinceStartup + .5f;
                if (operation == "capacity")
                {
                    StorageCapacity c = PresetJson.FromJson<StorageCapacity>(data);
                    if (!c.Valid() || !MountRegistry.Allowed(species)) throw new InvalidDataException("Capacity/species invalid");
                    // The species is merged in before the count check, so adding a 257th species
                    // throws before any backup or save.
                    Dictionary<string, StorageCapacity> all = PresetJson.FromJson<Dictionary<string, StorageCapacity>>(MountRegistry.CapacityJson.Value); all[species] = c; if (all.Count > 256) throw new InvalidDataException("Species limit"); ConfigMigrations.Backup(Plugin.Instance.Config);
                    MountRegistry.CapacityJson.Value = PresetJson.ToJson(all, false); Plugin.Instance.Config.Save(); MountRegistry.Queue();
                }
                else if (operation == "sexPolicy")
                {
                    // Deer is excluded, and data must name one of the three listed modes.
                    if (!AdministrativeTaming.Permitted(species) || species == "Deer" || !new[] { "Disabled", "MaleFemale", "Hermaphrodite" }.Contains(data)) throw new InvalidOperationException("Invalid species sex rule");
                    Dictionary<string, SexMode> all = SpeciesSexRules.Parse(AnimalSexState.SpeciesOverrides.Value); all[species] = (SexMode)Enum.Parse(typeof(SexMode), data);
                    // Parsing the serialized text again makes a malformed result throw before the
                    // backup and write.
                    string serialized = PresetJson.ToJson(all.ToDictionary(e => e.Key, e => e.Value.ToString()), false); SpeciesSexRules.Parse(serialized); ConfigMigrations.Backup(Plugin.Instance.Config);
                    AnimalSexState.SpeciesOverrides.Value = serialized; Plugin.Instance.Config.Save();
                }
                else if (operation == "speciesRules")
                {
                    // Save refuses the edit when the snapshot it carries no longer matches the saved
                    // rules, so another administrator's change is never overwritten.
                    (PresetJson.FromJson<AdminSpeciesEdit>(data) ?? throw new InvalidDataException("Missing species edit")).Save(species);
                }
                else if (operation == "spawn")
                {
                    // Requires a tameable species and access at the admin's position.
                    if (!AdministrativeTaming.CanTame(species) || !MountPacks.Access(admin, at)) throw new InvalidOperationException("Species/access refused");
                    AdminCreatureOptions options = data.Length == 0 ? new AdminCreatureOptions() : PresetJson.FromJson<AdminCreatureOptions>(data);
                    int rawCap; string capSource; rawCap = MountLevelCapApi.Resolve(species, out capSource);
                    // The requested level is combined with the resolved cap through
                    // MountBridgeRules.Level; the result is used for validation, SetLevel and the
                    // reply.
                    int internalLevel = MountBridgeRules.Level(level, rawCap);
                    if (options == null || !options.Valid(AnimalSexState.SpeciesMode(species), species, internalLevel)) throw new InvalidOperationException("Invalid name/sex for this server species rule");
                    EnsureReceipts();
                    // A repeated request id replies with failure instead of spawning again.
                    if (receipts.created.ContainsKey(id)) { Deliver(sender, id, false, Texts.Wire("Création déjà enregistrée ; aucun second animal.", "Creation already recorded; no second animal."), created); return; }
                    if (receipts.created.Count >= 4096) throw new InvalidOperationException("Test journal full; archive it after checking remaining test animals");
                    // Only an active prefab without Growup is accepted.
                    GameObject prefab = ZNetScene.instance.GetPrefab(species); if (!prefab || !prefab.activeSelf || prefab.GetComponent<Growup>()) throw new InvalidOperationException("Adult active prefab required");
                    Vector3 where = Vector3.zero; bool found = false; Vector3 size = MountMorphology.Reference(prefab);
                    // Tries eight points 5 m from the admin at 45° steps. For example, i = 2 gives
                    // Euler(0, 90, 0) * forward = (1, 0, 0), a point 5 m along +X.
                    for (int i = 0; i < 8; i++)
                    {
                        Vector3 v = at + Quaternion.Euler(0, i * 45, 0) * Vector3.forward * 5f; float h; Vector3 n; GameObject biome;
                        // Rejects points with no solid ground, a slope over 35°, ground less than
                        // 0.5 m above water, or no access.
                        if (!ZoneSystem.instance.GetSolidHeight(v, out h, out n, out biome) || Vector3.Angle(n, Vector3.up) > 35f || h < ZoneSystem.instance.m_waterLevel + .5f || !MountPacks.Access(admin, v)) continue;
                        // The spawn point sits 0.4 m above ground, and the clearance sphere centre
                        // is half the reference height up, at least 0.5 m.
                        v.y = h + .4f; Vector3 center = v + Vector3.up * Mathf.Max(.5f, size.y * .5f);
                        // The sphere radius is 0.45 of the reference width clamped to 0.25..3; the
                        // first point with no character, piece or static solid in it is used.
                        if (!Physics.CheckSphere(center, Mathf.Clamp(size.x * .45f, .25f, 3f), LayerMask.GetMask("character", "piece", "static_solid"), QueryTriggerInteraction.Ignore)) { where = v; found = true; break; }
                    }
                    if (!found) throw new InvalidOperationException("No suitable unprotected dry ground nearby / Aucun sol sec libre et accessible à proximité");
                    // "pending" is saved before Instantiate, so the id stays recorded if creation
                    // fails later and a retry with it is refused.
                    receipts.created[id] = "pending"; PresetLibrary.Write(ReceiptFile, PresetJson.ToJson(receipts, false));
                    GameObject go = UnityEngine.Object.Instantiate(prefab, where, Quaternion.identity);
                    Character c = go.GetComponent<Character>(); ZNetView view = go.GetComponent<ZNetView>();
                    if (!c || !view || !view.IsValid()) throw new InvalidOperationException("Native network creation failed; inspect journal before retrying");
                    // A fresh GUID signed with the species is what lets a later "despawn" pass
                    // Marked.
                    Guid g = Guid.NewGuid(); string gi = g.ToString("N"); view.GetZDO().Set(Marker, gi + "|" + Sign(gi, species));
                    c.SetLevel(internalLevel);
                    // The flag is set only for prefabs without a Tameable, before
                    // AdministrativeTaming.Ensure runs.
                    if (!go.GetComponent<Tameable>()) view.GetZDO().Set("zf_admin_tame_v1", true);
                    if (!AdministrativeTaming.Ensure(c)) throw new InvalidOperationException("Native tame component unavailable; signed test record retained for inspection");
                    go.GetComponent<MonsterAI>().MakeTame(); AdminSpawnIdentity.Apply(c, options);
                    AutomaticSaddles.Repair(go.GetComponent<Tameable>());
                    // The journal entry is replaced by the ZDOID text and rewritten before the ZDO
                    // is forced out to peers.
                    created = view.GetZDO().m_uid; receipts.created[id] = created.ToString(); PresetLibrary.Write(ReceiptFile, PresetJson.ToJson(receipts, false));
                    ZDOMan.instance.ForceSendZDO(created);
                    // Stars are the internal level minus one, floored at 0; internal level 3 gives
                    // 2. The return skips the generic acceptance reply.
                    Deliver(sender, id, true, Texts.Wire("Animal de test créé : niveau interne {0}, étoiles {1} ; plafond : {2} ({3}).", "Test animal created: internal level {0}, stars {1}; cap: {2} ({3}).", internalLevel, Math.Max(0, internalLevel - 1), rawCap, capSource), created);
                    return;
                }
                else if (operation == "despawn" || operation == "despawnNatural" || operation == "rest" || operation == "walk" || operation == "run" || operation == "turn" || operation == "attack")
                {
                    ZDO z = ZDOMan.instance.GetZDO(target);
                    GameObject prefab = z == null ? null : ZNetScene.instance.GetPrefab(z.GetPrefab());
                    GameObject go = ZNetScene.instance.FindInstance(target);
                    // The target must be a live, non-player, eligible, unridden instance of the
                    // named species within 15 m of the admin, at a finite position the admin can
                    // access.
                    if (z == null || !prefab || prefab.name != species || !go || go.GetComponent<Player>() || !AdministrativeTaming.Eligible(go) || !SaddleGeometry.Finite(z.GetPosition()) || Vector3.Distance(at, z.GetPosition()) > 15f || !MountPacks.Access(admin, z.GetPosition()) || z.GetLong(ZDOVars.s_user, 0L) != 0L) throw new InvalidOperationException("Target unavailable, occupied or inaccessible");
                    if (operation == "despawn" || operation == "despawnNatural")
                    {
                        ValidateDespawn(operation, data, species, go, prefab, z);
                        // The server takes ZDO ownership before destroying the instance.
                        z.SetOwner(ZDOMan.GetSessionID()); ZNetScene.instance.Destroy(go); created = target;
                    }
                    else
                    {
                        if (!AdministrativeTaming.Permitted(species) || !AdministrativeTaming.Supported(go)) throw new InvalidOperationException("Species disabled or unsupported");
                        // For an attack, data must equal the key of one of the creature's native
                        // attacks.
                        if (operation == "attack" && !WizardActions.Attacks(go.GetComponent<Humanoid>()).Any(a => WizardActions.Key(a) == data)) throw new InvalidOperationException("Native attack unavailable");
                        ZPackage m = new ZPackage(); Header(m); m.Write(target); m.Write(operation); m.Write(data);
                        // The motion is sent to the ZDO owner because Motion only acts where the
                        // view is owned; a server that owns it calls Motion directly.
                        if (z.GetOwner() == ZDOMan.GetSessionID()) Motion(ZDOMan.GetSessionID(), new ZPackage(m.GetArray()));
                        else rpc.InvokeRoutedRPC(z.GetOwner(), MotionRpc, m);
                        created = target;
                    }
                }
                else throw new InvalidDataException("Unknown administrative action");
                // Generic acceptance for every non-spawn operation that completed without
                // throwing.
                Deliver(sender, id, true, Texts.Wire("Action administrative acceptée.", "Administrative action accepted."), created);
            }
            catch (Exception e)
            {
                // The exception message goes to the client only when a 32-character id was read;
                // it is always logged.
                if (id.Length == 32) Deliver(sender, id, false, Texts.ErrorNotice(e.Message), default(ZDOID));
                MountRegistry.Diagnostic("admin", e.GetType().Name + ": " + e.Message);
            }
        }
        /// <summary>
        /// Accepts packets only from the server, or from itself when running as server. The target
        /// must be owned locally, unridden, alive, permitted, and the operation one of the five
        /// listed. WizardMotion is added on first use, then Begin is called.
        /// </summary>
        private static void Motion(long sender, ZPackage p)
        {
            if (!world || sender != (world.IsServer() ? ZDOMan.GetSessionID() : world.GetServerPeer().m_uid)) return;
            try
            {
                if (!ReadHeader(p)) return;
                ZDOID target = p.ReadZDOID(); string op = p.ReadString(), data = p.ReadString();
                GameObject go = ZNetScene.instance.FindInstance(target); ZNetView view = go ? go.GetComponent<ZNetView>() : null;
                if (!view || !view.IsValid() || !view.IsOwner() || view.GetZDO().GetLong(ZDOVars.s_user, 0L) != 0L || !new[] { "rest", "walk", "run", "turn", "attack" }.Contains(op) || p.GetPos() != p.Size()) return;
                if (!go || !go.GetComponent<Character>() || go.GetComponent<Character>().IsDead() || !AdministrativeTaming.Permitted(Utils.GetPrefabName(go))) return;
                WizardMotion m = go.GetComponent<WizardMotion>(); if (!m) m = go.AddComponent<WizardMotion>(); m.Begin(op, data);
            }
            catch (Exception e) { MountRegistry.Diagnostic("motion", e.GetType().Name); }
        }
        /// <summary>
        /// A local client gets its callback removed and invoked with the resolved text. A remote
        /// client receives the raw text plus id and target, and resolves the text in Result.
        /// </summary>
        private static void Deliver(long client, string id, bool success, string text, ZDOID target)
        {
            if (client == ZDOMan.GetSessionID()) { Action<bool, string, ZDOID> cb; if (callbacks.TryGetValue(id, out cb)) { callbacks.Remove(id); cb(success, Texts.Resolve(text), target); } return; }
            ZPackage p = new ZPackage(); Header(p); p.Write(id); p.Write(success); p.Write(text); p.Write(target); rpc.InvokeRoutedRPC(client, ResultRpc, p);
        }
        /// <summary>
        /// Runs only on a client for packets from the server peer. Text over 2048 characters or an
        /// unknown id is ignored, and the callback is removed before it runs so it fires once.
        /// </summary>
        private static void Result(long sender, ZPackage p)
        {
            if (!world || world.IsServer() || sender != world.GetServerPeer().m_uid) return;
            try { if (!ReadHeader(p)) return; string id = p.ReadString(); bool ok = p.ReadBool(); string text = p.ReadString(); ZDOID target = p.ReadZDOID(); Action<bool, string, ZDOID> cb; if (text.Length <= 2048 && callbacks.TryGetValue(id, out cb)) { callbacks.Remove(id); cb(ok, Texts.Resolve(text), target); } }
            catch (Exception e) { MountRegistry.Diagnostic("admin-result", e.GetType().Name); }
        }
    }
}
