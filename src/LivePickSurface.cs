/*
 * Builds a merged triangle set in frame-local space from a list of static and skinned renderers,
 * and answers ray and bounds queries against it. It rebuilds at most about every 0.12 seconds of
 * unscaled time. Raycast and Bounds rebuild once that interval has passed, while TriangleCount
 * builds only when nothing exists yet. Skinned renderers are re-baked into meshes this object
 * owns, and triangle index lists are cached per source mesh, optionally trimmed to their largest
 * connected piece. Dispose destroys the baked meshes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RenteNo
{
    sealed class LivePickSurface : IDisposable
    {
        /// <summary>
        /// Static counter shared by every instance, incremented once per rebuild.
        /// </summary>
        internal static int Rebuilds;
        readonly Transform frame;
        readonly Renderer[] renderers;
        readonly Dictionary<SkinnedMeshRenderer, Mesh> bakes = new Dictionary<SkinnedMeshRenderer, Mesh>();
        readonly Dictionary<Mesh, int[]> indices = new Dictionary<Mesh, int[]>();
        readonly bool upperOnly, connectedCore;
        readonly List<Vector3> buffer = new List<Vector3>();
        PickMesh mesh;
        /// <summary>
        /// Unscaled time after which the next Raycast or Bounds query rebuilds, so pausing or time
        /// scale does not stall updates.
        /// </summary>
        float next;
        internal LivePickSurface(Transform frame, Renderer[] renderers, bool upperOnly, bool connectedCore)
        { this.frame = frame; this.renderers = renderers; this.upperOnly = upperOnly; this.connectedCore = connectedCore; }
        /// <summary>
        /// Distance is preset to maximum so a false result with no mesh still reports the full
        /// range; the frame matrix is passed because stored points are in frame-local space.
        /// </summary>
        internal bool Raycast(Ray ray, float maximum, out float distance)
        { if (mesh == null || Time.unscaledTime >= next) Refresh(); distance = maximum; return mesh != null && mesh.Raycast(ray, frame.localToWorldMatrix, maximum, out distance); }
        internal Bounds Bounds { get { if (mesh == null || Time.unscaledTime >= next) Refresh(); return mesh?.Bounds ?? new Bounds(); } }
        internal int TriangleCount { get { if (mesh == null) Refresh(); return mesh?.TriangleCount ?? 0; } }
        void Refresh()
        {
            Rebuilds++; next = Time.unscaledTime + .12f;
            List<Vector3> points = new List<Vector3>(); List<int> tris = new List<int>();
            foreach (Renderer renderer in renderers)
            {
                if (renderer == null || !renderer.enabled || !renderer.gameObject.activeSelf) continue;
                Mesh source; Mesh live;
                if (renderer is SkinnedMeshRenderer skin)
                {
                    source = skin.sharedMesh; if (source == null) continue;
                    // Each skinned renderer gets one reusable bake target, destroyed only by
                    // Dispose.
                    if (!bakes.TryGetValue(skin, out live)) bakes[skin] = live = new Mesh();
                    skin.BakeMesh(live, true);
                }
                else
                {
                    source = renderer.GetComponent<MeshFilter>()?.sharedMesh; if (source == null || !source.isReadable) continue; live = source;
                }
                // Indices are computed once per source mesh from the first live mesh seen and
                // reused afterwards, so Core runs only once per mesh.
                if (!indices.TryGetValue(source, out int[] t)) indices[source] = t = connectedCore ? Core(live) : live.triangles;
                if (t.Length == 0) continue;
                buffer.Clear(); live.GetVertices(buffer);
                // Indices are shifted by the vertex count already merged: if the first renderer
                // added 100 vertices, the second renderer's index 0 becomes 100.
                int offset = points.Count;
                if (Application.isBatchMode && !meshLogged.Contains(renderer.GetInstanceID()))
                {
                    meshLogged.Add(renderer.GetInstanceID());
                    Plugin.Info($"PICK BAKE FRAME 022 {renderer.name} transformScale={renderer.transform.lossyScale} rendererScale={renderer.localToWorldMatrix.lossyScale} bakedBounds={live.bounds} renderedBounds={renderer.bounds}; useScale=true baked vertices use Transform frame; no doubled armature scale.");
                }
                Matrix4x4 toVisual = frame.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
                points.AddRange(buffer.Select(toVisual.MultiplyPoint3x4));
                tris.AddRange(t.Select(i => i + offset));
            }
            if (upperOnly && points.Count != 0)
            {
                // Keeps only triangles whose three vertices all lie at or above 55% of the height
                // range; with y from 0 to 2 the cut is 1.1.
                float low = points.Min(v => v.y), high = points.Max(v => v.y), cut = low + (high - low) * .55f;
                List<int> upper = new List<int>();
                for (int i = 0; i < tris.Count; i += 3)
                    if (points[tris[i]].y >= cut && points[tris[i + 1]].y >= cut && points[tris[i + 2]].y >= cut) { upper.Add(tris[i]); upper.Add(tris[i + 1]); upper.Add(tris[i + 2]); }
                tris = upper;
            }
            mesh = new PickMesh(points.ToArray(), tris.ToArray());
        }
        /// <summary>
        /// Groups vertices into connected pieces with a union-find, counts triangles per piece, and
        /// returns only the triangles of the piece with the most. It returns nothing when that
        /// piece has fewer than 32 triangles.
        /// </summary>
        static int[] Core(Mesh mesh)
        {
            Vector3[] v = mesh.vertices; int[] tri = mesh.triangles; int[] p = Enumerable.Range(0, v.Length).ToArray();
            int Find(int x) { while (p[x] != x) { p[x] = p[p[x]]; x = p[x]; } return x; }
            void Join(int a, int b) => p[Find(a)] = Find(b);
            var weld = new Dictionary<Vector3, int>();
            for (int i = 0; i < v.Length; i++)
            {
                // Positions are quantised to 0.0001 units so split seam vertices at the same spot
                // weld into one piece.
                var q = new Vector3(Mathf.Round(v[i].x * 10000), Mathf.Round(v[i].y * 10000), Mathf.Round(v[i].z * 10000));
                if (weld.TryGetValue(q, out int old)) Join(i, old); else weld[q] = i;
            }
            for (int i = 0; i < tri.Length; i += 3) { Join(tri[i], tri[i + 1]); Join(tri[i], tri[i + 2]); }
            var counts = new Dictionary<int, int>();
            for (int i = 0; i < tri.Length; i += 3) { int r = Find(tri[i]); counts[r] = counts.TryGetValue(r, out int c) ? c + 1 : 1; }
            if (counts.Count == 0) return Array.Empty<int>();
            var chosen = counts.OrderByDescending(k => k.Value).First();
            if (chosen.Value < 32) return Array.Empty<int>();
            var list = new List<int>();
            for (int i = 0; i < tri.Length; i += 3) if (Find(tri[i]) == chosen.Key) { list.Add(tri[i]); list.Add(tri[i + 1]); list.Add(tri[i + 2]); }
            return list.ToArray();
        }
        /// <summary>
        /// Shared across instances so each renderer's batch-mode log line is written once per
        /// process.
        /// </summary>
        static readonly HashSet<int> meshLogged = new HashSet<int>();
        public void Dispose() { foreach (var m in bakes.Values) UnityEngine.Object.Destroy(m); bakes.Clear(); indices.Clear(); }
    }
}
