/*
 * Runs an in-game regression over the four prefabs named in motion_names. Each one is wired up as
 * a ridden mount without a real riding session, then MountRiding is driven through its private
 * ReceiveControls entry and Ride. The checks cover movement direction, aim, camera look
 * restoration, collision filtering, carrier geometry and marine diving. Inspect snapshots every
 * global table and config value it mutates before the try block and writes them back in finally,
 * so a failed check still leaves the game state as it found it. Check throws on the first failure,
 * so a count is only returned when every check passed. That count includes
 * MountedPhysics050Regression's, and the per-fixture result lines are saved as JSON.
 */
using System.Reflection;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using UnityEngine;
using Jotunn.Managers; using Jotunn.Utils;

namespace RenteNo;

internal static class Mounted050NativeRegression
{
    /// <summary>
    /// Saddles that the Activation prefix reports as active. Inspect adds each fixture's saddle and
    /// clears the set in its finally block.
    /// </summary>
    static readonly HashSet<Sadle> active = [];

    /// <summary>
    /// Harmony prefix on MountRiding.Active. For a saddle in the active set it sets __result to
    /// true and returns false, which skips the original. For any other saddle it returns true, so
    /// the original method runs unchanged.
    /// </summary>
    static bool Activation(Sadle saddle, ref bool __result)
    {
        if (!active.Contains(saddle)) return true;
        __result = true; return false;
    }

    /// <summary>
    /// Throws on the first failed condition, which aborts Inspect while its finally block still
    /// restores state. checks counts only conditions that passed.
    /// </summary>
    static void Check(bool valid, string message, ref int checks)
    {
        if (!valid) throw new InvalidOperationException(message);
        checks++;
    }

    /// <summary>
    /// Passes when the vectors are less than 0.004 apart. For example, (1,0,0) against
    /// (0.999,0,0.002) is about 0.0022 apart and passes. The label and both vectors form the
    /// failure message.
    /// </summary>
    static void Direction(Vector3 a, Vector3 b, string label, ref int checks)
    {
        bool valid = Vector3.Distance(a, b) < 0.004f;
        Check(valid, $"{label} {a} vs {b}", ref checks);
    }

    /// <summary>
    /// Writes a non-public field by name through Harmony's AccessTools, so fixtures can set engine
    /// state that has no public setter. value is the instance and data is the new field value.
    /// </summary>
    internal static void Set(object value, Type type, string name, object data)
    {
        AccessTools.Field(type, name).SetValue(value, data);
    }

    /// <summary>
    /// Invokes the private MountRiding.ReceiveControls as if a control message had arrived. sender
    /// defaults to the local player's user id and is followed by the move axes, facing, aim target
    /// and the fixed trailing arguments false and 0.2.
    /// </summary>
    static void Receive(Vector3 move, Vector3 facing, Vector3 target, MountRiding control, Player player, ref int checks, long? sender = null)
    {
        MethodInfo method = AccessTools.Method(typeof(MountRiding), "ReceiveControls");
        method.Invoke(control, [sender ?? player.GetZDOID().UserID, move, facing, target, false, 0.2f]);
    }

