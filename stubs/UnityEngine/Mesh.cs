// Stand-in of the Unity engine (UnityEngine): Mesh (CPU data, sub-meshes, bounds, normals/tangents
// recalculation, a CPU-backed vertex/bone-weight GraphicsBuffer with a fixed interleaved layout), BoneWeight,
// SkinWeights, GraphicsBuffer; UnityEngine.Rendering enums.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct BoneWeight : IEquatable<BoneWeight>
    {
        public float weight0 { get; set; }
        public float weight1 { get; set; }
        public float weight2 { get; set; }
        public float weight3 { get; set; }
        public int boneIndex0 { get; set; }
        public int boneIndex1 { get; set; }
        public int boneIndex2 { get; set; }
        public int boneIndex3 { get; set; }
        public bool Equals(BoneWeight o) => weight0 == o.weight0 && weight1 == o.weight1 && weight2 == o.weight2 && weight3 == o.weight3 &&
            boneIndex0 == o.boneIndex0 && boneIndex1 == o.boneIndex1 && boneIndex2 == o.boneIndex2 && boneIndex3 == o.boneIndex3;
        public override bool Equals(object o) => o is BoneWeight b && Equals(b);
        public override int GetHashCode() => boneIndex0.GetHashCode() ^ weight0.GetHashCode();
    }

    public enum SkinWeights { None = 0, OneBone = 1, TwoBones = 2, FourBones = 4, Unlimited = 255 }

    public sealed class GraphicsBuffer : IDisposable
    {
        [Flags] public enum Target { Vertex = 1, Index = 2, CopySource = 4, CopyDestination = 8, Structured = 16, Raw = 32 }
        internal byte[] m_Data;
        public int count { get; }
        public int stride { get; }
        public Target target { get; }
        internal GraphicsBuffer(Target target, byte[] data, int stride)
        {
            this.target = target; this.stride = stride; count = stride > 0 ? data.Length / stride : 0;
            m_Data = data;
        }
        public void GetData(Array data) => GetData(data, 0, 0, data.Length);
        public void GetData(Array data, int managedBufferStartIndex, int computeBufferStartIndex, int count)
        {
            if (m_Data == null) throw new ObjectDisposedException(nameof(GraphicsBuffer));
            int elem = Marshal.SizeOf(data.GetType().GetElementType());
            var h = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                int bytes = Math.Min(count * elem, m_Data.Length - computeBufferStartIndex * elem);
                if (bytes > 0) Marshal.Copy(m_Data, computeBufferStartIndex * elem, h.AddrOfPinnedObject() + managedBufferStartIndex * elem, bytes);
            }
            finally { h.Free(); }
        }
        public void Release() => m_Data = null;
        public void Dispose() => Release();
    }

    public sealed class Mesh : Object
    {
        Vector3[] m_Vertices = Array.Empty<Vector3>();
        Vector3[] m_Normals = Array.Empty<Vector3>();
        Vector4[] m_Tangents = Array.Empty<Vector4>();
        Color[] m_Colors = Array.Empty<Color>();
        readonly List<Vector4>[] m_UV = new List<Vector4>[8];
        readonly int[] m_UVDim = new int[8];
        List<int[]> m_SubMeshes = new() { Array.Empty<int>() };
        Matrix4x4[] m_Bindposes = Array.Empty<Matrix4x4>();
        BoneWeight[] m_BoneWeights = Array.Empty<BoneWeight>();
        readonly List<string> m_BlendShapes = new();
        Bounds m_Bounds;
        bool m_Readable = true;

        public Mesh() { }

        public bool isReadable => m_Readable;
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public int vertexCount => m_Vertices.Length;
        public int blendShapeCount => m_BlendShapes.Count;

        T[] Read<T>(T[] data, string what)
        {
            if (!m_Readable)
            {
                Debug.LogError($"Not allowed to access {what} on mesh '{name}' (isReadable is false; Read/Write must be enabled in import settings)");
                return Array.Empty<T>();
            }
            return (T[])data.Clone();
        }

        public Vector3[] vertices
        {
            get => Read(m_Vertices, "vertices");
            set
            {
                m_Vertices = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone();
                RecalculateBounds();
            }
        }
        public Vector3[] normals { get => Read(m_Normals, "normals"); set => m_Normals = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone(); }
        public Vector4[] tangents { get => Read(m_Tangents, "tangents"); set => m_Tangents = (Vector4[])(value ?? Array.Empty<Vector4>()).Clone(); }
        public Color[] colors { get => Read(m_Colors, "colors"); set => m_Colors = (Color[])(value ?? Array.Empty<Color>()).Clone(); }
        public Color32[] colors32 { get => Read(m_Colors, "colors").Select(c => (Color32)c).ToArray(); set => m_Colors = (value ?? Array.Empty<Color32>()).Select(c => (Color)c).ToArray(); }
        public Vector2[] uv { get => UV2(0); set => SetUVs(0, value); }
        Vector2[] UV2(int ch) => m_UV[ch] == null ? Array.Empty<Vector2>() : Read(m_UV[ch].Select(v => new Vector2(v.x, v.y)).ToArray(), "uv");
        public Matrix4x4[] bindposes { get => (Matrix4x4[])m_Bindposes.Clone(); set => m_Bindposes = (Matrix4x4[])(value ?? Array.Empty<Matrix4x4>()).Clone(); }
        public BoneWeight[] boneWeights { get => Read(m_BoneWeights, "boneWeights"); set => m_BoneWeights = (BoneWeight[])(value ?? Array.Empty<BoneWeight>()).Clone(); }
        public Bounds bounds { get => m_Bounds; set => m_Bounds = value; }

        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set
            {
                if (value < 0) return;
                while (m_SubMeshes.Count < value) m_SubMeshes.Add(Array.Empty<int>());
                if (m_SubMeshes.Count > value) m_SubMeshes.RemoveRange(value, m_SubMeshes.Count - value);
            }
        }
        public int[] triangles
        {
            get => Read(m_SubMeshes.SelectMany(s => s).ToArray(), "triangles");
            set { m_SubMeshes = new List<int[]> { (int[])(value ?? Array.Empty<int>()).Clone() }; }
        }
        public int[] GetTriangles(int submesh) => Read(m_SubMeshes[submesh], "triangles");
        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Count) { Debug.LogError("Failed setting triangles. Submesh index is out of bounds."); return; }
            m_SubMeshes[submesh] = (int[])(triangles ?? Array.Empty<int>()).Clone();
            if (calculateBounds) RecalculateBounds();
        }

        public void GetVertices(List<Vector3> vertices) { vertices.Clear(); vertices.AddRange(this.vertices); }

        public void GetUVs(int channel, List<Vector4> uvs) { uvs.Clear(); if (m_UV[channel] != null) uvs.AddRange(Read(m_UV[channel].ToArray(), "uv")); }
        void SetUV(int channel, IEnumerable<Vector4> values, int dim)
        {
            if (channel < 0 || channel > 7) throw new ArgumentOutOfRangeException(nameof(channel));
            var list = values?.ToList() ?? new List<Vector4>();
            m_UV[channel] = list.Count == 0 ? null : list;
            m_UVDim[channel] = list.Count == 0 ? 0 : dim;
        }
        public void SetUVs(int channel, List<Vector4> uvs) => SetUV(channel, uvs, 4);
        public void SetUVs(int channel, Vector2[] uvs) => SetUV(channel, uvs?.Select(v => new Vector4(v.x, v.y, 0, 0)), 2);

        public void Clear() => Clear(true);
        /// <summary>
        /// The keepVertexLayout argument is ignored in this stub, which empties every vertex
        /// attribute array either way, unlike Unity, where true keeps the mesh's existing vertex
        /// attribute layout for later data.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            m_Vertices = Array.Empty<Vector3>(); m_Normals = Array.Empty<Vector3>(); m_Tangents = Array.Empty<Vector4>();
            m_Colors = Array.Empty<Color>(); m_BoneWeights = Array.Empty<BoneWeight>();
            for (int i = 0; i < 8; i++) { m_UV[i] = null; m_UVDim[i] = 0; }
            m_SubMeshes = new List<int[]> { Array.Empty<int>() };
            m_Bounds = default;
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { m_Bounds = default; return; }
            Vector3 lo = m_Vertices[0], hi = m_Vertices[0];
            foreach (Vector3 v in m_Vertices) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            m_Bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            foreach (int[] sm in m_SubMeshes)
                for (int i = 0; i + 2 < sm.Length; i += 3)
                {
                    Vector3 a = m_Vertices[sm[i]], b = m_Vertices[sm[i + 1]], c = m_Vertices[sm[i + 2]];
                    Vector3 f = Vector3.Cross(b - a, c - a);
                    n[sm[i]] += f; n[sm[i + 1]] += f; n[sm[i + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = n;
        }
        public void RecalculateTangents()
        {
            int count = m_Vertices.Length;
            var tan = new Vector3[count]; var bit = new Vector3[count];
            List<Vector4> uv = m_UV[0];
            if (uv != null && uv.Count == count)
                foreach (int[] sm in m_SubMeshes)
                    for (int i = 0; i + 2 < sm.Length; i += 3)
                    {
                        int i0 = sm[i], i1 = sm[i + 1], i2 = sm[i + 2];
                        Vector3 e1 = m_Vertices[i1] - m_Vertices[i0], e2 = m_Vertices[i2] - m_Vertices[i0];
                        float s1 = uv[i1].x - uv[i0].x, s2 = uv[i2].x - uv[i0].x, t1 = uv[i1].y - uv[i0].y, t2 = uv[i2].y - uv[i0].y;
                        float det = s1 * t2 - s2 * t1;
                        float r = Math.Abs(det) < 1e-12f ? 0f : 1f / det;
                        Vector3 sd = (e1 * t2 - e2 * t1) * r, td = (e2 * s1 - e1 * s2) * r;
                        tan[i0] += sd; tan[i1] += sd; tan[i2] += sd;
                        bit[i0] += td; bit[i1] += td; bit[i2] += td;
                    }
            var res = new Vector4[count];
            for (int i = 0; i < count; i++)
            {
                Vector3 n = i < m_Normals.Length ? m_Normals[i] : Vector3.up;
                Vector3 t = Vector3.ProjectOnPlane(tan[i], n).normalized;
                if (t.sqrMagnitude < 1e-12f) t = Vector3.ProjectOnPlane(Math.Abs(n.x) < 0.9f ? Vector3.right : Vector3.forward, n).normalized;
                float w = Vector3.Dot(Vector3.Cross(n, t), bit[i]) < 0f ? -1f : 1f;
                res[i] = new Vector4(t.x, t.y, t.z, w);
            }
            m_Tangents = res;
        }

        // ---- vertex layout: stream 0 interleaves position, normal, tangent, color, uv0..7 (float32) ----
        struct Attr { public VertexAttribute a; public int dim; public int offset; }
        List<Attr> Layout()
        {
            var l = new List<Attr>();
            int off = 0;
            void Add(VertexAttribute a, int dim) { l.Add(new Attr { a = a, dim = dim, offset = off }); off += dim * 4; }
            if (m_Vertices.Length > 0) Add(VertexAttribute.Position, 3);
            if (m_Normals.Length == m_Vertices.Length && m_Normals.Length > 0) Add(VertexAttribute.Normal, 3);
            if (m_Tangents.Length == m_Vertices.Length && m_Tangents.Length > 0) Add(VertexAttribute.Tangent, 4);
            if (m_Colors.Length == m_Vertices.Length && m_Colors.Length > 0) Add(VertexAttribute.Color, 4);
            for (int i = 0; i < 8; i++) if (m_UV[i] != null && m_UV[i].Count == m_Vertices.Length) Add(VertexAttribute.TexCoord0 + i, m_UVDim[i]);
            return l;
        }
        bool Skinned => m_BoneWeights.Length == m_Vertices.Length && m_BoneWeights.Length > 0;
        public bool HasVertexAttribute(VertexAttribute attr) =>
            Layout().Any(a => a.a == attr) || (Skinned && (attr == VertexAttribute.BlendWeight || attr == VertexAttribute.BlendIndices));
        public int GetVertexAttributeDimension(VertexAttribute attr) =>
            Skinned && (attr == VertexAttribute.BlendWeight || attr == VertexAttribute.BlendIndices) ? 4 : Layout().FirstOrDefault(a => a.a == attr).dim;
        /// <summary>
        /// In this stub BlendIndices always reports UInt32 and every other attribute reports
        /// Float32, even when the mesh lacks it, unlike Unity, which reports the format the mesh
        /// actually stores.
        /// </summary>
        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute attr) =>
            attr == VertexAttribute.BlendIndices ? VertexAttributeFormat.UInt32 : VertexAttributeFormat.Float32;
        public int GetVertexAttributeStream(VertexAttribute attr) =>
            attr == VertexAttribute.BlendWeight || attr == VertexAttribute.BlendIndices ? (Skinned ? 1 : -1) : (Layout().Any(a => a.a == attr) ? 0 : -1);
        public int GetVertexAttributeOffset(VertexAttribute attr)
        {
            if (attr == VertexAttribute.BlendWeight) return Skinned ? 0 : -1;
            if (attr == VertexAttribute.BlendIndices) return Skinned ? 16 : -1;
            foreach (Attr a in Layout()) if (a.a == attr) return a.offset;
            return -1;
        }
        public int GetVertexBufferStride(int stream)
        {
            if (stream == 1) return Skinned ? 32 : 0;
            var l = Layout();
            return l.Count == 0 ? 0 : l.Sum(a => a.dim * 4);
        }
        /// <summary>
        /// In this stub an index of 1 gives the bone-weight buffer and every other index gives the
        /// float32-interleaved stream 0, unlike Unity, which returns the mesh's own stream for that
        /// index in its stored formats.
        /// </summary>
        public GraphicsBuffer GetVertexBuffer(int index)
        {
            int n = m_Vertices.Length;
            if (index == 1) return GetBoneWeightBuffer(SkinWeights.FourBones);
            int stride = GetVertexBufferStride(0);
            var data = new byte[n * stride];
            foreach (Attr a in Layout())
                for (int i = 0; i < n; i++)
                {
                    Vector4 v = a.a switch
                    {
                        VertexAttribute.Position => (Vector4)m_Vertices[i],
                        VertexAttribute.Normal => (Vector4)m_Normals[i],
                        VertexAttribute.Tangent => m_Tangents[i],
                        VertexAttribute.Color => (Vector4)m_Colors[i],
                        _ => m_UV[a.a - VertexAttribute.TexCoord0][i]
                    };
                    for (int k = 0; k < a.dim; k++) BitConverter.TryWriteBytes(new Span<byte>(data, i * stride + a.offset + k * 4, 4), v[k]);
                }
            return new GraphicsBuffer(GraphicsBuffer.Target.Vertex | GraphicsBuffer.Target.Raw, data, stride);
        }
        /// <summary>
        /// The layout argument is ignored in this stub, which always packs four float weights and
        /// then four int indices, 32 bytes per vertex, unlike Unity, where SkinWeights.Unlimited
        /// gives a variable-length list of one-bone entries.
        /// </summary>
        public GraphicsBuffer GetBoneWeightBuffer(SkinWeights layout)
        {
            int n = m_BoneWeights.Length;
            var data = new byte[n * 32];
            for (int i = 0; i < n; i++)
            {
                BoneWeight w = m_BoneWeights[i];
                var s = new Span<byte>(data, i * 32, 32);
                BitConverter.TryWriteBytes(s.Slice(0, 4), w.weight0); BitConverter.TryWriteBytes(s.Slice(4, 4), w.weight1);
                BitConverter.TryWriteBytes(s.Slice(8, 4), w.weight2); BitConverter.TryWriteBytes(s.Slice(12, 4), w.weight3);
                BitConverter.TryWriteBytes(s.Slice(16, 4), w.boneIndex0); BitConverter.TryWriteBytes(s.Slice(20, 4), w.boneIndex1);
                BitConverter.TryWriteBytes(s.Slice(24, 4), w.boneIndex2); BitConverter.TryWriteBytes(s.Slice(28, 4), w.boneIndex3);
            }
            return new GraphicsBuffer(GraphicsBuffer.Target.Vertex | GraphicsBuffer.Target.Raw, data, 32);
        }

    }

}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { OpenGL2 = 0, Direct3D9 = 1, Direct3D11 = 2, Null = 4, OpenGLES3 = 11, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum VertexAttribute { Position, Normal, Tangent, Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3, TexCoord4, TexCoord5, TexCoord6, TexCoord7, BlendWeight, BlendIndices }
    public enum VertexAttributeFormat { Float32, Float16, UNorm8, SNorm8, UNorm16, SNorm16, UInt8, SInt8, UInt16, SInt16, UInt32, SInt32 }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
}
