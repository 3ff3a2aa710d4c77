/*
 * Runs two in-game diagnostic passes against live prefabs and logs the results. The first clones
 * Lox and Bjorn, gives each clone a ZDO and network view by reflection, and then drives saddle
 * occupancy, a native AI update and rider placement updates through a fixed sequence of checks.
 * Each check throws on failure, so the first failure aborts the pass and is logged as a single
 * error. Static game and plugin state is saved first and restored in a finally, and every clone
 * and ZDO the pass creates is destroyed there. The second pass logs prefab, effect and particle
 * settings, briefly swaps static fields on the provider's tame manager to capture its heart
 * effect, and then runs a further regression inspection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace RenteNo;

internal static class Release036Diagnostics
{
    /// <summary>
    /// The saddle whose UpdateRiding result the Cutoff postfix overrides. It is null outside the AI
    /// check, so the postfix leaves every other saddle alone.
    /// </summary>
    private static Sadle aiCutoff;

    /// <summary>
    /// Harmony postfix on Sadle.UpdateRiding, with __instance and __result bound by parameter name.
    /// When the marked saddle is the instance, the result is forced to true. The AI check then
    /// expects UpdateAI to return true.
    /// </summary>
    private static void Cutoff(Sadle __instance, ref bool __result)
    {
        if (ReferenceEquals(aiCutoff, __instance))
        {
            __result = true;
        }
    }

    /// <summary>
    /// Control path. If the character's view is valid and locally owned, it runs the native
    /// CalculateHaveValidUser through OriginalRefresh and then returns the cached valid-user flag.
    /// A dormant saddle has no character, so GetCharacter() yields null and the GetComponent call
    /// throws NullReferenceException. Inspect expects and counts that exception.
    /// </summary>
    private static bool BeforeFix(Sadle saddle)
    {
        ZNetView view = saddle.GetCharacter().GetComponent<ZNetView>();
        // Unity's bool conversion treats a destroyed view the same as a missing one.
        if (view && view.IsValid() && view.IsOwner()) OriginalRefresh(saddle);
        return saddle.HaveValidUser();
    }

    /// <summary>
    /// Runs the checks in order under root. The counters and the lists of objects and ZDOs persist
    /// across both prefab iterations, and the finally uses them for cleanup.
    /// </summary>
    internal static void Inspect(Transform root)
    {
        int checks = 0, beforeFixNullCharacterControls = 0, riderUpdateCalls = 0;
        // Globals that the run overwrites. The finally puts these back whether the checks pass or
        // throw.
        bool readyPrevious = Plugin.ConfigReady, endingPrevious = PlacementLifecycle.Ending;
        PresetCatalog catalogPrevious = PresetLibrary.Server;
        Player localPrevious = Player.m_localPlayer;
        List<GameObject> objects = new List<GameObject>();
        List<ZDO> records = new List<ZDO>();
        ZNet net = ZNet.instance;
        // Private ZNet fields. m_instance is static, so it is read and written with a null target.
        FieldInfo netInstance = AccessTools.Field(typeof(ZNet), "m_instance");
        FieldInfo zdoManager = AccessTools.Field(typeof(ZNet), "m_zdoMan");
        FieldInfo characterId = AccessTools.Field(typeof(ZNet), "m_characterID");
        object zdoPrevious = zdoManager.GetValue(net);
        object characterPrevious = characterId.GetValue(net);
        // Throws with the reason on failure. The logged count is therefore the number of checks
        // that passed before the end or the first failure.
        void Check(bool condition, string reason)
        {
            if (!condition) throw new InvalidOperationException(reason);
            checks++;
        }
        // Instantiates under root without keeping world position and records the clone for
        // destruction in the finally.
        GameObject Clone(GameObject template, string name)
        {
            GameObject clone = UnityEngine.Object.Instantiate(template, root, false);
            clone.name = name; objects.Add(clone); return clone;
        }
        // Backs the clone with a new ZDO owned by this session, with health 500. It then points
        // the private m_nview of each Character, Tameable and BaseAI present at that view, so all
        // of them read the same ZDO.
        ZNetView Network(GameObject target)
        {
            ZNetView view = GetOrAdd<ZNetView>(target);
            ZDO zdo = ZDOMan.instance.CreateNewZDO(target.transform.position, target.name.GetStableHashCode());
            // The prefab hash is the stable hash of the clone name, which Clone set to the source
            // prefab's name, such as "Lox".
            records.Add(zdo); zdo.SetPrefab(target.name.GetStableHashCode()); zdo.SetOwner(ZDOMan.GetSessionID()); zdo.Set(ZDOVars.s_health, 500f);
            AccessTools.Field(typeof(ZNetView), "m_zdo").SetValue(view, zdo);
            foreach (Type type in new[] { typeof(Character), typeof(Tameable), typeof(BaseAI) })
            {
                Component component = target.GetComponent(type);
                if (component) AccessTools.Field(type, "m_nview").SetValue(component, view);
            }
            return view;
        }
        // The private Update is looked up once. Tick invokes it count times and adds each call to
        // riderUpdateCalls.
        MethodInfo update = AccessTools.Method(typeof(RiderPlacement), "Update");
        void Tick(RiderPlacement rider, int count)
        {
            for (int i = 0; i < count; i++) { update.Invoke(rider, Array.Empty<object>()); riderUpdateCalls++; }
        }
        // Private Sadle fields, used to stage occupancy states directly.
        FieldInfo character = AccessTools.Field(typeof(Sadle), "m_character");
        FieldInfo view2 = AccessTools.Field(typeof(Sadle), "m_nview");
        FieldInfo have = AccessTools.Field(typeof(Sadle), "m_haveValidUser");
        try
        {
            // Staged state: config ready, lifecycle not ending, an empty server catalog, no local
            // player, and ZNet's ZDO manager set to the live ZDOMan.
            Plugin.ConfigReady = true; PlacementLifecycle.Ending = false; PresetLibrary.Server = new PresetCatalog(); Player.m_localPlayer = null;
            zdoManager.SetValue(net, ZDOMan.instance);
            GameObject nativeLox = PrefabManager.Instance.GetPrefab("Lox");
            // The Lox prefab must carry a saddle, because the Bjorn iteration copies it from a
            // donor clone.
            Check(nativeLox && nativeLox.GetComponent<Tameable>().m_saddle, "Actual native Lox saddle available");
            // A null saddle must count as unoccupied.
            Check(!MountInteractions.Occupied(null), "Missing saddle is unoccupied");
            foreach (string source in new[] { "Lox", "Bjorn" })
            {
                GameObject go = Clone(PrefabManager.Instance.GetPrefab(source), source);
                Character animal = go.GetComponent<Character>();
                Tameable tame = GetOrAdd<Tameable>(go);
                if (source == "Bjorn")
                {
                    // The saddle of a donor Lox clone is copied beneath Bjorn's
                    // visual and wired up as its mount point.
                    GameObject donor = Clone(nativeLox, "Lox_saddle_donor_036"),
                        spawn = UnityEngine.Object.Instantiate(donor.GetComponent<Tameable>().m_saddle.gameObject, go.transform.Find("Visual"), false);
                    tame.m_saddle = spawn.GetComponent<Sadle>();
                    Transform mount = new GameObject("FixtureMountPoint036").transform;
                    mount.SetParent(go.transform.Find("Visual"), false); mount.localPosition = Vector3.up;
                    tame.m_saddle.m_attachPoint = mount;
                    // The provider's Mountable component is reused or added. Its private
                    // mountPoint and saddle fields are set to the new mount point and saddle copy.
                    Component pill = go.GetComponent(Providers.Mountable) ?? go.AddComponent(Providers.Mountable);
                    AccessTools.Field(Providers.Mountable, "mountPoint").SetValue(pill, mount.gameObject);
                    AccessTools.Field(Providers.Mountable, "saddle").SetValue(pill, spawn);
                }
                // Lox keeps its own prefab saddle, while Bjorn has the copy assigned above. A null
                // saddle aborts the whole run.
                Sadle saddle = tame.m_saddle ?? throw new InvalidOperationException(source + " missing native saddle");
                // The saddle comes from an inactive clone, so it is not enabled and has no
                // character yet.
                Check(!saddle.isActiveAndEnabled && !saddle.GetCharacter(), source + " dormant saddle has not initialized its native character");
                bool nullException = false;
                // Only a NullReferenceException counts as the expected outcome. Any other
                // exception escapes to the outer catch.
                try { BeforeFix(saddle); } catch (NullReferenceException) { nullException = true; beforeFixNullCharacterControls++; }
                Check(nullException, source + " pre-fix source control dereferences the missing native character");
                ZNetView view = Network(go);
                ZDO zdo = view.GetZDO();
                MonsterAI ai = go.GetComponent<MonsterAI>();
                Humanoid townFolk = go.GetComponent<Humanoid>();
                // The clone's BaseAI private references are supplied directly.
                foreach (var field in new[] { new { Name = "m_character", Value = (object)animal }, new { Name = "m_body", Value = (object)go.GetComponent<Rigidbody>() }, new { Name = "m_animator", Value = (object)go.GetComponent<ZSyncAnimation>() }, new { Name = "m_tamable", Value = (object)tame } })
                {
                    AccessTools.Field(typeof(BaseAI), field.Name).SetValue(ai, field.Value);
                }
                // Private AI state is set directly before the single UpdateAI call below.
                AccessTools.Field(typeof(BaseAI), "m_regenTimer").SetValue(ai, -10f);
                AccessTools.Field(typeof(BaseAI), "m_huntPlayer").SetValue(ai, false);
                AccessTools.Field(typeof(MonsterAI), "m_sleeping").SetValue(ai, false);
                ai.m_fallAsleepDistance = 0f;
                townFolk.m_aiCannotTargetOthers = true;
                // A separate Harmony instance is created per source. Its Id scopes both the
                // unpatch and the later check that no such postfix remains.
                var auditHarmony = new Harmony("Ellavex.Audit036.Cutoff");
                MethodInfo original = AccessTools.Method(typeof(Sadle), "UpdateRiding");
                try
                {
                    // The test-only cutoff is removed in the finally, so no
                    // permanent patch is left behind if the AI update throws.
                    aiCutoff = saddle;
                    auditHarmony.Patch(original, postfix: new HarmonyMethod(AccessTools.Method(typeof(Release036Diagnostics), "Cutoff")));
                    // A true result relies on the Cutoff postfix being active for this saddle.
                    Check(ai.UpdateAI(.05f), source + " native AI reaches its riding branch without an exception after the charge fix");
                    Check(!PlacementDiagnostics.TraceActive, source + " successful AI path releases its diagnostic references");
                }
                finally
                {
                    aiCutoff = null;
                    auditHarmony.Unpatch(original, HarmonyPatchType.Postfix, auditHarmony.Id);
                }
                // Runs after the unpatch, so this is the unforced native result for the dormant
                // saddle.
                Check(!saddle.UpdateRiding(.05f), source + " actual patched native riding call still ignores a dormant saddle");
                Check(Harmony.GetPatchInfo(original).Postfixes.All(patch => patch.owner != auditHarmony.Id), source + " test-only AI cutoff unpatched");
                // Bind returns null when no placement can be bound, which aborts the run.
                MountPlacement positioner = MountPlacement.Bind(animal) ?? throw new InvalidOperationException(source + " missing placement");
                Check(positioner.Ready(), source + " root network and geometry are valid despite dormant saddle");
                RiderPlacement rider = go.GetComponent<RiderPlacement>() ?? throw new InvalidOperationException(source + " missing rider component");
                Check(rider.gameObject == go, source + " rider component bound on this instance");
                Check(!MountInteractions.Occupied(saddle) && rider.Applied() == null, source + " pending saddle is unoccupied without a personal preset");
                // An unchanged DataRevision after 100 updates means none of them wrote to the ZDO.
                uint before = zdo.DataRevision; Tick(rider, 100);
                Check(zdo.DataRevision == before, source + " 100 pending-saddle updates neither throw nor repeatedly write an empty lease");
                // Seeds two unrelated keys together with the three rider lease keys. One update
                // must zero only the lease keys, and the unrelated keys are verified after cleanup
                // further down.
                zdo.Set("zf_fixture_genetics", "retained"); zdo.Set("zf_growth_start_v1", 98765L); zdo.Set("zf_rider_user_v2", ZDOMan.GetSessionID());
                zdo.Set("zf_rider_stamp_v2", 321L); zdo.Set("zf_rider_preset_v2", "obsolete temporary data");
                Tick(rider, 1); Check(zdo.GetLong("zf_rider_user_v2", 0L) == 0L && zdo.GetLong("zf_rider_stamp_v2", 0L) == 0L && zdo.GetString("zf_rider_preset_v2", "") == "", source + " pending saddle clears only the temporary rider lease");
                // A second batch of 100 updates must leave the cleared lease untouched.
                before = zdo.DataRevision; Tick(rider, 100); Check(zdo.DataRevision == before, source + " repeated cleanup has no additional data revisions");

                // An isolated native occupancy vertical. These calls execute the
                // actual Sadle methods.
                character.SetValue(saddle, animal); view2.SetValue(saddle, view);
                // These private fields are filled in directly, so the saddle's native refresh code
                // can run on this clone.
                AccessTools.Field(typeof(Sadle), "m_tambable").SetValue(saddle, tame);
                AccessTools.Field(typeof(Sadle), "m_monsterAI").SetValue(saddle, go.GetComponent<MonsterAI>());
                Check(!MountInteractions.Occupied(saddle), source + " initialized owner with no user stays unoccupied");
                // A player ZDO at the saddle's position becomes ZNet's character, and its user id
                // is written as the saddle's user. Native refresh should then report the saddle as
                // occupied.
                ZDO player = ZDOMan.instance.CreateNewZDO(saddle.transform.position, "Player".GetStableHashCode()); records.Add(player);
                characterId.SetValue(net, player.m_uid);
                zdo.Set(ZDOVars.s_user, player.m_uid.UserID);
                Check(MountInteractions.Occupied(saddle) && saddle.HaveValidUser(), source + " actual native owner refresh recognizes a nearby player ZDO");
                Check(BeforeFix(saddle), source + " initialized positive control retains previous owner behavior");
                // Moves the player 100 units to the right, which must put it out of range for the
                // refresh.
                player.SetPosition(saddle.transform.position + Vector3.right * 100f);
                Check(!MountInteractions.Occupied(saddle) && !saddle.HaveValidUser(), source + " actual native owner refresh rejects an out-of-range player ZDO");
                // With a foreign owner id, occupancy must follow the cached m_haveValidUser flag
                // in both directions.
                zdo.SetOwner(ZDOMan.GetSessionID() + 1L); have.SetValue(saddle, true);
                Check(MountInteractions.Occupied(saddle), source + " remote owner retains native cached occupied state");
                have.SetValue(saddle, false);
                Check(!MountInteractions.Occupied(saddle), source + " remote cached unoccupied state retained");
                // Local ownership and an empty user are restored, but the cached flag is set true.
                // The false result expected next therefore cannot come from the cached flag.
                zdo.SetOwner(ZDOMan.GetSessionID()); zdo.Set(ZDOVars.s_user, 0L); have.SetValue(saddle, true);
                // Clearing the static ZNet instance stands for an ended session. It is restored
                // after one rider update.
                netInstance.SetValue(null, null);
                Check(!MountInteractions.Occupied(saddle), source + " ended network session does not run native occupancy refresh");
                Tick(rider, 1); netInstance.SetValue(null, net);
                // With the saddle's private view null, the result must be unoccupied without
                // throwing.
                view2.SetValue(saddle, null); Check(!MountInteractions.Occupied(saddle), source + " native refresh handles its missing private view");
                view2.SetValue(saddle, view); have.SetValue(saddle, true);
                // With the root view's ZDO removed, the result must be unoccupied. The ZDO is
                // restored after one rider update.
                AccessTools.Field(typeof(ZNetView), "m_zdo").SetValue(view, null);
                Check(!MountInteractions.Occupied(saddle), source + " unavailable root ZDO is unoccupied");
                Tick(rider, 1);
                AccessTools.Field(typeof(ZNetView), "m_zdo").SetValue(view, zdo);
                // The saddle is given a Humanoid that is then destroyed. The field still holds a
                // reference that Unity compares equal to null but that is not a C# null.
                GameObject ghost = new GameObject("ZF_036_detached_character"); ghost.SetActive(false); ghost.transform.SetParent(root, false); objects.Add(ghost);
                Humanoid detached = ghost.AddComponent<Humanoid>(); character.SetValue(saddle, detached);
                UnityEngine.Object.DestroyImmediate(detached);
                Check(!MountInteractions.Occupied(saddle), source + " Unity-destroyed saddle character is harmless");
                Tick(rider, 1); character.SetValue(saddle, animal);
                // One update runs while the lifecycle reports ending, and then the flag is cleared
                // again.
                PlacementLifecycle.Ending = true;
                Tick(rider, 1); PlacementLifecycle.Ending = false;
                Check(zdo.GetString("zf_fixture_genetics", "") == "retained" && zdo.GetLong("zf_growth_start_v1", 0L) == 98765L, source + " cleanup retains genetic/growth records");
                // The view is destroyed first and the saddle object last. The next iteration
                // builds all of its own objects fresh.
                UnityEngine.Object.DestroyImmediate(view);
                Check(!MountInteractions.Occupied(saddle), source + " Unity-destroyed root view is harmless");
                Tick(rider, 1);
                UnityEngine.Object.DestroyImmediate(saddle.gameObject);
                Check(!MountInteractions.Occupied(saddle), source + " Unity-destroyed saddle is harmless");
                Tick(rider, 1);
            }

            // A fresh native Lox for the early-return and exception paths.
            GameObject nativeLoxForAge = Clone(nativeLox, "Lox");
            ZNetView idleView = Network(nativeLoxForAge);
            MonsterAI idleAI = nativeLoxForAge.GetComponent<MonsterAI>();
            // With no ZDO, UpdateAI is expected to return false early.
            AccessTools.Field(typeof(ZNetView), "m_zdo").SetValue(idleView, null);
            Check(!idleAI.UpdateAI(.05f) && !PlacementDiagnostics.TraceActive, "Normal native early return leaves no diagnostic instance reference");
            // With the AI's view nulled, UpdateAI must throw NullReferenceException. The
            // diagnostics must also have recorded the failing phase and left no trace reference
            // behind.
            AccessTools.Field(typeof(BaseAI), "m_nview").SetValue(idleAI, null);
            bool references = false; try { idleAI.UpdateAI(.05f); } catch (NullReferenceException) { references = true; }
            Check(references && PlacementDiagnostics.LastFailurePhase == "call BaseAI.UpdateAI", "Diagnostic identifies the native failing call without swallowing its exception");
            Check(!PlacementDiagnostics.TraceActive, "Exception exit leaves no diagnostic instance reference");
            // Reached only if every check passed. It logs the counters with a fixed description of
            // what was and was not exercised.
            Plugin.Info(string.Format("ISOLATED 036 {0} native occupancy checks passed; beforeFixNullCharacterControls={1} riderUpdateCalls={2}. Actual inactive Lox/Bjorn rigs, native owner refresh and Unity destruction; Awake fields, player presence and session transitions simulated. No loaded-world riding, Rowan movement reproduction or two-client qualification.", checks, beforeFixNullCharacterControls, riderUpdateCalls));
        }
        catch (Exception exception) { Plugin.Error("ISOLATED 036 FAILED " + exception); }
        finally
        {
            // ZNet fields are restored first. Ending is forced false while objects and ZDOs are
            // destroyed and then set back to its saved value below.
            netInstance.SetValue(null, net); zdoManager.SetValue(net, zdoPrevious); characterId.SetValue(net, characterPrevious);
            PlacementLifecycle.Ending = false;
            // Objects destroyed earlier in the run compare false here and are skipped.
            foreach (GameObject target in objects) if (target) UnityEngine.Object.DestroyImmediate(target);
            // Test ZDOs are destroyed through the manager so none outlive the run.
            foreach (ZDO record in records) { record.SetOwner(ZDOMan.GetSessionID()); ZDOMan.instance.DestroyZDO(record); }
            // The remaining saved globals are restored last, after all test objects and ZDOs are
            // gone.
            Player.m_localPlayer = localPrevious; Plugin.ConfigReady = readyPrevious; PlacementLifecycle.Ending = endingPrevious; PresetLibrary.Server = catalogPrevious;
        }
    }

    /// <summary>
    /// Open delegate to the private CalculateHaveValidUser, invoked with a saddle as its instance.
    /// It is used only by BeforeFix.
    /// </summary>
    private static readonly Action<Sadle> OriginalRefresh = AccessTools.MethodDelegate<Action<Sadle>>(AccessTools.Method(typeof(Sadle), "CalculateHaveValidUser"), null, true);
    /// <summary>
    /// Returns the existing component of type T, or adds one if the object has none.
    /// </summary>
    internal static T GetOrAdd<T>(GameObject go) where T : Component { return go.GetComponent<T>() ? go.GetComponent<T>() : go.AddComponent<T>(); }
}

internal static class Release037Diagnostics
{
    /// <summary>
    /// Logs prefab and effect settings, inspects the provider's heart effect with its static fields
    /// temporarily swapped, and then runs the regression inspection.
    /// </summary>
    internal static void Inspect(Transform root)
    {
        // Prefabs that are not registered are skipped without logging.
        foreach (string name in new[] { "Boar", "Wolf", "Lox", "Bjorn", "Greyling", "Greydwarf", "Hare" })
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(name);
            if (!prefab) continue;
            Tameable tame = prefab.GetComponent<Tameable>();
            CapsuleCollider body = prefab.GetComponent<CapsuleCollider>();
            // Example: a capsule with center (0,1,0), height 2 and radius 0.5 logs "(0.0, 1.0,
            // 0.0) height=2 radius=0.5".
            string bodyShape = body ? body.center + " height=" + body.height + " radius=" + body.radius : "absent";
            string soothe = tame ? Describe(tame.m_sootheEffect) : "absent";
            string pet = tame ? Describe(tame.m_petEffect) : "absent";
            Plugin.Info(string.Format("AUDIT037 PREFAB {0} tame={1} scale={2} capsule={3} soothe={4} pet={5}", name, tame != null, prefab.transform.localScale, bodyShape, soothe, pet));
        }
        GameObject boar = PrefabManager.Instance.GetPrefab("Boar");
        // Lists every soothe effect prefab on Boar and each of its particle systems, including
        // inactive ones.
        foreach (EffectList.EffectData data in boar.GetComponent<Tameable>().m_sootheEffect.m_effectPrefabs)
        {
            GameObject prefab = data.m_prefab;
            ZNetView net = prefab.GetComponent<ZNetView>();
            // registered is true only when the manager returns this very prefab object for its
            // name.
            Plugin.Info(string.Format("AUDIT037 NATIVE FX {0} scale={1} net={2} active={3} registered={4}", prefab.name, prefab.transform.localScale, net != null, prefab.activeSelf, PrefabManager.Instance.GetPrefab(prefab.name) == prefab));
            foreach (ParticleSystem particles in prefab.GetComponentsInChildren<ParticleSystem>(true))
            {
                Plugin.Info(string.Format("AUDIT037 PARTICLES {0} active={1} position={2} scale={3} shape={4} radius={5} size={6} scaling={7}",
                    particles.name, particles.gameObject.activeSelf, particles.transform.localPosition, particles.transform.localScale,
                    particles.shape.shapeType, particles.shape.radius, particles.main.startSize.constant, particles.main.scalingMode));
            }
        }

        // The tame manager's static wtame and heartEffectGO are swapped and then restored in the
        // finally.
        Type manager = Providers.TameManager;
        FieldInfo wtame = AccessTools.Field(manager, "wtame"), heart = AccessTools.Field(manager, "heartEffectGO");
        object priorWtame = wtame.GetValue(null), priorHeart = heart.GetValue(null);
        GameObject template = null, spawned = null, clone = null;
        try
        {
            Tameable nativeWolf = PrefabManager.Instance.GetPrefab("Wolf").GetComponent<Tameable>();
            wtame.SetValue(null, nativeWolf);
            // Snapshot of every transform, inactive ones included. The object created by
            // createHeartEffect is then found as the first new transform with no parent.
            Transform[] before = UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            ProviderProbe.createHeartEffect(); template = (GameObject)heart.GetValue(null);
            spawned = UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                .FirstOrDefault(p => !before.Contains(p) && p.parent == null)?.gameObject;
            // The template is cloned under root so the log can compare the template's active state
            // with the clone's.
            clone = UnityEngine.Object.Instantiate(template, root, false);
            Plugin.Info(string.Format("AUDIT037 LMTY HEART templateActive={0} instanceActive={1} particles={2} net={3}", template.activeSelf, clone.activeSelf, clone.GetComponentsInChildren<ParticleSystem>(true).Length, clone.GetComponent<ZNetView>() != null));
        }
        finally
        {
            // The static fields are restored before the template, the clone and the detected root
            // object are destroyed.
            wtame.SetValue(null, priorWtame); heart.SetValue(null, priorHeart);
            if (clone) UnityEngine.Object.DestroyImmediate(clone);
            if (template) UnityEngine.Object.DestroyImmediate(template);
            if (spawned) UnityEngine.Object.DestroyImmediate(spawned);
        }

        // Runs after the finally, so it starts with the manager's fields already restored.
        Release037Regression.Inspect(root);
    }

    /// <summary>
    /// Formats each entry as name:active=...:enabled=... and joins the entries with ";". For
    /// example, an active, enabled prefab "fx" gives "fx:active=True:enabled=True". A null entry
    /// gives "null" and an entry without a prefab gives "missing". A null list, or a list with no
    /// prefab array, gives "null".
    /// </summary>
    internal static string Describe(EffectList list)
    {
        return list == null || list.m_effectPrefabs == null ? "null" : string.Join(";", list.m_effectPrefabs.Select(e => e == null ? "null" : e.m_prefab ? e.m_prefab.name + ":active=" + e.m_prefab.activeSelf + ":enabled=" + e.m_enabled : "missing"));
    }
}
