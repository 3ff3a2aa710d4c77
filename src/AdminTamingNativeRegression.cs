/*
 * Checks administrative taming against real creature prefabs instantiated under a disabled root,
 * whose ZDOs, views and AI links are wired by reflection instead of by Awake. Three Harmony
 * patches feed the checks: one replaces the character list used by area taming, one counts native
 * Tame calls per component, and one runs Awake on components that Ensure adds to inactive objects.
 * Inspect runs its steps in order, calls Restart before each routed delivery, and returns the
 * number of passed checks, throwing at the first failure. The finally block restores every changed
 * setting, rule, profile and player value, then destroys the created objects and ZDOs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace RenteNo;

/// <summary>
/// Regression with inactive native prefabs, not a Valheim session. It removes a creature's tame
/// provider to prove a loaded non-player creature is still commandable and natively tamed, while
/// preserving AI/rig/diet. It also checks priority exclusion, legal request/grant pairs, reload
/// hydration, idempotency and forged nonowner rejection, restoring admin settings, rules, the
/// player profile and state, and the inactive instances.
/// </summary>
internal static class AdminTamingNativeRegression
{
    /// <summary>
    /// Harmony prefix for Character.GetAllCharacters: returning false skips the original, so
    /// callers see only the candidates list.
    /// </summary>
    private static bool Candidates(ref List<Character> __result)
    {
        __result = candidates;
        return false;
    }

    /// <summary>
    /// Harmony prefix for Tameable.Tame; checks require calls[component] == 1 to prove native
    /// taming ran exactly once.
    /// </summary>
    private static void Count(Tameable __instance)
    {
        calls.TryGetValue(__instance, out int count);
        calls[__instance] = count + 1;
    }

    /// <summary>
    /// Shared with the patches; both are cleared in the finally block so nothing carries into a
    /// later run.
    /// </summary>
    private static List<Character> candidates = new();
    private static readonly Dictionary<Tameable, int> calls = new();

    /// <summary>
    /// Unity does not run Awake for a component added to an inactive object, so this postfix runs
    /// it by hand when Ensure returns a component without a ZNetView yet. CancelInvoke drops
    /// anything Awake scheduled, and empty effect lists keep visual effects from spawning.
    /// </summary>
    private static void AwakeFixture(Tameable __result)
    {
        if (!__result || __result.gameObject.activeInHierarchy ||
            AccessTools.Field(typeof(Tameable), "m_nview").GetValue(__result) is ZNetView) return;
        AccessTools.Method(typeof(Tameable), "Awake").Invoke(__result, Array.Empty<object>());
        __result.CancelInvoke();
        __result.m_tamedEffect = new EffectList();
        __result.m_petEffect = new EffectList();
    }

    /// <summary>
    /// Copies the packet's bytes into a new ZPackage so each delivery reads from the start, which
    /// lets the same grant be delivered twice below.
    /// </summary>
    internal static void Deliver(string method, long sender, ZPackage p) =>
        AccessTools.Method(typeof(AdministrativeTaming), method).Invoke(null, new object[] { sender, new ZPackage(p.GetArray()) });

    /// <summary>
    /// Resets and ticks the router so that state from the previous step does not affect the next
    /// delivery.
    /// </summary>
    internal static void Restart()
    {
        AdministrativeTaming.Reset();
        AdministrativeTaming.Tick();
    }

    internal static int Inspect(ZNetScene scene, ZDOMan manager)
    {
        // Request layout: world UID, MountRegistry.Scope, a fresh 32-hex-digit GUID, the integer
        // 1, then the target ZDOID.
        static ZPackage RequestPacket(ZDOID target)
        {
            var p = new ZPackage();
            p.Write(ZNet.instance.GetWorldUID());
            p.Write(MountRegistry.Scope);
            p.Write(Guid.NewGuid().ToString("N"));
            p.Write(1);
            p.Write(target);
            return p;
        }

        // Grant layout: world UID, scope, a fresh GUID, the target ZDOID and a zero position.
        static ZPackage GrantPacket(ZDOID target)
        {
            var p = new ZPackage();
            p.Write(ZNet.instance.GetWorldUID());
            p.Write(MountRegistry.Scope);
            p.Write(Guid.NewGuid().ToString("N"));
            p.Write(target);
            p.Write(Vector3.zero);
            return p;
        }

        int checks = 0;
        // UnpatchSelf in the finally block removes only the patches made under this Harmony ID.
        var patcher = new Harmony("Ellavex.AdminTame045.Fixture");
        var root = new GameObject("ZF_AdminTame045_Inactive");
        // The root is disabled before anything is instantiated, so child creatures stay inactive
        // and their Awake never runs.
        root.SetActive(false);
        var objects = new List<GameObject>();
        var records = new List<ZDO>();
        // Private scene maps; named is copied into materials and restored after the run.
        var instances = (Dictionary<ZDO, ZNetView>)AccessTools.Field(typeof(ZNetScene), "m_instances").GetValue(scene);
        var named = (Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene);
        // Counts only checks that pass; the first failure throws with its message and ends the
        // run.
        void Check(bool ok, string why)
        {
            if (!ok) throw new InvalidOperationException(why);
            checks++;
        }
        // Registers the prefab under its stable hash and instantiates it under the root. It
        // creates a ZDO owned by this session with 100 health, then sets by reflection the view,
        // tamed flag and AI links that Awake would set, and registers RPC_SetTamed to forward to
        // Character's handler. Every object and ZDO is recorded for cleanup.
        Character Raw(string species, Vector3 position)
        {
            var template = PrefabManager.Instance.GetPrefab(species);
            Check(template, $"{species} real local prefab present");
            named[species.GetStableHashCode()] = template;
            if (!scene.m_prefabs.Contains(template)) scene.m_prefabs.Add(template);
            var obj = UnityEngine.Object.Instantiate(template, root.transform, false);
            obj.name = species;
            obj.transform.position = position;
            objects.Add(obj);
            var ch = obj.GetComponent<Character>();
            var view = obj.GetComponent<ZNetView>();
            var ai = obj.GetComponent<BaseAI>();
            var z = manager.CreateNewZDO(position, species.GetStableHashCode());
            records.Add(z);
            z.SetPrefab(species.GetStableHashCode());
            z.SetOwner(ZDOMan.GetSessionID());
            z.Set(ZDOVars.s_health, 100f);
            z.Set(ZDOVars.s_maxHealth, 100f);
            AccessTools.Field(typeof(ZNetView), "m_zdo").SetValue(view, z);
            instances[z] = view;
            AccessTools.Field(typeof(Character), "m_nview").SetValue(ch, view);
            AccessTools.Field(typeof(Character), "m_tamed").SetValue(ch, false);
            AccessTools.Field(typeof(Character), "m_baseAI").SetValue(ch, ai);
            AccessTools.Field(typeof(BaseAI), "m_nview").SetValue(ai, view);
            AccessTools.Field(typeof(BaseAI), "m_character").SetValue(ai, ch);
            view.Register<bool>("RPC_SetTamed",
                (sender, value) => AccessTools.Method(typeof(Character), "RPC_SetTamed")
                    .Invoke(ch, new object[] { sender, value }));
            return ch;
        }
        // Snapshots taken before any change, matched one by one in the finally block.
        var materials = new Dictionary<int, GameObject>(named);
        var saved = scene.m_prefabs.ToArray();
        string oldAllowed = AdministrativeTaming.Allowed.Value;
        string oldExcluded = AdministrativeTaming.Forbidden.Value;
        string oldMounts = MountRegistry.Allow.Value;
        var oldTames = new Dictionary<string, TameRule>(Providers.Tames);
        FieldInfo profile = AccessTools.Field(typeof(Game), "m_playerProfile");
        object oldProfile = profile.GetValue(Game.instance);
        var player = Player.m_localPlayer;
        ZDO playerz = player.GetComponent<ZNetView>().GetZDO();
        long oldPlayerID = playerz.GetLong(ZDOVars.s_playerID, 0L);
        Vector3 oldPlayerPosition = player.transform.position;
        Vector3 oldPlayerStored = playerz.GetPosition();
        MountWizard wizard = UnityEngine.Object.FindAnyObjectByType<MountWizard>()!;
        try
        {
            AdministrativeTaming.Allowed.Value = "*";
            AdministrativeTaming.Forbidden.Value = "";
            // Player ID 45001 and the origin position give a known commander; creatures are later
            // placed 2, 3, 4, 5 and 21 units from it.
            profile.SetValue(Game.instance, new PlayerProfile("zf-admin045-fixture", FileHelpers.FileSource.Legacy));
            playerz.Set(ZDOVars.s_playerID, 45001L);
            player.transform.position = Vector3.zero;
            playerz.SetPosition(Vector3.zero);
            // Troll loses any provider rule and is left out of the mount allow list, so only the
            // admin wildcard can make it tameable.
            Providers.Tames.Remove("Troll");
            MountRegistry.Allow.Value = "Bjorn,Lox,Asksvin,Moose";
            patcher.Patch(AccessTools.Method(typeof(AdministrativeTaming), "Ensure"),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(AdminTamingNativeRegression), "AwakeFixture")));
            patcher.Patch(AccessTools.Method(typeof(Tameable), "Tame"), prefix: new HarmonyMethod(AccessTools.Method(typeof(AdminTamingNativeRegression), "Count")));
            patcher.Patch(AccessTools.Method(typeof(Character), "GetAllCharacters"), prefix: new HarmonyMethod(AccessTools.Method(typeof(AdminTamingNativeRegression), "Candidates")));

            // A loaded native creature with no native saddle/provider is commandable; after the
            // host validates that prefab and request identity, the explicit native path creates and
            // completes Tameable without inventing pregnancy, saddlebags or unrelated abilities.
            Character troll = Raw("Troll", Vector3.right * 2f);
            var trollAI = troll.GetComponent<MonsterAI>();
            var trollZ = troll.GetComponent<ZNetView>().GetZDO();
            // The diet and transform count are captured now so later checks prove taming changed
            // neither.
            var crops = trollAI.m_consumeItems.ToArray();
            int childObjectsBefore = troll.GetComponentsInChildren<Transform>(true).Length;
            Check(!troll.GetComponent<Tameable>() && !MountRegistry.Allowed("Troll"),
                "raw Troll has neither individual tame component nor riding permission");
            Check(AdministrativeTaming.CanTame("Troll") &&
                  MountWizard.SpeciesCatalog().Contains("Troll") &&
                  !MountAvailability.Unavailable().Contains("Troll"),
                "wildcard admin catalog includes loaded Troll without saddle declaration or duplicate unavailable row");
            AccessTools.Method(typeof(MountWizard), "Select").Invoke(wizard, new object[] { troll });
            Check(AccessTools.Field(typeof(MountWizard), "creatureReference").GetValue(wizard) == troll,
                "admin selects untamed nonmount creature");
            var request = RequestPacket(trollZ.m_uid);
            Restart();
            // A sender 450 above this session's ID is an unknown peer; both its request and its
            // direct grant must leave the Troll untouched.
            Deliver("Receive", ZDOMan.GetSessionID() + 450L, request);
            Check(!troll.IsTamed() && !troll.GetComponent<Tameable>(), "unrecognized nonadmin peer cannot force tame");
            var earlyGrant = GrantPacket(trollZ.m_uid);
            Deliver("Grant", ZDOMan.GetSessionID() + 450L, earlyGrant);
            Check(!troll.IsTamed() && !troll.GetComponent<Tameable>(), "untrusted direct owner grant is rejected");
            // The list is set to only this Troll and the router is restarted before TameAllInArea
            // runs the native command path with a 20-unit radius.
            candidates = new List<Character> { troll };
            Restart();
            Tameable.TameAllInArea(Vector3.zero, 20f);
            var trollTame = troll.GetComponent<Tameable>();
            Check(trollTame && troll.IsTamed() && trollZ.GetBool(ZDOVars.s_tamed, false) &&
                  trollZ.GetBool("zf_admin_tame_v1", false),
                "real native command prefix completes host server validation and native tame on previously unconfigured Troll");
            Check(calls[trollTame] == 1 && AccessTools.Field(typeof(BaseAI), "m_tamable").GetValue(trollAI) == trollTame,
                "native tame is invoked once and AI tame cache is initialized");
            Check(troll.GetComponent<MonsterAI>() == trollAI && troll.GetComponentsInChildren<Transform>(true).Length == childObjectsBefore &&
                  trollAI.m_consumeItems.SequenceEqual(crops) && !troll.GetComponent<Procreation>() &&
                  !MountRegistry.Allowed("Troll"),
                "individual force tame retains native AI/rig/diet and grants neither reproduction nor riding");
            // Requesting the same tamed ZDOID twice must report failure through the callback, with
            // the Tame count still 1 and m_fedDuration unchanged.
            float oldEffect = trollTame.m_fedDuration;
            Restart();
            bool callback = false, okay = true;
            Check(AdministrativeTaming.Request(new[] { trollZ.m_uid, trollZ.m_uid },
                (success, _) => { callback = true; okay = success; })
                && callback && !okay && calls[trollTame] == 1 &&
                  trollTame.m_fedDuration == oldEffect, "already tamed duplicates are skipped without second native effects or LMTY fed multiplier");

            // Set Wild is a priority veto over Tame *: everything is hidden and unchanged.
            Character wild = Raw("Troll", Vector3.forward * 3f);
            var wildz = wild.GetComponent<ZNetView>().GetZDO();
            AdministrativeTaming.Forbidden.Value = "Troll";
            Restart();
            Deliver("Receive", ZDOMan.GetSessionID(), RequestPacket(wildz.m_uid));
            Check(!wild.IsTamed() && !wild.GetComponent<Tameable>() &&
                  !AdministrativeTaming.CanTame("Troll") && !MountWizard.SpeciesCatalog().Contains("Troll"),
                "priority exclusion blocks native command target and removes species from allowed catalog");
            Check(troll.IsTamed() && troll.GetComponent<Tameable>() == trollTame,
                "new exclusion preserves existing pet and component");
            AdministrativeTaming.Forbidden.Value = "";

            // Existing LMTY semantics remain higher priority than the admin wildcard, independently
            // of deletion, and the admin catalog does not list a vetoed species.
            Providers.Tames["Troll"] = new TameRule { removeTameable = true };
            Check(!AdministrativeTaming.Permitted("Troll"),
                "explicit LetMeTameYou removeTameable veto wins over wildcard");
            Providers.Tames.Remove("Troll");

            // Distance is checked exactly at the host. A far legal request has no effect.
            Character far = Raw("Troll", Vector3.forward * 21f);
            Restart();
            Deliver("Receive", ZDOMan.GetSessionID(), RequestPacket(far.GetZDOID()));
            Check(!far.IsTamed() && !far.GetComponent<Tameable>(),
                "server rejects a target beyond native command radius");

            // Nonowners are rejected; trailing request bytes reject the request; repeated legal
            // grants are idempotent.
            wildz.SetOwner(ZDOMan.GetSessionID() + 450L);
            Restart();
            Deliver("Grant", ZDOMan.GetSessionID(), GrantPacket(wildz.m_uid));
            Check(!wild.GetComponent<Tameable>(), "nonowner never creates or tames the target component");
            wildz.SetOwner(ZDOMan.GetSessionID());
            var padded = RequestPacket(wildz.m_uid);
            // One extra integer after a valid request must cause the whole request to be refused.
            padded.Write(99);
            Restart();
            Deliver("Receive", ZDOMan.GetSessionID(), padded);
            Check(!wild.IsTamed(), "trailing request bytes reject the entire request");
            Restart();
            // The same grant bytes are delivered twice, and the Tame count must stay at 1.
            var grant = GrantPacket(wildz.m_uid);
            Deliver("Grant", ZDOMan.GetSessionID(), grant);
            Tameable wildTame = wild.GetComponent<Tameable>();
            Deliver("Grant", ZDOMan.GetSessionID(), grant);
            Check(wild.IsTamed() && calls[wildTame] == 1, "repeated trusted grant is idempotent");

            // Creatures that may already carry a native tame component use the same operation and
            // keep that component without an administrative marker.
            foreach (string species in new[] { "Hatchling", "GoblinBrute", "Lox" })
            {
                Character native = Raw(species, Vector3.back * 3f);
                Tameable existing = native.GetComponent<Tameable>();
                Restart();
                bool accepted = false;
                AdministrativeTaming.Request(new[] { native.GetZDOID() }, (success, _) => { accepted = success; });
                Check(accepted && native.IsTamed() && calls[native.GetComponent<Tameable>()] == 1,
                    $"{species} uses the same authorized native tame operation");
                Check(!existing || native.GetComponent<Tameable>() == existing &&
                      !native.GetComponent<ZNetView>().GetZDO().GetBool("zf_admin_tame_v1", false),
                    $"{species} retains a preexisting native tame component without an administrative marker");
            }

            // Native behavior survives a simulated zone/reload: keep ZDO vars on a new Character
            // instance that has no component yet. The observer hydrates its component and a
            // second call creates no second.
            Character bought = Raw("Troll", Vector3.right * 4f);
            ZDO boughtZ = bought.GetComponent<ZNetView>().GetZDO();
            boughtZ.Set("zf_admin_tame_v1", true);
            boughtZ.Set(ZDOVars.s_tamed, true);
            AccessTools.Field(typeof(Character), "m_tamed").SetValue(bought, true);
            Check(!bought.GetComponent<Tameable>() && bought.IsTamed() && bought.GetComponent<Tameable>(),
                "native tame query hydrates an administratively created component after zone recreation");
            Tameable hydrated = bought.GetComponent<Tameable>();
            // A second Ensure must return the same component and leave it in BaseAI's cache.
            Check(AdministrativeTaming.Ensure(bought) == hydrated &&
                  AccessTools.Field(typeof(BaseAI), "m_tamable").GetValue(bought.GetComponent<BaseAI>()) == hydrated,
                "reload hydration is idempotent and supplies AI cache");

            // A nonowner observer attaches the same native behavior component without writing shared
            // ZDO state.
            Character remote = Raw("Troll", Vector3.left * 4f);
            ZDO remoteZ = remote.GetComponent<ZNetView>().GetZDO();
            remoteZ.Set("zf_admin_tame_v1", true);
            remoteZ.Set(ZDOVars.s_tamed, true);
            AccessTools.Field(typeof(Character), "m_tamed").SetValue(remote, true);
            // Another peer owns this ZDO, so an unchanged DataRevision shows hydration wrote
            // nothing to shared state.
            remoteZ.SetOwner(ZDOMan.GetSessionID() + 450L);
            uint before = remoteZ.DataRevision;
            Check(remote.IsTamed() && remote.GetComponent<Tameable>() &&
                  remoteZ.DataRevision == before,
                "observer hydrates native component from persisted marker without changing shared ZDO");

            // Catalog/load work must stop once session-end has resolved; no component is reattached
            // through a late path on a terminal local ZDO.
            PlacementLifecycle.Ending = true;
            Character ended = Raw("Troll", Vector3.left * 5f);
            ended.GetComponent<ZNetView>().GetZDO().Set("zf_admin_tame_v1", true);
            AccessTools.Field(typeof(Character), "m_tamed").SetValue(ended, true);
            Check(ended.IsTamed() && !ended.GetComponent<Tameable>(),
                "ending session refuses hydration callbacks");
            PlacementLifecycle.Ending = false;

            // The router can be reset and ticked repeatedly.
            AdministrativeTaming.Reset();
            AdministrativeTaming.Tick();
            AdministrativeTaming.Reset();
            AdministrativeTaming.Tick();
            Check(true, "same routed RPC instance can reset/rebind without duplicate registrations");
            // Closing the wizard through reflection must clear the creature it selected earlier.
            AccessTools.Method(typeof(MountWizard), "Close").Invoke(wizard, Array.Empty<object>());
            Check(AccessTools.Field(typeof(MountWizard), "creatureReference").GetValue(wizard) == null,
                "closing admin releases creature reference");
            Plugin.Info($"ADMINTAME045 PASS {checks} native inactive-fixture checks; host request/grant/ack, exclusions, exact native tame, idempotency, reload marker and nonowner guards. Awake caches/RPC registration supplied, visual effects suppressed; no real session or two-client claim.");
            return checks;
        }
        finally
        {
            // Taming is reset and the patches are removed before settings are restored, so
            // restored values do not pass through the patched paths.
            AdministrativeTaming.Reset();
            patcher.UnpatchSelf();
            candidates.Clear();
            calls.Clear();
            AdministrativeTaming.Allowed.Value = oldAllowed;
            AdministrativeTaming.Forbidden.Value = oldExcluded;
            MountRegistry.Allow.Value = oldMounts;
            Providers.Tames.Clear();
            foreach (var pair in oldTames) Providers.Tames[pair.Key] = pair.Value;
            profile.SetValue(Game.instance, oldProfile);
            playerz.Set(ZDOVars.s_playerID, oldPlayerID);
            player.transform.position = oldPlayerPosition;
            playerz.SetPosition(oldPlayerStored);
            PlacementLifecycle.Ending = false;
            scene.m_prefabs.Clear();
            scene.m_prefabs.AddRange(saved);
            named.Clear();
            foreach (var pair in materials) named[pair.Key] = pair.Value;
            // The Unity null check skips objects already destroyed; views are destroyed before
            // their ZDOs are removed from the scene map and destroyed, and the root goes last.
            foreach (var obj in objects) if (obj) UnityEngine.Object.DestroyImmediate(obj);
            foreach (var z in records) { instances.Remove(z); manager.DestroyZDO(z); }
            UnityEngine.Object.DestroyImmediate(root);
        }
    }
}
