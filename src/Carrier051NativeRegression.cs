/*
 * Runs a self-check that puts Troll and GoblinBrute into the mount registry, fits each with the
 * Ellavex_BackCarrier saddle, and samples their own clips to measure whether the carrier pivot and
 * rider seat stay fixed in the torso bone's frame. Inspect first copies the registry records,
 * custom mounts, scene prefab list and allow filter, changes them for the run, and resets them in
 * its finally block, so a failed check still leaves those globals as they were. Each species runs
 * under four styles and two anchors, and each combination adds a Row to a JSON report.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace RenteNo
{
    /// <summary>
    /// Regression check that temporarily registers Troll and GoblinBrute, fits the
    /// Ellavex_BackCarrier saddle and samples real clips to prove the carrier moves rigidly with
    /// the torso. All registry, scene and config state it touches is restored in the finally block.
    /// </summary>
    internal static class Carrier051NativeRegression
    {
        /// <summary>
        /// One report entry per species, style and anchor; the three drift fields hold the largest
        /// error seen across all samples of that combination.
        /// </summary>
        [Serializable]
        private sealed class Row
        {
            public string species = "", style = "", anchor = "";
            public string[] clips = Array.Empty<string>();
            public int samples;
            public float maxTorsoDrift, maxSeatDrift, maxNeutralDrift;
        }

        /// <summary>
        /// Returns the number of passed checks; the first failing check throws out of the method
        /// after finally has run, so any returned count means all checks passed. actor must return
        /// a Character with a ZNetView for the species name.
        /// </summary>
        internal static int Inspect(Func<string, Character> actor, ZNetScene scene)
        {
            int checks = 0;
            void Check(bool okay, string text)
            {
                // Worked total: per species 2 setup checks, then for each of 8 style/anchor runs 1
                // rigid check plus 8 per sampled pose; with 3 clips and 8 fractions that is 2 + 8
                // × (1 + 3 × 8 × 8) = 1546.
                if (!okay) throw new InvalidOperationException(text); ++checks;
            }
            var previous = MountRegistry.Snapshot;
            // The private records object is read by reflection so the exact instance can be put
            // back, undoing the Build call below.
            var field = AccessTools.Field(typeof(MountRegistry), "records");
            var originalRecords = field.GetValue(null);
            var originalCustom = new Dictionary<string, MountRule>(
                MountUpSetup.customMounts);
            var originalPrefabs = scene.m_prefabs.ToArray();
            string originalAllow = MountRegistry.Allow.Value;
            var rows = new List<Row>();
            try
            {
                MountRegistry.Allow.Value = "*";
                foreach (string species in new[] { "Troll", "GoblinBrute" })
                {
                    var prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(species);
                    if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
                    AutomaticSaddles.Declare(prefab);
                }
                // Build is private and is invoked by reflection after both species are declared,
                // before any placement is bound.
                AccessTools.Method(typeof(MountRegistry), "Build").Invoke(
                    null,
                    Array.Empty<object>());
                foreach (string species in new[] { "Troll", "GoblinBrute" })
                {
                    var character = actor(species);
                    var zdo = character.GetComponent<ZNetView>().GetZDO();
                    zdo.Set("zf_equipped_saddle_prefab_v1", "Ellavex_BackCarrier");
                    zdo.Set(ZDOVars.s_haveSaddleHash, true);
                    zdo.Set(ZDOVars.s_user, 0L);
                    var placement = MountPlacement.Bind(character);
                    Check(placement && placement.Ready(), species + " carrier placement ready");
                    // Rest pose of the rig under Visual, leaving out the seat, the saddle model's
                    // subtree and transforms the placement owns; ResetRig writes it back so every
                    // sample starts from the same pose rather than the previous one.
                    var rig = placement.Visual.GetComponentsInChildren<Transform>(true)
                    .Where(t => t != placement.Seat && !t.IsChildOf(placement.Model) &&
                    !placement.OwnedVisual(t))
                    .Select(t => (t, t.localPosition, t.localRotation, t.localScale))
                    .ToArray();
                    void ResetRig()
                    {
                        foreach (var item in rig)
                        {
                            item.Item1.localPosition = item.Item2;
                            item.Item1.localRotation = item.Item3;
                            item.Item1.localScale = item.Item4;
                        }
                    }
                    var animator = placement.Visual.GetComponentInChildren<Animator>(true);
                    // Clips match attack, walk or run case-insensitively; Distinct drops a clip
                    // the controller lists twice.
                    var clips = animator.runtimeAnimatorController.animationClips
                    .Where(a => a && (a.name.IndexOf("attack", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    a.name.IndexOf("walk", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    a.name.IndexOf("run", StringComparison.OrdinalIgnoreCase) >= 0))
                    .Distinct()
                    .ToArray();
                    Check(clips.Length >= 2, species + " actual movement and attack clips available");
                    // The first non-empty anchor that resolves to a bone other than the native
                    // bone with "Spine" in its name; First throws when none qualifies, failing the
                    // run.
                    string rankedAnchor = placement.Anchors.First(a => a.Length > 0 &&
                    placement.Resolve(a) != placement.NativeBone &&
                    placement.Resolve(a).name.IndexOf("Spine", StringComparison.OrdinalIgnoreCase) >= 0);
                    foreach (string styleId in new[] { "native", "classic", "nordic", "nacelle" })
                    {
                        // Each style runs once with an empty anchor and once with the spine
                        // anchor, giving eight rows per species.
                        foreach (string anchor in new[] { "", rankedAnchor })
                        {
                            ResetRig();
                            MountPlacement.Previews.Remove(placement.GetInstanceID());
                            zdo.Set("zf_saddle_style_v1", styleId);
                            // Starts from the native capture and replaces position, rotation and a
                            // nonuniform scale with fixed values; every capture below is compared
                            // to this same preset.
                            var preset = placement.CaptureNative();
                            preset.Enabled = true;
                            preset.Style = styleId;
                            preset.Anchor = anchor;
                            preset.SeatAnchor = anchor;
                            preset.Position = new Vector3(
                                0.263824f, -0.404171f, -0.647666f);
                            preset.Rotation = new Vector3(
                                8.854490f, -32.671140f, -4.860690f);
                            preset.Scale = new Vector3(0.83f, 1.17f, 0.91f);
                            // Keep a deliberately non-default calibrated seat
                            // and exercise the normal rider attachment path.
                            preset.Seat = preset.Position + new Vector3(0f, 0.320f, 0f);
                            preset.SeatRotation = new Vector3(4f, -23f, 7f);
                            // Encoded once; the string is kept so later checks can compare the
                            // stored ZDO value character for character.
                            string encoded = PresetJson.ToJson(new ActivePlacementRecord
                            {
                                scope = MountRegistry.Scope,
                                species = species,
                                style = styleId,
                                revision = 1,
                                source = "carrier051",
                                placement = PresetLibrary.Record(species, preset,
                                "Carrier 051", null)
                            });
                            zdo.Set("zf_active_placement_v1", encoded);
                            placement.Apply();
                            var renderer = placement.Model.GetComponent<SaddleStyleRenderer>();
                            Check(renderer.RigidCarrier,
                            species + " " + styleId + " rigid carrier uses torso-frame motion");
                            // Taken at rest after Apply: torsoToPivot maps pivot-space points into
                            // torso space and seatLocal is the seat in pivot space; every sampled
                            // pose is measured against these.
                            var pivot = ((Component)renderer.PickSurface).transform;
                            var torso = placement.Bone;
                            Matrix4x4 torsoToPivot = torso.worldToLocalMatrix * pivot.localToWorldMatrix;
                            var seatLocal = pivot.InverseTransformPoint(placement.Seat.position);
                            var row = new Row
                            {
                                species = species,
                                style = styleId,
                                anchor = anchor,
                                clips = clips.Select(a => a.name).ToArray()
                            };
                            foreach (var clip in clips)
                            {
                                foreach (float fraction in
                                new[] { 0f, .1f, .25f, .4f, .55f, .7f, .85f, .98f })
                                {
                                    // Each pose starts from the rest rig; e.g. fraction 0.55 of a
                                    // 2 s clip samples at 1.1 s.
                                    ResetRig();
                                    clip.SampleAnimation(animator.gameObject,
                                    clip.length * fraction);
                                    placement.Apply();
                                    placement.Apply();
                                    // Origin, three unit axes and the seat's 0.32 vertical offset,
                                    // so rotation and scale error show as well as translation.
                                    Vector3[] sentinels = {
                                    Vector3.zero, Vector3.right, Vector3.up,
                                    Vector3.forward,
                                    new Vector3(0, 0.32f, 0)
                                };
                                    foreach (Vector3 sentinel in sentinels)
                                    {
                                        // The same point is reached directly through the pivot
                                        // now, and through the rest-time matrix and the torso now;
                                        // if the pivot moved rigidly with the torso both give one
                                        // world point. A gap of 0.004 or more throws.
                                        float error = Vector3.Distance(
                                        pivot.TransformPoint(sentinel),
                                        torso.TransformPoint(
                                        torsoToPivot.MultiplyPoint3x4(sentinel)));
                                        row.maxTorsoDrift = Mathf.Max(row.maxTorsoDrift, error);
                                        Check(error < .004f, species + " " + styleId +
                                        " carrier stays fixed against its actual torso under " +
                                        clip.name + " @ " + fraction + " drift=" + error);
                                    }
                                    // The running maximum is checked, so seat drift of 0.004 or
                                    // more in pivot space on any sample fails.
                                    row.maxSeatDrift = Mathf.Max(row.maxSeatDrift,
                                    Vector3.Distance(pivot.InverseTransformPoint(
                                    placement.Seat.position), seatLocal));
                                    Check(row.maxSeatDrift < .004f,
                                    species + " rider stays aligned with its carrier");
                                    // A capture taken while the torso is animated must match the
                                    // preset within 0.004 for position and seat and 0.15 degrees
                                    // for rotation.
                                    var captured = placement.Capture();
                                    float neutralPosition = Vector3.Distance(captured.Position, preset.Position);
                                    row.maxNeutralDrift = Mathf.Max(row.maxNeutralDrift, neutralPosition);
                                    Check(
                                    neutralPosition < .004f &&
                                    Vector3.Distance(captured.Seat, preset.Seat) < .004f &&
                                    Quaternion.Angle(Quaternion.Euler(captured.Rotation),
                                    Quaternion.Euler(preset.Rotation)) < .15f,
                                    species + " saving excludes the animated torso pose");
                                    Check(zdo.GetString("zf_active_placement_v1", "") == encoded,
                                    species + " animation keeps the saved preset unchanged");
                                    ++row.samples;
                                }
                            }
                            ResetRig();
                            placement.Apply();
                            rows.Add(row);
                        }
                    }
                    ResetRig();
                    placement.Release();
                }
                // The report goes in a diagnostics folder under the preset library, created if
                // missing, and is written only after all combinations passed.
                string reportPath = Path.Combine(PresetLibrary.Folder,
                "diagnostics", "carrier051-poses.json");
                Directory.CreateDirectory(Path.GetDirectoryName(reportPath));
                File.WriteAllText(reportPath, PresetJson.ToJson(rows));
                Plugin.Info("CARRIER051 PASS " + checks +
                " native clip/torso checks with real rig poses and calibrated nonuniform carrier transforms; no live Animator or multiplayer claim.");
                return checks;
            }
            finally
            {
                // Previews are cleared outright and AutomaticSaddles is reset; the other globals
                // go back to the copies taken before the try.
                MountPlacement.Previews.Clear();
                AutomaticSaddles.Reset();
                MountUpSetup.customMounts.Clear();
                foreach (var pair in originalCustom)
                        MountUpSetup.customMounts[pair.Key] = pair.Value;
                scene.m_prefabs.Clear();
                scene.m_prefabs.AddRange(originalPrefabs);
                MountRegistry.Allow.Value = originalAllow;
                MountRegistry.Snapshot = previous;
                field.SetValue(null, originalRecords);
            }
        }
    }
}
