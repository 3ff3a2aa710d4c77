/*
 * Runs a debug self-check that registers a fixed list of native creature prefabs as mounts, binds
 * each one's placement, and checks that the rider seat stays fixed relative to the saddle's
 * authored surface. It tests this both while the native spine bone is rotated by hand and while
 * vanilla animation clips are sampled. Each check either adds one to a counter or throws with a
 * message, so the first failure ends the run. Registry records, the snapshot, custom mount rules,
 * scene prefabs and the allow filter are captured first and restored in a finally block. That
 * block runs whether the run passes or throws. On success, each species and style row of drift and
 * angle maxima is written as JSON to a diagnostics folder.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.UI;
using YamlDotNet.Helpers;
using YamlDotNet.Serialization;

namespace RenteNo
{
    // Debug-only native-prefab rendering evidence; it makes no
    // loaded-world/two-client claim.
    internal static class MountMotion049NativeRegression
    {
        /// <summary>
        /// Takes a factory that spawns an actor for a species name, and the scene whose prefab list
        /// it may extend. Returns the number of passed checks, or throws InvalidOperationException
        /// carrying the first failed check's message.
        /// </summary>
        internal static int Inspect(Func<string, Character> actor, ZNetScene scene)
        {
            int checks = 0;
            var before = MountRegistry.Snapshot;
            // The private static records field is read by reflection so its exact object can be
            // put back, because the reflective Build call below runs after the registry setup.
            var recordsField = AccessTools.Field(typeof(MountRegistry), "records");
            object priorRecords = recordsField.GetValue(null);
            // This is a copy, not a reference; the finally block clears the live dictionary and
            // refills it from this copy.
            var priorRules = new Dictionary<string, MountRule>(MountUpSetup.customMounts);
            // ToArray snapshots the list before the loop below may append prefabs to it.
            var priorPrefabs = scene.m_prefabs.ToArray();
            string priorAllow = MountRegistry.Allow.Value;
            var evidence = new List<Evidence>();
            var visual = new MountPackVisual();
            try
            {
                // The wildcard lets every listed species pass the registry's allow filter when
                // Build runs.
                MountRegistry.Allow.Value = "*";
                string[] allSpecies = { "Bjorn", "Lox", "Asksvin", "Moose", "Troll", "GoblinBrute",
                    "Hatchling", "BonemawSerpent", "Serpent" };
                foreach (string name in allSpecies)
                {
                    var prefab = PrefabManager.Instance.GetPrefab(name);
                    Check(prefab, name + " native prefab available", ref checks);
                    // A prefab is added only when absent, so a prefab the scene already lists is
                    // not duplicated.
                    if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
                    AutomaticSaddles.Declare(prefab);
                    // Only the two serpent species get the horizontal-saddle checks, and
                    // serpentRule is used only inside this branch.
                    if (name == "BonemawSerpent" || name == "Serpent")
                    {
                        Check(MountUpSetup.customMounts.TryGetValue(name, out var serpentRule)
                            && serpentRule.customSaddle == "Ellavex_BjornSaddle",
                            name + " supplies a horizontal Makeshift saddle declaration",
                            ref checks);
                        var sourceVisual = prefab.transform.Find("Visual");
                        var serpentBone = sourceVisual.Find(serpentRule.mountPath);
                        // The bone must be named Main and appear in some SkinnedMeshRenderer's
                        // bone list, inactive children included. This means it actually deforms a
                        // mesh and is not just a matching transform name.
                        Check(serpentBone && serpentBone.name == "Main"
                            && prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                                .Any(s => s.bones.Contains(serpentBone)),
                            name + " attachment is the actual Main skin deformer", ref checks);
                        // Acceptance must go both ways: the makeshift saddle is compatible and the
                        // back carrier is refused.
                        Check(AutomaticSaddles.Compatible(name, "Ellavex_BjornSaddle")
                            && !AutomaticSaddles.Compatible(name, "Ellavex_BackCarrier"),
                            name + " item acceptance follows horizontal posture", ref checks);
                    }
                }
                // Build is private and is called by reflection only after every species has been
                // declared, so the rebuilt records include all of them.
                AccessTools.Method(typeof(MountRegistry), "Build")
                    .Invoke(null, Array.Empty<object>());
                foreach (string species in allSpecies)
                {
                    var instance = actor(species);
                    var zdo = instance.GetComponent<ZNetView>().GetZDO();
                    var tameable = instance.GetComponent<Tameable>();
                    // These writes give the actor a saddled, unridden state: a saddle present,
                    // user id 0, the species' automatic saddle item and no valid user on the
                    // Sadle.
                    zdo.Set(ZDOVars.s_haveSaddleHash, true);
                    zdo.Set(ZDOVars.s_user, 0L);
                    zdo.Set("zf_equipped_saddle_prefab_v1", AutomaticSaddles.Item(species));
                    AccessTools.Field(typeof(Sadle), "m_haveValidUser")
                        .SetValue(tameable.m_saddle, false);
                    // A null from Bind becomes an exception, so an unbindable species stops the
                    // run at once.
                    var placement = MountPlacement.Bind(instance) ?? throw new InvalidOperationException(
                        species + " native mount did not bind");
                    Check(placement.Ready(), species + " saddle and rider references ready", ref checks);
                    // This records the local pose of every transform under Visual, inactive ones
                    // included, except the seat, the model's subtree and transforms the placement
                    // owns. Reset writes these poses back so every style, bone offset and clip
                    // sample starts from the same rest pose.
                    var rig = placement.Visual.GetComponentsInChildren<Transform>(true)
                        .Where(t => t != placement.Seat && !t.IsChildOf(placement.Model)
                            && !placement.OwnedVisual(t))
                        .Select(t => (t, t.localPosition, t.localRotation, t.localScale))
                        .ToArray();
                    void Reset()
                    {
                        foreach (var binding in rig)
                        {
                            binding.t.localPosition = binding.localPosition;
                            binding.t.localRotation = binding.localRotation;
                            binding.t.localScale = binding.localScale;
                        }
                    }
                    // Troll is checked in three styles; every other species only in "caravane".
                    string[] expectedStyles = species == "Troll" ? new[] { "classic", "nordic", "nacelle" }
                        : new[] { "caravane" };
                    foreach (string style in expectedStyles)
                    {
                        Reset();
                        // The preview is dropped so Apply uses the stored record and not a
                        // leftover preview.
                        MountPlacement.Previews.Remove(placement.GetInstanceID());
                        zdo.Set("zf_saddle_style_v1", style);
                        var draft = placement.CaptureNative();
                        draft.Style = style;
                        draft.Enabled = true;
                        // Small, distinct, nonzero offsets make alignment be checked away from the
                        // identity placement.
                        draft.Position += new Vector3(0.06f, 0.04f, -0.03f);
                        draft.Scale = new Vector3(0.91f, 1.04f, 0.96f);
                        draft.Rotation = new Vector3(3f, 11f, -2f);
                        draft.SeatRotation = new Vector3(0f, 7f, 0f);
                        // The serialized string is kept in data so later checks can require the
                        // ZDO value to stay identical.
                        string data = PresetJson.ToJson(new ActivePlacementRecord
                        {
                            scope = MountRegistry.Scope,
                            species = species,
                            style = style,
                            revision = 1,
                            source = "motion049",
                            placement = PresetLibrary.Record(species, draft, "Motion 049", null)
                        }, false);
                        zdo.Set("zf_active_placement_v1", data);
                        placement.Apply();
                        var renderer = placement.Model.GetComponent<SaddleStyleRenderer>();
                        var surface = renderer.PickSurface;
                        Check(surface, species + " " + style + " real authored geometry exists", ref checks);
                        // The seat pose is expressed in the saddle surface's local space once,
                        // after the first Apply. Every later sample measures its drift against
                        // these values.
                        Vector3 expected = surface.transform.InverseTransformPoint(placement.Seat.position);
                        Quaternion expectedTurn = Quaternion.Inverse(surface.transform.rotation)
                            * placement.Seat.rotation;
                        var row = new Evidence { species = species, style = style };
                        // The bone's rest pose is saved so each explicit offset is composed onto
                        // rest and not onto the previous offset.
                        Quaternion nativeRotation = placement.NativeBone.localRotation;
                        Vector3 nativePosition = placement.NativeBone.localPosition;

                        void AssertAligned(string label)
                        {
                            // Apply runs twice in a row, so the checks see the pose after a
                            // repeated application.
                            placement.Apply();
                            placement.Apply();
                            Transform saddle = renderer.PickSurface.transform;
                            float seatError = Vector3.Distance(
                                saddle.InverseTransformPoint(placement.Seat.position), expected);
                            float turnError = Quaternion.Angle(
                                Quaternion.Inverse(saddle.rotation) * placement.Seat.rotation,
                                expectedTurn);
                            row.samples++;
                            row.maxSeatDrift = Mathf.Max(row.maxSeatDrift, seatError);
                            row.maxAngle = Mathf.Max(row.maxAngle, turnError);
                            // The tolerances are 0.004 units of position and 0.15 degrees, since
                            // Quaternion.Angle returns degrees.
                            Check(seatError < 0.004f && turnError < 0.15f,
                                species + " " + style + " rider/furniture alignment under " + label
                                    + " error=" + seatError + " angle=" + turnError,
                                ref checks);
                            // The former code copied furniture space into the independently
                            // animated mount; prove that the same input now misses.
                            Vector3 legacySeat = placement.NativeBone.position
                                + placement.Visual.TransformVector(draft.Seat);
                            // Only the maximum is recorded here; after all samples it must exceed
                            // 0.01, which shows the bone really moved.
                            row.maxLegacyDrift = Mathf.Max(row.maxLegacyDrift,
                                Vector3.Distance(saddle.InverseTransformPoint(legacySeat), expected));
                            // Capture must return the draft seat, so the animated bone pose never
                            // leaks into what would be saved.
                            var roundTrip = placement.Capture();
                            Check(Vector3.Distance(roundTrip.Seat, draft.Seat) < 0.004f
                                    && Quaternion.Angle(Quaternion.Euler(roundTrip.SeatRotation),
                                        Quaternion.Euler(draft.SeatRotation)) < 0.15f,
                                species + " " + style + " save excludes the animated rider pose under " + label,
                                ref checks);
                            Check(zdo.GetString("zf_active_placement_v1", "") == data,
                                species + " " + style + " animation never rewrites the saved record",
                                ref checks);
                        }

                        // Three fixed Euler offsets in degrees, each combined with a 0.003-unit
                        // upward nudge of the bone.
                        foreach (Vector3 bone in new[] {
                            new Vector3(0f, 25f, 0f), new Vector3(18f, -31f, 7f),
                            new Vector3(-15f, 9f, -12f) })
                        {
                            placement.NativeBone.localRotation = nativeRotation
                                * Quaternion.Euler(bone);
                            placement.NativeBone.localPosition = nativePosition + Vector3.up * 0.003f;
                            AssertAligned("explicit spine rotation " + bone);
                        }

                        // Sample the actual vanilla animation clips on the native
                        // inactive prefab.
                        Reset();
                        var animator = placement.Visual.GetComponentInChildren<Animator>(true);
                        // With no animator or controller, available is empty, clips stays empty
                        // and the check below fails with a message listing the animator,
                        // controller and clip names.
                        var available = animator && animator.runtimeAnimatorController
                            ? animator.runtimeAnimatorController.animationClips
                                .Where(a => a).Distinct().ToArray()
                            : Array.Empty<AnimationClip>();
                        // For each keyword, this takes the first clip whose name contains it,
                        // ignoring case; "Walk_Loop" would match "walk". Distinct keeps a clip
                        // that matches two keywords from being sampled twice.
                        var clips = new[] { "walk", "run", "swim", "attack", "idle" }
                            .Select(kind => available.FirstOrDefault(
                                a => a.name.IndexOf(kind, StringComparison.OrdinalIgnoreCase) >= 0))
                            .Where(a => a).Distinct().ToArray();
                        // Fallback: the first four clips with positive length.
                        if (clips.Length == 0)
                            clips = available.Where(a => a.length > 0f).Take(4).ToArray();
                        Check(clips.Length > 0, species + " actual native clips available; animator="
                                + (animator ? animator.name : "none") + " controller="
                                + (animator && animator.runtimeAnimatorController
                                    ? animator.runtimeAnimatorController.name : "none")
                                + " clips=" + string.Join(",", available.Select(a => a.name)),
                            ref checks);
                        row.clips = clips.Select(a => a.name).ToArray();
                        foreach (var clip in clips)
                        {
                            // Each clip is sampled at four fractions of its length; a 2-second
                            // clip is sampled at 0.26, 0.74, 1.26 and 1.74 seconds.
                            foreach (float fraction in new[] { 0.13f, 0.37f, 0.63f, 0.87f })
                            {
                                // Reset before each sample, so every sample starts from the
                                // captured rest pose.
                                Reset();
                                clip.SampleAnimation(animator.gameObject,
                                    clip.length * fraction);
                                AssertAligned(clip.name + " @ " + fraction);
                            }
                        }

                        // This negative control passes only if the bone-plus-draft formula drifted
                        // beyond 0.01 in some sample.
                        Check(row.maxLegacyDrift > 0.01f,
                            species + " " + style + " negative control detects the former independently positioned rider",
                            ref checks);
                        // The preview moves 0.3 units right and turns 20 degrees about Y, far
                        // beyond the alignment tolerance.
                        var unapproved = draft.Copy();
                        unapproved.Position += Vector3.right * 0.3f;
                        unapproved.Rotation += Vector3.up * 20f;
                        MountPlacement.Previews[placement.GetInstanceID()] = unapproved;
                        placement.Apply();
                        // The seat must still equal the bone position plus the approved draft seat
                        // in Visual space, so the preview has no effect on the player attachment.
                        Check(Vector3.Distance(placement.Seat.position,
                                placement.NativeBone.position
                                    + placement.Visual.TransformVector(draft.Seat)) < 0.004f,
                            species + " " + style + " unapproved furniture preview does not drive the native player attachment",
                            ref checks);
                        Check(zdo.GetString("zf_active_placement_v1", "") == data,
                            species + " " + style + " preview keeps the authoritative placement unchanged",
                            ref checks);
                        // The preview is removed and the rig reset before the neutral check, so
                        // that check starts from the approved record.
                        MountPlacement.Previews.Remove(placement.GetInstanceID());
                        Reset();
                        placement.Apply();

                        // After a default PackPlacement is shown, Capture must still return the
                        // draft seat.
                        visual.ShowPlacement(placement, new PackPlacement(), 1, false);
                        Check(Vector3.Distance(placement.Capture().Seat, draft.Seat) < 0.004f,
                            species + " neutral placement survives the animation cycle",
                            ref checks);
                        visual.Clear();
                        evidence.Add(row);
                    }
                    Reset();
                    // The rig is reset before Release, so the actor is released in its rest pose.
                    placement.Release();
                }
                // This is reached only when every check has passed, because any failure throws
                // before it.
                string evidencePath = Path.Combine(PresetLibrary.Folder, "diagnostics", "mount049-poses.json");
                Directory.CreateDirectory(Path.GetDirectoryName(evidencePath));
                File.WriteAllText(evidencePath, PresetJson.ToJson(evidence, false));
                Plugin.Info("MOTION049 PASS " + checks
                    + " native inactive-prefab pose checks; explicit bone rotations and sampled native animation clips, no loaded-world or two-client claim.");
                return checks;
            }
            finally
            {
                // This runs on pass or throw. Previews and saddle declarations are cleared before
                // the rules, prefabs, allow filter, snapshot and records are restored.
                visual.Clear();
                MountPlacement.Previews.Clear();
                AutomaticSaddles.Reset();
                MountUpSetup.customMounts.Clear();
                foreach (var pair in priorRules) MountUpSetup.customMounts[pair.Key] = pair.Value;
                scene.m_prefabs.Clear();
                scene.m_prefabs.AddRange(priorPrefabs);
                MountRegistry.Allow.Value = priorAllow;
                MountRegistry.Snapshot = before;
                recordsField.SetValue(null, priorRecords);
            }
        }

        /// <summary>
        /// Throwing instead of returning false gives the caller the first failure's message; checks
        /// counts passes only.
        /// </summary>
        private static void Check(bool valid, string message, ref int checks)
        {
            if (!valid) throw new InvalidOperationException(message);
            checks++;
        }

        /// <summary>
        /// One row per species and style. With five clips, samples is 3 explicit rotations plus 5 ×
        /// 4 clip samples, or 23.
        /// </summary>
        [Serializable]
        internal sealed class Evidence
        {
            public string species = "", style = "";
            public int samples;
            public string[] clips = Array.Empty<string>();
            /// <summary>
            /// The seat and legacy drifts are in units; the angle is in degrees.
            /// </summary>
            public float maxSeatDrift, maxAngle, maxLegacyDrift;
        }
    }
}
