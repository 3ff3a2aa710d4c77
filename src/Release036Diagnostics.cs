/*
 * Runs an isolated audit of saddle occupancy handling on cloned Lox and Bjorn prefabs, throwing at
 * the first failed check and logging either a summary or the failure. Inspect swaps global state
 * for the whole run: the config flag, lifecycle flag, preset catalog, local player, and ZNet's ZDO
 * manager and character id. It builds fixtures whose network views and ZDOs are wired by hand,
 * then restores everything in its finally block. BeforeFix is a control that calls the native
 * CalculateHaveValidUser through OriginalRefresh without any guard. Cutoff is a postfix installed
 * briefly so that native AI can reach its riding branch.
 */
using HarmonyLib;
using MountUp;
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace RenteNo
{
    internal static class Release036Diagnostics
    {
        /// <summary>
        /// The one saddle whose UpdateRiding result Cutoff overrides. It is set just before the
        /// postfix is patched and cleared in the same finally block that unpatches it.
        /// </summary>
        private static Sadle aiCutoff;
        /// <summary>
        /// Casting to object makes the comparison a plain reference check. Only the saddle under
        /// test is forced to true, and every other saddle keeps its native result.
        /// </summary>
        private static void Cutoff(Sadle __instance, ref bool __result) { if ((object)aiCutoff == __instance) __result = true; }
        /// <summary>
        /// GetCharacter() is dereferenced with no null test, so on a dormant saddle whose
        /// m_character was never assigned this throws NullReferenceException. Inspect expects that
        /// throw and counts it. The native refresh runs only for a valid, locally owned view, and
        /// the cached HaveValidUser is returned.
        /// </summary>
        private static bool BeforeFix(Sadle saddle)
        {
            ZNetView view = saddle.GetCharacter().GetComponent<ZNetView>();
            if (view && view.IsValid() && view.IsOwner()) OriginalRefresh(saddle);
            return saddle.HaveValidUser();
        }

        /// <summary>
        /// All fixtures are parented under root. Any failed Check throws, so the remaining checks
        /// are skipped and the outer catch logs the exception.
        /// </summary>
        internal static void Inspect(Transform root)
        {
            // These counters appear only in the final summary line.
            int checks = 0, beforeFixNullControls = 0, idleUpdates = 0;
            // These are snapshots of globals that are overwritten below. The finally block
            // restores them even when a check fails.
            bool oldConfig = Plugin.ConfigReady; bool oldEnding = PlacementLifecycle.Ending;
            PresetCatalog oldCatalog = PresetLibrary.Server; Player oldPlayer = Player.m_localPlayer;
            var cloned = new System.Collections.Generic.List<GameObject>();
            // Each ZDO created for a fixture is kept here so the finally block can Reset it.
            var records = new System.Collections.Generic.List<ZDO>();
            ZNet net = ZNet.instance;
            FieldInfo znetInstance = AccessTools.Field(typeof(ZNet), "m_instance");
            FieldInfo zdoManager = AccessTools.Field(typeof(ZNet), "m_zdoMan");
            FieldInfo characterId = AccessTools.Field(typeof(ZNet), "m_characterID");
            // These are the original values of ZNet's private ZDO manager and character id. The
            // audit overwrites both while it runs.
            object originalManager = zdoManager.GetValue(net), originalCharacter = characterId.GetValue(net);
            // RiderPlacement.Update is not public, so Tick invokes it by reflection.
            var update = AccessTools.Method(typeof(RiderPlacement), "Update");
            void Check(bool ok, string reason) { if (!ok) throw new InvalidOperationException(reason); checks++; }
            GameObject Clone(GameObject template, string name)
            {
                // The clone's name is set to the prefab name because Network derives the ZDO
                // prefab hash from clone.name.
                GameObject clone = UnityEngine.Object.Instantiate(template, root, false); clone.name = name; cloned.Add(clone); return clone;
            }
            ZNetView Network(GameObject clone)
            {
                // This stands in for normal spawning. A fresh ZDO, owned by this session with
                // health 500, goes into the view's private m_zdo. The view is then injected into
                // whichever of Character, Tameable and BaseAI the clone has.
                ZNetView view = GetOrAdd<ZNetView>(clone);
                ZDO zdo = ZDOMan.instance.CreateNewZDO(clone.transform.position, clone.name.GetStableHashCode());
                records.Add(zdo); zdo.SetPrefab(clone.name.GetStableHashCode()); zdo.SetOwner(ZDOMan.GetSessionID());
                zdo.Set(ZDOVars.s_health, 500f);
                AccessTools.Field(typeof(ZNetView), "m_zdo").SetValue(view, zdo);
                foreach (Type type in new[] { typeof(Character), typeof(Tameable), typeof(BaseAI) })
                {
                    Component component = clone.GetComponent(type);
                    if (component) AccessTools.Field(type, "m_nview").SetValue(component, view);
                }
                return view;
            }
            void Tick(RiderPlacement rider, int count)
            {
                // Each reflective Update call is counted in idleUpdates.
                for (int i = 0; i < count; i++) { update.Invoke(rider, Array.Empty<object>()); idleUpdates++; }
            }

            FieldInfo charField = AccessTools.Field(typeof(Sadle), "m_character");
            FieldInfo viewField = AccessTools.Field(typeof(Sadle), "m_nview");
            FieldInfo validField = AccessTools.Field(typeof(Sadle), "m_haveValidUser");
            try
            {
                // Config is marked ready, the lifecycle is marked not ending, the server catalog
                // is set to an empty one and no local player is set, so placement code runs
                // without presets or an avatar.
                Plugin.ConfigReady = true; PlacementLifecycle.Ending = false; PresetLibrary.Server = new PresetCatalog(); Player.m_localPlayer = null;
                // ZNet is pointed at the live ZDOMan so its lookups see the fixture ZDOs.
                zdoManager.SetValue(net, ZDOMan.instance);
                GameObject originalLox = Jotunn.Managers.PrefabManager.Instance.GetPrefab("Lox");
                // Unity's bool conversion makes a missing prefab or a missing saddle fail this
                // check.
                Check(originalLox && originalLox.GetComponent<Tameable>().m_saddle, "Actual native Lox saddle available");
                Check(!MountInteractions.Occupied(null), "Missing saddle is unoccupied");
                foreach (string name in new[] { "Lox", "Bjorn" })
                {
                    GameObject clone = Clone(Jotunn.Managers.PrefabManager.Instance.GetPrefab(name), name);
                    Character c = clone.GetComponent<Character>();
                    Tameable tame = GetOrAdd<Tameable>(clone);
                    // Bjorn borrows a saddle. A second Lox clone donates its saddle object, which
                    // is instantiated under Bjorn's Visual child. A new attach point one unit up
                    // is wired into both the Sadle and the Mountable's private saddle field.
                    if (name == "Bjorn")
                    {
                        GameObject actualSaddle = UnityEngine.Object.Instantiate(
                            Clone(originalLox, "Lox_saddle_donor_036").GetComponent<Tameable>().m_saddle.gameObject,
                            clone.transform.Find("Visual"), false);
                        tame.m_saddle = actualSaddle.GetComponent<Sadle>();
                        Transform fixturePoint = new GameObject("FixtureMountPoint036").transform;
                        fixturePoint.SetParent(clone.transform.Find("Visual"), false); fixturePoint.localPosition = Vector3.up;
                        tame.m_saddle.m_attachPoint = fixturePoint;
                        Mountable fixtureMount = GetOrAdd<Mountable>(clone); fixtureMount.mountPoint = fixturePoint.gameObject;
                        AccessTools.Field(typeof(Mountable), "saddle").SetValue(fixtureMount, actualSaddle);
                    }
                    // Both creatures must end up with a saddle, or the audit aborts.
                    Sadle saddle = tame.m_saddle ?? throw new InvalidOperationException(name + " missing native saddle");
                    // The saddle sits on an inactive clone, so GetCharacter() is still null. This
                    // is the precondition the pre-fix control relies on.
                    Check(!saddle.isActiveAndEnabled && !saddle.GetCharacter(), name + " dormant saddle has not initialized its native character");
                    bool pre = false;
                    // pre becomes true only on NullReferenceException. Any other exception escapes
                    // to the outer catch.
                    try { BeforeFix(saddle); } catch (NullReferenceException) { pre = true; beforeFixNullControls++; }
                    Check(pre, name + " pre-fix source control dereferences the missing native character");

                    ZNetView view = Network(clone);
                    ZDO zdo = view.GetZDO(); MonsterAI monster = clone.GetComponent<MonsterAI>(); Humanoid humanoid = clone.GetComponent<Humanoid>();
                    // These BaseAI references are assigned by hand because the clone's components
                    // were never initialized.
                    foreach (var item in new[]
                    {
                        new { Name = "m_character", Value = (object)c },
                        new { Name = "m_body", Value = (object)clone.GetComponent<Rigidbody>() },
                        new { Name = "m_animator", Value = (object)clone.GetComponent<ZSyncAnimation>() },
                        new { Name = "m_tamable", Value = (object)tame }
                    })
                        AccessTools.Field(typeof(BaseAI), item.Name).SetValue(monster, item.Value);
                    // The AI is forced awake with hunting off, and the humanoid may not target
                    // others, before the single UpdateAI call below.
                    AccessTools.Field(typeof(BaseAI), "m_regenTimer").SetValue(monster, -10f);
                    AccessTools.Field(typeof(BaseAI), "m_huntPlayer").SetValue(monster, false);
                    AccessTools.Field(typeof(MonsterAI), "m_sleeping").SetValue(monster, false);
                    monster.m_fallAsleepDistance = 0f; humanoid.m_aiCannotTargetOthers = true;
                    // The real cluster session is absent during an isolated audit. Exercise native AI behind
                    // a test-only terminal cutoff unrelated to the fixed occupancy refresh and always removed.
                    Harmony harness = new Harmony("Ellavex.Audit036.Cutoff");
                    // UpdateRiding is patched and unpatched inside each loop iteration.
                    MethodInfo method = AccessTools.Method(typeof(Sadle), "UpdateRiding");
                    try
                    {
                        // aiCutoff is assigned before patching, so the postfix never compares
                        // against a stale saddle.
                        aiCutoff = saddle;
                        harness.Patch(method, postfix: new HarmonyMethod(AccessTools.Method(typeof(Release036Diagnostics), "Cutoff")));
                        // UpdateAI must return true without throwing while the cutoff makes
                        // UpdateRiding report true.
                        Check(monster.UpdateAI(0.05f), name + " native AI reaches its riding branch without an exception after the charge fix");
                        Check(!PlacementDiagnostics.TraceActive, name + " successful AI path releases its diagnostic references");
                    }
                    finally
                    {
                        // The postfix is removed in finally, even if one of the checks above
                        // threw.
                        aiCutoff = null; harness.Unpatch(method, HarmonyPatchType.Postfix, harness.Id);
                    }
                    // With the postfix gone, the real UpdateRiding must return false for this
                    // dormant saddle.
                    Check(!saddle.UpdateRiding(0.05f), name + " actual patched native riding call still ignores a dormant saddle");
                    // No postfix owned by this harness id may remain on UpdateRiding.
                    Check(Harmony.GetPatchInfo(method).Postfixes.All(patch => patch.owner != harness.Id), name + " test-only AI cutoff unpatched");

                    // Bind must return a placement whose Ready() is true, even though the saddle
                    // is uninitialized.
                    Check((MountPlacement.Bind(c) ?? throw new InvalidOperationException(name + " missing placement")).Ready(), name + " root network and geometry are valid despite dormant saddle");
                    RiderPlacement rider = clone.GetComponent<RiderPlacement>() ?? throw new InvalidOperationException(name + " missing rider component");
                    Check(rider.gameObject == clone, name + " rider component bound on this instance");
                    Check(!MountInteractions.Occupied(saddle) && rider.Applied() == null, name + " pending saddle is unoccupied without a personal preset");
                    // An unchanged DataRevision after 100 ticks shows that no ZDO write happened.
                    uint revision = zdo.DataRevision;
                    Tick(rider, 100);
                    Check(zdo.DataRevision == revision, name + " 100 pending-saddle updates neither throw nor repeatedly write an empty lease");
                    // Genetic and growth keys are seeded along with a stale rider lease. The next
                    // tick must clear only the three lease keys, and the other two are checked
                    // again later.
                    zdo.Set("zf_fixture_genetics", "retained"); zdo.Set("zf_growth_start_v1", 98765L);
                    zdo.Set("zf_rider_user_v2", ZDOMan.GetSessionID()); zdo.Set("zf_rider_stamp_v2", 321L); zdo.Set("zf_rider_preset_v2", "obsolete temporary data");
                    Tick(rider, 1);
                    Check(zdo.GetLong("zf_rider_user_v2", 0L) == 0L && zdo.GetLong("zf_rider_stamp_v2", 0L) == 0L
                        && zdo.GetString("zf_rider_preset_v2", "") == "", name + " pending saddle clears only the temporary rider lease");
                    revision = zdo.DataRevision; Tick(rider, 100);
                    Check(zdo.DataRevision == revision, name + " repeated cleanup has no additional data revisions");

                    // The audit does not run Awake/ZDOMan.Instantiate or create a local player ZDO/avatar.
                    // The assigned native references are the exact Sadle.Awake fields consumed below.
                    charField.SetValue(saddle, c); viewField.SetValue(saddle, view); AccessTools.Field(typeof(Sadle), "m_tambable").SetValue(saddle, tame);
                    AccessTools.Field(typeof(Sadle), "m_monsterAI").SetValue(saddle, clone.GetComponent<MonsterAI>());
                    Check(!MountInteractions.Occupied(saddle), name + " initialized owner with no user stays unoccupied");
                    // A player ZDO is placed at the saddle and made ZNet's character id, and its
                    // UserID becomes the mount's s_user. The refresh should then find a valid
                    // nearby user.
                    ZDO playerZdo = ZDOMan.instance.CreateNewZDO(saddle.transform.position, "Player".GetStableHashCode());
                    records.Add(playerZdo); characterId.SetValue(net, playerZdo.m_uid); zdo.Set(ZDOVars.s_user, playerZdo.m_uid.UserID);
                    Check(MountInteractions.Occupied(saddle) && saddle.HaveValidUser(), name + " actual native owner refresh recognizes a nearby player ZDO");
                    Check(BeforeFix(saddle), name + " initialized positive control retains previous owner behavior");
                    // Moving the player 100 units to the right must make the refresh reject it.
                    playerZdo.SetPosition(saddle.transform.position + Vector3.right * 100f);
                    Check(!MountInteractions.Occupied(saddle) && !saddle.HaveValidUser(), name + " actual native owner refresh rejects an out-of-range player ZDO");
                    // With ownership set to another session id (this one plus 1), Occupied must
                    // echo the cached m_haveValidUser as it is, first true and then false.
                    zdo.SetOwner(ZDOMan.GetSessionID() + 1L); validField.SetValue(saddle, true);
                    Check(MountInteractions.Occupied(saddle), name + " remote owner retains native cached occupied state");
                    validField.SetValue(saddle, false);
                    Check(!MountInteractions.Occupied(saddle), name + " remote cached unoccupied state retained");
                    // Local ownership is restored, the user is cleared and the cache is set to
                    // true. Clearing the static ZNet instance must still yield unoccupied.
                    zdo.SetOwner(ZDOMan.GetSessionID()); zdo.Set(ZDOVars.s_user, 0L); validField.SetValue(saddle, true);
                    znetInstance.SetValue(null, null);
                    Check(!MountInteractions.Occupied(saddle), name + " ended network session does not run native occupancy refresh");
                    // One tick runs with no ZNet instance, then the instance is restored.
                    Tick(rider, 1); znetInstance.SetValue(null, net);
                    // A null private view must be tolerated.
                    viewField.SetValue(saddle, null);
                    Check(!MountInteractions.Occupied(saddle), name + " native refresh handles its missing private view");
                    viewField.SetValue(saddle, view); validField.SetValue(saddle, true);
                    // The view stays, but its ZDO is removed, so the root has no data.
                    AccessTools.Field(typeof(ZNetView), "m_zdo").SetValue(view, null);
                    Check(!MountInteractions.Occupied(saddle), name + " unavailable root ZDO is unoccupied"); Tick(rider, 1);
                    AccessTools.Field(typeof(ZNetView), "m_zdo").SetValue(view, zdo);
                    // The saddle's m_character points at a Humanoid destroyed immediately
                    // afterward, so it reads as null to Unity while the reference is still held.
                    GameObject detached = new GameObject("ZF_036_detached_character"); detached.SetActive(false);
                    detached.transform.SetParent(root, false); cloned.Add(detached);
                    Humanoid destroyed = detached.AddComponent<Humanoid>(); charField.SetValue(saddle, destroyed);
                    UnityEngine.Object.DestroyImmediate(destroyed);
                    Check(!MountInteractions.Occupied(saddle), name + " Unity-destroyed saddle character is harmless"); Tick(rider, 1);
                    charField.SetValue(saddle, c);
                    // One tick runs while the lifecycle reports ending. Afterwards the genetic and
                    // growth keys seeded earlier must be intact.
                    PlacementLifecycle.Ending = true; Tick(rider, 1); PlacementLifecycle.Ending = false;
                    Check(zdo.GetString("zf_fixture_genetics", "") == "retained" && zdo.GetLong("zf_growth_start_v1", 0L) == 98765L,
                        name + " cleanup retains genetic/growth records");
                    // The view and then the saddle object are destroyed while still referenced.
                    // Occupied and Tick must handle both.
                    UnityEngine.Object.DestroyImmediate(view); Check(!MountInteractions.Occupied(saddle), name + " Unity-destroyed root view is harmless"); Tick(rider, 1);
                    UnityEngine.Object.DestroyImmediate(saddle.gameObject); Check(!MountInteractions.Occupied(saddle), name + " Unity-destroyed saddle is harmless"); Tick(rider, 1);
                }

                // This Lox fixture's ZDO is removed so that UpdateAI takes its normal early
                // return.
                GameObject badFixture = Clone(originalLox, "Lox");
                ZNetView badView = Network(badFixture);
                MonsterAI badMonster = badFixture.GetComponent<MonsterAI>();
                AccessTools.Field(typeof(ZNetView), "m_zdo").SetValue(badView, null);
                Check(!badMonster.UpdateAI(0.05f) && !PlacementDiagnostics.TraceActive,
                    "Normal native early return leaves no diagnostic instance reference");
                // Removing m_nview makes UpdateAI throw. The diagnostic must record the failing
                // phase and rethrow rather than swallow the exception.
                AccessTools.Field(typeof(BaseAI), "m_nview").SetValue(badMonster, null);
                bool exceptionWasThrown = false;
                try { badMonster.UpdateAI(0.05f); }
                catch (NullReferenceException) { exceptionWasThrown = true; }
                Check(exceptionWasThrown && PlacementDiagnostics.LastFailurePhase == "call BaseAI.UpdateAI", "Diagnostic identifies the native failing call without swallowing its exception");
                Check(!PlacementDiagnostics.TraceActive, "Exception exit leaves no diagnostic instance reference");
                Plugin.Info($"ISOLATED 036 {checks} native occupancy checks passed; beforeFixNullCharacterControls={beforeFixNullControls} riderUpdateCalls={idleUpdates}. Actual inactive Lox/Bjorn rigs, native owner refresh and Unity destruction; Awake fields, player presence and session transitions simulated. No loaded-world riding, Rowan movement reproduction or two-client qualification.");
            }
            catch (Exception exception) { Plugin.Error("ISOLATED 036 FAILED " + exception); }
            finally
            {
                // ZNet's static instance and private fields are restored first, before the objects
                // and ZDOs they may reference are destroyed or reset.
                znetInstance.SetValue(null, net); zdoManager.SetValue(net, originalManager); characterId.SetValue(net, originalCharacter);
                PlacementLifecycle.Ending = false;
                // Only live clones are destroyed. Bjorn's instantiated saddle is a child of Bjorn,
                // so it goes with Bjorn.
                foreach (GameObject clone in cloned) if (clone) UnityEngine.Object.DestroyImmediate(clone);
                // Every ZDO created by the audit is reset.
                foreach (ZDO record in records) record.Reset();
                Player.m_localPlayer = oldPlayer; Plugin.ConfigReady = oldConfig; PlacementLifecycle.Ending = oldEnding; PresetLibrary.Server = oldCatalog;
            }
        }

        /// <summary>
        /// This is an open-instance delegate to Sadle's non-public CalculateHaveValidUser, bound
        /// once when the type is initialized and used by BeforeFix.
        /// </summary>
        private static readonly Action<Sadle> OriginalRefresh = AccessTools.MethodDelegate<Action<Sadle>>(
            AccessTools.Method(typeof(Sadle), "CalculateHaveValidUser"));

        /// <summary>
        /// Returns the existing component, using Unity's bool conversion, or adds a new one.
        /// </summary>
        internal static T GetOrAdd<T>(GameObject go) where T : Component =>
            go.GetComponent<T>() ? go.GetComponent<T>() : go.AddComponent<T>();
    }
}
