/*
 * Runs a self-test against real prefabs: it snapshots configuration, registry, custom mounts and
 * the scene prefab list, then forces the settings the checks need. For each proof creature, the
 * actor callback supplies a spawned instance. Reflection then fills private fields so the local
 * player appears to ride it, and private ReceiveControls feeds control messages. The resulting
 * movement, aim, camera, collision, placement, diving and attack behaviour is then asserted. A
 * failed check throws at once, and the finally block undoes every change on both success and
 * failure. The return value is the number of passed checks, including those from
 * MountedPhysics050Regression.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using MountUp = global::MountUp;

namespace RenteNo;

internal static class Mounted050NativeRegression {
    /// <summary>
    /// Saddles whose MountRiding.Active result is forced to true while the temporary patch is
    /// applied; cleared in the finally block.
    /// </summary>
    private static readonly HashSet<Sadle> active = new HashSet<Sadle>();

    /// <summary>
    /// Harmony prefix: for a saddle in active it sets the result to true and returns false to skip
    /// the original; any other saddle runs unchanged.
    /// </summary>
    private static bool Activation(Sadle saddle, ref bool __result) {
        if (!active.Contains(saddle)) return true;
        __result = true;
        return false;
    }

    internal static int Inspect(Func<string, Character> actor, ZNetScene scene) {
        int checks = 0; Player player = Player.m_localPlayer;
        string[] proof = { "Eikthyr", "Hatchling", "Serpent", "BonemawSerpent" };
        // These copies and values are what the finally block restores: prefab array, custom
        // mounts, registry snapshot, the private records field and four config values.
        GameObject[] loaded = scene.m_prefabs.ToArray();
        Dictionary<string, MountUp.Mount> customs = new Dictionary<string, MountUp.Mount>(Setup.customMounts);
        MountRegistrySnapshot registry = MountRegistry.Snapshot;
        FieldInfo recordField = AccessTools.Field(typeof(MountRegistry), "records");
        object records = recordField.GetValue(null);
        bool common = Plugin.CommonControls.Value, stable = MountedView.Stable.Value;
        string allow = MountRegistry.Allow.Value, postures = AutomaticSaddles.Postures.Value;
        List<GameObject> temporary = new List<GameObject>(); List<string> coverage = new List<string>();
        // A separate Harmony id lets UnpatchSelf remove only the Activation prefix.
        Harmony patch = new Harmony("Ellavex.Mounted050.InactiveActivation");
        try {
            patch.Patch(AccessTools.Method(typeof(MountRiding), "Active"),
                prefix: new HarmonyMethod(AccessTools.Method(typeof(Mounted050NativeRegression), "Activation")));
            Plugin.CommonControls.Value = true; MountedView.Stable.Value = true;
            MountRegistry.Allow.Value = "*"; AutomaticSaddles.Postures.Value = "{}";
            foreach (string proofName in proof) {
                GameObject original = Jotunn.Managers.PrefabManager.Instance.GetPrefab(proofName);
                Assert(original, proofName + " actual prefab available", ref checks);
                // Prefabs missing from the scene list are added; the list is reset from loaded
                // afterwards.
                if (!scene.m_prefabs.Contains(original)) scene.m_prefabs.Add(original);
                AutomaticSaddles.Declare(original);
            }
            Assert(!AutomaticSaddles.Upright("Eikthyr") &&
                AutomaticSaddles.Compatible("Eikthyr", "Ellavex_BjornSaddle"),
                "Eikthyr foreleg UpperArm/Hand does not classify a deer as biped", ref checks);
            Assert(Setup.customMounts["Eikthyr"].customSaddle == "Ellavex_BjornSaddle",
                "new Eikthyr automatic declaration uses the Makeshift saddle", ref checks);
            Assert(AutomaticSaddles.Compatible("Eikthyr", "Ellavex_BackCarrier"),
                "Eikthyr retains its previously accepted optional carrier equipment", ref checks);
            // Private Build is invoked after the declarations so the registry reflects them.
            AccessTools.Method(typeof(MountRegistry), "Build").Invoke(null, Array.Empty<object>());
            foreach (string name in proof) {
                Humanoid spawned = (Humanoid)actor(name); ZNetView view = spawned.GetComponent<ZNetView>();
                ZDO controlled = view.GetZDO(); Sadle saddle = spawned.GetComponent<Tameable>().m_saddle;
                Assert(saddle, name + " actual saddle binds", ref checks); active.Add(saddle);
                MonsterAI brain = spawned.GetComponent<MonsterAI>();
                // Private Character fields are filled from the spawned object's own components so
                // later code finds body, AI and animator set.
                Set(spawned, typeof(Character), "m_body", spawned.GetComponent<Rigidbody>());
                Set(spawned, typeof(Character), "m_baseAI", brain);
                Set(spawned, typeof(Character), "m_animator", spawned.GetComponentInChildren<Animator>(true));
                Set(saddle, typeof(Sadle), "m_haveValidUser", true);
                // The ZDO user becomes the local player's id, which Drive requires to be nonzero
                // and which the unauthorized-sender check below must differ from.
                controlled.Set(ZDOVars.s_user, player.GetZDOID().UserID);
                // These three fields make the player count as attached to this saddle.
                Set(player, typeof(Player), "m_doodadController", saddle);
                Set(player, typeof(Player), "m_attached", true);
                Set(player, typeof(Player), "m_attachPoint", saddle.m_attachPoint);
                MountRiding control = spawned.gameObject.AddComponent<MountRiding>();
                Set(control, typeof(MountRiding), "animal", spawned); Set(control, typeof(MountRiding), "view", view);
                if (MountedAquatics.Marine(spawned)) {
                    Transform head = spawned.transform.Find("Visual").GetComponentsInChildren<Transform>(true).First(t => t.name == "Head");
                    head.position = head.parent.position + Vector3.right; // Make the coiled visual head deliberately differ.
                }
                // Forward input with facing right and a target just behind: movement must come out
                // as right, and aiming must still point behind (z < 0).
                Receive(Vector3.forward, Vector3.right, spawned.transform.position + Vector3.back * .1f, ref checks, ref control);
                control.Ride(saddle, .1f);
                Close(spawned.GetMoveDir(), Vector3.right, name + " nearby/behind reticle hit cannot reverse camera-relative movement", ref checks);
                Assert(control.Aim(spawned.transform.position, out Vector3 behindTarget) && behindTarget.z < 0,
                    name + " projectile target remains independent of locomotion heading", ref checks);
                // Zero axes must stop movement.
                Receive(Vector3.zero, Vector3.right, spawned.transform.position + Vector3.forward * 5f, ref checks, ref control);
                control.Ride(saddle, .1f);
                Close(spawned.GetMoveDir(), Vector3.zero, name + " released axes stop the native motor", ref checks);
                // A sender one above the rider's id must produce no movement.
                Receive(Vector3.forward, Vector3.forward, spawned.transform.position + Vector3.forward * 5f, ref checks, ref control, sender: player.GetZDOID().UserID + 1);
                control.Ride(saddle, .1f);
                Close(spawned.GetMoveDir(), Vector3.zero, name + " unauthorized sender cannot move the animal", ref checks);
                // A NaN in the facing vector must yield zero movement.
                Receive(Vector3.forward, new Vector3(float.NaN, 0, 1), spawned.transform.position + Vector3.forward * 5f,
                    ref checks, ref control);
                control.Ride(saddle, .1f);
                Close(spawned.GetMoveDir(), Vector3.zero, name + " nonfinite heading is rejected", ref checks);
                Set(player, typeof(Character), "m_lookYaw", Quaternion.Euler(0, 37, 0));
                Set(player, typeof(Player), "m_lookPitch", -21f);
                // Yaw 37 then pitch -21 is the look the camera must see.
                Quaternion intendedLook = Quaternion.Euler(0, 37, 0) * Quaternion.Euler(-21, 0, 0);
                // Across no lean and two tilted leans, the Prefix must give the eye the intended
                // world look. The Finalizer must pass the given exception through and restore the
                // (4,9,12) local eye rotation.
                foreach (Vector3 lean in new[] { new Vector3(0, 0, 0), new Vector3(19, 11, -13), new Vector3(-27, 43, 22) }) {
                    player.transform.rotation = Quaternion.Euler(lean);
                    player.m_eye.localRotation = Quaternion.Euler(4, 9, 12);
                    Quaternion originalLocal = player.m_eye.localRotation;
                    MountedCameraLook.EyeState state;
                    MountedCameraLook.Prefix(out state);
                    Assert(Quaternion.Angle(player.m_eye.rotation, intendedLook) < .1f,
                        name + " camera calculation receives the intended look under rider lean " + lean, ref checks);
                    Quaternion upright = Quaternion.identity;
                    // MountedCameraUpright.Prefix must return false and write the intended look,
                    // unaffected by the lean.
                    Assert(!MountedCameraUpright.Prefix(player, ref upright) && Quaternion.Angle(upright, intendedLook) < .1f,
                        name + " attachment tilt cannot roll the camera", ref checks);
                    InvalidOperationException fixture = new InvalidOperationException("fixture");
                    Assert(MountedCameraLook.Finalizer(fixture, state) == fixture, "eye restoration never swallows an original exception", ref checks);
                    Assert(Quaternion.Angle(player.m_eye.localRotation, originalLocal) < .1f,
                        "camera restores the exact original local eye rotation", ref checks);
                }
                // While attached, the debug-flight prefix must block the native motor; after
                // detaching it must allow it.
                Assert(!AttachedDebugFlight.Prefix(player), "attached rider cannot run the conflicting native debug-flight motor", ref checks);
                // The first collider of the mount and of the rider must not count as obstacles,
                // while a fresh box collider must.
                Collider riddenCollider = spawned.GetComponentsInChildren<Collider>(true).First();
                Collider rider = player.GetComponentsInChildren<Collider>(true).First();
                Assert(!MountedCameraCollision.Obstacle(riddenCollider, player, spawned) &&
                    !MountedCameraCollision.Obstacle(rider, player, spawned),
                    "camera collision filter excludes precisely the ridden body and rider", ref checks);
                // Obstacles go into temporary so the finally block destroys them.
                GameObject obstacle = new GameObject("ZF_050_Obstacle"); temporary.Add(obstacle);
                Assert(MountedCameraCollision.Obstacle(obstacle.AddComponent<BoxCollider>(), player, spawned),
                    "camera obstruction filter retains real world geometry", ref checks);
                if (name == "Eikthyr") {
                    MountPlacement placement = MountPlacement.Bind(spawned);
                    Assert(placement.Ready(), "Eikthyr placement resolves", ref checks);
                    // Switching the ZDO's equipped saddle prefab between carrier and Makeshift
                    // item must flip NativeModel from true to false.
                    controlled.Set("zf_equipped_saddle_prefab_v1", "Ellavex_BackCarrier");
                    Assert(BackCarrier.NativeModel(name, placement.Model), "already equipped legacy Eikthyr carrier remains a carrier", ref checks);
                    SaddleStyleRenderer renderer = placement.Model.GetComponent<SaddleStyleRenderer>() ??
                        placement.Model.gameObject.AddComponent<SaddleStyleRenderer>();
                    // The renderer is shown, framed and checked for a cargo socket, then restored
                    // before the saddle switch.
                    renderer.Show(name, "nordic", placement.Model, placement.Bone);
                    renderer.ConstructionFrame(placement);
                    Assert(renderer.Cargo, "legacy Eikthyr carrier style retains its backrest cargo socket", ref checks);
                    renderer.Restore();
                    controlled.Set("zf_equipped_saddle_prefab_v1", "Ellavex_BjornSaddle");
                    Assert(!BackCarrier.NativeModel(name, placement.Model), "Eikthyr Makeshift item uses horizontal geometry", ref checks);
                }
                if (MountedAquatics.Marine(spawned)) {
                    float nativeDepth = spawned.m_swimDepth;
                    MountedAquatics aquatic = MountedAquatics.Bind(spawned);
                    // Down input must raise Depth above the native swim depth and up input must
                    // lower it, while m_swimDepth itself stays unchanged.
                    Receive(Vector3.down, Vector3.forward, spawned.transform.position + Vector3.forward * 5f, ref checks, ref control);
                    control.Ride(saddle, .1f);
                    float dive = MountedAquatics.Depth(nativeDepth, spawned);
                    Assert(dive > nativeDepth, "held marine descent increases the temporary buoyancy target", ref checks);
                    Receive(Vector3.up, Vector3.forward, spawned.transform.position + Vector3.forward * 5f, ref checks, ref control);
                    control.Ride(saddle, .1f);
                    Assert(MountedAquatics.Depth(nativeDepth, spawned) < dive, "held marine ascent reduces the temporary buoyancy target", ref checks);
                    Assert(spawned.m_swimDepth == nativeDepth, "diving never changes native swim-depth classification or prefab data", ref checks);
                    aquatic.Step(-1, .1f, player.GetZDOID().UserID);
                    float before = MountedAquatics.Depth(nativeDepth, spawned);
                    // Marking the last input two seconds old makes Ride leave Depth unchanged.
                    Set(control, typeof(MountRiding), "received", Time.time - 2);
                    control.Ride(saddle, .1f);
                    Assert(MountedAquatics.Depth(nativeDepth, spawned) == before, "stale input cannot continue integrating a dive", ref checks);
                    Transform head = spawned.transform.Find("Visual").GetComponentsInChildren<Transform>(true).First(t => t.name == "Head");
                    // The head is turned by each angle about up; Steering(forward) rotated by that
                    // head angle must equal forward. Example: at 75, steering must point 75 the
                    // other way.
                    foreach (float turn in new[] { -120f, -45f, 0f, 75f, 145f }) {
                        head.position = head.parent.position + Quaternion.Euler(0, turn, 0) * spawned.transform.forward;
                        Vector3 steer = aquatic.Steering(Vector3.forward);
                        float applied = Vector3.SignedAngle(spawned.transform.forward, head.position - head.parent.position, Vector3.up);
                        Close(Quaternion.AngleAxis(applied, Vector3.up) * steer, Vector3.forward,
                            name + " head-relative steering compensates a coiled head pose", ref checks);
                    }
                    Inventory inventory = new Inventory("ZF_Mounted050_" + name, null, 8, 4);
                    // The 8x4 inventory is filled with clones of default items that carry an
                    // ItemDrop; null defaults give an empty inventory.
                    inventory.GetAllItems().AddRange((spawned.m_defaultItems ?? Array.Empty<GameObject>()).Where(p => p && p.GetComponent<ItemDrop>()).Select(p => p.GetComponent<ItemDrop>().m_itemData.Clone()));
                    Set(spawned, typeof(Humanoid), "m_inventory", inventory);
                    List<MountCapabilities.WeaponAttack> attacks = MountedAim.Attacks(spawned);
                    Plugin.Info("MOUNTED050 NATIVE ATTACKS " + name + " count=" + attacks.Count + " animations=" +
                        string.Join(",", attacks.Select(a => a.Animation)));
                    // Exactly one attack must survive MountedAim's flying/walking filter.
                    Assert(attacks.Count == 1, name + " native default inventory exposes one usable attack", ref checks);
                    control.Clear();
                    // Clearing the controller must return Depth to the native value.
                    Assert(MountedAquatics.Depth(nativeDepth, spawned) == nativeDepth, "dismount/control clear restores native surface swimming target", ref checks);
                }
                coverage.Add(name + ": direction/reticle separation, lean-independent camera, scoped collision identity and lifecycle checks");
                // Releasing and detaching before the next creature keeps each iteration
                // independent.
                control.Release(); Set(player, typeof(Player), "m_attached", false);
                Set(player, typeof(Player), "m_doodadController", null); Set(player, typeof(Player), "m_attachPoint", null);
                Assert(AttachedDebugFlight.Prefix(player), "unmounted administrator flight remains native", ref checks);
            }
            // A non-unit, a NaN and a zero quaternion must each normalize to a unit quaternion
            // (self dot within .00001 of 1).
            foreach (Quaternion invalid in new[] {
                new Quaternion(0, 2, 0, 2), new Quaternion(float.NaN, 0, 0, 1), new Quaternion(0, 0, 0, 0) })
                Assert(Mathf.Abs(Quaternion.Dot(MountedView.Unit(invalid), MountedView.Unit(invalid)) - 1) < .00001f,
                    "normalization always supplies a finite unit quaternion", ref checks);
            checks += MountedPhysics050Regression.Inspect();
            // The coverage lines are written as JSON under the preset folder's diagnostics
            // directory, which is created first.
            string report = Path.Combine(PresetLibrary.Folder, "diagnostics", "mounted050.json");
            Directory.CreateDirectory(Path.GetDirectoryName(report));
            File.WriteAllText(report, PresetJson.ToJson(coverage, false));
            Plugin.Info("MOUNTED050 PASS " + checks +
                " native inactive-fixture checks; supplied attachment/network/motion caches, no rendered-camera, ocean/world-collision or multiplayer claim.");
            return checks;
        } finally {
            // Unpatching comes first so Active runs natively again, then obstacles, player
            // attachment and rotation, view and config are restored. Custom mounts are refilled
            // from the copy, the prefab list is reset from loaded, and the registry snapshot and
            // records field are put back.
            patch.UnpatchSelf(); active.Clear(); foreach (GameObject obstacle in temporary) if (obstacle) UnityEngine.Object.DestroyImmediate(obstacle);
            if (player) { Set(player, typeof(Player), "m_attached", false); Set(player, typeof(Player), "m_doodadController", null);
                Set(player, typeof(Player), "m_attachPoint", null); player.transform.rotation = Quaternion.identity; }
            MountedView.Reset(); Plugin.CommonControls.Value = common; MountedView.Stable.Value = stable;
            AutomaticSaddles.Postures.Value = postures; AutomaticSaddles.Reset();
            Setup.customMounts.Clear(); foreach (var custom in customs) Setup.customMounts[custom.Key] = custom.Value;
            scene.m_prefabs.Clear(); scene.m_prefabs.AddRange(loaded);
            MountRegistry.Allow.Value = allow; MountRegistry.Snapshot = registry;
            recordField.SetValue(null, records);
        }
    }

    /// <summary>
    /// Throws with the message on failure, so the first failing check ends the run; passes
    /// increment checks.
    /// </summary>
    private static void Assert(bool valid, string message, ref int checks) {
        if (!valid) throw new InvalidOperationException(message);
        checks++;
    }
    /// <summary>
    /// Two vectors count as equal within distance .004; the failure message includes both.
    /// </summary>
    private static void Close(Vector3 a, Vector3 b, string label, ref int checks) =>
        Assert(Vector3.Distance(a, b) < .004f, label + " " + a + " vs " + b, ref checks);
    /// <summary>
    /// Writes a field, private ones included, found by name on the given type.
    /// </summary>
    internal static void Set(object value, Type type, string name, object data) => AccessTools.Field(type, name).SetValue(value, data);
    /// <summary>
    /// Calls private ReceiveControls; sender defaults to the local player's user id, and the last
    /// two arguments are always false and .2f.
    /// </summary>
    private static void Receive(Vector3 move, Vector3 facing, Vector3 target, ref int checks, ref MountRiding control,
        long? sender = null) => AccessTools.Method(typeof(MountRiding), "ReceiveControls").Invoke(control,
            new object[] { sender ?? Player.m_localPlayer.GetZDOID().UserID, move, facing, target, false, .2f });
}
