/*
 * Runs a self-test of mounted riding on inactive fixtures and returns how many checks passed. It
 * first saves the config values, the prefab list, the custom mounts and the mount registry. It
 * then allows every species, registers seven species prefabs with automatic saddles and rebuilds
 * the registry. For each actor it writes private fields by reflection and drives movement, aim,
 * projectile setup, placement, pack visuals, camera eye and fall protection. The first check that
 * fails throws with its label. The outer finally block puts the saved state back whether the run
 * passes or fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using MountUp;
using UnityEngine;

namespace RenteNo;

internal static class Riding047NativeRegression
{
    /// <summary>
    /// actor must return a spawned Character for a species name, and that Character must also be a
    /// Humanoid for the cast below.
    /// </summary>
    internal static int Inspect(Func<string, Character> actor, ZNetScene scene)
    {
        int checks = 0;
        MountRegistrySnapshot registry = MountRegistry.Snapshot;
        // The private static records field is read by reflection so the finally block can put it
        // back after Build has run.
        FieldInfo field = AccessTools.Field(typeof(MountRegistry), "records");
        object records = field.GetValue(null);
        // The dictionary and the prefab list are copied now, so the additions made below can be
        // undone by clearing and refilling.
        Dictionary<string, Mount> mounts = new(Setup.customMounts);
        GameObject[] prefabs = scene.m_prefabs.ToArray();
        string allowed = MountRegistry.Allow.Value;
        bool controls = Plugin.CommonControls.Value;
        bool stable = MountedView.Stable.Value;
        Player player = Player.m_localPlayer;
        Vector3 playerPosition = player ? player.transform.position : Vector3.zero;
        MountPackVisual pack = new();
        List<GameObject> packModels = new();
        try
        {
            MountRegistry.Allow.Value = "*";
            Plugin.CommonControls.Value = true;
            MountedView.Stable.Value = true;
            foreach (string species in new[] { "Bjorn", "Lox", "Asksvin", "Moose", "Troll", "Hatchling", "GoblinBrute" })
            {
                GameObject prefab = PrefabManager.Instance.GetPrefab(species);
                // A prefab is added only if missing, so it is never listed twice.
                if (!scene.m_prefabs.Contains(prefab))
                {
                    scene.m_prefabs.Add(prefab);
                }
                AutomaticSaddles.Declare(prefab);
            }
            // Build runs only after every saddle has been declared, so the rebuilt registry
            // includes all seven species.
            AccessTools.Method(typeof(MountRegistry), "Build").Invoke(null, Array.Empty<object>());
            foreach (string species in new[] { "Troll", "Hatchling", "GoblinBrute", "Asksvin", "Lox", "Bjorn", "Moose" })
            {
                Character animal = actor(species);
                Humanoid mount = (Humanoid)animal;
                ZNetView view = animal.GetComponent<ZNetView>();
                ZDO zdo = view.GetZDO();
                Check(MountCapabilities.RidingSupported(animal), species + " enters the authorized common controller", ref checks);
                MonsterAI ai = animal.GetComponent<MonsterAI>();
                // A missing saddle throws at once because every later step needs it; the Check
                // after it still adds one to the count.
                Sadle saddle = animal.GetComponent<Tameable>().m_saddle ?? throw new InvalidOperationException(species + " missing native saddle");
                Check(saddle, species + " actual native/dependency saddle exists", ref checks);
                // These are fields that the movement and AI code reads on an active character, set
                // directly here on the fixture.
                Set(animal, typeof(Character), "m_body", animal.GetComponent<Rigidbody>());
                Set(animal, typeof(Character), "m_baseAI", ai);
                Set(animal, typeof(Character), "m_animator", animal.GetComponentInChildren<Animator>(true));
                Set(ai, typeof(BaseAI), "m_character", animal);
                Set(ai, typeof(BaseAI), "m_nview", view);
                Set(saddle, typeof(Sadle), "m_haveValidUser", true);
                // The seat's user is set to this session, and the controller's rider field below
                // matches it.
                zdo.Set(ZDOVars.s_user, ZDOMan.GetSessionID());
                MountRiding control = animal.gameObject.AddComponent<MountRiding>();
                Set(control, "animal", mount);
                Set(control, "view", view);
                Set(control, "look", Vector3.forward);
                Set(control, "rider", ZDOMan.GetSessionID());
                // A received time of now marks the input as fresh; two seconds later the same
                // input counts as stale.
                Set(control, "received", Time.time);
                // Exercise the real native rider movement path, including reverse and released input.
                foreach (Vector3 input in new[] { Vector3.forward, Vector3.right, Vector3.left })
                {
                    Set(control, "input", input);
                    control.Ride(saddle, 0.1f);
                    CheckVector(animal.GetMoveDir(), input, species + " uses native movement axes", ref checks);
                }
                Set(control, "input", Vector3.back);
                // Six 0.1-second frames of back input give the braking time to pass, after which
                // the move direction's z must be negative.
                for (int frame = 0; frame < 6; frame++)
                {
                    control.Ride(saddle, 0.1f);
                }
                Check(animal.GetMoveDir().z < 0f, species + " reverses after native braking", ref checks);
                Set(control, "input", Vector3.zero);
                control.Ride(saddle, 0.1f);
                CheckVector(animal.GetMoveDir(), Vector3.zero, species + " released input stops movement", ref checks);
                Set(control, "received", Time.time - 2f);
                Set(control, "input", Vector3.forward);
                control.Ride(saddle, 0.1f);
                CheckVector(animal.GetMoveDir(), Vector3.zero, species + " stale input stops instead of resuming follow", ref checks);
                if (species == "Hatchling")
                {
                    animal.m_flying = true;
                    Set(control, "received", Time.time);
                    Set(control, "input", Vector3.up);
                    control.Ride(saddle, 0.1f);
                    CheckVector(animal.GetMoveDir(), Vector3.up, "Drake ascent uses native 3D move direction", ref checks);
                    Set(control, "input", Vector3.down);
                    control.Ride(saddle, 0.1f);
                    CheckVector(animal.GetMoveDir(), Vector3.down, "Drake descent uses native 3D move direction", ref checks);
                }
                // The target is offset by (8, 9, 30) from the animal, and the muzzle sits one unit
                // right of the eye, so the correct aim is not the plain facing direction.
                Vector3 accurateTarget = animal.transform.position + new Vector3(8f, 9f, 30f);
                Set(control, "aimTarget", accurateTarget);
                Set(control, "aimUntil", Time.time + 1f);
                Vector3 muzzle = animal.GetEyePoint() + Vector3.right;
                Vector3 capturedProjectile = mount.GetAimDir(muzzle);
                Vector3 expected = accurateTarget - muzzle;
                CheckVector(capturedProjectile, expected.normalized, species + " native projectile aim converges from its actual muzzle to the 3D reticle point", ref checks);
                // Drive the actual final native projectile setup rather than merely
                // constructing an identity aim vector.  A character-facing fallback would
                // remove the converged correction immediately, so keep it enabled here.
                Attack attack = new() { m_useCharacterFacing = true };
                Set(attack, typeof(Attack), "m_character", mount);
                Set(attack, typeof(Attack), "m_baseAI", ai);
                // GetProjectileSpawnPoint returns the spawn point and direction through two out
                // arguments, which reflection writes back into slots 0 and 1 of this array.
                object[] arguments = { Vector3.zero, Vector3.zero };
                AccessTools.Method(typeof(Attack), "GetProjectileSpawnPoint").Invoke(attack, arguments);
                Vector3 finalSpawn = (Vector3)arguments[0];
                Vector3 finalProjectile = (Vector3)arguments[1];
                expected = accurateTarget - finalSpawn;
                CheckVector(finalProjectile, expected.normalized, species + " final native projectile setup cannot replace rider aim with character-facing aim", ref checks);
                // An aimUntil one second in the past makes the aim expired, so Aim must return
                // false.
                Set(control, "aimUntil", Time.time - 1f);
                Check(!control.Aim(muzzle, out expected), species + " expired aim cannot override native unmounted attacks", ref checks);
                MountPlacement placement = MountPlacement.Bind(animal);
                Check(placement && placement.Ready(), species + " placement frame available", ref checks);
                if (species == "Troll")
                {
                    // Two equipped pairs on the Troll must yield exactly one dorsal backpack and
                    // no pannier meshes.
                    pack.ShowPlacement(placement, new PackPlacement(), 2, false, null, null);
                    GameObject visualRoot = (GameObject)AccessTools.Field(typeof(MountPackVisual), "root").GetValue(pack);
                    Check(visualRoot && visualRoot.GetComponentsInChildren<Transform>(true).Count(t => t.name == "ZF_DorsalBackpack") == 1, "two equipped pairs use one dorsal backpack visual", ref checks);
                    Check(visualRoot.GetComponentsInChildren<Transform>(true).All(t => !t.name.StartsWith("ZF_Panniers_", StringComparison.Ordinal)), "Troll has no left/right pannier mesh", ref checks);
                    pack.Clear();
                    GameObject carrier = BackCarrier.Geometry(placement.Model, "classic");
                    // The carrier is tracked so the finally block destroys it.
                    packModels.Add(carrier);
                    Mesh sharedMesh = carrier.GetComponentInChildren<MeshFilter>().sharedMesh;
                    // This is the exact disposable display-clone operation: deleting a
                    // copied GameObject must not dispose the source prefab's owned mesh.
                    GameObject clone = UnityEngine.Object.Instantiate(carrier, carrier.transform.parent, false);
                    UnityEngine.Object.DestroyImmediate(clone);
                    Check(sharedMesh && sharedMesh.vertexCount > 0,
                        "destroying an animation/cosmetic clone retains the source-owned carrier mesh", ref checks);
                    if (player)
                    {
                        // Setting these fields and the seat's user ID to the player's makes the
                        // player count as attached to this saddle.
                        Set(player, typeof(Player), "m_doodadController", saddle);
                        Set(player, typeof(Player), "m_attached", true);
                        Set(player, typeof(Player), "m_attachPoint", placement.Seat);
                        zdo.Set(ZDOVars.s_user, player.GetZDOID().UserID);
                        player.transform.position = placement.Seat.position;
                        MountedView.Reset();
                        // The pivot and the player are both raised by 0.6, so the eye must stay
                        // within 0.004 of the eye from before the bob.
                        Vector3 stablePivot = player.transform.position + Vector3.up;
                        Vector3 stableEye = MountedView.Eye(player, stablePivot);
                        player.transform.position += Vector3.up * 0.6f; // Transient vanilla seat-bob movement.
                        CheckVector(MountedView.Eye(player, stablePivot + Vector3.up * 0.6f), stableEye,
                            "animated seat bob is removed from the camera eye", ref checks);
                        MountedLanding landing = MountedLanding.Bind(player);
                        landing.Attaching();
                        Check(landing.ProtectFall(), "actual mounted attachment suppresses fall damage only", ref checks);
                        // A Harmony prefix that returns true lets the original method run, so
                        // enemy hits while mounted are still applied.
                        Check((bool)AccessTools.Method(typeof(NoSaddleFallDamage), "Prefix").Invoke(null, new object[] {
                            player, new HitData { m_hitType = HitData.HitType.EnemyHit }
                        }), "mounted ordinary enemy damage remains enabled", ref checks);
                        landing.Detaching();
                        Set(player, typeof(Player), "m_attached", false);
                        Set(player, typeof(Player), "m_doodadController", null);
                        Set(player, typeof(Player), "m_attachPoint", null);
                        // The && calls ProtectFall twice in order: the first call must protect the
                        // landing and the second must not.
                        Check(landing.ProtectFall() && !landing.ProtectFall(), "dismount protection covers one landing and then expires", ref checks);
                    }
                }
                if (species == "Asksvin" || species == "Lox")
                {
                    // With the seat emptied, the native pose is captured as an unoccupied saddle.
                    Set(saddle, typeof(Sadle), "m_haveValidUser", false);
                    zdo.Set(ZDOVars.s_user, 0L);
                    PlacementPreset native = placement.CaptureNative();
                    native.Style = "native"; native.Enabled = true;
                    zdo.Set("zf_saddle_style_v1", "native");
                    // The preview is keyed by the placement's instance ID and removed again after
                    // the checks.
                    MountPlacement.Previews[placement.GetInstanceID()] = native;
                    placement.Apply();
                    SkinnedMeshRenderer[] skins = placement.Model.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                        .Where(s => s.sharedMesh && s.enabled)
                        .ToArray();
                    // Bakes the first enabled skinned mesh and returns its first vertex in world
                    // space; the temporary mesh is destroyed even if baking throws.
                    Vector3 Sample()
                    {
                        Mesh mesh = new();
                        try
                        {
                            skins[0].BakeMesh(mesh, true);
                            return skins[0].transform.TransformPoint(mesh.vertices[0]);
                        }
                        finally { UnityEngine.Object.DestroyImmediate(mesh); }
                    }
                    // Sample is only defined above; this length check runs before its first call,
                    // so an empty array fails here rather than on the index.
                    Check(skins.Length > 0, species + " native saddle really has skinned rendered geometry", ref checks);
                    Vector3 first = Sample();
                    Vector3 spine = placement.Model.position;
                    Check(placement.Reanchor(native, 0, "@visual", false), species + " native saddle accepts a different skeletal attachment", ref checks);
                    placement.Apply();
                    // After the new attachment, the vertex must have moved by the same amount as
                    // the model root.
                    CheckVector(Sample() - first, placement.Model.position - spine, species + " visible native skinned saddle follows the changed attachment", ref checks);
                    int rebuilds = LivePickSurface.Rebuilds;
                    // Eighty ordinary Apply frames must leave the rebuild counter unchanged.
                    for (int age = 0; age < 80; age++) placement.Apply();
                    Check(LivePickSurface.Rebuilds == rebuilds, species + " ordinary placement frames do not rebuild a posed picking BVH", ref checks);
                    MountPlacement.Previews.Remove(placement.GetInstanceID());
                    placement.Release();
                }
                control.Release();
            }
            // Blob serves as the unsupported skeleton: a hundred declarations may raise the
            // inspection counter by at most one.
            GameObject drake = PrefabManager.Instance.GetPrefab("Blob");
            int before = AutomaticSaddles.RigInspections;
            for (int age = 0; age < 100; age++) AutomaticSaddles.Declare(drake);
            Check(AutomaticSaddles.RigInspections - before <= 1, "unsupported skeleton inspection is cached instead of repeated every polling cycle", ref checks);
            MountPanel panel = UnityEngine.Object.FindAnyObjectByType<MountPanel>();
            // These seven panel fields are saved by reflection and written back in the inner
            // finally block.
            Dictionary<string, object> original = new[] { "mapMenu", "closing", "draft", "saved", "presetName", "savedName", "switchAction" }
                .ToDictionary(n => n, n => AccessTools.Field(typeof(MountPanel), n).GetValue(panel));
            try
            {
                // The draft differs from its saved copy only in Position, which gives the panel a
                // pending change to confirm.
                PlacementPreset unsaved = new() { Enabled = true };
                PlacementPreset saved = unsaved.Copy();
                unsaved.Position = Vector3.up;
                Set(panel, typeof(MountPanel), "draft", unsaved);
                Set(panel, typeof(MountPanel), "saved", saved);
                Set(panel, typeof(MountPanel), "mapMenu", true);
                AccessTools.Method(typeof(MountPanel), "RequestClose").Invoke(panel, Array.Empty<object>());
                Check(!(bool)AccessTools.Field(typeof(MountPanel), "mapMenu").GetValue(panel)
                    && (bool)AccessTools.Field(typeof(MountPanel), "closing").GetValue(panel),
                    "map close exposes the pending draft confirmation instead of trapping a disabled close button", ref checks);
            }
            finally
            {
                foreach (KeyValuePair<string, object> item in original) Set(panel, typeof(MountPanel), item.Key, item.Value);
            }
            Plugin.Info("RIDING047 PASS " + checks + " native inactive-fixture checks; movement/aim fields supplied, no live input, flight physics, camera rendering, combat or FPS claim.");
        }
        finally
        {
            pack.Clear();
            foreach (GameObject model in packModels)
            {
                if (model)
                {
                    UnityEngine.Object.DestroyImmediate(model);
                }
            }
            if (player)
            {
                Set(player, typeof(Player), "m_doodadController", null);
                Set(player, typeof(Player), "m_attached", false);
                Set(player, typeof(Player), "m_attachPoint", null);
                player.transform.position = playerPosition;
            }
            MountedView.Reset();
            Plugin.CommonControls.Value = controls;
            MountedView.Stable.Value = stable;
            AutomaticSaddles.Reset();
            Setup.customMounts.Clear();
            foreach (KeyValuePair<string, Mount> entry in mounts) Setup.customMounts[entry.Key] = entry.Value;
            scene.m_prefabs.Clear();
            scene.m_prefabs.AddRange(prefabs);
            MountRegistry.Allow.Value = allowed;
            MountRegistry.Snapshot = registry;
            field.SetValue(null, records);
        }
        return checks;
    }

    /// <summary>
    /// Each failure throws with its label, so the count only ever holds passed checks and the run
    /// stops at the first failure.
    /// </summary>
    private static void Check(bool valid, string label, ref int checks)
    {
        if (!valid) throw new InvalidOperationException(label);
        checks++;
    }

    private static void CheckVector(Vector3 a, Vector3 b, string label, ref int checks)
    {
        // The two vectors pass when they lie less than 0.004 units apart; the label lists both
        // values.
        bool valid = Vector3.Distance(a, b) < .004f;
        Check(valid, label + " " + a + " vs " + b, ref checks);
    }
    /// <summary>
    /// Writes a private field found by name through AccessTools, so the name must match the
    /// declared field on that type.
    /// </summary>
    internal static void Set(object value, Type type, string name, object data)
    {
        AccessTools.Field(type, name).SetValue(value, data);
    }

    internal static void Set(MountRiding control, string name, object data)
    {
        Set(control, typeof(MountRiding), name, data);
    }
}
