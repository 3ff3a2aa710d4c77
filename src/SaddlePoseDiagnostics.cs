/*
 * Runs an offline check for two creature species on inactive copies of their Visual hierarchy
 * under the given container. For each species it poses the rig at the start of its idle clip,
 * derives a seat point and an origin 0.32 below it, and writes the baked body mesh and bone
 * positions, relative to that origin, as JSON. It then builds every style after the first, binds a
 * SaddleFlex to an inactive MountPlacement probe, and samples movement clips at four phases to
 * assert invariants. Require throws on the first failing check, so the returned count is the
 * number of checks passed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace RenteNo
{
    /// <summary>
    /// Serialized by PresetJson; positions are in Visual local space relative to the seat-derived
    /// origin, and bonePositions runs parallel to bones.
    /// </summary>
    [Serializable]
    internal sealed class PoseExport
    {
        public string species = "", note = "Native inactive Visual bake in author metres; private diagnostic, not redistributed game asset nor a world screenshot.";
        public Vector3[] vertices = Array.Empty<Vector3>(), bonePositions = Array.Empty<Vector3>();
        public int[] triangles = Array.Empty<int>();
        public string[] bones = Array.Empty<string>();
        public Vector3 origin;
    }

    internal static class SaddlePoseDiagnostics
    {
        internal static int Inspect(Transform container)
        {
            int checks = 0; string[] three = { "Bjorn", "Lox" };
            foreach (string species in three)
{
                var prefab = PrefabManager.Instance.GetPrefab(species); var source = prefab.transform.Find("Visual").gameObject;
                Transform visual = UnityEngine.Object.Instantiate(source, container, false).transform;
                var bones = visual.GetComponentsInChildren<Transform>(true);
                // First throws if the named trunk bone is missing, which aborts the whole
                // inspection.
                Transform trunk = bones.First(t => t.name.Equals(species == "Bjorn" ? "Spine_02" : "Spine2", StringComparison.OrdinalIgnoreCase));
                var animator = visual.GetComponentInChildren<Animator>(true); var clips = animator.runtimeAnimatorController.animationClips;
                var idle = clips.FirstOrDefault(c => c.name.StartsWith("Idle", StringComparison.OrdinalIgnoreCase));
                // Null-checked through Unity's object truthiness; without an Idle clip the rig
                // keeps its current pose.
                if (idle) idle.SampleAnimation(animator.gameObject, 0f);
                Vector3 seat;
                if (species == "Bjorn")
                {
                    // For this species the seat comes from the preset file's geometry reference,
                    // used as an offset added to the trunk bone's position in Visual space.
                    var reference = PresetJson.FromJson<PresetCatalog>(File.ReadAllText(Path.Combine(PresetLibrary.Folder, "server-presets.json"))).geometryReferences[species];
                    seat = visual.InverseTransformPoint(trunk.position) + new Vector3(reference.seat[0], reference.seat[1], reference.seat[2]);
                }
                else
                {
                    // Other species use the attach point of their own saddle component.
                    var mounted = visual.GetComponentInChildren<Sadle>(true); seat = visual.InverseTransformPoint(mounted.m_attachPoint.position);
                }
                Vector3 origin = seat - new Vector3(0, .32f, 0);
                var vertices = new List<Vector3>(); var triangles = new List<int>();
                foreach (var skin in visual.GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(s => s.name != "Sadel"))
                {
                    Mesh live = new Mesh(); skin.BakeMesh(live, true); int offset = vertices.Count;
                    // Baked vertices go from skin-local space to world space and back into Visual
                    // space, then shift by origin to match the seat-relative frame used by the
                    // export and the logs.
                    vertices.AddRange(live.vertices.Select(v => visual.InverseTransformPoint(skin.transform.TransformPoint(v)) - origin));
                    triangles.AddRange(live.triangles.Select(i => i + offset));
                    UnityEngine.Object.Destroy(live);
                }
                var export = new PoseExport { species = species, vertices = vertices.ToArray(), triangles = triangles.ToArray(), origin = origin, bones = bones.Select(t => t.name).ToArray(), bonePositions = bones.Select(t => visual.InverseTransformPoint(t.position) - origin).ToArray() };
                // File.WriteAllText does not create directories, so the diagnostics subfolder has
                // to exist already.
                File.WriteAllText(Path.Combine(PresetLibrary.Folder, "diagnostics", "private-body-020-" + species + ".json"), PresetJson.ToJson(export, false));
                foreach (var joint in bones.Where(t => new[] { "Spine_01", "Spine_02", "Chest", "spine1", "Spine2", "Mount", "Mount.001" }.Contains(t.name)))
                    Plugin.Info($"SADDLE RIG 020 {species} {joint.name} parent={joint.parent.name} authorMetres={(visual.InverseTransformPoint(joint.position) - origin).ToString("G9")} localRotation={joint.localRotation.eulerAngles}; saddle-only soft skin follows trunk, not limb roots.");
                Plugin.Info($"SADDLE BODY 020 {species} native inactive bake vertices={vertices.Count} seat={seat.ToString("G9")} origin={origin.ToString("G9")}; no visual world validation.");
                var probe = new GameObject(species); probe.SetActive(false); probe.transform.SetParent(container, false);
                var placement = probe.AddComponent<MountPlacement>(); placement.Visual = visual; placement.Bone = trunk;
                var material = PrefabManager.Instance.GetPrefab("SaddleLox").GetComponentInChildren<Renderer>(true).sharedMaterial;
                // Skip(1) leaves out the first id returned by StyleIds.For.
                foreach (string id in StyleIds.For(species).Skip(1))
                {
                    // Re-sampling idle resets the pose left by the previous style's clip sampling
                    // before the next geometry is built.
                    if (idle) idle.SampleAnimation(animator.gameObject, 0f);
                    var geometry = SaddleStyles.Geometry(species, id, visual, new Bounds(), material); geometry.transform.localPosition = origin;
                    var flex = geometry.AddComponent<SaddleFlex>(); flex.Bind(placement, null);
                    var skins = geometry.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                    // Each style must use between 4 and 9 skinned renderers and must carry no
                    // collider.
                    Require(skins.Length >= 4 && skins.Length <= 9, "Bounded material/skinning batches " + species + id, ref checks); Require(!geometry.GetComponentInChildren<Collider>(true), "Saddle skin never changes physics", ref checks);
                    // Up to 14 distinct clips whose names contain one of the movement words are
                    // sampled at 0, 25, 50 and 75% of their length.
                    foreach (var clip in clips.Where(c => new[] { "walk", "attack", "swim", "turn", "run", "canter" }.Any(w => c.name.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0)).Distinct().Take(14).ToArray())
                        foreach (float phase in new[] { 0f, .25f, .5f, .75f })
                        {
                            // Native bone matrices are captured before Apply, and the first
                            // renderer's bone matrices after one Apply; twelve more Applies must
                            // leave both unchanged within MatrixNear's tolerance.
                            clip.SampleAnimation(animator.gameObject, clip.length * phase); var before = bones.Select(t => t.localToWorldMatrix).ToArray();
                            flex.Apply(); var first = skins[0].bones.Select(t => t.localToWorldMatrix).ToArray();
                            for (int i = 0; i < 12; i++) flex.Apply();
                            Require(bones.Select((t, i) => MatrixNear(t.localToWorldMatrix, before[i])).All(x => x), "No native rig writes", ref checks);
                            Require(skins[0].bones.Select((t, i) => MatrixNear(t.localToWorldMatrix, first[i])).All(x => x), "Rest-relative pose never accumulates", ref checks);
                            foreach (var skin in skins)
                            {
                                Mesh baked = new Mesh(); skin.BakeMesh(baked); var posed = baked.vertices; var authored = skin.sharedMesh.vertices; var weights = skin.sharedMesh.boneWeights;
                                Require(posed.All(v => SaddleGeometry.Finite(v)), "Finite posed saddle vertices", ref checks);
                                // Vertices with zero second-bone weight count as rigid and must
                                // stay within 0.002 units of their authored position; all others
                                // may move.
                                Require(posed.Select((v, i) => weights[i].weight1 > 0 || Vector3.Distance(v, authored[i]) < .002f).All(x => x), "Rigid tree/seat remains undeformed", ref checks);
                                UnityEngine.Object.Destroy(baked);
                            }
                        }
                    // Destroyed immediately rather than at frame end, so it is gone before the
                    // next style is built on the same Visual.
                    UnityEngine.Object.DestroyImmediate(geometry);
                }
                Plugin.Info("SADDLE CLIPS 020 " + species + " " + string.Join(", ", clips.Where(c => new[] { "walk", "attack", "swim", "turn", "run", "canter" }.Any(w => c.name.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0)).Distinct().Take(14).Select(c => c.name)) + " at phases 0/.25/.5/.75");
                Plugin.Info("SADDLE SKIN 020 " + species + " actual native clips sampled on inactive Visual; stable rigid seat, finite flexible mesh, no rig writes/cumulative pose; contact/rider/world rendering unverified.");
                UnityEngine.Object.Destroy(probe); UnityEngine.Object.Destroy(visual.gameObject);
            }
            return checks;
        }
        /// <summary>
        /// Compares all 16 matrix elements with an absolute tolerance of 0.0001.
        /// </summary>
        static bool MatrixNear(Matrix4x4 a, Matrix4x4 b) { for (int i = 0; i < 16; i++) if (Mathf.Abs(a[i] - b[i]) > .0001f) return false; return true; }
        /// <summary>
        /// Throws with the message on failure, otherwise adds one to the running total.
        /// </summary>
        static void Require(bool value, string message, ref int checks) { if (!value) throw new InvalidOperationException(message); checks++; }
    }
}
