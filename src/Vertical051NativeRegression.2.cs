/*
 * Runs a scripted physics regression that rides a Hatchling, a Serpent and a BonemawSerpent
 * through the riding controller and measures their vertical motion. Inspect first saves the
 * registry, scene prefab list, custom mounts, config values and physics timing. It then registers
 * the three species and installs Harmony prefixes that pin saddle, character, input and ground
 * state. Each animal is wired to its own Rigidbody and stepped with Physics.Simulate. The static
 * fields tell those prefixes which saddle, character and button are under test; the finally block
 * clears them and restores everything saved, even when a check throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RenteNo;

/// <summary>Measures native vertical riding motion of flying and marine mounts under scripted physics.</summary>
internal static class Vertical051NativeRegression
{
    /// <summary>
    /// Character that the Live and CanMove prefixes answer for; any other character falls through
    /// to the original methods.
    /// </summary>
    private static Character selected;
    private static Sadle saddle;
    /// <summary>
    /// Counts GetSolidHeight calls seen by NoGround; it is reset before each Hatchling input check,
    /// so zero after the step means no ground lookup happened.
    /// </summary>
    private static int groundQueries;
    /// <summary>
    /// Name of the only button that the patched GetButton reports as pressed.
    /// </summary>
    private static string held = "";

    /// <summary>
    /// Harmony prefix for MountRiding.Active: for the saddle under test it sets the result to true
    /// and returns false, which skips the original; any other saddle runs the original.
    /// </summary>
    private static bool Active(Sadle __0, ref bool __result)
    {
        if (__0 != saddle)
        {
            return true;
        }
        __result = true;
        return false;
    }

    /// <summary>
    /// Same pattern for PlacementLifecycle.RidingLive, keyed on the selected character.
    /// </summary>
    private static bool Live(Character c, ref bool __result)
    {
        if (c != selected)
        {
            return true;
        }
        __result = true;
        return false;
    }

    /// <summary>
    /// Forces CanMove true only for the selected character; others keep their normal result.
    /// </summary>
    private static bool CanMove(Character __instance, ref bool __result)
    {
        if (__instance != selected)
        {
            return true;
        }
        __result = true;
        return false;
    }

    /// <summary>
    /// Replaces ZInput.GetButton for every button name: only the name in held reads as pressed, and
    /// the original method never runs while the patch is in place.
    /// </summary>
    private static bool Button(string name, ref bool __result)
    {
        __result = name == held;
        return false;
    }

    /// <summary>
    /// Always skips the original Player.SetControls body; it is patched with priority -100, so
    /// prefixes with higher priority still run before it and see the call.
    /// </summary>
    private static bool SkipControls() => false;

    /// <summary>
    /// Reports no solid ground below any AI and counts the query, which lets the Hatchling checks
    /// detect a landing probe.
    /// </summary>
    private static bool NoGround(ref bool __result)
    {
        groundQueries++;
        __result = false;
        return false;
    }

    /// <summary>
    /// Returns the number of passed checks; the first failing check throws
    /// InvalidOperationException carrying its label, and the finally block still restores state.
    /// </summary>
    internal static int Inspect(Func<string, Character> actor, ZNetScene scene)
    {
        int checks = 0;
        void Check(bool valid, string label)
        {
            if (!valid)
            {
                throw new InvalidOperationException(label);
            }
            checks++;
        }

        // Patches from this instance are removed with UnpatchSelf in the finally block.
        Harmony harmony = new("Ellavex.Vertical051.Fixture");
        List<GameObject> created = new();
        List<Row> rows = new();
        // The private records field is read by reflection, so the finally block can put the exact
        // object back alongside the public snapshot.
        MountRegistrySnapshot registrySnapshot = MountRegistry.Snapshot;
        FieldInfo recordsField = AccessTools.Field(typeof(MountRegistry), "records");
        object records = recordsField.GetValue(null);
        Dictionary<string, MountUp.Mount> customMounts = new(Setup.customMounts);
        GameObject[] prefabs = scene.m_prefabs.ToArray();
        string allow = MountRegistry.Allow.Value;
        bool commonControls = Plugin.CommonControls.Value;
        SimulationMode simulationMode = Physics.simulationMode;
        float fixedDeltaTime = Time.fixedDeltaTime;
        Player player = Player.m_localPlayer;
        try
        {
            // Both config values are changed before the species are declared and the registry is
            // rebuilt; their saved values are written back in finally.
            Plugin.CommonControls.Value = true;
            MountRegistry.Allow.Value = "*";
            foreach (string name in new[] { "Hatchling", "Serpent", "BonemawSerpent" })
            {
                GameObject prefab = PrefabManager.Instance.GetPrefab(name);
                // Adds each prefab at most once; the saved list replaces the scene's list in
                // finally anyway.
                if (!scene.m_prefabs.Contains(prefab))
                {
                    scene.m_prefabs.Add(prefab);
                }
                AutomaticSaddles.Declare(prefab);
            }
            AccessTools.Method(typeof(MountRegistry), "Build").Invoke(null, Array.Empty<object>());
            harmony.Patch(AccessTools.Method(typeof(MountRiding), "Active"), new HarmonyMethod(typeof(Vertical051NativeRegression), "Active"));
            harmony.Patch(AccessTools.Method(typeof(PlacementLifecycle), "RidingLive"), new HarmonyMethod(typeof(Vertical051NativeRegression), "Live"));
            harmony.Patch(AccessTools.Method(typeof(Character), "CanMove"), new HarmonyMethod(typeof(Vertical051NativeRegression), "CanMove"));
            harmony.Patch(AccessTools.Method(typeof(ZInput), "GetButton", new[] { typeof(string) }), new HarmonyMethod(typeof(Vertical051NativeRegression), "Button"));
            harmony.Patch(AccessTools.Method(typeof(Player), "SetControls"), new HarmonyMethod(typeof(Vertical051NativeRegression), "SkipControls") { priority = -100 });
            harmony.Patch(AccessTools.Method(typeof(BaseAI), "GetSolidHeight"), new HarmonyMethod(typeof(Vertical051NativeRegression), "NoGround"));
            // In Script mode Unity does not step physics by itself; every step here is an explicit
            // Physics.Simulate(0.02f), matching fixedDeltaTime.
            Physics.simulationMode = SimulationMode.Script;
            Time.fixedDeltaTime = 0.02f;

            foreach (string species in new[] { "Hatchling", "Serpent", "BonemawSerpent" })
            {
                // The supplied factory must return a Humanoid for each species, because its result
                // is cast.
                Humanoid animal = (Humanoid)actor(species);
                selected = animal;
                ZNetView nview = animal.GetComponent<ZNetView>();
                ZDO zdo = nview.GetZDO();
                MonsterAI monsterAI = animal.GetComponent<MonsterAI>();
                saddle = animal.GetComponent<Tameable>().m_saddle;
                Check(saddle, species + " native saddle present");
                // Records the local player as the ZDO user with a large stamina value, then fills
                // the saddle's private user, AI and tameable fields by reflection so the saddle
                // behaves as occupied.
                zdo.Set(ZDOVars.s_user, player.GetZDOID().UserID);
                zdo.Set(ZDOVars.s_stamina, 10000f);
                SetField(saddle, typeof(Sadle), "m_haveValidUser", true);
                SetField(saddle, typeof(Sadle), "m_monsterAI", monsterAI);
                SetField(saddle, typeof(Sadle), "m_tambable", animal.GetComponent<Tameable>());

                // A separate GameObject carries the physics: same mass as the animal, no damping
                // and frozen rotation, so velocity is not bled off between steps.
                GameObject shell = new("ZF_051_Physics_" + species);
                created.Add(shell);
                Rigidbody body = shell.AddComponent<Rigidbody>();
                body.mass = animal.GetComponent<Rigidbody>().mass;
                body.linearDamping = 0f;
                body.angularDamping = 0f;
                body.constraints = RigidbodyConstraints.FreezeRotation;
                // Fixed starting point for body and transform; from here on the transform is
                // copied from the body on every step.
                Vector3 origin = new(18000f, 12000f, 18000f);
                body.position = origin;
                animal.transform.position = origin;
                // Points the animal's private body, AI, status-effect manager, tameable and
                // animation references at these objects by reflection.
                SetField(animal, typeof(Character), "m_body", body);
                SetField(animal, typeof(Character), "m_baseAI", monsterAI);
                SetField(animal, typeof(Character), "m_seman", new SEMan(animal, nview));
                SetField(animal, typeof(Character), "m_tameable", animal.GetComponent<Tameable>());
                SetField(monsterAI, typeof(BaseAI), "m_character", animal);
                SetField(monsterAI, typeof(BaseAI), "m_nview", nview);
                SetField(monsterAI, typeof(BaseAI), "m_body", body);
                Animator animator = animal.GetComponentInChildren<Animator>(true);
                ZSyncAnimation zanim = animal.GetComponent<ZSyncAnimation>();
                SetField(animal, typeof(Character), "m_animator", animator);
                SetField(animal, typeof(Character), "m_zanim", zanim);
                SetField(zanim, typeof(ZSyncAnimation), "m_animator", animator);
                SetField(zanim, typeof(ZSyncAnimation), "m_nview", nview);
                // Ground contact is set far in the past and the liquid surface 40 m above the
                // body; only the Hatchling gets swim timer 999 and is marked as flying, while the
                // serpents start submerged with timer 0.
                SetField(animal, typeof(Character), "m_lastGroundTouch", 999f);
                SetField(animal, typeof(Character), "m_liquidLevel", origin.y + 40f);
                SetField(animal, typeof(Character), "m_swimTimer", species == "Hatchling" ? 999f : 0f);
                animal.m_flying = species == "Hatchling";
                // Attaches the local player to the saddle; this is undone after each species and
                // again in finally.
                SetField(player, typeof(Player), "m_doodadController", saddle);
                SetField(player, typeof(Player), "m_attached", true);
                SetField(player, typeof(Player), "m_attachPoint", saddle.m_attachPoint);

                MountRiding riding = MountRiding.Bind(animal);
                Check(riding, species + " authoritative controller binds with supplied activation");
                MethodInfo receiveControls = AccessTools.Method(typeof(MountRiding), "ReceiveControls");

                // Hatchling-only input checks: with common controls on and gravity off, holding
                // Jump or Crouch for one step must leave vertical velocity at zero and must not
                // trigger any ground lookup.
                if (species == "Hatchling")
                {
                    foreach (string id in new[] { "Jump", "Crouch" })
                    {
                        held = id;
                        groundQueries = 0;
                        body.useGravity = false;
                        body.linearVelocity = Vector3.zero;
                        // The prefix skips the original SetControls, so only higher-priority
                        // prefixes on it react to the held button.
                        player.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
                        Physics.Simulate(0.02f);
                        Check(Mathf.Abs(body.linearVelocity.y) < 0.001f && groundQueries == 0,
                            "Taming prevents duplicate dependency thrust/landing through the composed input path: " + id);
                    }
                    // Negative control: with common controls off, the same held Jump must push
                    // vertical speed above 1 within one step, showing that the held button does
                    // reach the thrust path.
                    Plugin.CommonControls.Value = false;
                    held = "Jump";
                    body.linearVelocity = Vector3.zero;
                    player.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
                    Physics.Simulate(0.02f);
                    Check(body.linearVelocity.y > 1f, "negative control: dependency thrust remains active when common controls are disabled");
                    Plugin.CommonControls.Value = true;
                    held = "";
                }

                // The Hatchling runs straight and diagonal; new bool[1] gives each serpent a
                // single run with diagonal false.
                foreach (bool diagonal in species == "Hatchling" ? new[] { false, true } : new bool[1])
                {
                    Row row = new() { species = species, diagonal = diagonal };
                    foreach (int direction in new[] { 1, -1 })
                    {
                        // Each direction starts at the origin at rest, with gravity only for the
                        // serpents, and riding.Clear drops any input left over from the previous
                        // run.
                        body.position = origin;
                        body.linearVelocity = Vector3.zero;
                        body.useGravity = species != "Hatchling";
                        SetField(animal, typeof(Character), "m_currentVel", Vector3.zero);
                        SetField(animal, typeof(Character), "m_pushForce", Vector3.zero);
                        riding.Clear();
                        float startY = body.position.y;
                        // 150 steps of 0.02 s simulate 3 seconds: copy body position to the
                        // transform, feed the control vector (y = +1 up or -1 down, z = 1 when
                        // diagonal), run the controller, then the native flying or swimming
                        // update, then physics.
                        for (int step = 0; step < 150; step++)
                        {
                            animal.transform.position = body.position;
                            if (species == "Hatchling")
                            {
                                // Reapplied every step, so the Hatchling is measured at a fixed
                                // 35-degree X rotation.
                                animal.transform.rotation = Quaternion.Euler(35f, 0f, 0f);
                            }
                            receiveControls.Invoke(riding, new object[]
                            {
                                player.GetZDOID().UserID,
                                new Vector3(0f, direction, diagonal ? 1f : 0f),
                                Vector3.forward,
                                animal.transform.position + Vector3.forward * 20f,
                                false,
                                0f
                            });
                            riding.Ride(saddle, 0.02f);
                            AccessTools.Method(typeof(Character), species == "Hatchling" ? "UpdateFlying" : "UpdateSwimming")
                                .Invoke(animal, new object[] { 0.02f });
                            Physics.Simulate(0.02f);
                        }
                        // Distance and final vertical speed are stored as absolute values, so up
                        // and down runs compare directly.
                        float metres = Mathf.Abs(body.position.y - startY);
                        float speed = Mathf.Abs(body.linearVelocity.y);
                        if (direction > 0)
                        {
                            row.upMetres = metres;
                            row.upSpeed = speed;
                        }
                        else
                        {
                            row.downMetres = metres;
                            row.downSpeed = speed;
                        }
                    }
                    // Both directions must move more than half a metre and agree within 0.05 m and
                    // 0.05 m/s; the serpents must also end within 0.1 of 3 m/s upward.
                    Check(row.upMetres > 0.5f && row.downMetres > 0.5f, species + " physics shell really changes altitude");
                    Check(Mathf.Abs(row.upMetres - row.downMetres) < 0.05f && Mathf.Abs(row.upSpeed - row.downSpeed) < 0.05f,
                        species + " native motor measured ascent/descent parity; up=" + row.upMetres + " down=" + row.downMetres
                        + " speeds=" + row.upSpeed + "/" + row.downSpeed);
                    Check(species == "Hatchling" || Mathf.Abs(row.upSpeed - 3f) < 0.1f,
                        species + " marine target reaches its configured three metres per second");
                    rows.Add(row);
                }

                // Releases the controller and detaches the player before the next species.
                riding.Release();
                SetField(player, typeof(Player), "m_doodadController", null);
                SetField(player, typeof(Player), "m_attached", false);
                SetField(player, typeof(Player), "m_attachPoint", null);
            }

            // Rows go under the preset folder's diagnostics directory, which is created if absent.
            string path = Path.Combine(PresetLibrary.Folder, "diagnostics", "vertical051-physics.json");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, PresetJson.ToJson(rows, false));
            Plugin.Info("VERTICAL051 PASS " + checks + " native motor/active Rigidbody checks; supplied ownership, inactive character caches and replayed transforms; no loaded ocean/flight-world or multiplayer claim.");
            return checks;
        }
        finally
        {
            // Clears the prefix targets, unpatches, restores physics timing, destroys the physics
            // shells, detaches the player if it still exists, and puts back config, custom mounts,
            // scene prefabs and the registry.
            held = "";
            selected = null;
            saddle = null;
            harmony.UnpatchSelf();
            Physics.simulationMode = simulationMode;
            Time.fixedDeltaTime = fixedDeltaTime;
            foreach (GameObject item in created)
            {
                if (item)
                {
                    Object.DestroyImmediate(item);
                }
            }
            if (player)
            {
                SetField(player, typeof(Player), "m_doodadController", null);
                SetField(player, typeof(Player), "m_attached", false);
                SetField(player, typeof(Player), "m_attachPoint", null);
            }
            Plugin.CommonControls.Value = commonControls;
            AutomaticSaddles.Reset();
            Setup.customMounts.Clear();
            foreach (KeyValuePair<string, MountUp.Mount> item in customMounts)
            {
                Setup.customMounts[item.Key] = item.Value;
            }
            scene.m_prefabs.Clear();
            scene.m_prefabs.AddRange(prefabs);
            MountRegistry.Allow.Value = allow;
            MountRegistry.Snapshot = registrySnapshot;
            recordsField.SetValue(null, records);
        }
    }

    /// <summary>
    /// Sets a field by name through AccessTools, which also reaches non-public fields; value is the
    /// instance and type is the class that declares the field.
    /// </summary>
    internal static void SetField(object value, Type type, string field, object data)
    {
        AccessTools.Field(type, field).SetValue(value, data);
    }

    /// <summary>
    /// One measured result per species and diagonal setting, serialised into the diagnostics JSON.
    /// </summary>
    [Serializable]
    private sealed class Row
    {
        public bool diagonal;
        public float upMetres;
        public float downMetres;
        public float upSpeed;
        public float downSpeed;
        public string species = "";
    }
}
