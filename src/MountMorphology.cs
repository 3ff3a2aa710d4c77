/*
 * Computes a reference size for each prefab in the space of its Visual child, caches it by
 * instance ID, and derives per-species scale ratios against Bjorn. The GameObject overload prefers
 * the root capsule collider and otherwise uses the bounds of the skinned meshes, leaving out the
 * saddle. The string overload prefers a MountRegistry record and then looks up the prefab through
 * PrefabManager. Invalidate empties the cache.
 */
using Jotunn.Managers;
using System.Collections.Generic;
using UnityEngine;

namespace RenteNo
{
    static class MountMorphology
    {
        internal static void Invalidate()
        {
            reference.Clear();
        }

        /// <summary>
        /// Cached by instance ID; the cache is cleared as a whole once it holds more than 512
        /// entries.
        /// </summary>
        internal static Vector3 Reference(GameObject prefab)
        {
            if (reference.TryGetValue(prefab.GetInstanceID(), out var cached)) return cached;
            var visual = prefab.transform.Find("Visual");
            if (!visual) visual = prefab.transform;
            var admission = prefab.GetComponent<CapsuleCollider>();
            if (admission)
            {
                // Diameter on every axis, with the height (never below the diameter) on the
                // capsule's axis; radius .5, height 3 and direction 1 give (1,3,1).
                cached = Vector3.one * admission.radius * 2f;
                cached[admission.direction] = Mathf.Max(admission.height, admission.radius * 2f);
                // Each axis is mapped into Visual space, and summing the absolute components gives
                // the axis-aligned size of the rotated box.
                var matrix = visual.worldToLocalMatrix * admission.transform.localToWorldMatrix;
                var x = matrix.MultiplyVector(Vector3.right * cached.x);
                var y = matrix.MultiplyVector(Vector3.up * cached.y);
                var z = matrix.MultiplyVector(Vector3.forward * cached.z);
                cached = new Vector3(Mathf.Abs(x.x) + Mathf.Abs(y.x) + Mathf.Abs(z.x), Mathf.Abs(x.y) + Mathf.Abs(y.y) + Mathf.Abs(z.y), Mathf.Abs(x.z) + Mathf.Abs(y.z) + Mathf.Abs(z.z));
            }
            else
            {
                var tameable = prefab.GetComponent<Tameable>();
                var first = true; Bounds bounds = default;
                foreach (var renderer in prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    // Saddle meshes are skipped so they do not enlarge the body size.
                    if (tameable && tameable.m_saddle && renderer.transform.IsChildOf(tameable.m_saddle.transform)) continue;
                    if (!renderer.sharedMesh) continue;
                    foreach (var corner in SaddleGeometry.Corners(renderer.sharedMesh.bounds))
                    {
                        // Each mesh bounds corner is carried through world space into Visual
                        // space.
                        var point = visual.InverseTransformPoint(renderer.transform.TransformPoint(corner));
                        if (first) { bounds = new Bounds(point, Vector3.zero); first = false; } else bounds.Encapsulate(point);
                    }
                }
                cached = first ? Vector3.one : bounds.size;
            }
            // A non-finite or near-zero size becomes Vector3.one, so callers never get a
            // degenerate size.
            if (!SaddleGeometry.Finite(cached) || cached.x < .001f || cached.y < .001f || cached.z < .001f) cached = Vector3.one;
            if (reference.Count > 512) reference.Clear();
            reference[prefab.GetInstanceID()] = cached;
            return cached;
        }

        internal static Vector3 Reference(string species)
        {
            var record = MountRegistry.Get(species);
            if (record != null) return new Vector3(record.reference[0], record.reference[1], record.reference[2]);
            var prefab = PrefabManager.Instance.GetPrefab(species);
            return prefab ? Reference(prefab) : Vector3.one;
        }

        internal static Vector3 AuthoredFactor(string species)
        {
            // Bjorn, Lox and back-carrier species get an identity factor; other species get the
            // ratio of their size to Bjorn's.
            return species == "Bjorn" || species == "Lox" || BackCarrier.For(species) ? Vector3.one : MountPlacement.Ratio(Reference(species), Reference("Bjorn"));
        }

        internal static Vector3 PannierFactor(string species)
        {
            return species == "Bjorn" || species == "Lox" || species == "Asksvin" || species == "Moose" ? Vector3.one : AuthoredFactor(species);
        }

        /// <summary>
        /// Slash-joined names from below root down to bone, for example "Visual/Armature/Spine".
        /// The result is empty when bone is root or not a descendant of it.
        /// </summary>
        internal static string Path(Transform root, Transform bone)
        {
            if (root == bone) return "";
            if (!bone.IsChildOf(root)) return "";
            var items = new List<string>();
            for (var current = bone; current && current != root; current = current.parent) items.Add(current.name);
            items.Reverse();
            return string.Join("/", items);
        }
        static readonly Dictionary<int, Vector3> reference = new Dictionary<int, Vector3>();
    }
}
