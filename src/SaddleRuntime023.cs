/*
 * Fits, deforms, textures and ray-picks procedurally built saddles on mounts. SaddleGeometry
 * measures the saddle model and the mount's body to derive a scaled, positioned PlacementPreset.
 * SaddleFlex reskins the saddle's static meshes onto three proxy bones that follow the mount's
 * anchor, chest or neck, and spine bones. SaddleMaterials clones a shader setup from the native
 * "SaddleLox" prefab and retunes it per style name. PickMesh holds a bounding volume hierarchy
 * over triangles for ray hits, and SaddlePickSurface builds one per key from the rigid saddle
 * parts and caches it statically.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Extensions;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace RenteNo;
// Optional dynamic bones over the hidden authored mesh.
internal sealed class SaddleFlex : MonoBehaviour {
    /// <summary>
    /// rig holds the anchor, chest or neck, and spine bones; rest holds the inverse of each bone's
    /// anchor-relative pose captured at Bind; proxies are child transforms used as skin bones;
    /// authorFromAnchor maps the anchor frame into the authored saddle frame.
    /// </summary>
    private Transform anchor; private Transform[] rig = Array.Empty<Transform>(); private Transform[] proxies = Array.Empty<Transform>(); private Matrix4x4 authorFromAnchor; private Matrix4x4[] rest = Array.Empty<Matrix4x4>();
    /// <summary>
    /// Runs once: a second call returns because anchor is already set. Find falls back to the
    /// anchor when no child name matches, so rig always has three entries.
    /// </summary>
    internal void Bind(MountPlacement p, Matrix4x4? authoredWorld = null) {
        if (anchor) return; anchor = p.Bone; var all = p.Visual.GetComponentsInChildren<Transform>(true);
        Transform Find(string name) => all.FirstOrDefault(t => t.name.Equals(name, StringComparison.OrdinalIgnoreCase)) ?? anchor;
        rig = new[] { anchor, Find(p.Species == "Bjorn" ? "Chest" : "Neck"), Find(p.Species == "Bjorn" ? "Spine_01" : "spine1") };
        authorFromAnchor = (authoredWorld ?? transform.localToWorldMatrix).inverse * anchor.localToWorldMatrix;
        rest = rig.Select(t => (anchor.worldToLocalMatrix * t.localToWorldMatrix).inverse).ToArray();
        proxies = rig.Select((_, i) => { var t = new GameObject("ZF_SaddlePose_" + i).transform; t.SetParent(transform, false); return t; }).ToArray();
        foreach (var filter in GetComponentsInChildren<MeshFilter>()) {
            // Identity bindposes make each vertex be read in its proxy's local frame; at rest
            // every proxy coincides with this transform, so the skinned mesh looks like the
            // original static mesh.
            var mesh = filter.sharedMesh; mesh.bindposes = new[] { Matrix4x4.identity, Matrix4x4.identity, Matrix4x4.identity };
            var old = filter.GetComponent<MeshRenderer>();
            var smrHost = new GameObject("ZF_Flexible_" + filter.name); smrHost.transform.SetParent(filter.transform, false);
            var smr = smrHost.AddComponent<SkinnedMeshRenderer>(); smr.sharedMesh = mesh; smr.sharedMaterial = old.sharedMaterial; smr.bones = proxies; smr.rootBone = proxies[0];
            // Bounds are grown by 0.8 on every axis so the renderer is not culled when proxies
            // move the mesh beyond its static box. The original MeshRenderer is disabled rather
            // than removed.
            smr.localBounds = new Bounds(mesh.bounds.center, mesh.bounds.size + Vector3.one * 0.8f); smr.updateWhenOffscreen = false; old.enabled = false;
        }
        Apply();
    }
    internal void Apply() {
        // Returns without moving anything if the anchor, any rig bone or any proxy has been
        // destroyed.
        if (!anchor || rig.Any(t => !t) || proxies.Any(t => !t)) return;
        for (int i = 0; i < rig.Length; i++) {
            // The middle product is the bone's current anchor-relative pose times its inverse rest
            // pose, so at rest it is identity and the proxy stays at this transform's origin. When
            // the chest bends relative to the anchor, that motion is conjugated into the authored
            // frame. Proxies only follow the bones when Apply runs.
            var delta = authorFromAnchor * (anchor.worldToLocalMatrix * rig[i].localToWorldMatrix) * rest[i] * authorFromAnchor.inverse;
            proxies[i].localPosition = delta.GetColumn(3); proxies[i].localRotation = delta.rotation; proxies[i].localScale = Vector3.one;
        }
    }
}
internal static class SaddleGeometry {
    internal static bool Finite(Vector3 v) => MovementMath.Finite(v.x) && MovementMath.Finite(v.y) && MovementMath.Finite(v.z);
    internal static bool Usable(Bounds b) => Finite(b.center) && Finite(b.size) && b.size.sqrMagnitude > 1e-10f;
    /// <summary>
    /// Each bit of i picks a sign per axis, so i = 5 (binary 101) gives the corner at +x, -y, +z.
    /// </summary>
    internal static IEnumerable<Vector3> Corners(Bounds b) { for (int i = 0; i < 8; i++) yield return b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)); }
    /// <summary>
    /// Transforms all eight corners and boxes them. With vector set, translation is dropped, so the
    /// result describes only the rotated and scaled box around the matrix origin; Fit uses this for
    /// saddle sizes and offsets.
    /// </summary>
    internal static Bounds Transform(Bounds b, Matrix4x4 matrix, bool vector = false) { bool first = true; Bounds result = default; foreach (var c in Corners(b)) { var p = vector ? matrix.MultiplyVector(c) : matrix.MultiplyPoint3x4(c); if (first) { result = new Bounds(p, Vector3.zero); first = false; } else result.Encapsulate(p); } return result; }
    private static bool RendererBox(Renderer renderer, out Bounds box) {
        box = default;
        // A skinned renderer's localBounds is used first and the shared mesh bounds only when that
        // box is unusable.
        if (renderer is SkinnedMeshRenderer skinned) { box = skinned.localBounds; if (!Usable(box) && skinned.sharedMesh) box = skinned.sharedMesh.bounds; }
        else if (renderer is MeshRenderer) { var filter = renderer.GetComponent<MeshFilter>(); if (filter && filter.sharedMesh) box = filter.sharedMesh.bounds; }
        return Usable(box);
    }
    internal static bool ModelBounds(Transform model, out Bounds bounds, out string source) {
        bool any = false; bounds = default; int mesh = 0, col = 0;
        // Renderer boxes are expressed in the model's local space. Colliders are tried only when
        // no renderer gave a box, and the two counts go into source, where Fit checks "meshes=0"
        // to flag an approximate fit.
        foreach (var r in model.GetComponentsInChildren<Renderer>(true)) if (RendererBox(r, out var local)) { var b = Transform(local, model.worldToLocalMatrix * r.localToWorldMatrix); if (Usable(b)) { if (!any) bounds = b; else bounds.Encapsulate(b); any = true; ++mesh; } }
        if (!any) foreach (var c in model.GetComponentsInChildren<Collider>(true)) if (ColliderBounds(c, out var local)) { var b = Transform(local, model.worldToLocalMatrix * c.transform.localToWorldMatrix); if (Usable(b)) { if (!any) bounds = b; else bounds.Encapsulate(b); any = true; ++col; } }
        source = string.Format("model meshes={0}, colliderFallback={1}", mesh, col);
        return any && Usable(bounds);
    }
    internal static bool ColliderBounds(Collider collider, out Bounds box) {
        box = default;
        if (collider is BoxCollider b) box = new Bounds(b.center, b.size);
        else if (collider is SphereCollider s) box = new Bounds(s.center, Vector3.one * s.radius * 2);
        else if (collider is CapsuleCollider c) { var size = Vector3.one * c.radius * 2; size[c.direction] = Mathf.Max(c.height, size[c.direction]); box = new Bounds(c.center, size); }
        else if (collider is MeshCollider m && m.sharedMesh) box = m.sharedMesh.bounds;
        return Usable(box);
    }
    /// <summary>
    /// Maps model.parent's frame into visual-local space. The rotation cancels the parent's
    /// rotation, applies the visual's rotation and the preset Euler angles, and reference is passed
    /// as the scale argument of TRS.
    /// </summary>
    internal static Matrix4x4 ReferenceMatrix(Transform visual, Transform model, Vector3 reference, Vector3 rotation) =>
        visual.worldToLocalMatrix * model.parent.localToWorldMatrix * Matrix4x4.TRS(Vector3.zero, Quaternion.Inverse(model.parent.rotation) * visual.rotation * Quaternion.Euler(rotation), reference);
    /// <summary>
    /// Returns false with a localized reason in detail when the saddle or body cannot be measured
    /// or the result fails preset.Valid(). On success candidate is a copy of current with new
    /// Scale, Position and Seat, and Enabled set. approximate is set when collider or bounds
    /// fallbacks were used.
    /// </summary>
    internal static bool Fit(Transform visual, Transform bone, Transform model, Transform seat, Vector3 reference, Collider bodyCollider, PlacementPreset current, out PlacementPreset candidate, out string detail, out bool approximate) {
        candidate = null; approximate = false; detail = "";
        if (!ModelBounds(model, out var localSaddle, out string saddleSource)) { detail = Texts.T("Aucun mesh ou collider de selle exploitable.", "No usable saddle mesh or collider."); return false; }
        approximate = saddleSource.Contains("meshes=0");
        bool any = false; Bounds body = default; int bodyMeshes = 0;
        // Never let the saddle model or the seat influence body geometry.
        foreach (var renderer in visual.GetComponentsInChildren<Renderer>(true)) {
            // Renderers under the saddle model or seat are skipped so the saddle cannot inflate
            // the body measurement it is being fitted to.
            if (renderer.transform.IsChildOf(model) || renderer.transform.IsChildOf(seat) || !RendererBox(renderer, out var local)) continue;
            var b = Transform(local, visual.worldToLocalMatrix * renderer.localToWorldMatrix);
            if (!Usable(b)) continue;
            if (!any) body = b; else body.Encapsulate(b); any = true; ++bodyMeshes;
        }
        // The body collider is used only when no renderer produced a body box, and marks the fit
        // as approximate.
        if (!any && bodyCollider && ColliderBounds(bodyCollider, out var bodyLocal)) { body = Transform(bodyLocal, visual.worldToLocalMatrix * bodyCollider.transform.localToWorldMatrix); any = Usable(body); approximate = true; }
        if (!any || body.size.x < 0.0001f || body.size.z < 0.0001f) { detail = Texts.T("Gabarit de l’animal indisponible : renderers et collider inutilisables.", "Animal dimensions unavailable: renderers and collider unusable."); return false; }

        Vector3 origin = visual.InverseTransformPoint(bone.position);
        // radius is a quarter of the body width, at least 0.01; a body 2 units wide samples
        // vertices within 0.5 of the bone horizontally.
        float top = float.NegativeInfinity, radius = Mathf.Max(0.01f, body.size.x * 0.25f); int bakedVertices = 0, failed = 0; var baked = new Mesh();
        try {
            foreach (var source in visual.GetComponentsInChildren<SkinnedMeshRenderer>(true)) {
                if (source.transform.IsChildOf(model) || source.transform.IsChildOf(seat) || !source.sharedMesh) continue;
                try {
                    baked.Clear(); source.BakeMesh(baked, true);
                    // Each baked vertex is moved into visual space relative to the bone; only
                    // those inside a vertical cylinder of that radius around the bone raise top,
                    // the highest body point above the anchor.
                    foreach (var vertex in baked.vertices) { var p = visual.InverseTransformPoint(source.transform.TransformPoint(vertex)) - origin; if (Finite(p) && p.x * p.x + p.z * p.z <= radius * radius) { top = Mathf.Max(top, p.y); ++bakedVertices; } }
                } catch (Exception) { ++failed; }
            }
        } finally { UnityEngine.Object.Destroy(baked); }
        // Without sampled vertices, the top of the body box relative to the bone is used instead.
        if (bakedVertices == 0) { top = body.max.y - origin.y; approximate = true; }

        var preset = current.Copy(); var matrix = ReferenceMatrix(visual, model, reference, preset.Rotation); var ref0 = Transform(localSaddle, matrix, true);
        if (!Usable(ref0) || ref0.size.x < 0.0001f || ref0.size.z < 0.0001f || !MovementMath.Finite(top)) { detail = Texts.T("Repère ou dimensions de référence de selle inutilisables.", "Saddle reference frame or dimensions unusable."); return false; }
        // The saddle may reach 60% of body width and 35% of body length, whichever is tighter.
        // Example: body 2 wide and 4 long, saddle 1 by 1, gives min(1.2, 1.4) = 1.2, clamped to
        // 0.001–1000.
        float factor = Mathf.Clamp(Mathf.Min(body.size.x * 0.6f / ref0.size.x, body.size.z * 0.35f / ref0.size.z), .001f, 1000);
        preset.Scale = Vector3.one * factor;
        var ref1 = Transform(localSaddle, matrix * Matrix4x4.Scale(preset.Scale), true);
        // Centers the scaled saddle horizontally over the origin and rests its lowest point on
        // top. Example: ref1 center x 0.1, min y -0.2 and top 1.5 give x -0.1 and y 1.7.
        preset.Position = new Vector3(-ref1.center.x, top - ref1.min.y, -ref1.center.z);
        // The seat point sits at the body top plus the full scaled saddle height.
        preset.Seat = new Vector3(0, top + ref1.size.y, 0); preset.Enabled = true;
        if (!preset.Valid()) { detail = Texts.T("Le candidat dépasserait les limites de réglage.", "Candidate exceeds calibration limits.") + string.Format(" body={0} origin={1} top={2:G9} ref={3} pos={4} seat={5}", body.size.ToString("G9"), origin.ToString("G9"), top, ref0.size.ToString("G9"), preset.Position.ToString("G9"), preset.Seat.ToString("G9")); return false; }
        detail = string.Format("{0}; bodyRenderers={1}; bakedVertices={2}; failedBakes={3}; bodySize={4}; referenceSize={5}; factor={6:G9}; approximate={7}", saddleSource, bodyMeshes, bakedVertices, failed, body.size.ToString("G9"), ref0.size.ToString("G9"), factor, approximate);
        candidate = preset; return true;
    }
}
internal static class SaddleMaterials {
    /// <summary>
    /// First throws if no renderer material of the prefab uses the "Custom/Creature" shader.
    /// </summary>
    internal static Material NativeTemplate() => PrefabManager.Instance.GetPrefab("SaddleLox").GetComponentsInChildren<Renderer>(true).Where(r => r is MeshRenderer || r is SkinnedMeshRenderer).SelectMany(r => r.sharedMaterials).First(m => m && m.shader && m.shader.name == "Custom/Creature");
    internal static Material Create(string name) {
        // Works on a copy, so the prefab's material is not changed. The Set helpers skip
        // properties the shader lacks.
        var m = new Material(NativeTemplate()) { name = "ZF_" + name };
        m.mainTexture = SaddleStyles.Texture(name); m.mainTextureScale = Vector2.one; m.mainTextureOffset = Vector2.zero;
        Set(m, "_Color", Color.white); Set(m, "_EmissionColor", Color.black); Set(m, "_NoiseGlowColor", Color.black);
        // Emission, noise glow and style maps are cleared and their keywords disabled so only the
        // style texture, normal map and mask tint the result.
        foreach (string p in new[] { "_EmissionMap", "_NoiseGlowTex", "_StyleTex" }) if (m.HasProperty(p)) m.SetTexture(p, null);
        foreach (string k in new[] { "_EMISSION", "_NOISEGLOW_ON", "_USESTYLES_ON" }) m.DisableKeyword(k);
        foreach (string p in new[] { "_UseStyles", "_Style", "_NoiseGlowEnabled", "_SnowCover", "_Hue", "_Saturation", "_Value" }) Set(m, p, 0);
        // These four style names get metallic, glossier settings; "polished" only gets a higher
        // glossiness.
        bool metal = new[] { "iron", "gold", "blackiron", "copper" }.Contains(name);
        Set(m, "_Metallic", metal ? .82f : .015f); Set(m, "_Glossiness", metal ? .26f : (name == "polished" ? .30f : .045f)); Set(m, "_MetalGloss", metal ? .28f : .045f); Set(m, "_MetalColor", metal ? new Color(.38f, .36f, .32f) : new Color(.08f, .08f, .08f)); Set(m, "_UseGlossmap", 1f); Set(m, "_BumpScale", .65f);
        if (m.HasProperty("_BumpMap")) { m.SetTexture("_BumpMap", SaddleStyles.Texture(name + "-normal")); m.EnableKeyword("_NORMALMAP"); }
        if (m.HasProperty("_MetallicGlossMap")) { m.SetTexture("_MetallicGlossMap", SaddleStyles.Texture(name + "-mask")); m.EnableKeyword("_METALLICGLOSSMAP"); }
        return m;
    }
    private static void Set(Material m, string p, float v) { if (m.HasProperty(p)) m.SetFloat(p, v); }
    private static void Set(Material m, string p, Color v) { if (m.HasProperty(p)) m.SetColor(p, v); }
}
internal sealed class PickMesh {
    /// <summary>
    /// A node with count &gt; 0 is a leaf covering order[start .. start+count); an interior node
    /// has count 0 and child indices in left and right.
    /// </summary>
    private struct Node { internal Bounds box; internal int start, count, left, right; }
    private readonly Vector3[] vertices; private readonly int[] triangles, order; private readonly Vector3[] centers;
    private readonly List<Node> nodes = new List<Node>();
    internal Bounds Bounds => nodes.Count == 0 ? default : nodes[0].box;
    internal int TriangleCount => triangles.Length / 3;
    internal PickMesh(Vector3[] vertices, int[] triangles) {
        // order is a permutation of triangle indices that Build sorts in place; centers holds
        // triangle centroids used to split.
        this.vertices = vertices; this.triangles = triangles; order = Enumerable.Range(0, TriangleCount).ToArray(); centers = new Vector3[TriangleCount];
        for (int i = 0; i < TriangleCount; i++) centers[i] = (vertices[triangles[i * 3]] + vertices[triangles[i * 3 + 1]] + vertices[triangles[i * 3 + 2]]) / 3;
        if (order.Length != 0) Build(0, order.Length);
    }
    private int Build(int start, int count) {
        // The slot is reserved before recursing so the root is always node 0 and children get
        // later indices; the filled node is stored after the children exist.
        int id = nodes.Count; nodes.Add(new Node()); Bounds b = new Bounds(vertices[triangles[order[start] * 3]], Vector3.zero);
        for (int i = start; i < start + count; i++) for (int j = 0; j < 3; j++) b.Encapsulate(vertices[triangles[order[i] * 3 + j]]);
        var n = new Node { box = b, start = start, count = count, left = -1, right = -1 };
        // Nodes above 12 triangles are sorted by centroid along the box's longest axis and split
        // in half; 30 triangles become 15 and 15.
        if (count > 12) { int axis = b.size.x >= b.size.y && b.size.x >= b.size.z ? 0 : (b.size.y >= b.size.z ? 1 : 2); Array.Sort(order, start, count, Comparer<int>.Create((i, j) => centers[i][axis].CompareTo(centers[j][axis]))); n.left = Build(start, count / 2); n.right = Build(start + count / 2, count - count / 2); n.count = 0; }
        nodes[id] = n; return id;
    }
    internal bool Raycast(Ray world, Matrix4x4 localToWorld, float maximum, out float distance) {
        // distance starts at maximum, so only hits closer than maximum are reported; an empty mesh
        // or a non-finite or non-positive maximum returns false.
        distance = maximum; if (nodes.Count == 0 || !MovementMath.Finite(maximum) || maximum <= 0f) return false;
        // The ray is moved into mesh space with its direction not renormalized, so the hit
        // parameter found there equals the parameter along the world ray.
        var worldToLocal = localToWorld.inverse; Vector3 origin = worldToLocal.MultiplyPoint3x4(world.origin), direction = worldToLocal.MultiplyVector(world.direction);
        if (!SaddleGeometry.Finite(origin) || !SaddleGeometry.Finite(direction) || direction.sqrMagnitude == 0) return false;
        bool found = false; Search(0, origin, direction, ref distance, ref found); return found;
    }
    private void Search(int id, Vector3 origin, Vector3 direction, ref float nearest, ref bool found) {
        var n = nodes[id]; if (!Slab(n.box, origin, direction, nearest)) return;
        // Interior nodes visit both children; nearest shrinks as hits are found, letting later
        // slab tests prune farther boxes.
        if (n.count == 0) { Search(n.left, origin, direction, ref nearest, ref found); Search(n.right, origin, direction, ref nearest, ref found); return; }
        for (int i = n.start; i < n.start + n.count; i++) {
            int t = order[i] * 3; Vector3 a = vertices[triangles[t]], e1 = vertices[triangles[t + 1]] - a, e2 = vertices[triangles[t + 2]] - a;
            // Möller–Trumbore intersection; the parallel test is scaled by edge and direction
            // lengths so it does not depend on mesh units. Because it uses the absolute
            // determinant, triangles are hit from either side.
            Vector3 p = Vector3.Cross(direction, e2); float det = Vector3.Dot(e1, p); if (Mathf.Abs(det) <= 1e-7f * e1.magnitude * e2.magnitude * direction.magnitude) continue;
            float inverse = 1 / det; Vector3 q = origin - a; float u = Vector3.Dot(q, p) * inverse; if (u < 0 || u > 1) continue;
            Vector3 r = Vector3.Cross(q, e1); float v = Vector3.Dot(direction, r) * inverse; if (v < 0 || u + v > 1) continue;
            // Hits behind the origin are ignored; only a strictly closer hit replaces nearest.
            float d = Vector3.Dot(e2, r) * inverse; if (d >= 0 && d < nearest) { nearest = d; found = true; }
        }
    }
    private static bool Slab(Bounds box, Vector3 origin, Vector3 direction, float maximum) {
        // The ray interval is clipped to [0, maximum] and narrowed per axis; the box is missed
        // once the interval is empty.
        float near = 0, far = maximum; var min = box.min; var max = box.max;
        for (int axis = 0; axis < 3; axis++) {
            // For a ray nearly parallel to this axis, it can only hit if its origin already lies
            // within the box's range on that axis.
            if (Mathf.Abs(direction[axis]) < 1e-12f) { if (origin[axis] < min[axis] || origin[axis] > max[axis]) return false; continue; }
            float a = (min[axis] - origin[axis]) / direction[axis], b = (max[axis] - origin[axis]) / direction[axis];
            near = Mathf.Max(near, Mathf.Min(a, b)); far = Mathf.Min(far, Mathf.Max(a, b)); if (far < near) return false;
        }
        return true;
    }
}
internal sealed class SaddlePickSurface : MonoBehaviour {
    /// <summary>
    /// Shared by every instance: the first Bind for a key builds the mesh, and later binds with
    /// that key reuse it whatever data they pass.
    /// </summary>
    private static readonly Dictionary<string, PickMesh> cache = new Dictionary<string, PickMesh>();
    internal PickMesh Mesh;
    /// <summary>
    /// Only parts whose names contain one of these words and whose flex weights are all zero are
    /// picked, so the pick mesh stays rigid.
    /// </summary>
    internal static bool Pickable(SaddleMeshPart p) => new[] { "seat", "saddletree", "load-bearing", "bolster", "pommel", "cantle" }.Any(p.name.Contains) && p.flex.All(w => w == 0);
    internal void Bind(string key, SaddleMeshData data) {
        if (!cache.TryGetValue(key, out var mesh)) {
            var vertices = new List<Vector3>(); var triangles = new List<int>();
            // Part vertices are stored as flat x, y, z float triples; triangle indices are shifted
            // by the vertices already collected so parts share one array.
            foreach (var part in data.parts.Where(Pickable)) { int offset = vertices.Count; for (int i = 0; i < part.vertices.Length; i += 3) vertices.Add(new Vector3(part.vertices[i], part.vertices[i + 1], part.vertices[i + 2])); triangles.AddRange(part.triangles.Select(i => i + offset)); }
            cache[key] = mesh = new PickMesh(vertices.ToArray(), triangles.ToArray()); Plugin.Info($"SADDLE PICK 022 {key} seat/tree/bolsters/arcons triangles={mesh.TriangleCount}; excludes blankets, girths, pouches and disabled native mesh; BVH only, no physics changes.");
        }
        Mesh = mesh;
    }
    /// <summary>
    /// Mesh must have been set by Bind first; the hit distance is measured along the given world
    /// ray.
    /// </summary>
    internal bool Raycast(Ray ray, float maximum, out float distance) => Mesh.Raycast(ray, transform.localToWorldMatrix, maximum, out distance);
}