    /// <summary>
    /// actor maps a prefab name to a spawned Character. The result is cast to Humanoid and is
    /// expected to carry Tameable, ZNetView and MonsterAI components.
    /// </summary>
    internal static int Inspect(Func<string, Character> actor, ZNetScene scene)
    {
        int checks = 0;
        Player player = Player.m_localPlayer;

        // Copies are taken before any mutation, and finally rebuilds each table from them, which
        // also removes the prefabs added below.
        GameObject[] prefab_snapshot = scene.m_prefabs.ToArray();
        Dictionary<string, MountRule> custom_snapshot = new(MountUpSetup.customMounts);
        FieldInfo named_prefabs_field = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
        var named_prefabs = (Dictionary<int, GameObject>)named_prefabs_field.GetValue(scene);
        var named_snapshot = new Dictionary<int, GameObject>(named_prefabs);
        // The registry snapshot and the private records object are saved as references and
        // reassigned in finally, undoing the reflective Build call.
        MountRegistrySnapshot registry_snapshot = MountRegistry.Snapshot;
        FieldInfo records_field = AccessTools.Field(typeof(MountRegistry), "records");
        object records_snapshot = records_field.GetValue(null);
        // Each config value forced inside the try block is remembered here and written back in
        // finally.
        bool old_common = Plugin.CommonControls.Value;
        bool old_stable = MountedView.Stable.Value;
        string old_allow = MountRegistry.Allow.Value;
        string old_postures = AutomaticSaddles.Postures.Value;
        string old_controls = MountRegistry.ExternalControls.Value;
        List<GameObject> objects = [];
        List<string> results = [];
        // A Harmony instance with its own id, so UnpatchSelf removes only this prefix.
        Harmony patch = new("Ellavex.Mounted050.InactiveActivation");
        try
        {
            // Report every fixture saddle as active while the test runs.
            patch.Patch(AccessTools.Method(typeof(MountRiding), "Active"), prefix: new HarmonyMethod(AccessTools.Method(typeof(Mounted050NativeRegression), nameof(Activation))));
            // The checks depend on these settings: common controls, the stable view, every mount
            // allowed, empty posture overrides and external controls for the four fixtures.
            Plugin.CommonControls.Value = true;
            MountedView.Stable.Value = true;
            MountRegistry.Allow.Value = "*";
            AutomaticSaddles.Postures.Value = "{}";
            MountRegistry.ExternalControls.Value = "Eikthyr,Hatchling,Serpent,BonemawSerpent";
            string[] motion_names = ["Eikthyr", "Hatchling", "Serpent", "BonemawSerpent"];
            // Each prefab is registered in the scene list and in the hash-keyed named map, then
            // declared for automatic saddles. The Contains test avoids adding a duplicate list
            // entry.
            foreach (string name in motion_names)
            {
                GameObject motion_prefab = PrefabManager.Instance.GetPrefab(name);
                // Passing a GameObject as the condition uses Unity's implicit bool conversion, so
                // the check fails when the prefab is missing or destroyed.
                Check(motion_prefab, $"{name} actual prefab available", ref checks);
                if (!scene.m_prefabs.Contains(motion_prefab))
                    scene.m_prefabs.Add(motion_prefab);
                named_prefabs[name.GetStableHashCode()] = motion_prefab;
                AutomaticSaddles.Declare(motion_prefab);
            }
            Check(!AutomaticSaddles.Upright("Eikthyr") && AutomaticSaddles.Compatible("Eikthyr", "Ellavex_BjornSaddle"), "Eikthyr foreleg UpperArm/Hand does not classify a deer as biped", ref checks);
            Check(MountUpSetup.customMounts["Eikthyr"].customSaddle == "Ellavex_BjornSaddle", "new Eikthyr automatic declaration uses the Makeshift saddle", ref checks);
            Check(AutomaticSaddles.Compatible("Eikthyr", "Ellavex_BackCarrier"), "Eikthyr retains its previously accepted optional carrier equipment", ref checks);
            // Build is private and is invoked by reflection after the declarations, so the
            // effective registry includes the fixtures.
            MethodInfo build_registry = AccessTools.Method(typeof(MountRegistry), "Build");
            build_registry.Invoke(null, []);
            Check(motion_names.All(MountRegistry.Allowed), "motion fixtures register native prefab lookup before building the effective registry", ref checks);
            // For each fixture the saddle is bound and marked active, private Character references
            // are injected, and the local player is attached to the saddle so MountRiding sees a
            // valid rider.
            foreach (string name in motion_names) { Humanoid entity = (Humanoid)actor(name); ZNetView entity_view = entity.GetComponent<ZNetView>(); ZDO entity_zdo = entity_view.GetZDO(); Sadle saddle = entity.GetComponent<Tameable>().m_saddle; Check(saddle, $"{name} actual saddle binds", ref checks);
                active.Add(saddle);
                MonsterAI monster = entity.GetComponent<MonsterAI>(); Set(entity, typeof(Character), "m_body", entity.GetComponent<Rigidbody>());
                Set(entity, typeof(Character), "m_baseAI", monster);
                Set(entity, typeof(Character), "m_animator", entity.GetComponentInChildren<Animator>(true));
                Set(saddle, typeof(Sadle), "m_haveValidUser", true);
                // The ZDO user is the local player's id, which is also the default sender used by
                // Receive.
                entity_zdo.Set(ZDOVars.s_user, player.GetZDOID().UserID);
                Set(player, typeof(Player), "m_doodadController", saddle);
                Set(player, typeof(Player), "m_attached", true); Set(player, typeof(Player), "m_attachPoint", saddle.m_attachPoint);
                // A fresh MountRiding is added and its animal and view fields are set directly.
                MountRiding motion = entity.gameObject.AddComponent<MountRiding>();
                Set(motion, typeof(MountRiding), "animal", entity);
                Set(motion, typeof(MountRiding), "view", entity_view);

                if (MountedAquatics.Marine(entity))
                {
                    // Move the head away from its parent so head-relative steering
                    // has a turned pose to work from.
                    Transform fixture_head = entity.transform.Find("Visual").GetComponentsInChildren<Transform>(true).First(t => t.name == "Head");
                    fixture_head.position = fixture_head.parent.position + Vector3.right;
                }

                // The input moves forward with facing right and a target 0.1 m behind the entity.
                // The move direction must follow the facing (right) and not the close reticle,
                // while Aim from the entity position must still give a negative z.
                Receive(Vector3.forward, Vector3.right, entity.transform.position + Vector3.back * .1f, motion, player, ref checks);
                motion.Ride(saddle, .1f);
                Direction(entity.GetMoveDir(), Vector3.right, $"{name} nearby/behind reticle hit cannot reverse camera-relative movement", ref checks);
                Check(motion.Aim(entity.transform.position, out Vector3 direction) && direction.z < 0, $"{name} projectile target remains independent of locomotion heading", ref checks);
                // Zero axes must yield a zero move direction.
                Receive(Vector3.zero, Vector3.right, entity.transform.position + Vector3.forward * 5, motion, player, ref checks);
                motion.Ride(saddle, .1f);
                Direction(entity.GetMoveDir(), Vector3.zero, $"{name} released axes stop the native motor", ref checks);
                // A sender id one above the rider's id must be ignored, so the direction stays
                // zero.
                Receive(Vector3.forward, Vector3.forward, entity.transform.position + Vector3.forward * 5, motion, player, ref checks, player.GetZDOID().UserID + 1);
                motion.Ride(saddle, .1f);
                Direction(entity.GetMoveDir(), Vector3.zero, $"{name} unauthorized sender cannot move the animal", ref checks);
                // A NaN in the facing vector must be rejected rather than producing movement.
                Receive(Vector3.forward, new Vector3(float.NaN, 0, 1), entity.transform.position + Vector3.forward * 5, motion, player, ref checks);
                motion.Ride(saddle, .1f);
                Direction(entity.GetMoveDir(), Vector3.zero, $"{name} nonfinite heading is rejected", ref checks);

                // A look yaw of 37 and pitch of -21 define the expected eye rotation, applied yaw
                // first and then pitch. Each lean rotates the body and gives the eye a local
                // offset, yet the camera must still match that rotation within 0.1 degrees.
                Set(player, typeof(Character), "m_lookYaw", Quaternion.Euler(0, 37, 0));
                Set(player, typeof(Player), "m_lookPitch", -21f);
                Quaternion expected_eye = Quaternion.Euler(0, 37, 0) * Quaternion.Euler(-21, 0, 0);
                foreach (Vector3 lean in new[] { new Vector3(0, 0, 0), new Vector3(19, 11, -13), new Vector3(-27, 43, 22) })
                {
                    player.transform.rotation = Quaternion.Euler(lean); player.m_eye.localRotation = Quaternion.Euler(4, 9, 12);
                    Quaternion original_local = player.m_eye.localRotation;
                    // Prefix stores the eye state. Finalizer must hand back the same exception it
                    // receives and restore the eye's local rotation, which is compared with the
                    // value captured before Prefix.
                    MountedCameraLook.EyeState eye_state; MountedCameraLook.Prefix(out eye_state);
                    Check(Quaternion.Angle(player.m_eye.rotation, expected_eye) < .1f, $"{name} camera calculation receives the intended look under rider lean {lean}", ref checks);
                    Quaternion attachment = Quaternion.identity; Check(!MountedCameraUpright.Prefix(player, ref attachment) && Quaternion.Angle(attachment, expected_eye) < .1f, $"{name} attachment tilt cannot roll the camera", ref checks);
                    InvalidOperationException swallow = new("fixture"); Check(ReferenceEquals(MountedCameraLook.Finalizer(swallow, eye_state), swallow), "eye restoration never swallows an original exception", ref checks);
                    Check(Quaternion.Angle(player.m_eye.localRotation, original_local) < .1f, "camera restores the exact original local eye rotation", ref checks);
                }
                // While the player is attached, the debug-flight prefix returns false and the
                // original is skipped. After detaching at the end of the loop, the same prefix
                // must return true.
                Check(!AttachedDebugFlight.Prefix(player), "attached rider cannot run the conflicting native debug-flight motor", ref checks);
                // The first collider of the mount and of the player must not count as camera
                // obstacles, but a standalone box collider must. The box's object is listed for
                // destruction in finally.
                Collider mount_collider = entity.GetComponentsInChildren<Collider>(true).First(); Collider player_collider = player.GetComponentsInChildren<Collider>(true).First();
                Check(!MountedCameraCollision.Obstacle(mount_collider, player, entity) && !MountedCameraCollision.Obstacle(player_collider, player, entity), "camera collision filter excludes precisely the ridden body and rider", ref checks);
                GameObject obstacle = new("ZF_050_Obstacle"); objects.Add(obstacle);
                Check(MountedCameraCollision.Obstacle(obstacle.AddComponent<BoxCollider>(), player, entity), "camera obstruction filter retains real world geometry", ref checks);
                // With the carrier prefab stored in the ZDO, the model counts as a native carrier.
                // Changing the stored value to the saddle item must turn that off.
                if (name == "Eikthyr")
                {
                    MountPlacement fixture_placement = MountPlacement.Bind(entity); Check(fixture_placement && fixture_placement.Ready(), "Eikthyr placement resolves", ref checks); entity_zdo.Set("zf_equipped_saddle_prefab_v1", "Ellavex_BackCarrier"); Check(BackCarrier.NativeModel(name, fixture_placement.Model), "already equipped legacy Eikthyr carrier remains a carrier", ref checks);
                    // Reuses a renderer already on the model, otherwise adds one. Restore undoes
                    // the shown style before the ZDO value changes.
                    SaddleStyleRenderer fixture = fixture_placement.Model.GetComponent<SaddleStyleRenderer>() ?? fixture_placement.Model.gameObject.AddComponent<SaddleStyleRenderer>();
                    fixture.Show(name, "nordic", fixture_placement.Model, fixture_placement.Bone);
                    fixture.ConstructionFrame(fixture_placement);
                    // Keeping the original carrier style also retains the accepted
                    // backrest attachment socket, so legacy cargo remains usable.
                    Check(fixture.Cargo, "legacy Eikthyr carrier style retains its backrest cargo socket", ref checks);
                    fixture.Restore();
                    entity_zdo.Set("zf_equipped_saddle_prefab_v1", "Ellavex_BjornSaddle"); Check(!BackCarrier.NativeModel(name, fixture_placement.Model), "Eikthyr Makeshift item uses horizontal geometry", ref checks);
                }

                // Marine fixtures also check dive targets, stale input, head-relative steering and
                // the default attack loadout.
                if (MountedAquatics.Marine(entity))
                {
                    // The native swim depth is read once so later checks can prove diving only
                    // moves the temporary target.
                    float native_depth = entity.m_swimDepth;
                    MountedAquatics buoyancy = MountedAquatics.Bind(entity);
                    Receive(Vector3.down, Vector3.forward, entity.transform.position + Vector3.forward * 5, motion, player, ref checks);
                    motion.Ride(saddle, .1f);
                    float dived = MountedAquatics.Depth(native_depth, entity);
                    Check(dived > native_depth, "held marine descent increases the temporary buoyancy target", ref checks);
                    Receive(Vector3.up, Vector3.forward, entity.transform.position + Vector3.forward * 5, motion, player, ref checks);
                    motion.Ride(saddle, .1f);
                    Check(MountedAquatics.Depth(native_depth, entity) < dived, "held marine ascent reduces the temporary buoyancy target", ref checks);
                    Check(entity.m_swimDepth == native_depth, "diving never changes native swim-depth classification or prefab data", ref checks);
                    // Step(-1, ...) is applied directly. Setting received two seconds in the past
                    // then makes the next Ride treat the input as stale, so the depth must stay at
                    // its value after Step.
                    buoyancy.Step(-1, .1f, player.GetZDOID().UserID);
                    float prepared_depth = MountedAquatics.Depth(native_depth, entity);
                    Set(motion, typeof(MountRiding), "received", Time.time - 2);
                    motion.Ride(saddle, .1f);
                    Check(MountedAquatics.Depth(native_depth, entity) == prepared_depth, "stale input cannot continue integrating a dive", ref checks);
                    Transform fixture_head = entity.transform.Find("Visual").GetComponentsInChildren<Transform>(true).First(t => t.name == "Head");
                    // For each head yaw relative to the body, rotating the steering by that yaw
                    // must give back forward. For example, a head turned 75 degrees must yield
                    // steering turned 75 degrees the other way.
                    foreach (float angle in new[] { -120f, -45f, 0f, 75f, 145f })
                    {
                        fixture_head.position = fixture_head.parent.position + Quaternion.Euler(0, angle, 0) * entity.transform.forward;
                        Vector3 steer = buoyancy.Steering(Vector3.forward);
                        Direction(Quaternion.AngleAxis(Vector3.SignedAngle(entity.transform.forward, fixture_head.position - fixture_head.parent.position, Vector3.up), Vector3.up) * steer, Vector3.forward, $"{name} head-relative steering compensates a coiled head pose", ref checks);
                    }
                    // An 8 by 4 inventory is filled with clones of the default items that have an
                    // ItemDrop, then swapped into the private m_inventory, so Attacks sees only
                    // those items.
                    Inventory fixture_inventory = new($"ZF_Mounted050_{name}", null, 8, 4);
                    fixture_inventory.GetAllItems().AddRange((entity.m_defaultItems ?? []).Where(p => p && p.GetComponent<ItemDrop>()).Select(p => p.GetComponent<ItemDrop>().m_itemData.Clone()));
                    Set(entity, typeof(Humanoid), "m_inventory", fixture_inventory);
                    List<MountCapabilities.WeaponAttack> fixture_attacks = MountedAim.Attacks(entity);
                    Plugin.Info($"MOUNTED050 NATIVE ATTACKS {name} count={fixture_attacks.Count} animations={string.Join(",", fixture_attacks.Select(a => a.Animation))}");
                    Check(fixture_attacks.Count == 1, $"{name} native default inventory exposes one usable attack", ref checks);
                    motion.Clear(); Check(MountedAquatics.Depth(native_depth, entity) == native_depth, "dismount/control clear restores native surface swimming target", ref checks);
                }
                results.Add($"{name}: direction/reticle separation, lean-independent camera, scoped collision identity and lifecycle checks");
                // The controller is released and the player detached, so the next fixture starts
                // unattached.
                motion.Release();
                Set(player, typeof(Player), "m_attached", false);
                Set(player, typeof(Player), "m_doodadController", null);
                Set(player, typeof(Player), "m_attachPoint", null);
                Check(AttachedDebugFlight.Prefix(player), "unmounted administrator flight remains native", ref checks);
            }
            // Retain regression coverage for a pathological supplied quaternion.
            foreach (Quaternion raw in new[] { new Quaternion(0, 2, 0, 2), new Quaternion(float.NaN, 0, 0, 1), new Quaternion(0, 0, 0, 0) })
            { Quaternion value = MountedView.Unit(raw); Check(Mathf.Abs(Quaternion.Dot(value, value) - 1) < .00001f, $"normalization always supplies a finite unit quaternion", ref checks); }
            checks += MountedPhysics050Regression.Inspect();
            // The JSON goes to diagnostics/mounted050.json under the preset folder, and the
            // directory is created if needed. results holds one line per fixture that completed.
            string diagnostic = Path.Combine(PresetLibrary.Folder, "diagnostics", "mounted050.json");
            Directory.CreateDirectory(Path.GetDirectoryName(diagnostic));
            File.WriteAllText(diagnostic, PresetJson.ToJson(results, false));
            Plugin.Info($"MOUNTED050 PASS {checks} native inactive-fixture checks; supplied attachment/network/motion caches, no rendered-camera, ocean/world-collision or multiplayer claim.");
            return checks;
        }
        finally
        {
            // Cleanup runs whether the checks passed or threw: it removes the prefix, forgets the
            // active saddles, destroys the obstacles and detaches the player.
            patch.UnpatchSelf();
            active.Clear();
            foreach (GameObject value in objects) if (value) UnityEngine.Object.DestroyImmediate(value);
            // Unity's bool check skips the player restore when no live local player exists.
            if (player)
            {
                Set(player, typeof(Player), "m_attached", false);
                Set(player, typeof(Player), "m_doodadController", null);
                Set(player, typeof(Player), "m_attachPoint", null);
                player.transform.rotation = Quaternion.identity;
            }
            MountedView.Reset();
            Plugin.CommonControls.Value = old_common;
            MountedView.Stable.Value = old_stable;
            AutomaticSaddles.Postures.Value = old_postures;
            AutomaticSaddles.Reset();
            // Remove any fixture mounts added by Build() and restore the
            // pre-test custom mounts.
            MountUpSetup.customMounts.Clear();
            foreach (var saved in custom_snapshot) MountUpSetup.customMounts[saved.Key] = saved.Value;
            // Restore every mutated registration table.
            scene.m_prefabs.Clear(); scene.m_prefabs.AddRange(prefab_snapshot);
            MountRegistry.Allow.Value = old_allow; MountRegistry.Snapshot = registry_snapshot; records_field.SetValue(null, records_snapshot); MountRegistry.ExternalControls.Value = old_controls;
            named_prefabs.Clear(); foreach (var value in named_snapshot) named_prefabs[value.Key] = value.Value;
        }
    }
}
