/*
 * Resolves saddle style ids for items, mounts and menus, and builds the GameObject meshes that
 * show a chosen style. StyleNames turns ids into localized labels. SaddleStyles loads embedded PNG
 * and JSON resources lazily into static caches, and reads an item's style from its variant index
 * or custom data. It reads a mount's style from its ZDO under the same Key, falling back to a
 * per-species default. Register must run on an item prefab before its variant icons exist.
 * Geometry, Classic and NativeCosmetic each return a root holding one MeshFilter/MeshRenderer
 * child per mesh, with Capture called on its SaddleGeometryLifetime last.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace RenteNo;

internal static class StyleNames
{
    /// <summary>
    /// Name finds a style's position in StyleIds.Biomes and reads the token at that same position,
    /// so these entries must stay in the same order as that array.
    /// </summary>
    private static readonly string[] biomeTokens = ["$biome_meadows", "$biome_blackforest",
        "$biome_swamp", "$biome_mountain", "$biome_plains", "$biome_mistlands",
        "$biome_ashlands", "$biome_deepnorth"];
    /// <summary>
    /// Back carriers get every id in StyleIds.All plus "native" at the end; other species get only
    /// what StyleIds.For returns.
    /// </summary>
    private static readonly string[] carrierStyles = StyleIds.All.Concat(["native"]).ToArray();
    internal static string[] Selectable(string species) =>
        BackCarrier.For(species) ? carrierStyles : StyleIds.For(species);
    /// <summary>
    /// "native" gets the carrier label only for back-carrier species; for any other species it
    /// falls through to Name's external-saddle label.
    /// </summary>
    internal static string For(string species, string id) =>
        id == "native" && BackCarrier.For(species)
            ? Texts.T("Porte-cavalier d’origine", "Original rider carrier")
            : Name(id);
    /// <summary>
    /// Biome ids resolve first. Any other id except "native" must map through StyleIds.Index into
    /// 0..18, because both name arrays have 19 entries read at the same index.
    /// </summary>
    internal static string Name(string id)
    {
        int biome = Array.IndexOf(StyleIds.Biomes, id);
        if (biome >= 0)
            return Texts.L(biomeTokens[biome]);
        return id == "native"
            ? Texts.T("Selle externe / native", "External / native saddle")
            : Texts.T(new[] { "Classique", "Nordique", "Chasseur", "Runique", "Forestière", "Dorée",
                "Épine noire", "Sang", "Royale", "Expédition", "Sportive", "Toison blanche",
                "Bastion", "Épure", "Tressée", "Nacelle", "Ossature", "Nomade", "Caravane" }[StyleIds.Index(id)],
                new[] { "Classic", "Nordic", "Hunter", "Runic", "Forest", "Gilded", "Blackthorn", "Blood",
                "Royal", "Expedition", "Sport", "White fleece", "Bastion", "Pure", "Woven", "Cradle",
                "Bonework", "Nomad", "Caravan" }[StyleIds.Index(id)]);
    }
}

/// <summary>
/// shape names the authored mesh style that Geometry loads in place of the biome id; materials maps
/// authored material names to the palette name handed to SaddleMaterials.Create.
/// </summary>
[Serializable]
internal sealed class BiomeFinish
{
    public string shape = "";
    public Dictionary<string, string> materials = [];
}

/// <summary>
/// Flat arrays: vertices and normals hold xyz triples, uv holds two values per vertex, flex is
/// optional with one value per vertex, and triangles index this part's own vertices. Geometry
/// checks these sizes before merging.
/// </summary>
[Serializable]
internal sealed class SaddleMeshPart
{
    public string name = "", material = "";
    public float[] vertices = Array.Empty<float>();
    public float[] uv = Array.Empty<float>(), normals = Array.Empty<float>(), flex = Array.Empty<float>();
    public int[] triangles = Array.Empty<int>();
}

/// <summary>
/// Geometry accepts only format 2 whose species and style equal the asset it asked for, with 1 to
/// 128 parts.
/// </summary>
[Serializable]
internal sealed class SaddleMeshData
{
    public int format;
    [System.Runtime.Serialization.OptionalField] public int conceptRevision;
    [System.Runtime.Serialization.OptionalField] public int footAssemblies;
    public string species = "", style = "";
    public List<SaddleMeshPart> parts = [];
    [System.Runtime.Serialization.OptionalField] public string sideA = "", forward = "";
    [System.Runtime.Serialization.OptionalField] public float[] cargoSocket = Array.Empty<float>();
}

internal static class SaddleStyles
{
    /// <summary>
    /// The same key names the style both in item custom data and in a mount's ZDO string.
    /// </summary>
    internal const string Key = "zf_saddle_style_v1", ItemKey = Key;
    /// <summary>
    /// Filled on the first request for a biome style and reused afterwards.
    /// </summary>
    private static Dictionary<string, BiomeFinish> finishes;
    private static readonly Dictionary<string, Sprite> icons = [];
    /// <summary>
    /// Keyed by resource name without extension; nothing here removes entries, so every later call
    /// for a name shares one texture instance.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> textures = [];
    /// <summary>
    /// Keyed by "&lt;asset&gt;-&lt;style&gt;", the same id used for the JSON resource name.
    /// </summary>
    private static readonly Dictionary<string, SaddleMeshData> meshes = [];
    /// <summary>
    /// Example: "biome-finishes.json" is read from "Ellavex.Saddles.biome-finishes.json", and a
    /// missing resource throws FileNotFoundException.
    /// </summary>
    internal static byte[] Resource(string name)
    {
        using Stream s = typeof(Plugin).Assembly.GetManifestResourceStream(
            "Ellavex.Saddles." + name) ?? throw new FileNotFoundException(name);
        using MemoryStream m = new(); s.CopyTo(m); return m.ToArray();
    }
    /// <summary>
    /// Normal and mask textures are created linear because they carry data rather than colour; the
    /// 2x2 texture is resized by LoadImage to the PNG's own size. The false argument leaves the
    /// texture readable.
    /// </summary>
    internal static Texture2D Texture(string name)
    {
        if (textures.TryGetValue(name, out Texture2D t)) return t;
        bool linear = name.EndsWith("-normal") || name.EndsWith("-mask");
        t = new(2, 2, TextureFormat.RGBA32, true, linear) { name = "ZF_" + name,
            filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Repeat };
        AccessTools.Method(typeof(ImageConversion), "LoadImage", new[] { typeof(Texture2D),
            typeof(byte[]), typeof(bool) }).Invoke(null, new object[] { t,
            Resource(name + ".png"), false });
        textures[name] = t; return t;
    }
    /// <summary>
    /// Example: species "Bjorn" and style "nordic" read resource "Bjorn-nordic-icon.png". The
    /// sprite covers the whole texture, pivots at its centre and uses 100 pixels per unit.
    /// </summary>
    internal static Sprite Icon(string species, string style)
    {
        string key = species + "-" + style + "-icon";
        if (icons.TryGetValue(key, out Sprite s)) return s;
        Texture2D t = Texture(key);
        return icons[key] = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(.5f, .5f), 100f);
    }
    /// <summary>
    /// The drop prefab name wins. Without it, the shared data is matched by reference against three
    /// known prefabs. A null item, null shared data or unknown prefab gives "", which callers treat
    /// as "not a saddle".
    /// </summary>
    internal static string Species(ItemDrop.ItemData item)
    {
        if (item?.m_shared == null) return "";
        string p = item.m_dropPrefab ? Utils.GetPrefabName(item.m_dropPrefab) : "";
        if (p.Length == 0 && ObjectDB.instance)
            foreach (string name in new[] { "Ellavex_BjornSaddle", "Ellavex_BackCarrier", "SaddleLox" })
            {
                GameObject q = ObjectDB.instance.GetItemPrefab(name);
                if (q && q.GetComponent<ItemDrop>()?.m_itemData.m_shared == item.m_shared) { p = name; break; }
            }
        return p == "Ellavex_BjornSaddle" ? "Bjorn" : p == "Ellavex_BackCarrier" ? "BackCarrier" : p == "SaddleLox" ? "Lox" : "";
    }
    /// <summary>
    /// A non-negative variant within the species' variant list decides the style. Otherwise the
    /// stored custom-data id is used only if StyleIds.Supports accepts it, and "classic" is the
    /// last fallback.
    /// </summary>
    internal static string ItemStyle(ItemDrop.ItemData item)
    {
        if (item.m_variant >= 0)
        {
            string[] variants = Species(item) == "Bjorn" ? StyleIds.Makeshift : StyleIds.All;
            if (item.m_variant < variants.Length) return StyleIds.From(item.m_variant);
        }
        return item.m_customData.TryGetValue(Key, out string s) && StyleIds.Supports(Species(item), s) ? s : "classic";
    }
    /// <summary>
    /// Writes the resolved id back to both the variant index and custom data so the two agree;
    /// items of unknown species are left untouched.
    /// </summary>
    internal static void Normalize(ItemDrop.ItemData item)
    {
        if (Species(item).Length == 0) return;
        string id = ItemStyle(item);
        item.m_variant = StyleIds.Index(id);
        item.m_customData[Key] = id;
    }
    /// <summary>
    /// The species is the GameObject's prefab name; a missing or invalid ZNetView yields a null ZDO
    /// and so the default style.
    /// </summary>
    internal static string Style(Component c)
    {
        ZNetView net = c.GetComponent<ZNetView>();
        return Style(net && net.IsValid() ? net.GetZDO() : null, Utils.GetPrefabName(c.gameObject));
    }
    internal static string Style(ZDO z, string species)
    {
        // Bjorn and Lox default to "classic", every other species to "native"; an unsupported
        // stored id also falls back to that default.
        string standard = species == "Bjorn" || species == "Lox" ? "classic" : "native";
        string id = z?.GetString(Key, standard) ?? standard;
        return StyleIds.Supports(species, id) ? id : standard;
    }
    /// <summary>
    /// Slot 0 keeps the prefab's existing icon unless the species is BackCarrier, or is Bjorn while
    /// Providers.Mounts is null. Every other slot loads an embedded icon, so each listed style
    /// needs a PNG resource.
    /// </summary>
    internal static void Register(GameObject prefab, string species)
    {
        var shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
        string[] variants = species == "Bjorn" ? StyleIds.Makeshift : StyleIds.All;
        Sprite[] icons = new Sprite[variants.Length];
        icons[0] = species == "BackCarrier" || (species == "Bjorn" && Providers.Mounts == null)
            ? Icon(species, "classic") : shared.m_icons[0];
        for (int i = 1; i < variants.Length; ++i) icons[i] = Icon(species, variants[i]);
        shared.m_icons = icons; shared.m_variants = variants.Length;
        // Guarded so repeated registration does not stack SaddleItemVisual components.
        if (!prefab.GetComponent<SaddleItemVisual>())
            prefab.AddComponent<SaddleItemVisual>().Species = species;
        Plugin.Info("SADDLE STYLES " + species + " variants=" + string.Join(",",
            variants.Select((id, i) => i + ":" + id)) +
            " native crafting Style dialog enabled; original geometry/resources embedded.");
    }
    /// <summary>
    /// For non-carrier species, "classic" copies the native Lox saddle unless standaloneClassic
    /// asks for the authored mesh. A biome style swaps in its finish's shape and palette, and
    /// non-carrier species then use the Bjorn asset. Example: a Lox with a biome style loads
    /// "Bjorn-&lt;shape&gt;.json".
    /// </summary>
    internal static GameObject Geometry(string species, string style, Transform parent, Bounds bounds, Material template, bool standaloneClassic = false)
    {
        bool carrier = BackCarrier.For(species);
        if (!carrier && style == "classic" && !standaloneClassic)
            return Classic(parent);
        string item = carrier ? "BackCarrier" : species == "Lox" ? "Lox" : "Bjorn";
        BiomeFinish finish = default;
        if (Array.IndexOf(StyleIds.Biomes, style) >= 0)
        {
            finishes ??= PresetJson.FromJson<Dictionary<string, BiomeFinish>>(
                Encoding.UTF8.GetString(Resource("biome-finishes.json")));
            // A biome id with no entry in the JSON throws KeyNotFoundException here.
            finish = finishes[style];
            style = finish.shape;
            if (!carrier) item = "Bjorn";
        }
        if (carrier) style = BackCarrier.AssetStyle(style);
        string id = item + "-" + style;
        if (!meshes.TryGetValue(id, out SaddleMeshData data))
            meshes[id] = data = PresetJson.FromJson<SaddleMeshData>(
                Encoding.UTF8.GetString(Resource(id + ".json")));
        // Validation runs on every call, including cached data, so a bad resource fails each time
        // instead of only on first load.
        if (data.format != 2 || data.species != item || data.style != style ||
            data.parts.Count == 0 || data.parts.Count > 128) throw new InvalidDataException("Saddle mesh schema");
        GameObject root = new("ZF_Style_" + id, typeof(SaddleGeometryLifetime));
        root.transform.SetParent(parent, false);
        root.AddComponent<SaddlePickSurface>().Bind(id, data);
        Bounds mesh = default;
        bool first = true;
        // Parts sharing a material are merged into one mesh, giving one renderer and material per
        // distinct material name.
        foreach (var group in data.parts.GroupBy(p => p.material))
        {
            SaddleMeshPart combined = new() { name = group.Key, material = group.Key };
            List<float> ov = [], ou = [], on = [];
            List<int> ot = []; List<BoneWeight> bones = [];
            foreach (SaddleMeshPart source in group)
            {
                // Offset counts vertices already appended. Example: after a 10-vertex part, the
                // next part's index 0 becomes 10.
                int offset = ov.Count / 3;
                // Rejects a part unless vertices form triples, there are two uv values and three
                // normal values per vertex, and every index lies inside the part.
                if (source.vertices.Length % 3 != 0 || source.uv.Length != source.vertices.Length / 3 * 2 ||
                    source.normals.Length != source.vertices.Length || source.triangles.Any(t =>
                        t < 0 || t >= source.vertices.Length / 3)) throw new InvalidDataException("Authored UV/normal/index contract");
                ov.AddRange(source.vertices); ou.AddRange(source.uv); on.AddRange(source.normals);
                ot.AddRange(source.triangles.Select(t => t + offset));
                for (int i = 0; i < source.vertices.Length / 3; ++i)
                {
                    // Flex is used only with exactly one value per vertex and is clamped to
                    // 0..0.45. Bone 0 keeps the rest, and bone 1 or 2 is picked by the sign of z.
                    // Example: flex 0.6 at z=-1 gives bone 0 weight 0.55 and bone 2 weight 0.45.
                    float flex = source.flex.Length == source.vertices.Length / 3 ? Mathf.Clamp(source.flex[i], 0f, .45f) : 0f;
                    bones.Add(new BoneWeight { boneIndex0 = 0, weight0 = 1f - flex,
                        boneIndex1 = source.vertices[i * 3 + 2] >= 0f ? 1 : 2, weight1 = flex });
                }
            }
            combined.vertices = [.. ov]; combined.uv = [.. ou]; combined.normals = [.. on]; combined.triangles = [.. ot];
            Vector3[] v = Enumerable.Range(0, combined.vertices.Length / 3).Select(i =>
                new Vector3(combined.vertices[i * 3], combined.vertices[i * 3 + 1], combined.vertices[i * 3 + 2])).ToArray();
            var mh = new Mesh { name = "ZF_" + id + "_" + combined.name, vertices = v, triangles = combined.triangles };
            mh.uv = Enumerable.Range(0, v.Length).Select(i => new Vector2(combined.uv[i * 2], combined.uv[i * 2 + 1])).ToArray();
            mh.normals = Enumerable.Range(0, v.Length).Select(i => new Vector3(combined.normals[i * 3], combined.normals[i * 3 + 1], combined.normals[i * 3 + 2])).ToArray();
            // Tangents are computed after uv and normals are assigned because they derive from
            // both; each mesh's bounds feed the union used for icon centring.
            mh.RecalculateTangents(); mh.RecalculateBounds(); mh.boneWeights = bones.ToArray();
            if (first) { mesh = mh.bounds; first = false; } else mesh.Encapsulate(mh.bounds);
            GameObject o = new(carrier ? "Carrier_" + combined.name : combined.name, typeof(MeshFilter), typeof(MeshRenderer));
            o.transform.SetParent(root.transform, false);
            o.GetComponent<MeshFilter>().sharedMesh = mh;
            // A finish palette replaces the authored material name only where the finish lists
            // that name.
            Material material = SaddleMaterials.Create(
                finish != null && finish.materials.TryGetValue(combined.material, out string palette)
                    ? palette : combined.material);
            o.GetComponent<MeshRenderer>().sharedMaterial = material;
            o.GetComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.On;
            o.GetComponent<MeshRenderer>().receiveShadows = true;
        }
        if (carrier) BackCarrier.AddSocket(root, data.cargoSocket);
        // An ItemDrop parent means the item's own model, so the geometry is scaled down. A carrier
        // is recentred on its mesh: a mesh centre of (0,1,0) at scale 0.24 gives position
        // (0,-0.24,0).
        if (parent.GetComponent<ItemDrop>())
        {
            float iconScale = carrier ? .24f : species == "Bjorn" ? .26f : .21f;
            root.transform.localScale = Vector3.one * iconScale;
            root.transform.localPosition = carrier ? -mesh.center * iconScale : bounds.center;
        }
        Plugin.Info(string.Format(CultureInfo.InvariantCulture,
            "STYLE GEOMETRY 021 {0}/{1} curved lofts, authored UV/normals, material batches={2}; no native-bounds deformation; world fit pending.",
            species, style, data.parts.Select(p => p.material).Distinct().Count()));
        // Capture runs last, after all child meshes and sockets exist.
        root.GetComponent<SaddleGeometryLifetime>().Capture(); return root;
    }

    internal static GameObject NativeCosmetic(MountPlacement p)
    {
        // Carrier-native models reuse the carrier's classic geometry instead of copying renderers.
        if (BackCarrier.NativeModel(p.Species, p.Model))
        {
            GameObject source = BackCarrier.Geometry(p.Visual, "classic");
            source.name = "ZF_CosmeticRiderCarrier";
            return source;
        }
        GameObject root = new("ZF_CosmeticNativeSaddle", typeof(SaddleGeometryLifetime));
        root.transform.SetParent(p.Visual, false);
        PlacementPreset basis = p.CaptureNative();
        // Inverse of a frame at the native bone, moved by the seat offset and lowered 0.32 (the
        // same lift Classic adds), rotated and scaled like Visual. Multiplying a renderer's world
        // matrix by it expresses that renderer in this frame.
        Matrix4x4 world = Matrix4x4.TRS(
            p.NativeBone.position + p.Visual.TransformVector(basis.Seat - new Vector3(0f, .32f, 0f)),
            p.Visual.rotation, p.Visual.lossyScale).inverse;
        foreach (Renderer r in p.Model.GetComponentsInChildren<Renderer>(true))
        {
            Mesh source = null;
            // Skinned renderers are baked in their current pose into a new mesh; static meshes are
            // instantiated, so the copy never edits the source asset.
            if (r is SkinnedMeshRenderer skinned) { source = new Mesh(); skinned.BakeMesh(source); }
            else
            {
                Mesh m = r.GetComponent<MeshFilter>()?.sharedMesh;
                if (m) source = UnityEngine.Object.Instantiate(m);
            }
            if (!source) continue;
            GameObject o = new("ZF_" + r.name, typeof(MeshFilter), typeof(MeshRenderer));
            o.transform.SetParent(root.transform, false);
            Matrix4x4 matrix = world * r.transform.localToWorldMatrix;
            o.transform.localPosition = matrix.MultiplyPoint3x4(Vector3.zero);
            o.transform.localRotation = matrix.rotation; o.transform.localScale = matrix.lossyScale;
            o.GetComponent<MeshFilter>().sharedMesh = source;
            o.GetComponent<MeshRenderer>().sharedMaterial = UnityEngine.Object.Instantiate(r.sharedMaterial);
        }
        // With no copyable renderer, the empty root is destroyed before throwing, so nothing is
        // left under Visual.
        if (root.transform.childCount == 0)
        {
            UnityEngine.Object.Destroy(root);
            throw new InvalidOperationException("External saddle visual unavailable; select an authored Taming model");
        }
        root.GetComponent<SaddleGeometryLifetime>().Capture();
        return root;
    }

    /// <summary>
    /// Copies renderers from the Lox prefab's Tameable saddle. Vertices are re-expressed in the
    /// Visual transform's space relative to the saddle attach point, then raised 0.32. Skinned
    /// meshes use their shared bind-pose mesh, not a baked pose.
    /// </summary>
    private static GameObject Classic(Transform parent)
    {
        GameObject prefab = PrefabManager.Instance.GetPrefab("Lox");
        Tameable tame = prefab ? prefab.GetComponent<Tameable>() : null;
        if (!tame || !tame.m_saddle || !tame.m_saddle.m_attachPoint)
            throw new InvalidOperationException("Native classic saddle visual is unavailable");
        Transform visual = prefab.transform.Find("Visual") ?? prefab.transform;
        GameObject root = new("ZF_Style_classic", typeof(SaddleGeometryLifetime));
        root.transform.SetParent(parent, false);
        SaddleMeshData data = new() { format = 2, species = "Bjorn", style = "classic" };
        Vector3 seat = visual.InverseTransformPoint(tame.m_saddle.m_attachPoint.position);
        foreach (Renderer r in ((Component)tame.m_saddle).GetComponentsInChildren<Renderer>(true))
        {
            Mesh source = r is SkinnedMeshRenderer s ? s.sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh;
            // Unreadable meshes are skipped because their vertices cannot be read back for the
            // transform.
            if (!source || !source.isReadable) continue;
            Mesh m = UnityEngine.Object.Instantiate(source);
            m.name = "ZF_Classic_" + r.name;
            m.vertices = source.vertices.Select(v => visual.InverseTransformPoint(r.transform.TransformPoint(v)) - seat + new Vector3(0f, .32f, 0f)).ToArray();
            // Each vertex is weighted fully to bone 0, so the copy has no flex.
            m.RecalculateNormals(); m.RecalculateBounds(); m.boneWeights = Enumerable.Repeat(new BoneWeight { boneIndex0 = 0, weight0 = 1f }, m.vertexCount).ToArray();
            GameObject o = new(m.name, typeof(MeshFilter), typeof(MeshRenderer));
            o.transform.SetParent(root.transform, false);
            o.GetComponent<MeshFilter>().sharedMesh = m;
            o.GetComponent<MeshRenderer>().sharedMaterial = UnityEngine.Object.Instantiate(r.sharedMaterial);
            // The pick surface gets position and index data only, labelled species "Bjorn" and
            // material "leather", without uv or normals.
            data.parts.Add(new SaddleMeshPart { name = "seat-native-" + m.name, material = "leather",
                vertices = m.vertices.SelectMany(v => new[] { v.x, v.y, v.z }).ToArray(), triangles = m.triangles });
        }
        if (data.parts.Count == 0)
        {
            UnityEngine.Object.Destroy(root);
            throw new InvalidOperationException("Classic visual has no readable mesh; native visual retained");
        }
        root.AddComponent<SaddlePickSurface>().Bind("native-lox-classic", data);
        root.GetComponent<SaddleGeometryLifetime>().Capture();
        return root;
    }

    /// <summary>
    /// Returns the bounds of the renderers' vertices in frame's local space. Skinned renderers are
    /// baked and the copy destroyed afterwards. Unreadable or all-zero vertices fall back to the
    /// eight corners of the mesh bounds.
    /// </summary>
    internal static Bounds Bounds(Renderer[] renderers, Transform frame)
    {
        bool first = true; Bounds b = default;
        foreach (Renderer r in renderers)
        {
            Mesh copy = null;
            SkinnedMeshRenderer skinned = r as SkinnedMeshRenderer;
            if (skinned && !skinned.sharedMesh) continue;
            Mesh source;
            if (skinned) { copy = new Mesh(); skinned.BakeMesh(copy); source = copy; }
            else source = r.GetComponent<MeshFilter>()?.sharedMesh;
            if (!source) continue;
            Vector3[] points = source.isReadable ? source.vertices : Array.Empty<Vector3>();
            if (points.Length == 0 || points.All(v => v == Vector3.zero))
                points = SaddleGeometry.Corners(skinned ? skinned.sharedMesh.bounds : source.bounds).ToArray();
            foreach (Vector3 v in points)
            {
                Vector3 p = frame.InverseTransformPoint(r.transform.TransformPoint(v));
                if (first) { b = new Bounds(p, Vector3.zero); first = false; } else b.Encapsulate(p);
            }
            if (copy) UnityEngine.Object.Destroy(copy);
        }
        // Throws when no renderer contributed a point, or the result is flatter than 0.00001 in x
        // or z.
        if (first || b.size.x < .00001f || b.size.z < .00001f)
            throw new InvalidOperationException("Native saddle geometry unavailable; keep original model");
        return b;
    }
}
