/*
 * Runs a chain of self-checks over mount placement, rider leases, saddle styles and RPC
 * registration, using clones of native creature prefabs parented under a given root, and logs
 * either the number of passed checks or the first failing reason. Inspect saves three global
 * settings, overrides them for the run, and restores them in its outer finally, which also
 * destroys every cloned GameObject and every ZDO it created. Check throws on the first false
 * condition, so the remaining checks are skipped and the catch logs the failure. Clone, View and
 * Go are the helpers that create objects, attach fresh ZDOs and fetch or add components.
 */
using HarmonyLib;
using Jotunn.Managers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace RenteNo
{
    internal static class Release032Diagnostics
    {
        /// <summary>
        /// Every object created here hangs under root and is recorded for cleanup. Checks run in a
        /// fixed order because later ones depend on the state that earlier ones leave, for example
        /// a placement that was released and then bound again.
        /// </summary>
        internal static void Inspect(Transform root)
        {
            // Incremented by Check only when a condition holds, and read only by the final success
            // log.
            int checks = 0;
            // Global values saved here are written back in the outer finally, so the run leaves
            // the plugin's configuration, ending flag and server presets as it found them.
            var oldConfig = Plugin.ConfigReady;
            var oldEnding = PlacementLifecycle.Ending;
            var oldPresets = PresetLibrary.Server;
            // Clone adds to objects and View adds to records. The outer finally walks both lists,
            // including anything created before a failing Check.
            var objects = new List<GameObject>();
            var records = new List<ZDO>();
            // LateUpdate is fetched once and invoked directly later to simulate a frame after
            // network loss and after death.
            var late = AccessTools.Method(typeof(MountPlacement), "LateUpdate");
            try
            {
                // Config is marked ready, the ending flag is cleared and the preset catalog starts
                // empty, so saved server presets cannot change any outcome.
                Plugin.ConfigReady = true;
                PlacementLifecycle.Ending = false;
                PresetLibrary.Server = new PresetCatalog();
                var lox = PrefabManager.Instance.GetPrefab("Lox");
                // Uses Unity's boolean conversion, so this passes only when the prefab exists and
                // its Tameable has a saddle assigned.
                Check(lox && lox.GetComponent<Tameable>().m_saddle, "Actual native Lox saddle exists", ref checks);
                var seed = PrefabManager.Instance.GetPrefab("AncientSeed");
                Check(seed && seed.GetComponent<ItemDrop>(), "Actual native ancient seed item exists", ref checks);
                // A separate ObjectDB holding only the seed lets item lookup be checked without
                // touching the live database.
                var databaseObject = new GameObject("ZF_032_food_database");
                databaseObject.transform.SetParent(root, false);
                objects.Add(databaseObject);
                var database = databaseObject.AddComponent<ObjectDB>();
                database.m_items.Add(seed);
                // UpdateRegisters is invoked through reflection to rebuild the lookup tables after
                // the direct list edit; GetItemPrefab on the next line relies on that rebuild.
                AccessTools.Method(typeof(ObjectDB), "UpdateRegisters").Invoke(database, []);
                Check(database.GetItemPrefab("AncientSeed") == seed, "Native item registration resolves the actual seed in an isolated database", ref checks);
                // Policy.LimitList runs on an empty dictionary. The loop below indexes it by
                // Greyling and Greydwarf, so a missing entry throws KeyNotFoundException, which
                // the outer catch logs as a failure.
                var sources = new Dictionary<string, LetMeTameYou.LetMeTameYou.TameConfig>();
                Policy.LimitList(sources);
                Check(!sources.ContainsKey("Greydwarf_Elite")
                    && !sources.ContainsKey("Greydwarf_Shaman"), "Ancient seed addition does not expand tameable species", ref checks);
                // Net time is pinned to 1200 seconds so the feeding timestamp has a known value.
                // The inner finally puts the old value back even if a check throws.
                var field = AccessTools.Field(typeof(ZNet), "m_netTime");
                object oldNetTime = field.GetValue(ZNet.instance);
                try
                {
                    field.SetValue(ZNet.instance, 1200.0);
                    foreach (string species in new[] { "Greyling", "Greydwarf" })
                    {
                        var definition = sources[species];
                        // consumeItems is a comma-separated list split without trimming, so
                        // entries must match exactly; "AncientSeed,Dandelion" yields two items and
                        // would pass the diet check.
                        var diet = definition.consumeItems.Split(',');
                        Check(diet.Contains("AncientSeed") && diet.Contains("Dandelion") && !diet.Contains("Resin"),
                            $"{species} seed/dandelion diet excludes resin", ref checks);
                        // Requires breeding off, a fed duration of exactly 600 seconds, and a
                        // taming time equal to the configured value for that species.
                        Check(!definition.procreation && definition.fedDuration == 600f
                            && definition.tamingTime == (species == "Greyling" ? Plugin.GreylingTime.Value : Plugin.GreydwarfTime.Value),
                            $"{species} feeding duration, tame budget and breeding rules preserved", ref checks);
                        // Each clone gets a new ZDO from View before the native feeding callback
                        // runs, because the callback writes its timestamp there.
                        var go = Clone(PrefabManager.Instance.GetPrefab(species), species, root, objects);
                        var tame = Go<Tameable>(go);
                        var view = View(go, records);
                        // The definition's fed duration and the Character reference are copied
                        // onto the clone, the latter through reflection, before OnConsumedItem is
                        // invoked with the seed.
                        tame.m_fedDuration = definition.fedDuration;
                        AccessTools.Field(typeof(Tameable), "m_character")
                            .SetValue(tame, go.GetComponent<Character>());
                        AccessTools.Method(typeof(Tameable), "OnConsumedItem").Invoke(tame, [seed.GetComponent<ItemDrop>()]);
                        // With net time at 1200 seconds, the stored last-feeding value must equal
                        // those ticks, and the creature is not hungry because it was fed within
                        // the 600-second window.
                        Check(view.GetZDO().GetLong(ZDOVars.s_tameLastFeeding) == ZNet.instance.GetTime().Ticks
                            && !tame.IsHungry(), $"{species} native ancient-seed callback refreshes feeding timer", ref checks);
                    }
                }
                finally { field.SetValue(ZNet.instance, oldNetTime); }
                // Lox uses its native saddle. Bjorn has none, so it borrows one from a Lox clone.
                foreach (string species in new[] { "Lox", "Bjorn" })
                {
                    var go = Clone(PrefabManager.Instance.GetPrefab(species), species, root, objects);
                    var character = go.GetComponent<Character>();
                    var tame = Go<Tameable>(go);
                    if (species == "Bjorn")
                    {
                        // The donor Lox clone is recorded for cleanup, and a copy of its saddle
                        // object is placed under Bjorn's Visual child.
                        var donor = UnityEngine.Object.Instantiate(Clone(lox, "Lox_saddle_donor", root, objects).GetComponent<Tameable>().m_saddle.gameObject, go.transform.Find("Visual"), false);
                        tame.m_saddle = donor.GetComponent<Sadle>();
                        // A new attach point one unit above Visual becomes both the saddle's
                        // attach point and the Mountable mount point, and the Mountable's saddle
                        // field is set through reflection.
                        var socket = new GameObject("FixtureMountPoint").transform;
                        socket.SetParent(go.transform.Find("Visual"), false);
                        socket.localPosition = Vector3.up;
                        tame.m_saddle.m_attachPoint = socket;
                        var mount = Go<MountUp.Mountable>(go);
                        mount.mountPoint = tame.m_saddle.m_attachPoint.gameObject;
                        AccessTools.Field(typeof(MountUp.Mountable), "saddle").SetValue(mount, donor);
                    }
                    // The ZDO is attached before Bind so the placement and rider components find a
                    // network view.
                    var view = View(go, records);
                    // Bind returns null for unsupported creatures. The throw turns that case into
                    // a logged failure instead of a later null dereference.
                    var p = MountPlacement.Bind(character) ?? throw new InvalidOperationException("Missing placement");
                    Check(p.Ready(), $"{species} initialization with real rig/saddle hierarchy", ref checks);
                    var rider = go.GetComponent<RiderPlacement>() ?? throw new InvalidOperationException("Missing rider component");
                    Check(rider.Applied() is null, $"{species} valid unoccupied mount has no personal preset", ref checks);
                    // The number of RPC entries is recorded before 50 more Bind calls. An equal
                    // count afterwards shows that repeated binding replaces registrations instead
                    // of adding new ones.
                    int functions = ((IDictionary)AccessTools.Field(typeof(ZNetView), "m_functions").GetValue(view)).Count;
                    for (int i = 0; i < 50; i++)
                    {
                        RiderPlacement.Bind(p);
                        rider.Applied();
                    }
                    Check(functions == ((IDictionary)AccessTools.Field(typeof(ZNetView), "m_functions").GetValue(view)).Count, $"{species} repeated Bind does not duplicate RPC registrations", ref checks);
                    // Native local TRS of model and seat, renderer enabled flags, and skin bones,
                    // root bones and offscreen flags are snapshotted here; Assert compares against
                    // them after each teardown path.
                    var model = p.Model; var seat = p.Seat; var parent = seat.parent;
                    Vector3 mp=model.localPosition, sp=seat.localPosition;
                    Quaternion mr=model.localRotation, sr=seat.localRotation;
                    Vector3 ms=model.localScale, ss=seat.localScale;
                    var renderers = model.GetComponentsInChildren<Renderer>(true); var visible=renderers.Select(r=>r.enabled).ToArray();
                    var skins = model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                    var bones = skins.Select(r=>r.bones).ToArray(); var roots=skins.Select(r=>r.rootBone).ToArray(); var off=skins.Select(r=>r.updateWhenOffscreen).ToArray();
                    // The preset starts from the native capture with small offsets and a
                    // non-uniform scale, so the check after ApplyPreview can detect the change by
                    // comparing scales.
                    var preset = p.CaptureNative(); preset.Enabled = true; preset.Position += new Vector3(.17f,.12f,.03f); preset.Seat += Vector3.up*.1f; preset.Scale=new Vector3(1.1f,.92f,1.07f);
                    // The preview is stored under the placement's instance id before Apply. Assert
                    // later requires that key to be gone after cleanup.
                    void ApplyPreview(){MountPlacement.Previews[p.GetInstanceID()]=preset;p.Apply();}
                    // The out stamp is used as the lease time below; the return value is not
                    // checked.
                    ServerClock.TryLeaseNow(out long stamp);
                    var flag = AccessTools.Field(typeof(Sadle), "m_haveValidUser");
                    var zdo = view.GetZDO(); long user=ZDOMan.GetSessionID();
                    // Simulates an occupied saddle: the valid-user flag is set, the ZDO user is
                    // this session, and the lease keys carry this session, the current stamp and a
                    // JSON preset.
                    flag.SetValue(tame.m_saddle,true); zdo.Set(ZDOVars.s_user,user); zdo.Set("zf_rider_user_v2",user); zdo.Set("zf_rider_stamp_v2",stamp); zdo.Set("zf_rider_preset_v2",PresetJson.ToJson(PresetLibrary.Record(species,preset,"Fixture rider")));
                    Check(rider.Applied()?.Same(preset)==true, $"{species} occupied lease supplies valid personalized placement", ref checks);
                    // A user id one higher than this session must be rejected.
                    zdo.Set("zf_rider_user_v2",user+1); Check(rider.Applied() is null, $"{species} wrong rider lease is rejected", ref checks);
                    // Moving the stamp back by 10000 must make the lease count as expired.
                    zdo.Set("zf_rider_user_v2",user); zdo.Set("zf_rider_stamp_v2",stamp-10000); Check(rider.Applied() is null, $"{species} expired lease is rejected", ref checks);
                    // With the valid-user flag cleared, Applied must return null and leave the
                    // preset key empty.
                    flag.SetValue(tame.m_saddle,false); Check(rider.Applied() is null && zdo.GetString("zf_rider_preset_v2","")=="", $"{species} dismount clears personalized data", ref checks);
                    // Keys that the placement does not own are written here and checked after all
                    // cleanup near the end of the loop.
                    zdo.Set("zf_fixture_genetics","retained"); zdo.Set("zf_growth_start_v1",98765L);
                    // Six checks per cleanup path, using tolerances of 0.0001 units for position
                    // and 0.001 degrees for rotation, and exact equality for scale.
                    void Assert(string label)
                    {
                        Check(Vector3.Distance(model.localPosition,mp)<.0001f && Quaternion.Angle(model.localRotation,mr)<.001f && model.localScale==ms, $"{species} model restored {label}", ref checks);
                        Check(seat.parent==parent && Vector3.Distance(seat.localPosition,sp)<.0001f && Quaternion.Angle(seat.localRotation,sr)<.001f && seat.localScale==ss, $"{species} seat hierarchy/TRS restored {label}", ref checks);
                        Check(!MountPlacement.Previews.ContainsKey(p.GetInstanceID())&&!PlacementLifecycle.Bound.Contains(p), $"{species} no preview/lifetime retention {label}", ref checks);
                        Check(!SaddleTarget.Targets.Any(t=>t && t.Placement==p), $"{species} no hover target retention {label}", ref checks);
                        Check(skins.Select((r,i)=>r.bones.SequenceEqual(bones[i])&&r.rootBone==roots[i]&&r.updateWhenOffscreen==off[i]).All(x=>x),$"{species} native skin restored {label}", ref checks);
                        Check(renderers.Select((r,i)=>r.enabled==visible[i]).All(x=>x),$"{species} native visibility restored {label}", ref checks);
                    }
                    ApplyPreview();
                    Check(model.localScale!=ms, $"{species} actual customization applied before cleanup", ref checks);
                    // The component is disabled and OnDisable is also invoked through reflection
                    // before the restore checks.
                    p.enabled = false;
                    AccessTools.Method(typeof(MountPlacement), "OnDisable").Invoke(p, []);
                    Assert("disable/unload callback");
                    p.enabled = true;
                    Check(p.Ready(), $"{species} rebind after unload", ref checks);
                    ApplyPreview();
                    // Writes a stale lease with no valid saddle user. Applied must reject it and
                    // reset only the lease user to 0.
                    zdo.Set("zf_rider_user_v2",42L);
                    zdo.Set("zf_rider_preset_v2","stale");
                    zdo.Set("zf_rider_stamp_v2",100L);
                    Check(rider.Applied() is null && zdo.GetLong("zf_rider_user_v2")==0L,
                        $"{species} dismount clears only temporary rider lease", ref checks);
                    // With the lease already empty, 100 calls to Applied must leave DataRevision
                    // unchanged, which means no ZDO write happens on each call.
                    zdo.Set("zf_rider_preset_v2","");
                    uint revision = zdo.DataRevision;
                    for (int i = 0; i < 100; i++) rider.Applied();
                    Check(zdo.DataRevision == revision,
                        $"{species} unoccupied frames do not write empty lease repeatedly", ref checks);
                    p.Release(); Assert("dismount cleanup");
                    Check(p.Ready(),$"{species} rebind for teleport", ref checks); ApplyPreview();
                    // Moving the creature by a large offset and applying again must keep the model
                    // and seat positions finite.
                    go.transform.position += new Vector3(1200,300,-1000); p.Apply();
                    Check(SaddleGeometry.Finite(p.Model.position)&&SaddleGeometry.Finite(p.Seat.position),$"{species} simulated teleport retains finite transforms", ref checks);
                    // ResetZDO followed by one LateUpdate stands for losing the network object,
                    // and all native state must be restored.
                    view.ResetZDO(); late.Invoke(p,[]); Assert("network loss");
                    // A second ZDO is attached and recorded. The local zdo variable still refers
                    // to the first ZDO, which is the one checked for preserved data below.
                    View(go, records); Check(p.Ready(),$"{species} reconnect with fresh ZDO", ref checks); ApplyPreview();
                    // m_isDead is set through reflection. Ready must refuse, and LateUpdate must
                    // tear the placement down.
                    AccessTools.Field(typeof(Character),"m_isDead").SetValue(character,true); Check(!p.Ready(),$"{species} dead mount refuses geometry initialization", ref checks); late.Invoke(p,[]); Assert("death");
                    AccessTools.Field(typeof(Character),"m_isDead").SetValue(character,false); Check(p.Ready(),$"{species} rebind for scene end", ref checks); ApplyPreview();
                    // After End, Applied and Ready must both refuse. The ending flag is cleared by
                    // hand on the next line to stand for a new session.
                    PlacementLifecycle.End(); Assert("session end");
                    Check(rider.Applied() is null && !p.Ready(), $"{species} ending session cannot re-register/reapply", ref checks);
                    PlacementLifecycle.Ending = false; Check(p.Ready(), $"{species} new session can bind", ref checks);
                    p.Release();
                    // A null saddle must count as a waiting state, and restoring the same saddle
                    // must let Ready bind again.
                    var original = tame.m_saddle; tame.m_saddle=null; Check(rider.Applied()is null&&!p.Ready(),$"{species} missing saddle is a waiting state", ref checks);
                    tame.m_saddle=original; Check(p.Ready(),$"{species} saddle restored/rebound", ref checks);
                    // Showing the "nordic" style must disable every native renderer, and the
                    // Release on the next line must re-enable them, which Assert checks.
                    var appearance = model.GetComponent<SaddleStyleRenderer>(); appearance.Show(species,"nordic",model,null);
                    Check(appearance.NativeRenderers.Length>0 && appearance.NativeRenderers.All(r=>!r.enabled),$"{species} custom style actually hides native renderers", ref checks);
                    p.Release(); Assert("custom style release"); Check(p.Ready(),$"{species} rebind after style release", ref checks);
                    // The seat is moved into the model with its world pose kept. Releasing and
                    // binding again makes the placement capture this nested layout as native.
                    seat.SetParent(model,true); p.Release(); Check(p.Ready(),$"{species} capture a native seat inside model", ref checks);
                    var nestedLocalPosition=seat.localPosition; var nestedLocalRotation=seat.localRotation; var nestedLocalScale=seat.localScale;
                    // A non-uniform preset scale must lift the seat out of the model so the scale
                    // does not reach it, and Release must put it back with its nested TRS.
                    preset=p.CaptureNative(); preset.Enabled=true; preset.Scale=new Vector3(1.2f,.9f,1.1f); ApplyPreview();
                    Check(!seat.IsChildOf(model),$"{species} customization separates nested seat from model scale", ref checks);
                    p.Release(); Check(seat.parent==model&&Vector3.Distance(seat.localPosition,nestedLocalPosition)<.0001f&&Quaternion.Angle(seat.localRotation,nestedLocalRotation)<.001f&&seat.localScale==nestedLocalScale,$"{species} nested seat parent/TRS restored", ref checks);
                    // Seat parent and TRS are set back to the first snapshot so the checks that
                    // follow start from the original layout.
                    seat.SetParent(parent,false); seat.localPosition=sp; seat.localRotation=sr; seat.localScale=ss;
                    Check(p.Ready(),$"{species} fixture native hierarchy restored", ref checks);
                    // The clone copies the bound creature's components and gets its own ZDO. For
                    // Bjorn, the Mountable saddle field is set to the clone's own saddle before
                    // the check.
                    var clone = Clone(go, species, root, objects);
                    View(clone, records);
                    var clonedPlacement = clone.GetComponent<MountPlacement>();
                    if(species=="Bjorn")
                        AccessTools.Field(typeof(MountUp.Mountable),"saddle")
                            .SetValue(clone.GetComponent<MountUp.Mountable>(),clone.GetComponent<Tameable>().m_saddle.gameObject);
                    Check(clonedPlacement&&clonedPlacement.Ready()&&clone.GetComponent<RiderPlacement>().Applied()is null,
                        $"{species} inherited placement rebinds clone runtime references", ref checks);
                    StyledSaddleEquip.Bind(clone.GetComponent<Tameable>());
                    Check(clone.GetComponent<StyledSaddleEquip>()
                        && AccessTools.Field(typeof(StyledSaddleEquip),"view").GetValue(clone.GetComponent<StyledSaddleEquip>())
                            ==clone.GetComponent<ZNetView>(), $"{species} inherited style RPC binds new instance", ref checks);
                    // Destroying the clone's model must leave Ready false and Applied null without
                    // throwing.
                    UnityEngine.Object.DestroyImmediate(clonedPlacement.Model.gameObject);
                    Check(!clonedPlacement.Ready()&&clone.GetComponent<RiderPlacement>().Applied()is null,
                        $"{species} Unity-destroyed saddle is harmless", ref checks);
                    if (species == "Lox")
                    {
                        // Reset clears the counters. 1000 failures in the same frame must yield
                        // one report; then the next field is forced to -1 before each of 10 more
                        // failures, and the total must stop at 6.
                        PlacementDiagnostics.Reset();
                        for (int i = 0; i < 1000; i++)
                            PlacementDiagnostics.AIFailure(go.GetComponent<MonsterAI>(),
                                new NullReferenceException("Explicit diagnostic rate fixture"));
                        Check((int)AccessTools.Field(typeof(PlacementDiagnostics), "reports").GetValue(null)==1,
                            "1000 diagnostics in one frame produce one report", ref checks);
                        for (int i = 0; i < 10; i++)
                        {
                            AccessTools.Field(typeof(PlacementDiagnostics), "next").SetValue(null, -1f);
                            PlacementDiagnostics.AIFailure(go.GetComponent<MonsterAI>(),
                                new NullReferenceException("Explicit diagnostic cap fixture"));
                        }
                        Check((int)AccessTools.Field(typeof(PlacementDiagnostics), "reports").GetValue(null)==6,
                            "Diagnostics hard cap of six reports per session", ref checks);
                        PlacementDiagnostics.Reset();
                    }
                    // The live RPC map is read once, so removals made later are visible through
                    // the same reference.
                    var functionsMap = (IDictionary)AccessTools.Field(typeof(ZNetView), "m_functions").GetValue(view);
                    var riding = Go<MountRiding>(go);
                    // After 50 Initialize calls, both control callbacks must be present.
                    for (int i = 0; i < 50; i++)
                        AccessTools.Method(typeof(MountRiding), "Initialize").Invoke(riding, []);
                    Check(functionsMap.Contains("Ellavex_MountControls_v4".GetStableHashCode())
                        && functionsMap.Contains("Ellavex_MountActions_v1".GetStableHashCode()),
                        $"{species} control callbacks bind repeatedly without duplicates", ref checks);
                    // Releasing twice must not throw, and both callbacks must be absent
                    // afterwards.
                    riding.Release(); riding.Release();
                    Check(!functionsMap.Contains("Ellavex_MountControls_v4".GetStableHashCode())
                        && !functionsMap.Contains("Ellavex_MountActions_v1".GetStableHashCode()),
                        $"{species} control callbacks release idempotently", ref checks);
                    // Initialize on a live creature registers the controls. Once the creature is
                    // marked dead, Initialize must remove them.
                    AccessTools.Method(typeof(MountRiding), "Initialize").Invoke(riding, []);
                    AccessTools.Field(typeof(Character), "m_isDead").SetValue(character, true);
                    AccessTools.Method(typeof(MountRiding), "Initialize").Invoke(riding, []);
                    Check(!functionsMap.Contains("Ellavex_MountControls_v4".GetStableHashCode()),
                        $"{species} dead creature releases control callbacks", ref checks);
                    // Calling Context on the dead creature must drop the style callback as well.
                    AccessTools.Method(typeof(StyledSaddleEquip), "Context").Invoke(go.GetComponent<StyledSaddleEquip>(), []);
                    Check(!functionsMap.Contains("ZF_SaddleEquip_v1".GetStableHashCode()),
                        $"{species} dead creature releases style callbacks", ref checks);
                    AccessTools.Field(typeof(Character), "m_isDead").SetValue(character, false);
                    // After both releases, the placement and style callback keys must be absent
                    // from the map.
                    p.Release(); go.GetComponent<StyledSaddleEquip>().Release();
                    Check(!functionsMap.Contains("Ellavex_RiderPreset_v2".GetStableHashCode())
                        && !functionsMap.Contains("ZF_SaddleEquip_v1".GetStableHashCode()),
                        $"{species} placement/style RPC callbacks unregistered", ref checks);
                    // The keys written earlier must survive every cleanup path on the first ZDO.
                    Check(zdo.GetString("zf_fixture_genetics","")=="retained" && zdo.GetLong("zf_growth_start_v1",0)==98765,
                        $"{species} cleanup preserves genetic/growth data in original ZDO", ref checks);
                    // After the network view is destroyed, Applied must return null instead of
                    // throwing.
                    UnityEngine.Object.DestroyImmediate(view);
                    Check(rider.Applied()is null,$"{species} Unity-destroyed network view is harmless", ref checks);
                    // With the Visual hierarchy destroyed, Ready must stay false.
                    UnityEngine.Object.DestroyImmediate(go.transform.Find("Visual").gameObject);
                    Check(!p.Ready(),$"{species} destroyed skeleton/visual remains unbound", ref checks);
                    // Unity's boolean conversion makes a destroyed component compare false, so
                    // Bound must hold no such entry after the placement is destroyed.
                    var destroyedPlacement=p; UnityEngine.Object.DestroyImmediate(destroyedPlacement);
                    Check(!PlacementLifecycle.Bound.Any(x=>!x),$"{species} destroyed placement not retained", ref checks);
                }
                // For any species other than Lox and Bjorn, Bind must return null and add no
                // MountPlacement component.
                foreach(string species in new[]{"Wolf","Boar","Hare","Hen","Deer","Greyling","Greydwarf","Unbjorn"})
                {
                    var go=Clone(PrefabManager.Instance.GetPrefab(species),species,root,objects);
                    Check(MountPlacement.Bind(go.GetComponent<Character>())==null&&!go.GetComponent<MountPlacement>(),$"{species} native/unsupported placement scope unchanged", ref checks);
                }
                // The native Lox prefab itself must gain no placement, rider or riding controller
                // from any of the work above.
                Check(!lox.GetComponent<MountPlacement>()&&!lox.GetComponent<RiderPlacement>()
                    &&!PlacementLifecycle.Live(lox.GetComponent<Character>())
                    && MountRiding.Bind(lox.GetComponent<Character>())==null,
                    "Inactive native prefab stays free of runtime controllers", ref checks);

                // The Humanoid.Start postfix owned by RenteNo is what binds placements on live
                // spawned instances.
                bool hasLiveInstanceHook=Harmony.GetPatchInfo(AccessTools.Method(typeof(Humanoid),"Start")).Postfixes
                    .Any(patch=>patch.owner=="RenteNo" && patch.PatchMethod.DeclaringType==typeof(BindLiveMountPlacement));
                // Passes only if a postfix on Humanoid.Start is owned by the expected id and
                // declared in BindLiveMountPlacement.
                Check(hasLiveInstanceHook,"Native Humanoid override has live instance initialization hook", ref checks);
                // Logs which patches are attached to MonsterAI.UpdateAI; this is for information
                // only and is not a check.
                Plugin.Info("ISOLATED 032 PATCH INVENTORY MonsterAI.UpdateAI "+PlacementDiagnostics.Patches(AccessTools.Method(typeof(MonsterAI),"UpdateAI")));
                // Reached only when every Check passed, so the count is the total number of passed
                // checks.
                Plugin.Info($"ISOLATED 032 {checks} lifecycle checks passed: Lox and Bjorn rigs, repeated Bind, no rider, occupied/expired/wrong-rider lease, cleanup, restore transforms/skin/visibility, simulated teleport/network loss/reconnect/death/session, destroyed Unity objects and native species scope. Original 021 oracle runs in separate audit process. Menu-only fixtures; no actual world traversal, riding or multiplayer validation.");
            }
            catch(Exception e){Plugin.Error("ISOLATED 032 FAILED "+e);}
            finally
            {
                // The ending flag is cleared before cloned objects are destroyed, and then the
                // saved values are restored at the end of this block.
                PlacementLifecycle.Ending=false;
                // Skips entries that Unity already treats as destroyed.
                foreach(var go in objects) if(go)UnityEngine.Object.DestroyImmediate(go);
                // Fixture ZDOs are destroyed through the manager so their ids and keys do not outlive the test.
                foreach(var zdo in records)ZDOMan.instance.DestroyZDO(zdo);
                Plugin.ConfigReady=oldConfig; PlacementLifecycle.Ending=oldEnding; PresetLibrary.Server=oldPresets;
            }
        }
        /// <summary>
        /// Throws with the given reason on failure. The count goes up only on success, so it never
        /// counts a failed check.
        /// </summary>
        private static void Check(bool ok,string reason,ref int count){if(!ok)throw new InvalidOperationException(reason);count++;}
        /// <summary>
        /// Returns the existing component if Unity reports it alive, and otherwise adds a new one.
        /// </summary>
        internal static T Go<T>(GameObject go) where T:Component=>go.GetComponent<T>() ? go.GetComponent<T>() : go.AddComponent<T>();
        /// <summary>
        /// Creates a new ZDO for the object and injects it into the view and the creature
        /// components through reflection, returning the view.
        /// </summary>
        private static ZNetView View(GameObject go,List<ZDO> records)
        {
            var view = Go<ZNetView>(go);
            // The prefab hash comes from the object's name, which Clone sets to the species name.
            // The ZDO is owned by this session and starts at 500 health.
            var zdo = ZDOMan.instance.CreateNewZDO(Vector3.one * 1000001f, go.name.GetStableHashCode());
            records.Add(zdo); zdo.SetPrefab(go.name.GetStableHashCode()); zdo.SetOwner(ZDOMan.GetSessionID()); zdo.Set(ZDOVars.s_health, 500f);
            AccessTools.Field(typeof(ZNetView), "m_zdo").SetValue(view, zdo);
            // Each of the three component types is wired to the view only when the object has it;
            // a missing one is skipped.
            foreach (var type in new[] { typeof(Character), typeof(Tameable), typeof(BaseAI) })
            {
                var component = go.GetComponent(type);
                if (component) AccessTools.Field(type, "m_nview").SetValue(component, view);
            }
            return view;
        }
        /// <summary>
        /// Instantiates the template under root without keeping world position, renames the copy,
        /// and records it for destruction in the outer finally.
        /// </summary>
        private static GameObject Clone(GameObject template,string name,Transform root,List<GameObject> objects)
        {
            var copy = UnityEngine.Object.Instantiate(template, root, false);
            copy.name = name;
            objects.Add(copy);
            return copy;
        }
    }
}
