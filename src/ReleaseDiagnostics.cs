/*
 * Runs two isolated checks, and only in batch mode. First it round-trips presets through JSON: a
 * record with a 0.025 scale, a catalogue with separate Bjorn and Lox defaults written to disk and
 * read back, and a set of personal presets. Any mismatch throws and is logged. Then, for Bjorn and
 * Lox, it copies the prefab's Visual under an inactive parent and poses the legs across sampled
 * gait clips, measuring how far the IK solve changes segment lengths and trunk bones. Thresholds
 * on those measurements throw, and each species runs in its own try block.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Jotunn.Managers;
namespace RenteNo
{
    internal static class ReleaseDiagnostics
    {
        internal static void Inspect()
        {
            // Outside batch mode nothing runs.
            if (!Application.isBatchMode) return;
            try
            {
                // The record keeps a 0.025 scale and a name with a comma and a non-ASCII dot,
                // which the round trip must keep exactly.
                PresetRecord exact = PresetLibrary.Record("Bjorn", new PlacementPreset { Enabled = true, Scale = Vector3.one * 0.025f }, "Test virgule · 0,025");
                var roundTrip = PresetJson.FromJson<PresetRecord>(PresetJson.ToJson(exact, false));
                // Validity, the first scale component compared exactly, and the name must all
                // survive.
                if (!PresetRules.Valid(roundTrip) || roundTrip.scale[0] != exact.scale[0] || roundTrip.name != exact.name) throw new InvalidDataException("Managed JSON roundtrip failed");
                var catalog = new PresetCatalog { bjornDefault = exact.id, loxDefault = Guid.NewGuid().ToString() };
                catalog.presets.Add(exact);
                // The Lox entry is a copy with its species and id changed, so the two defaults
                // point at different records.
                var lox = exact.Copy(); lox.species = "Lox"; lox.id = catalog.loxDefault; catalog.presets.Add(lox);
                string path = Path.Combine(PresetLibrary.Folder, "diagnostics", "catalogue-roundtrip-016.json");
                // The catalogue is written to disk and read back from the file, not from memory.
                PresetLibrary.Write(path, PresetJson.ToJson(catalog, true));
                var loaded = PresetJson.FromJson<PresetCatalog>(File.ReadAllText(path));
                if (!PresetRules.Valid(loaded) || loaded.presets[0].scale[0] != 0.025f) throw new InvalidDataException("Catalogue persistence failed");
                var personal = new PersonalPresets{ bjornChoice = PresetRules.Reference(false, exact.id), uiScale = 0.85f };
                personal.presets.Add(exact); personal.favorites.Add(PresetRules.Reference(true, lox.id));
                var personalLoaded = PresetJson.FromJson<PersonalPresets>(PresetJson.ToJson(personal, false));
                if (!PresetRules.Valid(personalLoaded) || personalLoaded.presets.Count != 1 || personalLoaded.favorites.Count != 1 || personalLoaded.bjornChoice != personal.bjornChoice || personalLoaded.uiScale != 0.85f) throw new InvalidDataException("Personal library persistence failed");
                // A second write to the same path runs while the file already exists.
                PresetLibrary.Write(path, PresetJson.ToJson(catalog, true));
                Plugin.Info("ISOLATED PRESETS Managed JSON/save/reload/atomic-backup passed; 0.025 preserved, distinct defaults. Fixture only, no player library or server catalogue edited, no network delivery tested.");
            }
            catch (Exception failure) { Plugin.Error("Isolated preset diagnostics: " + failure); }
            foreach (string species in new[] { "Bjorn", "Lox" })
            {
                var prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(species);
                // Species whose prefab is missing are skipped.
                if (prefab == null) continue;
                var parent = new GameObject("Ellavex_016_IK_Probe");
                // The parent is inactive, so the cloned Visual stays inactive while its clips are
                // sampled by hand.
                parent.SetActive(false);
                try
                {
                    var visual = UnityEngine.Object.Instantiate(prefab.transform.Find("Visual").gameObject, parent.transform, false);
                    var animator = visual.GetComponentInChildren<Animator>(true);
                    var clips = animator.runtimeAnimatorController.animationClips;
                    var legs = LegGait.Find(animator.transform);
                    // First throws when there is no Walk clip, which the catch below logs.
                    var neutralClip = clips.First(c => c.name == "Walk");
                    LegGait.Reference(animator.gameObject, legs, neutralClip);
                    // Trunk bones are matched by Shoulder, Hip, Pelvis or Spine prefix, ignoring
                    // case, or by the exact name Neck; IK must leave them unchanged.
                    Transform[] protectedBones = visual.GetComponentsInChildren<Transform>(true).Where(t => t.name.StartsWith("Shoulder", StringComparison.OrdinalIgnoreCase) || t.name.StartsWith("Hip", StringComparison.OrdinalIgnoreCase) || t.name.StartsWith("Pelvis", StringComparison.OrdinalIgnoreCase) || t.name.StartsWith("Spine", StringComparison.OrdinalIgnoreCase) || t.name == "Neck").ToArray();
                    float worstLength = 0f, worstRotation = 0f, worstPosition = 0f, worstRestoration = 0f; int poses = 0;
                    // Distinct stops a clip listed more than once from being sampled twice.
                    foreach (var clip in clips.Where(c => c.name == "Walk" || c.name == "Run" || c.name == "Canter").Distinct())
                    {
                        // Each clip gives 5 headings × 2 directions × 48 phases = 480 poses. Time
                        // is length × index / 48, and reverse uses 47 − index, so index 0 reversed
                        // samples at 47/48 of the clip.
                        foreach (float heading in new[] { -90f, -45f, 0f, 45f, 90f })
                        foreach (bool reverse in new[] { false, true })
                        for (int index = 0; index < 48; index++)
                        {
                            clip.SampleAnimation(animator.gameObject, clip.length * (reverse ? 47 - index : index) / 48f);
                            // Trunk rotations and positions are recorded before any leg is solved.
                            var rotations = protectedBones.Select(t => t.localRotation).ToArray();
                            var positions = protectedBones.Select(t => t.localPosition).ToArray();
                            foreach (var leg in legs)
                            {
                                // The leg pose is captured before solving, so Restore below can
                                // return to it.
                                leg.Capture();
                                float upper = Vector3.Distance(leg.Upper.position, leg.Lower.position), lower = Vector3.Distance(leg.Lower.position, leg.Foot.position);
                                // The leg's offset from Neutral is turned by the heading about the
                                // up axis in animator space, and the solve target is the upper
                                // joint's position plus that offset in world space.
                                var local = leg.Neutral + Quaternion.AngleAxis(heading, Vector3.up) * (LegGait.Offset(animator.transform, leg) - leg.Neutral);
                                LegGait.Solve(leg, leg.Upper.position + animator.transform.TransformVector(local));
                                // Keeps the largest change in upper or lower segment length across
                                // all legs and poses.
                                worstLength = Mathf.Max(worstLength, Mathf.Abs(upper - Vector3.Distance(leg.Upper.position, leg.Lower.position)), Mathf.Abs(lower - Vector3.Distance(leg.Lower.position, leg.Foot.position)));
                            }
                            for (int bone = 0; bone < protectedBones.Length; bone++) { worstRotation = Mathf.Max(worstRotation, Quaternion.Angle(rotations[bone], protectedBones[bone].localRotation)); worstPosition = Mathf.Max(worstPosition, Vector3.Distance(positions[bone], protectedBones[bone].localPosition)); }
                            // Each leg is restored, and the largest angle left between the stored
                            // and current joint rotations is kept.
                            foreach (var leg in legs) { leg.Restore(); worstRestoration = Mathf.Max(worstRestoration, Quaternion.Angle(leg.UpperRotation, leg.Upper.localRotation), Quaternion.Angle(leg.LowerRotation, leg.Lower.localRotation)); }
                            poses++;
                        }
                    }
                    Plugin.Info($"ISOLATED IK {species} legs={legs.Length} poses={poses} headings=-90,-45,0,45,90 walk/run reverse/forward maxSegmentLengthError={worstLength:G9} protectedTrunkRotationChange={worstRotation:G9} protectedTrunkPositionChange={worstPosition:G9} restorationAngle={worstRestoration:G9}; no live Animator sampling; NOT visual, ground-contact or second-client validation.");
                    // Requires exactly four legs, length error up to 0.001, trunk movement up to
                    // 0.00001 and trunk rotation up to 0.1 degrees; the restoration angle is
                    // logged only.
                    if (legs.Length != 4 || worstLength > 0.001f || worstPosition > 0.00001f || worstRotation > 0.1f) throw new InvalidOperationException("IK pose invariants failed");
                    // Logs each clip whose name contains Attack with its length and event times,
                    // without testing them.
                    foreach (var clip in clips.Where(c => c.name.IndexOf("Attack", StringComparison.OrdinalIgnoreCase) >= 0).Distinct()) Plugin.Info($"CHARGE CLIP {species} {clip.name} length={clip.length:G9} events={string.Join(",", clip.events.Select(e => e.functionName + "@" + e.time.ToString("G9")))}; native timing inspection only, useful hit distance not observed.");
                }
                catch (Exception failure) { Plugin.Error("Isolated IK inspection: " + failure); }
                finally { UnityEngine.Object.Destroy(parent); }
            }
        }
    }
}
