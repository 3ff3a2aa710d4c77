/*
 * Runs a scripted regression of administrative taming against real game types. It clones prefabs
 * under an inactive root, wires each clone to a fresh ZDO by reflection, then drives the request
 * and grant handlers, the area tame command and the hydration paths, throwing on the first failed
 * expectation. Three Harmony patches installed for the run replace the character list, count
 * Tameable.Tame calls and run Awake on components that Ensure returns; the static fields
 * candidates and calls carry state between those patches and Inspect. Config values, the player
 * profile, the player ID and position, the prefab tables and the tame list are saved before the
 * try and restored in finally, which also destroys every clone and ZDO created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace RenteNo
{
    // Test-only native fixture on inactive clones; scene and player state are restored in finally.
    internal static class AdminTamingNativeRegression
    {
        /// <summary>
        /// Handed out by the GetAllCharacters prefix instead of the scene's characters, so the area
        /// tame command sees only the clones listed here; emptied in finally.
        /// </summary>
        private static List<Character> candidates = new List<Character>();
        /// <summary>
        /// Count of Tame calls per component, filled by the Count prefix. Checks read it with the
        /// indexer, so a component that was never tamed throws KeyNotFoundException instead of
        /// reading zero.
        /// </summary>
        private static readonly Dictionary<Tameable, int> calls = new Dictionary<Tameable, int>();
        /// <summary>
        /// Assigning __result and returning false skips the original GetAllCharacters, so callers
        /// receive the candidates list object itself.
        /// </summary>
        private static bool Candidates(ref List<Character> __result)
        {
            __result = candidates;
            return false;
        }
        /// <summary>
        /// Returns void, so the original Tame still runs after counting. On a first call
        /// TryGetValue leaves value at 0 and the entry becomes 1.
        /// </summary>
        private static void Count(Tameable __instance)
        {
            calls.TryGetValue(__instance, out int value);
            calls[__instance] = value + 1;
        }
        /// <summary>
        /// Clones under the inactive root never get Awake from Unity, so it is invoked here on the
        /// component Ensure returns. The guard skips a null result, an active object, and a
        /// component whose m_nview already holds a ZNetView, so a repeated Ensure on the same
        /// component does not run Awake again.
        /// </summary>
        private static void AwakeFixture(Tameable __result)
        {
            if (!__result || __result.gameObject.activeInHierarchy || AccessTools.Field(typeof(Tameable), "m_nview").GetValue(__result) is ZNetView)
                return;
            AccessTools.Method(typeof(Tameable), "Awake").Invoke(__result, Array.Empty<object>());
            // Drops any invokes that Awake scheduled, and swaps both effect lists for empty ones
            // so taming and petting spawn no visual effects.
            __result.CancelInvoke();
            __result.m_tamedEffect = new EffectList();
            __result.m_petEffect = new EffectList();
        }
        /// <summary>
        /// Each passed Check increments checks, so the returned value counts passed assertions. A
        /// failed check throws out of the try; finally still restores state and the exception
        /// reaches the caller.
        /// </summary>
        internal static int Inspect(ZNetScene scene, ZDOMan manager)
        {
            int checks = 0;
            var temporaryPatch = new Harmony("Ellavex.AdminTame045.Fixture");
            // Because the root is inactive, clones parented to it run no Awake, which is why Raw
            // fills the private fields by hand.
            var uniqueRoot = new GameObject("ZF_AdminTame045_Inactive");
            uniqueRoot.SetActive(false);
            var objects = new List<GameObject>();
            var records = new List<ZDO>();
            // Private scene tables reached by reflection: instances maps ZDO to view and named
            // maps stable name hash to prefab. Raw writes to both, and finally undoes those
            // writes.
            var instances = (Dictionary<ZDO, ZNetView>)AccessTools.Field(typeof(ZNetScene), "m_instances").GetValue(scene);
            var named = (Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene);
            void Check(bool on, string why)
            {
                if (!on) throw new InvalidOperationException(why);
                checks++;
            }
            // Builds an unawakened creature. It registers the prefab by stable hash and in
            // m_prefabs, instantiates a clone, and creates a ZDO owned by this session with 100 of
            // 100 health. It then links view to ZDO, character to view and AI, and AI to view and
            // character, with m_tamed false. The RPC_SetTamed handler forwards the sender and
            // value to the private Character method.
            Character Raw(string species, Vector3 position)
            {
                var asset = PrefabManager.Instance.GetPrefab(species);
                Check(asset, species + " real local prefab present");
                named[StringExtensionMethods.GetStableHashCode(species)] = asset;
                if (!scene.m_prefabs.Contains(asset)) scene.m_prefabs.Add(asset);
                var clone = UnityEngine.Object.Instantiate(asset, uniqueRoot.transform, false);
                // Overwrites Unity's "(Clone)" suffix so the clone's name equals the species
                // string.
                clone.name = species;
                clone.transform.position = position;
                objects.Add(clone);
                var character = clone.GetComponent<Character>();
                var view = clone.GetComponent<ZNetView>();
                var ai = clone.GetComponent<BaseAI>();
                var zdo = manager.CreateNewZDO(position, StringExtensionMethods.GetStableHashCode(species));
                records.Add(zdo);
                zdo.SetPrefab(StringExtensionMethods.GetStableHashCode(species));
                zdo.SetOwner(ZDOMan.GetSessionID());
                zdo.Set(ZDOVars.s_health, 100f);
                zdo.Set(ZDOVars.s_maxHealth, 100f);
                AccessTools.Field(typeof(ZNetView), "m_zdo").SetValue(view, zdo);
                instances[zdo] = view;
                AccessTools.Field(typeof(Character), "m_nview").SetValue(character, view);
                AccessTools.Field(typeof(Character), "m_tamed").SetValue(character, false);
                AccessTools.Field(typeof(Character), "m_baseAI").SetValue(character, ai);
                AccessTools.Field(typeof(BaseAI), "m_nview").SetValue(ai, view);
                AccessTools.Field(typeof(BaseAI), "m_character").SetValue(ai, character);
                view.Register<bool>("RPC_SetTamed", (long sender, bool value) => AccessTools.Method(typeof(Character), "RPC_SetTamed").Invoke(character, new object[] { sender, value }));
                return character;
            }
            // Request layout: world UID, MountRegistry.Scope, a fresh 32-hex-digit GUID, a target
            // count of 1, then the ZDOID. The grant layout has no count and ends with a zero
            // Vector3. Each call mints a new GUID.
            ZPackage RequestPacket(ZDOID target)
            {
                var packet = new ZPackage();
                packet.Write(ZNet.instance.GetWorldUID()); packet.Write(MountRegistry.Scope); packet.Write(Guid.NewGuid().ToString("N")); packet.Write(1); packet.Write(target);
                return packet;
            }
            ZPackage GrantPacket(ZDOID target)
            {
                var packet = new ZPackage();
                packet.Write(ZNet.instance.GetWorldUID()); packet.Write(MountRegistry.Scope); packet.Write(Guid.NewGuid().ToString("N")); packet.Write(target); packet.Write(Vector3.zero);
                return packet;
            }
            // Copies are taken so that later edits to the live tables and lists do not alter the
            // snapshots that finally restores.
            var savedNamed = new Dictionary<int, GameObject>(named);
            var savedPrefabs = scene.m_prefabs.ToArray();
            var allowed = AdministrativeTaming.Allowed.Value;
            var forbidden = AdministrativeTaming.Forbidden.Value;
            var riding = MountRegistry.Allow.Value;
            var savedTames = new Dictionary<string, LetMeTameYou.LetMeTameYou.TameConfig>(LetMeTameYou.LetMeTameYou.customTamesList);
            var profileField = AccessTools.Field(typeof(Game), "m_playerProfile");
            var savedProfile = profileField.GetValue(Game.instance);
            var player = Player.m_localPlayer;
            var playerZdo = player.GetComponent<ZNetView>().GetZDO();
            var savedPlayerId = playerZdo.GetLong(ZDOVars.s_playerID, 0L);
            var savedPlayerPosition = player.transform.position;
            var savedZdoPosition = playerZdo.GetPosition();
            var wizard = UnityEngine.Object.FindAnyObjectByType<MountWizard>();
            try
            {
                // A wildcard allow with an empty forbid list makes every loaded species
                // admin-tameable. The profile and player ID are replaced with fixed fixture
                // values.
                AdministrativeTaming.Allowed.Value = "*"; AdministrativeTaming.Forbidden.Value = "";
                profileField.SetValue(Game.instance, new PlayerProfile("zf-admin045-fixture", FileHelpers.FileSource.Legacy));
                playerZdo.Set(ZDOVars.s_playerID, 45001L);
                // With the player at the origin, clones placed 2 to 5 units away are within the
                // 20-unit radius passed to TameAllInArea, while the one at 21 units is outside it.
                player.transform.position = Vector3.zero; playerZdo.SetPosition(Vector3.zero);
                // Troll gets no tame config entry and is left out of the riding list, so it starts
                // with neither a tame component nor riding permission.
                LetMeTameYou.LetMeTameYou.customTamesList.Remove("Troll");
                MountRegistry.Allow.Value = "Bjorn,Lox,Asksvin,Moose";
                // Patching happens inside try, so UnpatchSelf in finally removes the patches even
                // when a later step throws.
                temporaryPatch.Patch(AccessTools.Method(typeof(AdministrativeTaming), "Ensure"), postfix: new HarmonyMethod(AccessTools.Method(typeof(AdminTamingNativeRegression), nameof(AwakeFixture))));
                temporaryPatch.Patch(AccessTools.Method(typeof(Tameable), "Tame"), prefix: new HarmonyMethod(AccessTools.Method(typeof(AdminTamingNativeRegression), nameof(Count))));
                temporaryPatch.Patch(AccessTools.Method(typeof(Character), "GetAllCharacters"), prefix: new HarmonyMethod(AccessTools.Method(typeof(AdminTamingNativeRegression), nameof(Candidates))));
                var troll = Raw("Troll", Vector3.right * 2f);
                var trollAi = troll.GetComponent<MonsterAI>();
                var trollZdo = troll.GetComponent<ZNetView>().GetZDO();
                var consumeItems = trollAi.m_consumeItems.ToArray();
                // The count includes inactive children (true). It is compared after taming to show
                // the rig gained or lost no transforms.
                var rigCount = troll.GetComponentsInChildren<Transform>(true).Length;
                Check(!troll.GetComponent<Tameable>() && !MountRegistry.Allowed("Troll"), "raw Troll has neither individual tame component nor riding permission");
                Check(AdministrativeTaming.CanTame("Troll") && MountWizard.SpeciesCatalog().Contains("Troll") && !MountAvailability.Unavailable().Contains("Troll"), "wildcard admin catalog includes loaded Troll without saddle declaration or duplicate unavailable row");
                AccessTools.Method(typeof(MountWizard), "Select").Invoke(wizard, new object[] { troll });
                Check(AccessTools.Field(typeof(MountWizard), "creatureReference").GetValue(wizard) == troll, "admin selects untamed nonmount creature");
                var request = RequestPacket(trollZdo.m_uid);
                // td runs Reset then Tick before each scenario, so each one starts from a freshly
                // reset handler state.
                td();
                // The sender is this session ID plus 450, a peer ID other than the local session;
                // the request must leave the Troll untamed.
                tc("Receive", ZDOMan.GetSessionID() + 450L, request);
                Check(!troll.IsTamed() && !troll.GetComponent<Tameable>(), "unrecognized nonadmin peer cannot force tame");
                var grant = GrantPacket(trollZdo.m_uid);
                tc("Grant", ZDOMan.GetSessionID() + 450L, grant);
                Check(!troll.IsTamed() && !troll.GetComponent<Tameable>(), "untrusted direct owner grant is rejected");
                // Only this Troll is a candidate, and at 2 units it lies inside the 20-unit radius
                // around the origin.
                candidates = new List<Character> { troll };
                td();
                Tameable.TameAllInArea(Vector3.zero, 20f);
                var trollTameable = troll.GetComponent<Tameable>();
                Check(trollTameable && troll.IsTamed() && trollZdo.GetBool(ZDOVars.s_tamed, false) && trollZdo.GetBool("zf_admin_tame_v1", false), "real native command prefix completes host server validation and native tame on previously unconfigured Troll");
                Check(calls[trollTameable] == 1 && AccessTools.Field(typeof(BaseAI), "m_tamable").GetValue(trollAi) == trollTameable, "native tame is invoked once and AI tame cache is initialized");
                Check(troll.GetComponent<MonsterAI>() == trollAi && troll.GetComponentsInChildren<Transform>(true).Length == rigCount && trollAi.m_consumeItems.SequenceEqual(consumeItems) && !troll.GetComponent<Procreation>() && !MountRegistry.Allowed("Troll"), "individual force tame retains native AI/rig/diet and grants neither reproduction nor riding");
                // Captured so the duplicate request below can be shown to leave the fed duration
                // unchanged.
                var fedDuration = trollTameable.m_fedDuration;
                td();
                bool callback = false;
                bool okay = true;
                // The single & binds tighter than &&. Request must return true, the callback must
                // already have run with success false, and the Tame count must stay at 1.
                Check(AdministrativeTaming.Request(new[] { trollZdo.m_uid, trollZdo.m_uid }, (success, message) => { callback = true; okay = success; }) & callback && !okay && calls[trollTameable] == 1 && trollTameable.m_fedDuration == fedDuration, "already tamed duplicates are skipped without second native effects or LMTY fed multiplier");
                var excluded = Raw("Troll", Vector3.forward * 3f);
                var excludedZdo = excluded.GetComponent<ZNetView>().GetZDO();
                // Forbid takes priority over the wildcard allow, both for new targets and for the
                // catalog.
                AdministrativeTaming.Forbidden.Value = "Troll";
                td();
                tc("Receive", ZDOMan.GetSessionID(), RequestPacket(excludedZdo.m_uid));
                Check(!excluded.IsTamed() && !excluded.GetComponent<Tameable>() && !AdministrativeTaming.CanTame("Troll") && !MountWizard.SpeciesCatalog().Contains("Troll"), "priority exclusion blocks native command target and removes species from allowed catalog");
                Check(troll.IsTamed() && troll.GetComponent<Tameable>() == trollTameable, "new exclusion preserves existing pet and component");
                AdministrativeTaming.Forbidden.Value = "";
                // An entry with removeTameable alone makes Permitted false despite the wildcard;
                // it is removed again right after the check.
                LetMeTameYou.LetMeTameYou.customTamesList["Troll"] = new LetMeTameYou.LetMeTameYou.TameConfig { removeTameable = true };
                Check(!AdministrativeTaming.Permitted("Troll"), "explicit LetMeTameYou removeTameable veto wins over wildcard");
                LetMeTameYou.LetMeTameYou.customTamesList.Remove("Troll");
                var distant = Raw("Troll", Vector3.forward * 21f);
                td();
                tc("Receive", ZDOMan.GetSessionID(), RequestPacket(distant.GetZDOID()));
                Check(!distant.IsTamed() && !distant.GetComponent<Tameable>(), "server rejects a target beyond native command radius");
                // Ownership moves to another session ID, so the local grant handler is not the
                // owner; ownership is restored after the check.
                excludedZdo.SetOwner(ZDOMan.GetSessionID() + 450L);
                td();
                tc("Grant", ZDOMan.GetSessionID(), GrantPacket(excludedZdo.m_uid));
                Check(!excluded.GetComponent<Tameable>(), "nonowner never creates or tames the target component");
                excludedZdo.SetOwner(ZDOMan.GetSessionID());
                var trailing = RequestPacket(excludedZdo.m_uid);
                // One extra int after an otherwise well-formed request must make the whole request
                // fail.
                trailing.Write(99);
                td();
                tc("Receive", ZDOMan.GetSessionID(), trailing);
                Check(!excluded.IsTamed(), "trailing request bytes reject the entire request");
                td();
                grant = GrantPacket(excludedZdo.m_uid);
                // The same grant packet is sent twice. tc reads each time from a new copy of its
                // bytes, so both calls parse it from the start; Tame must still be counted once.
                tc("Grant", ZDOMan.GetSessionID(), grant);
                var excludedTameable = excluded.GetComponent<Tameable>();
                tc("Grant", ZDOMan.GetSessionID(), grant);
                Check(excluded.IsTamed() && calls[excludedTameable] == 1, "repeated trusted grant is idempotent");
                // All three clones sit at the same spot. A species whose prefab already carries a
                // Tameable must keep that component and get no admin marker.
                foreach (var species in new[] { "Hatchling", "GoblinBrute", "Lox" })
                {
                    var other = Raw(species, Vector3.back * 3f);
                    var preexisting = other.GetComponent<Tameable>();
                    td();
                    bool accepted = false;
                    AdministrativeTaming.Request(new[] { other.GetZDOID() }, (success, message) => { accepted = success; });
                    Check(accepted && other.IsTamed() && calls[other.GetComponent<Tameable>()] == 1, species + " uses the same authorized native tame operation");
                    // && binds tighter than ||, so the reuse-and-no-marker test applies only when
                    // a component existed before taming.
                    Check(!preexisting || other.GetComponent<Tameable>() == preexisting && !other.GetComponent<ZNetView>().GetZDO().GetBool("zf_admin_tame_v1", false), species + " retains a preexisting native tame component without an administrative marker");
                }
                // Simulates a zone reload: the marker, the ZDO tamed flag and m_tamed are set
                // without a component. The check runs left to right, so the absence of the
                // component is confirmed before IsTamed is expected to add it.
                var reloaded = Raw("Troll", Vector3.right * 4f);
                var reloadedZdo = reloaded.GetComponent<ZNetView>().GetZDO();
                reloadedZdo.Set("zf_admin_tame_v1", true);
                reloadedZdo.Set(ZDOVars.s_tamed, true);
                AccessTools.Field(typeof(Character), "m_tamed").SetValue(reloaded, true);
                Check(!reloaded.GetComponent<Tameable>() && reloaded.IsTamed() && reloaded.GetComponent<Tameable>(), "native tame query hydrates an administratively created component after zone recreation");
                var reloadedTameable = reloaded.GetComponent<Tameable>();
                Check(AdministrativeTaming.Ensure(reloaded) == reloadedTameable && AccessTools.Field(typeof(BaseAI), "m_tamable").GetValue(reloaded.GetComponent<BaseAI>()) == reloadedTameable, "reload hydration is idempotent and supplies AI cache");
                var observed = Raw("Troll", Vector3.left * 4f);
                var observedZdo = observed.GetComponent<ZNetView>().GetZDO();
                observedZdo.Set("zf_admin_tame_v1", true);
                observedZdo.Set(ZDOVars.s_tamed, true);
                AccessTools.Field(typeof(Character), "m_tamed").SetValue(observed, true);
                // Another session owns this ZDO. An unchanged DataRevision shows that local
                // hydration wrote nothing to it.
                observedZdo.SetOwner(ZDOMan.GetSessionID() + 450L);
                var revision = observedZdo.DataRevision;
                Check(observed.IsTamed() && observed.GetComponent<Tameable>() && observedZdo.DataRevision == revision, "observer hydrates native component from persisted marker without changing shared ZDO");
                // Reset here and again in finally, so a throwing check cannot leave the flag set.
                PlacementLifecycle.Ending = true;
                var ending = Raw("Troll", Vector3.left * 5f);
                ending.GetComponent<ZNetView>().GetZDO().Set("zf_admin_tame_v1", true);
                AccessTools.Field(typeof(Character), "m_tamed").SetValue(ending, true);
                Check(ending.IsTamed() && !ending.GetComponent<Tameable>(), "ending session refuses hydration callbacks");
                PlacementLifecycle.Ending = false;
                // Two Reset and Tick cycles in a row. Check(true) only counts a step that is
                // reached without an exception.
                AdministrativeTaming.Reset();
                AdministrativeTaming.Tick();
                AdministrativeTaming.Reset();
                AdministrativeTaming.Tick();
                Check(true, "same routed RPC instance can reset/rebind without duplicate registrations");
                AccessTools.Method(typeof(MountWizard), "Close").Invoke(wizard, Array.Empty<object>());
                Check(AccessTools.Field(typeof(MountWizard), "creatureReference").GetValue(wizard) == null, "closing admin releases creature reference");
                Plugin.Info("ADMINTAME045 PASS " + checks + " native inactive-fixture checks; host request/grant/ack, exclusions, exact native tame, idempotency, reload marker and nonowner guards. Awake caches/RPC registration supplied, visual effects suppressed; no real session or two-client claim.");
            }
            finally
            {
                // Handler state is reset before the patches are removed, and the shared statics
                // are emptied for the next run.
                AdministrativeTaming.Reset(); temporaryPatch.UnpatchSelf();
                candidates.Clear();
                calls.Clear();
                AdministrativeTaming.Allowed.Value = allowed; AdministrativeTaming.Forbidden.Value = forbidden; MountRegistry.Allow.Value = riding;
                LetMeTameYou.LetMeTameYou.customTamesList.Clear(); foreach (var pair in savedTames) LetMeTameYou.LetMeTameYou.customTamesList[pair.Key] = pair.Value;
                profileField.SetValue(Game.instance, savedProfile);
                playerZdo.Set(ZDOVars.s_playerID, savedPlayerId); player.transform.position = savedPlayerPosition; playerZdo.SetPosition(savedZdoPosition);
                PlacementLifecycle.Ending = false;
                // Clearing and refilling from the snapshots also drops every entry Raw added.
                scene.m_prefabs.Clear();
                scene.m_prefabs.AddRange(savedPrefabs);
                named.Clear(); foreach (var pair in savedNamed) named[pair.Key] = pair.Value;
                // The Unity null check skips objects already destroyed. Clones go first, then each
                // ZDO is removed from the instance map and destroyed, then the root.
                foreach (var item in objects) if (item) UnityEngine.Object.DestroyImmediate(item);
                foreach (var zdo in records) { instances.Remove(zdo); manager.DestroyZDO(zdo); }
                UnityEngine.Object.DestroyImmediate(uniqueRoot);
            }
            return checks;
        }
        /// <summary>
        /// Calls the named private static handler with the sender and a new ZPackage built from p's
        /// bytes, so reading starts at position zero and the caller's packet stays reusable.
        /// </summary>
        internal static void tc(string method, long sender, ZPackage p) { AccessTools.Method(typeof(AdministrativeTaming), method).Invoke(null, new object[] { sender, new ZPackage(p.GetArray()) }); }
        internal static void td() { AdministrativeTaming.Reset(); AdministrativeTaming.Tick(); }
    }
}
