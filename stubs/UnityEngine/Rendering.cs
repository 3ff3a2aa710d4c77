// Stand-in of the Unity engine (UnityEngine): renderers (Renderer, MeshRenderer, SkinnedMeshRenderer with a
// CPU BakeMesh, MeshFilter), Material/Shader/MaterialPropertyBlock property stores, textures (Texture2D pixels,
// RenderTexture as a CPU pixel buffer, Graphics.Blit copies), Sprite, Camera (projection maths; Render clears
// its target to the background colour: there is no rasteriser), Light, RenderSettings.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        internal bool m_Enabled = true;
        internal Material[] m_Materials = Array.Empty<Material>();
        MaterialPropertyBlock m_Block;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set { if (m_Materials.Length == 0) m_Materials = new Material[1]; else m_Materials = (Material[])m_Materials.Clone(); m_Materials[0] = value; }
        }
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = (Material[])(value ?? Array.Empty<Material>()).Clone(); }

        public void GetPropertyBlock(MaterialPropertyBlock properties) { properties.CopyFrom(m_Block); }
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { m_Block = null; return; }
            m_Block ??= new MaterialPropertyBlock();
            m_Block.CopyFrom(properties);
        }

        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
        internal virtual Bounds MeshBounds() => new Bounds(Vector3.zero, Vector3.zero);
        Bounds? m_LocalBoundsOverride;
        public Bounds localBounds { get => m_LocalBoundsOverride ?? MeshBounds(); set => m_LocalBoundsOverride = value; }
        Bounds? m_BoundsOverride;
        public Bounds bounds
        {
            get
            {
                if (m_BoundsOverride.HasValue) return m_BoundsOverride.Value;
                return TransformBounds(localBounds, WorldMatrix());
            }
            set => m_BoundsOverride = value;
        }
        internal virtual Matrix4x4 WorldMatrix() => transform.localToWorldMatrix;
        internal static Bounds TransformBounds(Bounds local, Matrix4x4 m)
        {
            Vector3 c = m.MultiplyPoint3x4(local.center), e = local.extents;
            Vector3 we = new Vector3(
                Math.Abs(m.m00) * e.x + Math.Abs(m.m01) * e.y + Math.Abs(m.m02) * e.z,
                Math.Abs(m.m10) * e.x + Math.Abs(m.m11) * e.y + Math.Abs(m.m12) * e.z,
                Math.Abs(m.m20) * e.x + Math.Abs(m.m21) * e.y + Math.Abs(m.m22) * e.z);
            return new Bounds(c, we * 2f);
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds MeshBounds()
        {
            MeshFilter f = gameObject != null ? gameObject.GetComponent<MeshFilter>() : null;
            return f != null && f.sharedMesh != null ? f.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        Mesh m_Mesh;
        Transform[] m_Bones = Array.Empty<Transform>();
        Transform m_RootBone;
        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
        public Transform[] bones { get => (Transform[])m_Bones.Clone(); set => m_Bones = (Transform[])(value ?? Array.Empty<Transform>()).Clone(); }
        public Transform rootBone { get => m_RootBone; set => m_RootBone = value; }
        public bool updateWhenOffscreen { get; set; }
        internal override Bounds MeshBounds() => m_Mesh != null ? m_Mesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
        internal override Matrix4x4 WorldMatrix() => (m_RootBone != null ? m_RootBone : transform).localToWorldMatrix;

        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            mesh.Clear();
            if (m_Mesh == null) return;
            Mesh src = m_Mesh;
            bool readable = src.isReadable;
            Vector3[] v = ReadAll(src, VertexAttribute.Position, readable ? src.vertices : null);
            Vector3[] n = ReadAll(src, VertexAttribute.Normal, readable ? src.normals : null);
            BoneWeight[] w = readable ? src.boneWeights : ReadWeights(src);
            Matrix4x4[] bind = src.bindposes;
            Matrix4x4 toLocal = Matrix4x4.TRS(transform.position, transform.rotation, useScale ? transform.lossyScale : Vector3.one).inverse;
            Matrix4x4 noScaleLocal = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, useScale ? Vector3.one : transform.lossyScale);
            var ov = new Vector3[v.Length];
            var on = new Vector3[n.Length == v.Length ? v.Length : 0];
            bool skin = w.Length == v.Length && bind.Length > 0 && m_Bones.Length > 0;
            Matrix4x4[] skinM = skin ? m_Bones.Select((b, i) => b != null && i < bind.Length ? toLocal * b.localToWorldMatrix * bind[i] : Matrix4x4.identity).ToArray() : null;
            for (int i = 0; i < v.Length; i++)
            {
                if (!skin)
                {
                    ov[i] = noScaleLocal.MultiplyPoint3x4(v[i]);
                    if (on.Length > 0) on[i] = n[i];
                    continue;
                }
                BoneWeight bw = w[i];
                Vector3 p = Vector3.zero, q = Vector3.zero;
                void Acc(int bi, float wt)
                {
                    if (wt <= 0f || bi < 0 || bi >= skinM.Length) return;
                    p += skinM[bi].MultiplyPoint3x4(v[i]) * wt;
                    if (on.Length > 0) q += skinM[bi].MultiplyVector(n[i]) * wt;
                }
                Acc(bw.boneIndex0, bw.weight0); Acc(bw.boneIndex1, bw.weight1); Acc(bw.boneIndex2, bw.weight2); Acc(bw.boneIndex3, bw.weight3);
                ov[i] = p;
                if (on.Length > 0) on[i] = q.normalized;
            }
            mesh.vertices = ov;
            if (on.Length > 0) mesh.normals = on;
            if (readable)
            {
                for (int ch = 0; ch < 8; ch++)
                {
                    var uv = new List<Vector4>();
                    src.GetUVs(ch, uv);
                    if (uv.Count == v.Length) mesh.SetUVs(ch, uv);
                }
                Color[] c = src.colors;
                if (c.Length == v.Length) mesh.colors = c;
                Vector4[] t = src.tangents;
                if (t.Length == v.Length) mesh.tangents = t;
                mesh.subMeshCount = src.subMeshCount;
                for (int s = 0; s < src.subMeshCount; s++) mesh.SetTriangles(src.GetTriangles(s), s, false);
            }
            mesh.RecalculateBounds();
        }

        static Vector3[] ReadAll(Mesh m, VertexAttribute a, Vector3[] readable)
        {
            if (readable != null) return readable;
            if (!m.HasVertexAttribute(a)) return Array.Empty<Vector3>();
            int stride = m.GetVertexBufferStride(0), off = m.GetVertexAttributeOffset(a);
            var data = new byte[m.vertexCount * stride];
            using (GraphicsBuffer b = m.GetVertexBuffer(0)) b.GetData(data);
            var r = new Vector3[m.vertexCount];
            for (int i = 0; i < r.Length; i++)
                r[i] = new Vector3(BitConverter.ToSingle(data, i * stride + off), BitConverter.ToSingle(data, i * stride + off + 4), BitConverter.ToSingle(data, i * stride + off + 8));
            return r;
        }
        static BoneWeight[] ReadWeights(Mesh m)
        {
            var w = new BoneWeight[m.vertexCount];
            using (GraphicsBuffer b = m.GetBoneWeightBuffer(SkinWeights.FourBones)) b.GetData(w);
            return w;
        }
    }

    public sealed class MeshFilter : Component
    {
        Mesh m_Mesh;
        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_Shaders = new();
        static readonly Dictionary<string, Color> s_GlobalColors = new();
        static readonly Dictionary<string, Vector4> s_GlobalVectors = new();
        internal readonly List<(string name, ShaderPropertyType type)> m_Properties = new();

        static readonly (string, ShaderPropertyType)[] s_Common =
        {
            ("_Color", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture), ("_Cutoff", ShaderPropertyType.Range),
            ("_Glossiness", ShaderPropertyType.Range), ("_Metallic", ShaderPropertyType.Range), ("_BumpMap", ShaderPropertyType.Texture),
            ("_EmissionColor", ShaderPropertyType.Color), ("_EmissionMap", ShaderPropertyType.Texture), ("_MetallicGlossMap", ShaderPropertyType.Texture),
        };
        static readonly (string, ShaderPropertyType)[] s_Tmp =
        {
            ("_FaceColor", ShaderPropertyType.Color), ("_OutlineColor", ShaderPropertyType.Color), ("_OutlineWidth", ShaderPropertyType.Range),
            ("_UnderlayColor", ShaderPropertyType.Color), ("_UnderlayOffsetX", ShaderPropertyType.Range), ("_UnderlayOffsetY", ShaderPropertyType.Range),
            ("_UnderlaySoftness", ShaderPropertyType.Range),
        };

        Shader(string name)
        {
            this.name = name;
            // Every shader gets the same fixed list of common properties (plus the TextMeshPro set
            // when the name starts that way), whatever its real source declares, so HasProperty
            // and GetTexturePropertyNames answer from this list rather than from the shader.
            m_Properties.AddRange(s_Common);
            if (name.StartsWith("TextMeshPro", StringComparison.Ordinal)) m_Properties.AddRange(s_Tmp);
        }
        /// <summary>Every shader name resolves: the stand-in has no shader assets, so a named shader is made on first use.</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Unity's Shader.Find gives null for a name it cannot find, but here any non-empty
            // name creates a shader on first use and caches it, so a null check after Find never
            // trips for a misspelt name.
            if (!s_Shaders.TryGetValue(name, out Shader s) || !s) s_Shaders[name] = s = new Shader(name);
            return s;
        }
        public int GetPropertyCount() => m_Properties.Count;
        public string GetPropertyName(int index) => m_Properties[index].name;
        public ShaderPropertyType GetPropertyType(int index) => m_Properties[index].type;
        public int FindPropertyIndex(string name) => m_Properties.FindIndex(p => p.name == name);
        public static void SetGlobalColor(string name, Color value) => s_GlobalColors[name] = value;
        public static Color GetGlobalColor(string name) => s_GlobalColors.TryGetValue(name, out Color c) ? c : (s_GlobalVectors.TryGetValue(name, out Vector4 v) ? (Color)v : default);
        public static void SetGlobalVector(string name, Vector4 value) => s_GlobalVectors[name] = value;
        public static Vector4 GetGlobalVector(string name) => s_GlobalVectors.TryGetValue(name, out Vector4 v) ? v : (s_GlobalColors.TryGetValue(name, out Color c) ? (Vector4)c : default);
    }

    /// <summary>Named property values shared by Material and MaterialPropertyBlock.</summary>
    internal sealed class PropertyStore
    {
        public Dictionary<string, Color> colors = new();
        public Dictionary<string, float> floats = new();
        public Dictionary<string, Vector4> vectors = new();
        public Dictionary<string, Texture> textures = new();
        public Dictionary<string, Vector2> offsets = new(), scales = new();
        public Dictionary<string, Matrix4x4> matrices = new();
        public bool Has(string n) => colors.ContainsKey(n) || floats.ContainsKey(n) || vectors.ContainsKey(n) || textures.ContainsKey(n) || matrices.ContainsKey(n);
        public PropertyStore Copy() => new PropertyStore
        {
            colors = new(colors), floats = new(floats), vectors = new(vectors), textures = new(textures),
            offsets = new(offsets), scales = new(scales), matrices = new(matrices)
        };
    }

    public class Material : Object
    {
        Shader m_Shader;
        internal PropertyStore m_Props = new();
        readonly HashSet<string> m_Keywords = new();

        public Material(Shader shader) { m_Shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            m_Shader = source.m_Shader;
            m_Props = source.m_Props.Copy();
            m_Keywords = new HashSet<string>(source.m_Keywords);
            renderQueue = source.renderQueue;
            name = source.name;
        }
        public Shader shader { get => m_Shader; set => m_Shader = value; }
        public int renderQueue { get; set; } = 2000;
        public string[] shaderKeywords { get => m_Keywords.ToArray(); set { m_Keywords.Clear(); if (value != null) foreach (string k in value) m_Keywords.Add(k); } }
        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);

        public bool HasProperty(string n) => m_Props.Has(n) || (m_Shader != null && m_Shader.FindPropertyIndex(n) >= 0);

        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }

        public void SetColor(string n, Color value) => m_Props.colors[n] = value;
        public Color GetColor(string n) => m_Props.colors.TryGetValue(n, out Color c) ? c : (m_Props.vectors.TryGetValue(n, out Vector4 v) ? (Color)v : (n == "_Color" ? Color.white : default));
        public void SetFloat(string n, float value) => m_Props.floats[n] = value;
        public float GetFloat(string n) => m_Props.floats.TryGetValue(n, out float f) ? f : 0f;
        public void SetTexture(string n, Texture value) => m_Props.textures[n] = value;
        public Texture GetTexture(string n) => m_Props.textures.TryGetValue(n, out Texture t) ? t : null;
        public void SetTextureOffset(string n, Vector2 value) => m_Props.offsets[n] = value;
        public Vector2 GetTextureOffset(string n) => m_Props.offsets.TryGetValue(n, out Vector2 v) ? v : Vector2.zero;
        public void SetTextureScale(string n, Vector2 value) => m_Props.scales[n] = value;
        public Vector2 GetTextureScale(string n) => m_Props.scales.TryGetValue(n, out Vector2 v) ? v : Vector2.one;
        public string[] GetTexturePropertyNames()
        {
            var names = new List<string>();
            if (m_Shader != null) names.AddRange(m_Shader.m_Properties.Where(p => p.type == ShaderPropertyType.Texture).Select(p => p.name));
            foreach (string k in m_Props.textures.Keys) if (!names.Contains(k)) names.Add(k);
            return names.ToArray();
        }
    }

    public sealed class MaterialPropertyBlock
    {
        internal PropertyStore m_Props = new();
        internal void CopyFrom(MaterialPropertyBlock other) => m_Props = other == null ? new PropertyStore() : other.m_Props.Copy();
        /// <summary>
        /// Only SetColor is offered, unlike Unity's block, which also sets floats, vectors,
        /// textures and matrices, and the stored block is never consulted when a Material's values
        /// are read.
        /// </summary>
        public void SetColor(string n, Color value) => m_Props.colors[n] = value;
    }

    // ---- textures ----
    public enum TextureFormat
    {
        Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12,
        RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20,
        BC7 = 25, R8 = 63, RG16 = 62
    }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, ARGBFloat = 11, RFloat = 14, DefaultHDR = 9, R8 = 16 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public class Texture : Object
    {
        internal int m_Width, m_Height;
        public virtual int width { get => m_Width; set => m_Width = value; }
        public virtual int height { get => m_Height; set => m_Height = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public uint updateCount { get; internal set; }

        internal Color[] m_Pixels = Array.Empty<Color>();
        internal Color Sample(float u, float v)
        {
            if (m_Width == 0 || m_Height == 0) return default;
            float Wrap(float t) => wrapMode == TextureWrapMode.Clamp ? Mathf.Clamp01(t) : t - (float)Math.Floor(t);
            u = Wrap(u); v = Wrap(v);
            float x = u * m_Width - 0.5f, y = v * m_Height - 0.5f;
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            Color P(int px, int py)
            {
                if (wrapMode == TextureWrapMode.Clamp) { px = Math.Clamp(px, 0, m_Width - 1); py = Math.Clamp(py, 0, m_Height - 1); }
                else { px = ((px % m_Width) + m_Width) % m_Width; py = ((py % m_Height) + m_Height) % m_Height; }
                return m_Pixels[py * m_Width + px];
            }
            return Color.LerpUnclamped(Color.LerpUnclamped(P(x0, y0), P(x0 + 1, y0), fx), Color.LerpUnclamped(P(x0, y0 + 1), P(x0 + 1, y0 + 1), fx), fy);
        }
    }

    public sealed class Texture2D : Texture
    {
        TextureFormat m_Format;
        bool m_Readable = true;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            m_Width = Math.Max(1, width); m_Height = Math.Max(1, height);
            m_Format = textureFormat;
            this.linear = linear;
            m_Pixels = Enumerable.Repeat(new Color(0.8039216f, 0.8039216f, 0.8039216f, 1f), m_Width * m_Height).ToArray();
        }

        public TextureFormat format => m_Format;
        public bool linear { get; private set; }

        static Texture2D s_White;
        static Texture2D Solid(ref Texture2D cache, Color c)
        {
            if (!cache) { cache = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "Solid" }; cache.SetPixels(Enumerable.Repeat(c, 16).ToArray()); cache.Apply(); }
            return cache;
        }
        public static Texture2D whiteTexture => Solid(ref s_White, Color.white);

        Color Store(Color c)
        {
            if (m_Format == TextureFormat.RGB24) c.a = 1f;
            if (m_Format == TextureFormat.Alpha8) c = new Color(1f, 1f, 1f, c.a);
            if (m_Format != TextureFormat.RGBAFloat && m_Format != TextureFormat.RGBAHalf && m_Format != TextureFormat.RFloat && m_Format != TextureFormat.RHalf)
                c = (Color)(Color32)c;
            return c;
        }
        void CheckReadable() { if (!m_Readable) throw new UnityException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts."); }

        public Color GetPixel(int x, int y)
        {
            CheckReadable();
            if (wrapMode == TextureWrapMode.Clamp) { x = Math.Clamp(x, 0, m_Width - 1); y = Math.Clamp(y, 0, m_Height - 1); }
            else { x = ((x % m_Width) + m_Width) % m_Width; y = ((y % m_Height) + m_Height) % m_Height; }
            return m_Pixels[y * m_Width + x];
        }
        public Color GetPixelBilinear(float u, float v) { CheckReadable(); return Sample(u, v); }
        public Color[] GetPixels() { CheckReadable(); return (Color[])m_Pixels.Clone(); }
        public Color32[] GetPixels32() { CheckReadable(); return m_Pixels.Select(c => (Color32)c).ToArray(); }
        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= m_Width || y >= m_Height) return;
            m_Pixels[y * m_Width + x] = Store(color);
        }
        public void SetPixels(Color[] colors) => SetPixels(colors, 0);
        public void SetPixels(Color[] colors, int miplevel)
        {
            // A non-zero mip level is silently ignored; Unity writes that level of the mip chain,
            // but this texture keeps only level 0.
            if (miplevel != 0) return;
            if (colors == null || colors.Length != m_Pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < colors.Length; i++) m_Pixels[i] = Store(colors[i]);
        }
        public void SetPixels32(Color32[] colors) => SetPixels32(colors, 0);
        public void SetPixels32(Color32[] colors, int miplevel)
        {
            if (miplevel != 0) return;
            if (colors == null || colors.Length != m_Pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < colors.Length; i++) m_Pixels[i] = Store(colors[i]);
        }
        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            // No mipmaps are built and nothing is uploaded: Apply only bumps updateCount and, when
            // asked, makes the pixels unreadable so that later GetPixel calls throw.
            updateCount++;
            if (makeNoLongerReadable) m_Readable = false;
        }
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            RenderTexture rt = RenderTexture.active;
            if (rt == null) { Debug.LogError("ReadPixels was called to read pixels from system frame buffer, while not inside drawing frame."); return; }
            rt.EnsurePixels();
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y;
                    if (sx < 0 || sy < 0 || sx >= rt.width || sy >= rt.height) continue;
                    SetPixel(destX + x, destY + y, rt.m_Pixels[sy * rt.width + sx]);
                }
        }
        internal void LoadPixels(int w, int h, Color32[] px)
        {
            m_Width = w; m_Height = h;
            m_Pixels = px.Select(c => (Color)c).ToArray();
            m_Readable = true;
        }
    }

    public class RenderTexture : Texture
    {
        static RenderTexture s_Active;
        static readonly List<RenderTexture> s_Pool = new();
        internal bool m_InPool;
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            m_Width = width; m_Height = height; this.depth = depth; this.format = format; sRGB = readWrite != RenderTextureReadWrite.Linear;
        }
        public static RenderTexture active { get => s_Active; set => s_Active = value; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public bool sRGB { get; private set; }
        public void Release() => m_Pixels = Array.Empty<Color>();
        internal void EnsurePixels() { if (m_Pixels.Length != width * height) m_Pixels = new Color[width * height]; }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => GetTemporary(width, height, depthBuffer, format, RenderTextureReadWrite.Default);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            // A pooled texture is reused when width, height and format match, ignoring the depth
            // and read/write arguments, which Unity also matches on, so a caller may get back a
            // buffer made with another depth or sRGB setting.
            RenderTexture rt = s_Pool.FirstOrDefault(r => r && r.m_InPool && r.width == width && r.height == height && r.format == format);
            if (rt != null) { rt.m_InPool = false; return rt; }
            rt = new RenderTexture(width, height, depthBuffer, format, readWrite) { name = "TempBuffer" };
            rt.EnsurePixels();
            s_Pool.Add(rt);
            return rt;
        }
        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null) temp.m_InPool = true; }
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest)
        {
            // With a null dest Unity draws to the screen, whereas here the currently active
            // RenderTexture is the target, and nothing happens when none is active; no material or
            // shader runs, each target pixel is a bilinear sample of the source.
            RenderTexture target = dest ?? RenderTexture.active;
            if (target == null || source == null) return;
            target.EnsurePixels();
            if (source is RenderTexture srt) srt.EnsurePixels();
            for (int y = 0; y < target.height; y++)
                for (int x = 0; x < target.width; x++)
                {
                    float u = (x + 0.5f) / target.width, v = (y + 0.5f) / target.height;
                    target.m_Pixels[y * target.width + x] = source.Sample(u, v);
                }
            RenderTexture.active = target;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector4 border { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) return null;
            if (rect.xMax > texture.width || rect.yMax > texture.height || rect.x < 0 || rect.y < 0)
                throw new ArgumentException("Could not create sprite: rect is outside the texture.");
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, border = border, name = texture.name };
        }
    }
    public enum SpriteMeshType { FullRect, Tight }

    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Camera : Behaviour
    {
        public static Camera current { get; private set; }
        public static Camera main
        {
            get
            {
                var all = allCameras;
                return all.FirstOrDefault(c => c.CompareTag("MainCamera")) ?? null;
            }
        }
        public static Camera[] allCameras => Object.FindImpl(typeof(Camera), false).Cast<Camera>().Where(c => c.enabled).ToArray();

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public int cullingMask { get; set; } = -1;
        public RenderTexture targetTexture { get; set; }
        public Rect rect { get; set; } = new Rect(0, 0, 1, 1);
        public float aspect { get => m_Aspect ?? (float)pixelWidth / Math.Max(1, pixelHeight); set => m_Aspect = value; }
        float? m_Aspect;
        public int pixelWidth => (int)((targetTexture != null ? targetTexture.width : Screen.width) * rect.width);
        public int pixelHeight => (int)((targetTexture != null ? targetTexture.height : Screen.height) * rect.height);

        Vector3 ToView(Vector3 world) => Quaternion.Inverse(transform.rotation) * (world - transform.position);
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 v = ToView(position);
            float hx, hy;
            if (orthographic) { hy = orthographicSize; hx = hy * aspect; return new Vector3((v.x / hx + 1f) * 0.5f, (v.y / hy + 1f) * 0.5f, v.z); }
            float t = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float z = Math.Abs(v.z) < 1e-6f ? 1e-6f : v.z;
            hy = t * z; hx = hy * aspect;
            return new Vector3((v.x / hx + 1f) * 0.5f, (v.y / hy + 1f) * 0.5f, v.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 vp = WorldToViewportPoint(position);
            return new Vector3(vp.x * pixelWidth, vp.y * pixelHeight, vp.z);
        }

        /// <summary>No rasteriser: the target is cleared to the background colour (as a SolidColor clear does).</summary>
        public void Render()
        {
            current = this;
            RenderTexture t = targetTexture;
            if (t != null)
            {
                t.EnsurePixels();
                // A Skybox clear fills the target with RenderSettings.ambientLight instead of
                // drawing a sky, and Depth or Nothing leave the pixels unchanged, so only
                // SolidColor gives backgroundColor.
                if (clearFlags == CameraClearFlags.SolidColor || clearFlags == CameraClearFlags.Skybox)
                    for (int i = 0; i < t.m_Pixels.Length; i++) t.m_Pixels[i] = clearFlags == CameraClearFlags.SolidColor ? backgroundColor : RenderSettings.ambientLight;
            }
            current = null;
        }
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Rectangle = 3, Disc = 4 }
    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float intensity { get; set; } = 1f;
        public int cullingMask { get; set; } = -1;
    }

    public static class RenderSettings
    {
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);
        public static bool fog { get; set; }
    }
}
