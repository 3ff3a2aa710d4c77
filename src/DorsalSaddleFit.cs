/*
 * Fits a riding saddle to a mount's back by measuring, once per prefab, where the back surface
 * sits above the Spine1 joint and how wide it is. Bind finds the prefab's largest readable skin
 * and its Spine1 bone, builds or reuses a CrossSection cached under that prefab bone, and ties it
 * to the matching live bone and skin. A CrossSection keeps the contact both as an offset from the
 * joint and as weighted bone-local points, so the same contact can be re-skinned on the live
 * bones. Motion turns that into a per-frame transform, and Fit turns it into a placement preset,
 * returning the given preset whenever a step fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RenteNo
{
    // Fits the riding saddle to the back of a drake hatchling or a wolf. The back contact is measured once
    // per prefab from its readable skin and cached by joint.
    internal sealed class DorsalSaddleFit
    {
        /// <summary>
        /// Measurement shared by every live mount built from the same prefab; it is built once and
        /// then only read.
        /// </summary>
        private sealed class CrossSection
        {
            /// <summary>
            /// Contact relative to the prefab joint, in the prefab root's axes.
            /// </summary>
            internal Vector3 Offset;
            /// <summary>
            /// Back width in the same units as Offset, used to size the saddle.
            /// </summary>
            internal float Width;
            /// <summary>
            /// Weights sum to one, so re-skinning the contact gives a blended point rather than a
            /// scaled one.
            /// </summary>
            internal ContactWeight[] Weights = Array.Empty<ContactWeight>();
        }

        /// <summary>
        /// One skinning term of the contact: a bone index into the skin's bone array, its share,
        /// and the contact expressed in that bone's local space.
        /// </summary>
        private readonly struct ContactWeight
        {
            internal readonly int Bone;
            internal readonly float Weight;
            internal readonly Vector3 Point;

            internal ContactWeight(int bone, float weight, Vector3 point)
            {
                Bone = bone;
                Weight = weight;
                Point = point;
            }
        }

        /// <summary>
        /// Keyed by the prefab's Spine1 transform, so each prefab is measured at most once until
        /// Clear empties the cache.
        /// </summary>
        private static readonly Dictionary<Transform, CrossSection> sections =
            new Dictionary<Transform, CrossSection>();

        private readonly Transform joint;
        private readonly Transform[] bones;
        private readonly CrossSection section;
        /// <summary>
        /// Joint rotation relative to the visual at rest; Motion compares the live joint against
        /// this to find how far it has turned.
        /// </summary>
        private readonly Quaternion restInVisual;
        /// <summary>
        /// Contact offset carried into the visual's local axes so it can be re-applied on any live
        /// visual through TransformVector.
        /// </summary>
        private readonly Vector3 contactInVisual;
        /// <summary>
        /// Carries the prefab's one-unit sideways step into visual space, so Fit can convert the
        /// measured width into world size on a scaled live visual.
        /// </summary>
        private readonly Vector3 unitWidthInVisual;
        /// <summary>
        /// Hierarchy path from the visual to the joint, written into the preset as its anchor.
        /// </summary>
        private readonly string anchor;

        private DorsalSaddleFit(Transform live, Transform[] liveBones, CrossSection data,
            Transform prefabJoint, Transform prefabVisual, string path)
        {
            joint = live;
            bones = liveBones;
            section = data;
            anchor = path;
            restInVisual = Quaternion.Inverse(prefabVisual.rotation) * prefabJoint.rotation;
            // Maps directions from the visual's parent frame into the visual's local frame; only
            // direction parts are used, so translation does not matter.
            Matrix4x4 prefabAxes = prefabVisual.worldToLocalMatrix * prefabVisual.parent.localToWorldMatrix;
            contactInVisual = prefabAxes.MultiplyVector(data.Offset);
            unitWidthInVisual = prefabAxes.MultiplyVector(Vector3.right);
        }

        /// <summary>
        /// Drops all cached measurements so the next Bind measures again.
        /// </summary>
        internal static void Clear() { sections.Clear(); }

        /// <summary>
        /// Returns null, not a partial fit, whenever any prefab or live piece is missing or the
        /// live skin uses a different mesh.
        /// </summary>
        internal static DorsalSaddleFit Bind(MountPlacement mount)
        {
            if (!ZNetScene.instance || mount.Model.name != "Ellavex_RidingSaddle" ||
                (mount.Species != "Hatchling" && mount.Species != "Wolf")) return null;
            GameObject prefab = ZNetScene.instance.GetPrefab(mount.Species);
            Transform prefabVisual = prefab ? prefab.transform.Find("Visual") : null;
            if (!prefabVisual) return null;
            // The readable skin with the most vertices is taken as the body.
            SkinnedMeshRenderer prefabSkin = prefabVisual.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .Where(r => r.sharedMesh && r.sharedMesh.isReadable)
                .OrderByDescending(r => r.sharedMesh.vertexCount).FirstOrDefault();
            // Spine1 is looked up among the skin's bones, so a Spine1 that does not deform this
            // mesh is not used.
            Transform prefabJoint = prefabSkin ? prefabSkin.bones.FirstOrDefault(b => b && b.name == "Spine1") : null;
            if (!prefabJoint) return null;
            CrossSection section;
            if (!sections.TryGetValue(prefabJoint, out section))
            {
                // Drakes first try the joint-based estimate, and fall back to mesh measurement
                // when their wing or spine joints are absent.
                section = mount.Species == "Hatchling" ? DrakeShoulders(prefab, prefabSkin, prefabJoint) : null;
                if (section == null) section = Measure(prefab, prefabSkin, prefabJoint);
                if (section == null) return null;
                // A failed measurement is not cached, so later calls measure again.
                sections.Add(prefabJoint, section);
            }
            string path = MountMorphology.Path(prefabVisual, prefabJoint);
            Transform live = mount.Resolve(path);
            // The live skin is found by the prefab skin's path; an equal shared mesh guarantees
            // the cached bone indices refer to the same bones.
            SkinnedMeshRenderer liveSkin = mount.Visual.Find(MountMorphology.Path(prefabVisual, prefabSkin.transform))?.GetComponent<SkinnedMeshRenderer>();
            if (!live || !liveSkin || liveSkin.sharedMesh != prefabSkin.sharedMesh) return null;
            Transform[] liveBones = liveSkin.bones;
            // Motion indexes the live bones by each weight's Bone, so every index must be in range
            // and point to an existing bone.
            if (section.Weights.Any(w => w.Bone >= liveBones.Length || !liveBones[w.Bone])) return null;
            return new DorsalSaddleFit(live, liveBones, section, prefabJoint, prefabVisual, path);
        }

        // The drake's contact is taken from its posed Spine2 and Neck1 joints, pushed forward along Spine2,
        // and its width from the span between the upper wing joints.
        private static CrossSection DrakeShoulders(GameObject prefab, SkinnedMeshRenderer skin, Transform centre)
        {
            Transform[] bones = skin.bones;
            int pelvis = Array.FindIndex(bones, b => b && b.name == "Spine2");
            int neck = Array.FindIndex(bones, b => b && b.name == "Neck1");
            Transform left = Array.Find(bones, b => b && b.name == "Uwing.l");
            Transform right = Array.Find(bones, b => b && b.name == "Uwing.r");
            if (pelvis < 0 || neck < 0 || !left || !right) return null;
            Transform pelvisBone = bones[pelvis];
            Transform neckBone = bones[neck];
            // The contact is pushed forward by a quarter of the Spine2 to Neck1 span; for a span
            // of 0.8 that is 0.2.
            float climb = Vector3.Distance(pelvisBone.position, neckBone.position) * 0.25f;
            Vector3 forward = pelvisBone.forward * climb;
            // The weights below are 0.7 and 0.3, matching this 0.3 lerp, and each point holds the
            // forward push in its bone's space, so re-skinning at rest gives 0.7(Spine2+f) +
            // 0.3(Neck1+f), which equals this same world point.
            Vector3 world = Vector3.Lerp(pelvisBone.position, neckBone.position, 0.3f) + forward;
            Transform root = prefab.transform;
            return new CrossSection
            {
                Offset = root.InverseTransformVector(world - centre.position),
                Width = Vector3.Distance(root.InverseTransformPoint(left.position), root.InverseTransformPoint(right.position)),
                Weights = new[]
                {
                    new ContactWeight(pelvis, 0.7f, pelvisBone.InverseTransformVector(forward)),
                    new ContactWeight(neck, 0.3f, neckBone.InverseTransformVector(forward)),
                },
            };
        }

        // Poses the skin in the prefab's frame and finds the highest back surface above the joint, measured
        // against the capsule collider's diameter.
        private static CrossSection Measure(GameObject prefab, SkinnedMeshRenderer skin, Transform joint)
        {
            CapsuleCollider capsule = prefab.GetComponent<CapsuleCollider>();
            if (!capsule) return null;
            // Every distance threshold below is a share of this diameter.
            float diameter = capsule.radius * 2f;
            Transform root = prefab.transform;
            Vector3 neck = root.InverseTransformPoint(joint.position);
            Transform spineTarget = joint.Find("Spine2");
            // Forward points from the joint toward its Spine2 child; the sideways part is then
            // removed so forward, right and vertical form an upright orthonormal frame.
            Vector3 forward = spineTarget ? root.InverseTransformPoint(spineTarget.position) - neck : Vector3.forward;
            forward.x = 0f;
            forward = forward.sqrMagnitude > 1e-5f ? forward.normalized : Vector3.forward;
            // For forward (0,0,1) the cross product with right gives (0,1,0); the flip keeps
            // vertical pointing up when forward tilts.
            Vector3 vertical = Vector3.Cross(forward, Vector3.right);
            if (vertical.y < 0f) vertical = -vertical;
            Mesh source = skin.sharedMesh;
            Vector3[] vertices = source.vertices;
            BoneWeight[] weights = source.boneWeights;
            Transform[] bones = skin.bones;
            Matrix4x4[] bind = source.bindposes;
            // Per-vertex weights and per-bone bind poses must line up, or the skinning below would
            // index out of range.
            if (vertices.Length != weights.Length || bind.Length != bones.Length) return null;
            // Each matrix takes a mesh vertex through its bind pose to the bone's current pose and
            // then into the root's space; a missing bone gets a zero matrix.
            Matrix4x4[] toRoot = bones.Select((b, i) => !b ? Matrix4x4.zero : root.worldToLocalMatrix * b.localToWorldMatrix * bind[i]).ToArray();
            Vector3[] local = new Vector3[vertices.Length];
            bool[] attached = new bool[vertices.Length];
            List<float> sides = new List<float>();
            for (int v = 0; v < vertices.Length; v++)
            {
                BoneWeight influence = weights[v];
                Transform bone = bones[influence.boneIndex0];
                // Vertices whose main bone is missing keep a zero position and stay unattached.
                if (!bone) continue;
                // Linear blend skinning: the vertex is posed by each bone and the results are
                // summed by weight.
                Vector3 posed = toRoot[influence.boneIndex0].MultiplyPoint3x4(vertices[v]) * influence.weight0;
                if (influence.weight1 > 0f) posed += toRoot[influence.boneIndex1].MultiplyPoint3x4(vertices[v]) * influence.weight1;
                if (influence.weight2 > 0f) posed += toRoot[influence.boneIndex2].MultiplyPoint3x4(vertices[v]) * influence.weight2;
                if (influence.weight3 > 0f) posed += toRoot[influence.boneIndex3].MultiplyPoint3x4(vertices[v]) * influence.weight3;
                Vector3 p = posed - neck;
                // q holds the vertex in the joint frame: x sideways, y height along vertical, z
                // along forward.
                Vector3 q = local[v] = new Vector3(p.x, Vector3.Dot(vertical, p), Vector3.Dot(forward, p));
                // Only vertices driven mainly by the joint, its parent or its children count, never wings or legs.
                attached[v] = (bone == joint || bone == joint.parent || bone.parent == joint) &&
                    bone.name.IndexOf("wing", StringComparison.OrdinalIgnoreCase) < 0 &&
                    bone.name.IndexOf("leg", StringComparison.OrdinalIgnoreCase) < 0;
                // Sideways extents of back vertices within a box around the joint feed the width
                // estimate.
                if (attached[v] && Mathf.Abs(q.z) < diameter * 0.4f &&
                    Mathf.Abs(q.y) < diameter * 0.6f &&
                    Mathf.Abs(q.x) < diameter * 0.7f) sides.Add(Mathf.Abs(q.x));
            }
            int[] triangles = source.triangles;
            int best = -1;
            float bestHeight = float.NegativeInfinity;
            // The mesh is probed straight above the joint.
            Vector3 atLocalAlong = Vector3.zero;
            for (int t = 0; t < triangles.Length; t += 3)
            {
                int a = triangles[t], b = triangles[t + 1], c = triangles[t + 2];
                // A triangle is probed if at least one corner is attached, so edges of the back
                // region still count.
                if (!attached[a] && !attached[b] && !attached[c]) continue;
                Vector3 A = local[a], B = local[b], C = local[c];
                // Barycentric coordinates of the point x=0, z=0 in the triangle's top-down
                // projection; a near-zero denominator means a triangle seen edge-on from above.
                float denominator = (B.z - C.z) * (A.x - C.x) + (C.x - B.x) * (A.z - C.z);
                if (Mathf.Abs(denominator) < 1e-8f) continue;
                float u = ((B.z - C.z) * -C.x + (C.x - B.x) * -C.z) / denominator;
                float v = ((C.z - A.z) * -C.x + (A.x - C.x) * -C.z) / denominator;
                // A small negative tolerance keeps hits that land exactly on a shared edge.
                if (Mathf.Min(u, v, 1f - u - v) < -1e-4f) continue;
                float height = u * A.y + v * B.y + (1f - u - v) * C.y;
                // Keeps the highest hit, but ignores anything above 0.85 diameters so ridges or
                // spikes far above the back are not taken.
                if (height <= bestHeight || height > diameter * 0.85f) continue;
                bestHeight = height;
                best = t;
                atLocalAlong = new Vector3(u, v, 1f - u - v);
            }
            int nearest = -1;
            // Only used when a triangle was hit; otherwise it is replaced below or the method
            // returns null.
            Vector3 offset = vertical * bestHeight;
            // Fallback when no triangle lies over the joint: the attached vertex nearest the axis
            // and closest to 0.24 diameters high, with height error weighted by 0.35.
            if (best < 0)
            {
                float bestDistance = float.PositiveInfinity;
                for (int v = 0; v < local.Length; v++)
                {
                    Vector3 q = local[v];
                    if (!attached[v] || q.y <= 0f || q.y > diameter * 0.85f) continue;
                    float distance = q.x * q.x + q.z * q.z + Mathf.Pow(
                        (q.y - diameter * 0.24f) * 0.35f, 2f);
                    if (distance >= bestDistance) continue;
                    nearest = v;
                    bestDistance = distance;
                    // Rebuilds the vertex position from its frame coordinates, which is exact
                    // because the frame is orthonormal.
                    offset = Vector3.right * q.x + vertical * q.y + forward * q.z;
                }
                if (nearest < 0) return null;
                // Puts the whole share on the single vertex used by the loop below.
                atLocalAlong = Vector3.right;
            }
            Dictionary<int, Vector4> influences = new Dictionary<int, Vector4>();
            // Three corners for a triangle hit or one vertex for the fallback; each bone weight is
            // split by the corner's barycentric share.
            for (int i = 0; i < (best < 0 ? 1 : 3); i++)
            {
                int vertex = best < 0 ? nearest : triangles[best + i];
                BoneWeight w = weights[vertex];
                Accumulate(w.boneIndex0, w.weight0);
                Accumulate(w.boneIndex1, w.weight1);
                Accumulate(w.boneIndex2, w.weight2);
                Accumulate(w.boneIndex3, w.weight3);
                void Accumulate(int index, float influence)
                {
                    float share = atLocalAlong[i] * influence;
                    if (share <= 0f) return;
                    // The bind pose gives the vertex in that bone's local space; averaging these
                    // per bone yields a point that re-skins to the contact on the live bones.
                    Vector3 bound = bind[index].MultiplyPoint3x4(vertices[vertex]);
                    influences.TryGetValue(index, out Vector4 sum);
                    influences[index] = sum + new Vector4(bound.x, bound.y, bound.z, 1f) * share;
                }
            }
            // Happens when every share was zero or negative.
            if (influences.Count == 0) return null;
            float total = influences.Values.Sum(v => v.w);
            sides.Sort();
            // Twice the 88th-percentile side distance; with 51 samples that is index 44. With
            // fewer than four samples 0.67 diameters is used, and the result is clamped to 0.3 to
            // 0.98 diameters.
            float wide = sides.Count >= 4 ? 2f * sides[(sides.Count - 1) * 88 / 100] : diameter * 0.67f;
            return new CrossSection
            {
                Offset = offset,
                Width = Mathf.Clamp(wide,
                    diameter * 0.3f, diameter * 0.98f),
                Weights = influences.Select(k => new ContactWeight(k.Key, k.Value.w / total, (Vector3)k.Value / k.Value.w)).ToArray(),
            };
        }

        internal bool Follows(Transform bone) { return bone == joint; }

        // Moves the rest contact onto the current weighted contact and turns it by the joint's rotation since
        // rest, capped.
        internal void Motion(Transform visual, out Matrix4x4 motion, out Quaternion turn)
        {
            // Where the contact would be if the back had not deformed since rest.
            Vector3 rest = joint.position + visual.TransformVector(contactInVisual);
            Vector3 contact = Vector3.zero;
            // Re-skins the cached contact on the live bones.
            foreach (ContactWeight w in section.Weights) contact += bones[w.Bone].TransformPoint(w.Point) * w.Weight;
            // The joint's world rotation relative to its rest rotation under the current visual.
            Quaternion total = MountedView.Unit(joint.rotation * Quaternion.Inverse(visual.rotation * restInVisual));
            // The turn is limited to 8 degrees away from identity.
            turn = Quaternion.RotateTowards(Quaternion.identity, total, 8f);
            // Moves the rest contact to the origin, turns it, then places it on the live contact,
            // so points near the contact follow the back.
            motion = Matrix4x4.TRS(contact, turn, Vector3.one) * Matrix4x4.Translate(-rest);
        }

        internal PlacementPreset Fit(MountPlacement mount, PlacementPreset legacy)
        {
            if (!mount.ConstructionFrame(out Matrix4x4 frame, out Vector3 centre, out Quaternion anchorRotation, legacy.Style))
                return legacy;
            Vector3 authored = Vector3.Scale(mount.Visual.lossyScale, MountMorphology.AuthoredFactor(mount.Species));
            Matrix4x4 place = SaddleStyleRenderer.AuthoredFrame(frame, centre, anchorRotation, authored);
            Quaternion rotation = place.rotation;
            Vector3 scale = place.lossyScale;
            // A near-zero axis would break the inverse scaling below, so the given preset is kept.
            if (Mathf.Min(scale.x, scale.y, scale.z) < 0.0001f) return legacy;
            Matrix4x4 placed = Matrix4x4.TRS(place.GetColumn(3), rotation, scale);
            Quaternion inverse = Quaternion.Inverse(rotation);
            // A width of 0.8 gives 0.448, while 0.3 gives 0.168 and is raised to 0.24; the result
            // is then scaled to the live visual's width units.
            float size = Mathf.Clamp(section.Width * 0.56f,
                    0.24f, 0.55f) *
                mount.Visual.TransformVector(unitWidthInVisual).magnitude;
            float Axis(Vector3 v) { return MountPlacement.Ratio(inverse * v, scale).magnitude * size; }
            Vector3 fittedScale = new Vector3(Axis(Vector3.right), Axis(Vector3.up), Axis(Vector3.forward));
            Vector3 scaledForward = Vector3.Scale(fittedScale, placed.MultiplyVector(Vector3.forward));
            Vector3 scaledUp = Vector3.Scale(fittedScale, placed.MultiplyVector(Vector3.up));
            // Aligns the fitted scaled axes with the mount's own orientation.
            Quaternion generationRotation = mount.transform.rotation *
                Quaternion.Inverse(Quaternion.LookRotation(scaledForward, scaledUp));
            // The seat sits on the measured contact, raised by a share of the saddle's size.
            Vector3 seatAssembled = joint.position + mount.Visual.TransformVector(contactInVisual) +
                mount.transform.up * (size * 0.17f);
            Vector3 axisViaMesh = Vector3.up * 0.32f;
            // Shifts the model so its point 0.32 up its mesh axis, after fitted scaling, lands on
            // the seat.
            Vector3 contact = seatAssembled - generationRotation * Vector3.Scale(fittedScale, placed.MultiplyVector(axisViaMesh));
            PlacementPreset p = legacy.Copy();
            p.Anchor = p.SeatAnchor = anchor;
            // Stored relative to the joint in the visual's local space, so the preset follows the
            // anchor bone.
            p.Position = mount.Visual.InverseTransformVector(contact - joint.position);
            p.Rotation = (Quaternion.Inverse(mount.Visual.rotation) * generationRotation).eulerAngles;
            // Scale is stored relative to the model parent's world scale times the mount's
            // reference scale.
            p.Scale = MountPlacement.Ratio(fittedScale, Vector3.Scale(mount.Model.parent.lossyScale, mount.ReferenceScale));
            Vector3 seatGeometric = seatAssembled +
                mount.transform.rotation * new Vector3(-0.04f, 0f, 0.51f);
            p.Seat = mount.Visual.InverseTransformVector(seatGeometric - joint.position);
            p.SeatRotation = (Quaternion.Inverse(mount.Visual.rotation) * mount.transform.rotation).eulerAngles;
            // The fitted preset is used only if it normalizes to a valid result and passes the
            // mount's rider check.
            return p.Normalize().Valid() && mount.RiderSafe(p) ? p : legacy;
        }
    }
}
