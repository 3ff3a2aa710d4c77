/*
 * Checks that the common mount controller moves one flying and two swimming creatures up and down
 * at matching rates, using Unity physics stepped by hand. It first saves the mount registry, its
 * private rule table, the custom mounts, the scene prefab list, two config values, the physics
 * mode and the fixed step. It then allows every species, declares saddles and rebuilds the
 * registry. Harmony prefixes make the chosen saddle and character active, report a single held
 * button and deny ground height. Each creature is wired by reflection to its own Rigidbody and
 * driven with replayed controls. Measured rows go to a JSON report, and the finally block puts the
 * saved state back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace RenteNo;

/// <summary>Supplied-actor physics contracts only. No loaded ocean, flight world, receiving client or server reliability is claimed.</summary>
internal static class Vertical051NativeRegression
{
    /// <summary>
    /// Only this button name reads as pressed through the patched ZInput.GetButton; selected and
    /// saddle choose the instances the prefixes override, and groundQueries counts blocked ground
    /// lookups.
    /// </summary>
    private static string held = "";
    private static Character? selected;
    private static Sadle? saddle;
    private static int groundQueries;

    /// <summary>
    /// Harmony prefix convention: returning false skips the original and keeps __result, while
    /// returning true leaves every other saddle or character to the game's own code.
    /// </summary>
    private static bool Active(Sadle __0, ref bool __result) { if (__0 != saddle) return true; __result = true; return false; }
    private static bool Live(Character c, ref bool __result) { if (c != selected) return true; __result = true; return false; }
    private static bool CanMove(Character __instance, ref bool __result) { if (__instance != selected) return true; __result = true; return false; }
    /// <summary>
    /// This prefix always skips the original, so every button except held reads as released.
    /// </summary>
    private static bool Button(string name, ref bool __result) { __result = name == held; return false; }
    /// <summary>
    /// With priority -100 this prefix runs after default-priority prefixes on SetControls, and its
    /// false return skips the game's own method body.
    /// </summary>
    private static bool SkipControls() => false;
    /// <summary>
    /// Reports no solid ground and counts each call; the flying check needs this count to stay at
    /// zero.
    /// </summary>
    private static bool NoGround(ref bool __result) { groundQueries++; __result = false; return false; }

    /// <summary>
    /// Resolves each species through actor, which must return a Humanoid. Throws
    /// InvalidOperationException carrying the label of the first failed check, and otherwise
    /// returns the number of passed checks.
    /// </summary>
    internal static int Inspect(Func<string, Character?> actor, ZNetScene scene)
    {
        int checks = 0;
        // Unity objects convert to bool here, so a missing or destroyed saddle or controller fails
        // its check.
        void Check(bool valid, string label)
        { if (!valid) throw new InvalidOperationException(label); checks++; }
        var patcher = new Harmony("Ellavex.Vertical051.Fixture");
        var previousBodies = new List<GameObject>();
        var rows = new List<Row>();
        var registryPrevious = MountRegistry.Snapshot;
        // The private records table is read by reflection so it can be restored after Build
        // replaces it.
        var records = AccessTools.Field(typeof(MountRegistry), "records");
        var previousRules = records.GetValue(null);
        var customs = new Dictionary<string, MountRule>(MountUpSetup.customMounts);
        // A copy of the array, so the prefabs added below can be removed again in finally.
        var prefabs = scene.m_prefabs.ToArray();
        string allow = MountRegistry.Allow.Value;
        bool controls = Plugin.CommonControls.Value;
        var mode = Physics.simulationMode;
        float fixedStep = Time.fixedDeltaTime;
        var player = Player.m_localPlayer;
        try
        {
            // One flying and two swimming samples cover airborne and marine mounts.
            Plugin.CommonControls.Value = true;
            // "*" allows every species, so the rebuilt registry includes the three samples.
            MountRegistry.Allow.Value = "*";
            foreach (var v in new[] { "Hatchling", "Serpent", "BonemawSerpent" })
            {
                var prefab = PrefabManager.Instance.GetPrefab(v);
                if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
                AutomaticSaddles.Declare(prefab);
            }
            AccessTools.Method(typeof(MountRegistry), "Build").Invoke(null, Array.Empty<object>());
            patcher.Patch(AccessTools.Method(typeof(MountRiding), nameof(MountRiding.Active)),
                prefix: new(typeof(Vertical051NativeRegression), nameof(Active)));
            patcher.Patch(AccessTools.Method(typeof(PlacementLifecycle), nameof(PlacementLifecycle.RidingLive)),
                prefix: new(typeof(Vertical051NativeRegression), nameof(Live)));
            patcher.Patch(AccessTools.Method(typeof(Character), nameof(Character.CanMove)),
                prefix: new(typeof(Vertical051NativeRegression), nameof(CanMove)));
            patcher.Patch(AccessTools.Method(typeof(ZInput), nameof(ZInput.GetButton), new[] { typeof(string) }),
                prefix: new(typeof(Vertical051NativeRegression), nameof(Button)));
            patcher.Patch(AccessTools.Method(typeof(Player), nameof(Player.SetControls)),
                prefix: new(typeof(Vertical051NativeRegression), nameof(SkipControls)) { priority = -100 });
            patcher.Patch(AccessTools.Method(typeof(BaseAI), nameof(BaseAI.GetSolidHeight)),
                prefix: new(typeof(Vertical051NativeRegression), nameof(NoGround)));
            // Script mode stops automatic stepping, and each Physics.Simulate(0.02f) then advances
            // one step that matches the fixed delta.
            Physics.simulationMode = SimulationMode.Script;
            Time.fixedDeltaTime = 0.02f;
            foreach (var species in new[] { "Hatchling", "Serpent", "BonemawSerpent" })
            {
                var specimen = (Humanoid)actor(species)!;
                selected = specimen;
                var view = specimen.GetComponent<ZNetView>(); var tameZdo = view.GetZDO();
                var monster = specimen.GetComponent<MonsterAI>();
                saddle = specimen.GetComponent<Tameable>().m_saddle;
                Check(saddle, species + " native saddle present");
                // Binds the tame to the local player's user ID and gives it 10000 stamina.
                tameZdo.Set(ZDOVars.s_user, ((Character)player).GetZDOID().UserID); tameZdo.Set(ZDOVars.s_stamina, 10000f);
                // The saddle's private fields are set directly so it accepts the local player as a
                // valid user and reaches the specimen's AI and Tameable.
                Field(saddle, typeof(Sadle), "m_haveValidUser", true);
                Field(saddle, typeof(Sadle), "m_monsterAI", monster);
                Field(saddle, typeof(Sadle), "m_tambable", specimen.GetComponent<Tameable>());
                // A separate body with the specimen's mass, no damping and frozen rotation becomes
                // the specimen's m_body and the AI's m_body; it is destroyed in finally.
                var body = new GameObject("ZF_051_Physics_" + species); previousBodies.Add(body);
                var ai = body.AddComponent<Rigidbody>(); ai.mass = specimen.GetComponent<Rigidbody>().mass;
                ai.linearDamping = 0; ai.angularDamping = 0;
                ai.constraints = RigidbodyConstraints.FreezeRotation; var center = new Vector3(18000f, 12000f, 18000f); ai.position = center;
                specimen.transform.position = center; Field(specimen, typeof(Character), "m_body", ai);
                Field(specimen, typeof(Character), "m_baseAI", monster); Field(specimen, typeof(Character), "m_seman", new SEMan(specimen, view));
                Field(specimen, typeof(Character), "m_tameable", specimen.GetComponent<Tameable>());
                Field(monster, typeof(BaseAI), "m_character", specimen); Field(monster, typeof(BaseAI), "m_nview", view); Field(monster, typeof(BaseAI), "m_body", ai);
                var animator = specimen.GetComponentInChildren<Animator>(true);
                var animation = specimen.GetComponent<ZSyncAnimation>();
                Field(specimen, typeof(Character), "m_animator", animator);
                Field(specimen, typeof(Character), "m_zanim", animation);
                Field(animation, typeof(ZSyncAnimation), "m_animator", animator);
                Field(animation, typeof(ZSyncAnimation), "m_nview", view);
                // The liquid level sits 40 m above the body, and ground was last touched long ago.
                Field(specimen, typeof(Character), "m_lastGroundTouch", 999f); Field(specimen, typeof(Character), "m_liquidLevel", center.y + 40f);
                Field(specimen, typeof(Character), "m_swimTimer", species == "Hatchling" ? 999f : 0f); specimen.m_flying = species == "Hatchling";
                // Attaches the local player to the saddle the same way riding does.
                Field(player, typeof(Player), "m_doodadController", saddle);
                Field(player, typeof(Player), "m_attached", true); Field(player, typeof(Player), "m_attachPoint", saddle.m_attachPoint);
                var controller = MountRiding.Bind(specimen);
                Check(controller, species + " authoritative controller binds with supplied activation");
                var receive = AccessTools.Method(typeof(MountRiding), "ReceiveControls");
                // The flying sample alone also checks that Jump and Crouch add no extra vertical
                // thrust.
                if (species == "Hatchling")
                {
                    // Activation observes the same composed mapping as movement. Prove both actions over real simulation
                    // frames: no dependency thrust or terrain landing.
                    foreach (var action in new[] { "Jump", "Crouch" })
                    {
                        // Gravity is off and velocity is zero, so after one 0.02 s step any
                        // vertical speed of 0.001 or more, or any ground query, must come from the
                        // held action.
                        held = action; groundQueries = 0; ai.useGravity = false; ai.linearVelocity = Vector3.zero;
                        player.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
                        Physics.Simulate(0.02f);
                        Check(Mathf.Abs(ai.linearVelocity.y) < .001f && groundQueries == 0, "Taming prevents duplicate dependency thrust/landing through the composed input path: " + action);
                    }
                    // Converse sample: the same native combined sum must command ascent while the common controller is off.
                    Plugin.CommonControls.Value = false; held = "Jump"; ai.linearVelocity = Vector3.zero;
                    player.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
                    Physics.Simulate(.02f); Check(ai.linearVelocity.y > 1f, "negative control: dependency thrust remains active when common controls are disabled");
                    Plugin.CommonControls.Value = true; held = "";
                }
                // The flying sample runs twice, the second time with forward input 1; the swimmers
                // run once, giving four rows in all.
                foreach (var diagonal in species == "Hatchling" ? new[] { false, true } : new[] { false })
                {
                    var row = new Row { species = species, diagonal = diagonal };
                    foreach (var climb in new[] { 1, -1 })
                    {
                        // Gravity stays on only for swimmers; position, velocity and controller
                        // state are reset so climb and descent start alike.
                        ai.position = center; ai.linearVelocity = Vector3.zero; ai.useGravity = species != "Hatchling";
                        Field(specimen, typeof(Character), "m_currentVel", Vector3.zero); Field(specimen, typeof(Character), "m_pushForce", Vector3.zero);
                        controller!.Clear(); float start = ai.position.y;
                        // 150 steps of 0.02 s give three simulated seconds per direction.
                        for (int step = 0; step < 150; step++)
                        {
                            // The body lives on another GameObject, so the transform is copied
                            // from it before each step.
                            specimen.transform.position = ai.position;
                            if (species == "Hatchling") specimen.transform.rotation = Quaternion.Euler(35f, 0f, 0f);
                            // ReceiveControls is private: user ID, move vector with y as climb and
                            // z forward when diagonal, forward look, a point 20 m ahead, then
                            // false and 0.
                            receive!.Invoke(controller, new object[] { ((Character)player).GetZDOID().UserID, new Vector3(0f, climb, diagonal ? 1f : 0f), Vector3.forward, specimen.transform.position + Vector3.forward * 20f, false, 0f });
                            controller.Ride(saddle, .02f);
                            // Runs the game's private flying or swimming update, which reads the
                            // fields wired above.
                            AccessTools.Method(typeof(Character), species == "Hatchling" ? "UpdateFlying" : "UpdateSwimming").Invoke(specimen, new object[] { .02f });
                            Physics.Simulate(.02f);
                        }
                        // Altitude change is measured from the start height; speed is the vertical
                        // speed after the last step.
                        float metres = Mathf.Abs(ai.position.y - start), speed = Mathf.Abs(ai.linearVelocity.y);
                        if (climb > 0) { row.upMetres = metres; row.upSpeed = speed; } else { row.downMetres = metres; row.downSpeed = speed; }
                    }
                    Check(row.upMetres > .5f && row.downMetres > .5f, species + " physics shell really changes altitude");
                    // Parity allows 0.05 m and 0.05 m/s of difference between the up run and the
                    // down run.
                    Check(Mathf.Abs(row.upMetres - row.downMetres) < .05f && Mathf.Abs(row.upSpeed - row.downSpeed) < .05f,
                        species + " native motor measured ascent/descent parity; up=" + row.upMetres + " down=" + row.downMetres + " speeds=" + row.upSpeed + "/" + row.downSpeed);
                    // Swimmers must end their climb within 0.1 of 3 m/s; held for three seconds
                    // that is at most about 9 m.
                    Check(species == "Hatchling" || Mathf.Abs(row.upSpeed - 3f) < .1f, species + " marine target reaches its configured three metres per second");
                    rows.Add(row);
                }
                // Detaches the player after each species so the next one starts unattached.
                controller!.Release(); Field(player, typeof(Player), "m_doodadController", null); Field(player, typeof(Player), "m_attached", false); Field(player, typeof(Player), "m_attachPoint", null);
            }
            // The report goes to a diagnostics folder under the preset library folder, which is
            // created when absent.
            var path = Path.Combine(PresetLibrary.Folder, "diagnostics", "vertical051-physics.json");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, PresetJson.ToJson(rows, false));
            Plugin.Info("VERTICAL051 PASS " + checks + " native motor/active Rigidbody checks; supplied ownership, inactive character caches and replayed transforms; no loaded ocean/flight-world or multiplayer claim.");
            return checks;
        }
        finally
        {
            // Runs even after a failed check. UnpatchSelf removes only the patches made under this
            // Harmony ID.
            held = ""; selected = null; saddle = null; patcher.UnpatchSelf();
            Physics.simulationMode = mode; Time.fixedDeltaTime = fixedStep;
            foreach (var body in previousBodies) if (body) UnityEngine.Object.DestroyImmediate(body);
            if (player) { Field(player, typeof(Player), "m_doodadController", null); Field(player, typeof(Player), "m_attached", false); Field(player, typeof(Player), "m_attachPoint", null); }
            Plugin.CommonControls.Value = controls;
            // Saddle declarations are reset, and custom mounts are rebuilt from the copy taken at
            // entry.
            AutomaticSaddles.Reset(); MountUpSetup.customMounts.Clear();
            foreach (var kv in customs) MountUpSetup.customMounts[kv.Key] = kv.Value;
            scene.m_prefabs.Clear(); scene.m_prefabs.AddRange(prefabs);
            MountRegistry.Allow.Value = allow;
            MountRegistry.Snapshot = registryPrevious;
            // The rule table is restored last, after the allow list and snapshot.
            records.SetValue(null, previousRules);
        }
    }

    /// <summary>
    /// Writes a field by reflection on the declaring type, so private game fields can be set.
    /// </summary>
    internal static void Field(object value, Type type, string field, object data) => AccessTools.Field(type, field).SetValue(value, data);

    /// <summary>
    /// One serialised report row per species and diagonal setting, holding climb and descent metres
    /// and final speeds.
    /// </summary>
    [Serializable]
    private sealed class Row
    {
        public bool diagonal;
        public float upMetres, downMetres, upSpeed, downSpeed;
        public string species = "";
    }
}
