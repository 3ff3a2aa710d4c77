/*
 * Builds and swaps the cosmetic saddle and back-carrier visuals on mounts and on dropped saddle
 * items. SaddleStyles works out a style id from an item's variant, its custom data or a ZDO
 * string. It loads embedded PNG and JSON resources into cached textures, icons and parsed mesh
 * data, and turns that data into one mesh per material under a root that carries
 * SaddleGeometryLifetime; the classic fallback clones the Lox prefab's readable saddle meshes
 * instead. SaddleStyleRenderer owns one such root, hides the model's native renderers while it is
 * shown, and restores their recorded enabled states on failure, Restore, disable or destroy. New
 * geometry on a non-item model stays inactive until Frame places it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace RenteNo;

/// <summary>
/// Parsed form of one embedded style JSON. Geometry accepts it only when format is 2, species and
/// style match the resource it was read from, and parts holds 1 to 128 entries; cargoSocket is
/// handed to BackCarrier.AddSocket for carriers.
/// </summary>
[Serializable]
internal sealed class SaddleMeshData
{
    public int format;
    [OptionalField] public int conceptRevision;
    [OptionalField] public int footAssemblies;
    public string species = "";
    public string style = "";
    public List<SaddleMeshPart> parts = new();
    [OptionalField] public string sideA = "";
    [OptionalField] public string forward = "";
    [OptionalField] public float[] cargoSocket = Array.Empty<float>();
}

/// <summary>
/// Authored saddle geometry, Classic preservation, and native restore.  Styles
/// use separate raw resource identities, atomic variant data, immutable gear
/// icons, deterministic construction binding, and nondestructive native bounds.
/// </summary>
internal static class SaddleStyles
{
    /// <summary>
    /// The same string serves as the ZDO key read by Style(ZDO, string), while ItemKey below is the
    /// item custom-data key, so the two can be changed separately.
    /// </summary>
    internal const string Key = "zf_saddle_style_v1";
    internal const string ItemKey = "zf_saddle_style_v1";
    /// <summary>
    /// Caches keyed by resource name that live for the whole process; an entry is stored only after
    /// its load succeeded, so a missing resource is retried on the next call.
    /// </summary>
    private static readonly Dictionary<string, Sprite> icons = new();
    private static readonly Dictionary<string, Texture2D> textures = new();
    private static readonly Dictionary<string, SaddleMeshData> meshes = new();

    /// <summary>
    /// Resources are looked up under the "Ellavex.Saddles." prefix in the plugin assembly; a
    /// missing one raises FileNotFoundException, an IOException that SaddleStyleRenderer.Show
    /// catches to fall back to the native visual.
    /// </summary>
    internal static byte[] Resource(string name)
    {
        using Stream stream = typeof(Plugin).Assembly.GetManifestResourceStream("Ellavex.Saddles." + name) ??
                              throw new FileNotFoundException(name);
        using MemoryStream memory = new();
        stream.CopyTo(memory);
        return memory.ToArray();
    }

    internal static Texture2D Texture(string name)
    {
        if (textures.TryGetValue(name, out Texture2D cached)) return cached;
        // The 2x2 size is a placeholder because LoadImage resizes the texture to the PNG. Names
        // ending in -normal or -mask are created as linear data, so they skip sRGB conversion,
        // while every other texture is treated as colour.
        Texture2D texture = new(2, 2, TextureFormat.RGBA32, true,
            name.EndsWith("-normal") || name.EndsWith("-mask")) { name = "ZF_" + name, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Repeat };
        // LoadImage is called through reflection with markNonReadable false, which keeps the pixel
        // data readable on the CPU after upload.
        AccessTools.Method(typeof(ImageConversion), "LoadImage", new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) })!
            .Invoke(null, new object[] { texture, Resource(name + ".png"), false });
        textures[name] = texture;
        return texture;
    }

    internal static Sprite Icon(string species, string style)
    {
        // Icon textures follow the pattern species-style-icon, for example Lox-classic-icon.png,
        // and the sprite covers the whole texture with a centred pivot at 100 pixels per unit.
        string key = species + "-" + style + "-icon";
        if (icons.TryGetValue(key, out Sprite cached)) return cached;
        Texture2D texture = Texture(key);
        return icons[key] = Sprite.Create(texture,
            new Rect(0f, 0f, texture.width, texture.height), new Vector2(.5f, .5f), 100f);
    }

    /// <summary>
    /// Only these three drop prefabs count as saddles; any other item, or a null item, gives an
    /// empty string, which Normalize treats as "not a saddle".
    /// </summary>
    internal static string Species(ItemDrop.ItemData item)
    {
        if (item?.m_dropPrefab && Utils.GetPrefabName(item.m_dropPrefab) == "Ellavex_BackCarrier")
            return "BackCarrier";
        if (item?.m_dropPrefab && Utils.GetPrefabName(item.m_dropPrefab) == "Ellavex_BjornSaddle")
            return "Bjorn";
        return item?.m_dropPrefab && Utils.GetPrefabName(item.m_dropPrefab) == "SaddleLox" ? "Lox" : "";
    }

    internal static string ItemStyle(ItemDrop.ItemData item)
    {
        // A variant inside the species' style range wins over the stored custom string; custom
        // data is used only when the variant is out of range and the stored id is supported,
        // otherwise the result is "classic".
        if (item.m_variant >= 0 && item.m_variant < StyleIds.For(Species(item)).Length)
            return StyleIds.From(item.m_variant);
        return item.m_customData.TryGetValue(ItemKey, out string key) &&
               StyleIds.Supports(Species(item), key) ? key : "classic";
    }

    /// <summary>
    /// Writes the resolved style back into both the variant index and the custom data, so later
    /// reads through either path agree; non-saddle items are left untouched.
    /// </summary>
    internal static void Normalize(ItemDrop.ItemData item)
    {
        if (Species(item).Length == 0) return;
        string style = ItemStyle(item);
        item.m_variant = StyleIds.Index(style);
        item.m_customData[ItemKey] = style;
    }

    internal static string Style(Component c)
    {
        // Without a valid network view the ZDO is null, so the species default below is used.
        ZNetView view = c.GetComponent<ZNetView>();
        return Style(view && view.IsValid() ? view.GetZDO() : null, Utils.GetPrefabName(c.gameObject));
    }

    internal static string Style(ZDO z, string species)
    {
        // Bjorn and Lox default to "classic" and every other species to "native"; a stored value
        // the species does not support also falls back to this default.
        string fallback = species == "Bjorn" || species == "Lox" ? "classic" : "native";
        string value = z?.GetString(Key, fallback) ?? fallback;
        return StyleIds.Supports(species, value) ? value : fallback;
    }

    internal static void Register(GameObject prefab, string species)
    {
        // Rewrites the shared item data of the prefab, so the change applies to every item made
        // from it.
        ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
        string[] ids = StyleIds.For(species);
        Sprite[] icons = new Sprite[ids.Length];
        // Slot 0 keeps the prefab's own icon for ridden saddles, but BackCarrier uses its embedded
        // classic icon. Later slots take their names from StyleIds.All by position, so the order
        // of ids in For(species) must match All from index 1 onward.
        icons[0] = species == "BackCarrier" ? Icon(species, "classic") : shared.m_icons[0];
        for (int i = 1; i < ids.Length; i++) icons[i] = Icon(species, StyleIds.All[i]);
        shared.m_icons = icons;
        shared.m_variants = ids.Length;
        // The visual component is added only once, even when Register runs again for the same
        // prefab.
        if (!prefab.GetComponent<SaddleItemVisual>()) prefab.AddComponent<SaddleItemVisual>().Species = species;
        Plugin.Info("SADDLE STYLES " + species + " variants=" + string.Join(",", ids.Select((id, i) => i + ":" + id)) +
                    " native crafting Style dialog enabled; original geometry/resources embedded.");
    }

    internal static GameObject Geometry(string species, string style, Transform parent, Bounds bounds, Material template)
    {
        bool carrier = BackCarrier.For(species);
        // Non-carrier classic is cloned from the native Lox saddle rather than loaded from JSON.
        if (!carrier && style == "classic") return Classic(parent);
        string assetRoot = carrier ? "BackCarrier" : species == "Lox" ? "Lox" : "Bjorn";
        if (carrier) style = BackCarrier.AssetStyle(style);
        string resource = assetRoot + "-" + style;
        // Parsed data is cached per resource before it is validated, so a file that fails the
        // schema check is not parsed again and fails the same way on every call.
        if (!meshes.TryGetValue(resource, out SaddleMeshData data))
            meshes[resource] = data = PresetJson.FromJson<SaddleMeshData>(Encoding.UTF8.GetString(Resource(resource + ".json")));
        if (data.format != 2 || data.species != assetRoot || data.style != style ||
            data.parts.Count == 0 || data.parts.Count > 128) throw new InvalidDataException("Saddle mesh schema");

        GameObject root = new("ZF_Style_" + resource, typeof(SaddleGeometryLifetime));
        root.transform.SetParent(parent, false);
        root.AddComponent<SaddlePickSurface>().Bind(resource, data);
        Bounds authored = default;
        bool first = true;
        // Parts that share a material are merged into a single mesh, so the number of renderers
        // equals the number of distinct materials, not the number of parts.
        foreach (var group in data.parts.GroupBy(p => p.material))
        {
            SaddleMeshPart part = new() { name = group.Key, material = group.Key };
            List<float> v = new(), u = new(), n = new();
            List<int> t = new();
            List<BoneWeight> weights = new();
            foreach (SaddleMeshPart source in group)
            {
                // Triangle indices of each merged part are shifted by the vertices already added.
                // For example, if the first part has 10 vertices (30 floats), index 0 of the
                // second part becomes 10.
                int offset = v.Count / 3;
                // A part must give three floats per vertex, two UV floats and three normal floats
                // per vertex, and only indices inside its own vertex range, otherwise the whole
                // style is rejected.
                if (source.vertices.Length % 3 != 0 || source.uv.Length != source.vertices.Length / 3 * 2 ||
                    source.normals.Length != source.vertices.Length ||
                    source.triangles.Any(x => x < 0 || x >= source.vertices.Length / 3))
                    throw new InvalidDataException("Authored UV/normal/index contract");
                v.AddRange(source.vertices); u.AddRange(source.uv); n.AddRange(source.normals);
                t.AddRange(source.triangles.Select(x => x + offset));
                for (int i = 0; i < source.vertices.Length / 3; i++)
                {
                    // Flex is used only when there is exactly one value per vertex and it is
                    // clamped to 0 to 0.45. A flex of 0.6 gives weight0 0.55 and weight1 0.45; the
                    // second bone is 1 for z >= 0 and 2 for negative z.
                    float w = source.flex.Length == source.vertices.Length / 3
                        ? Mathf.Clamp(source.flex[i], 0f, .45f) : 0f;
                    weights.Add(new BoneWeight{ boneIndex0 = 0, weight0 = 1f - w,
                        boneIndex1 = source.vertices[i * 3 + 2] >= 0f ? 1 : 2, weight1 = w });
                }
            }
            part.vertices = v.ToArray(); part.uv = u.ToArray(); part.normals = n.ToArray();
            part.triangles = t.ToArray();
            Vector3[] vertices = Enumerable.Range(0, part.vertices.Length / 3)
                .Select(i => new Vector3(part.vertices[i * 3], part.vertices[i * 3 + 1], part.vertices[i * 3 + 2])).ToArray();
            // Vertices are assigned before triangles because Unity rejects indices beyond the
            // current vertex count, and UVs and normals must be present before
            // RecalculateTangents.
            Mesh mesh = new() { name = "ZF_" + resource + "_" + part.name, vertices = vertices, triangles = part.triangles };
            mesh.uv = Enumerable.Range(0, vertices.Length).Select(i => new Vector2(part.uv[i * 2], part.uv[i * 2 + 1])).ToArray();
            mesh.normals = Enumerable.Range(0, vertices.Length)
                .Select(i => new Vector3(part.normals[i * 3], part.normals[i * 3 + 1], part.normals[i * 3 + 2])).ToArray();
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            mesh.boneWeights = weights.ToArray();
            // The authored box is the union of the local bounds of all material meshes, which the
            // dropped carrier uses for centring below.
            if (first) { authored = mesh.bounds; first = false; } else authored.Encapsulate(mesh.bounds);
            GameObject piece = new(carrier ? "Carrier_" + part.name : part.name,
                typeof(MeshFilter), typeof(MeshRenderer));
            piece.transform.SetParent(root.transform, false);
            piece.GetComponent<MeshFilter>().sharedMesh = mesh;
            Material material = SaddleMaterials.Create(part.material);
            piece.GetComponent<MeshRenderer>().sharedMaterial = material;
            piece.GetComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.On;
            piece.GetComponent<MeshRenderer>().receiveShadows = true;
        }
        if (carrier) BackCarrier.AddSocket(root, data.cargoSocket);
        // Only dropped items are scaled and placed here; on a mount the root stays at identity
        // until SaddleStyleRenderer.Frame positions it.
        if (parent.GetComponent<ItemDrop>())
        {
            float scale = carrier ? .24f : species == "Bjorn" ? .26f : .21f;
            root.transform.localScale = Vector3.one * scale;
            // A carrier is centred on its authored box, so with a centre of (0, 1, 0) and scale
            // 0.24 the root sits at (0, -0.24, 0). Saddles sit at the centre of the native bounds
            // instead.
            root.transform.localPosition = carrier ? -authored.center * scale : bounds.center;
        }
        Plugin.Info($"STYLE GEOMETRY 021 {species}/{style} curved lofts, authored UV/normals, material batches={data.parts.Select(p => p.material).Distinct().Count()}; no native-bounds deformation; world fit pending.");
        // Capture runs last so the lifetime component sees every piece and the pick surface
        // already created.
        root.GetComponent<SaddleGeometryLifetime>().Capture();
        return root;
    }

    internal static GameObject NativeCosmetic(MountPlacement p)
    {
        // A native carrier model reuses the classic carrier geometry instead of cloning renderers.
        if (BackCarrier.NativeModel(p.Species, p.Model))
        {
            GameObject c = BackCarrier.Geometry(p.Visual, "classic");
            c.name = "ZF_CosmeticRiderCarrier";
            return c;
        }
        GameObject root = new("ZF_CosmeticNativeSaddle", typeof(SaddleGeometryLifetime));
        root.transform.SetParent(p.Visual, false);
        PlacementPreset seat = p.CaptureNative();
        // The inverse maps world space into a frame at the native bone, shifted by the captured
        // seat minus 0.32 units up along the visual's axes. Pieces end up relative to that seat
        // point, the same 0.32 convention that Classic and Frame use.
        Matrix4x4 inverse = Matrix4x4.TRS(p.NativeBone.position +
                p.Visual.TransformVector(seat.Seat - new Vector3(0f, .32f, 0f)),
            p.Visual.rotation, p.Visual.lossyScale).inverse;
        foreach (Renderer r in p.Model.GetComponentsInChildren<Renderer>(true))
        {
            Mesh mesh = null;
            if (r is SkinnedMeshRenderer skinned)
            {
                mesh = new Mesh();
                // Baking snapshots the skinned renderer in its current pose, so the copy is frozen
                // at the moment of capture.
                skinned.BakeMesh(mesh);
            }
            else
            {
                Mesh shared = r.GetComponent<MeshFilter>()?.sharedMesh;
                if (shared) mesh = UnityEngine.Object.Instantiate(shared);
            }
            if (!mesh) continue;
            GameObject piece = new("ZF_" + r.name, typeof(MeshFilter), typeof(MeshRenderer));
            piece.transform.SetParent(root.transform, false);
            // Each piece's local transform is broken out of the renderer's world matrix seen from
            // that seat frame.
            Matrix4x4 rendererToCurrent = inverse * r.transform.localToWorldMatrix;
            piece.transform.localPosition = rendererToCurrent.MultiplyPoint3x4(Vector3.zero);
            piece.transform.localRotation = rendererToCurrent.rotation;
            piece.transform.localScale = rendererToCurrent.lossyScale;
            piece.GetComponent<MeshFilter>().sharedMesh = mesh;
            // Materials are instanced so that later changes to the cosmetic copy do not affect the
            // native renderer's shared material.
            piece.GetComponent<MeshRenderer>().sharedMaterial = UnityEngine.Object.Instantiate(r.sharedMaterial);
        }
        if (root.transform.childCount == 0)
        {
            // The root is removed before throwing, so a model with no usable meshes leaves no
            // empty child behind.
            UnityEngine.Object.Destroy(root);
            throw new InvalidOperationException("External saddle visual unavailable; select an authored Taming model");
        }
        root.GetComponent<SaddleGeometryLifetime>().Capture();
        return root;
    }

    /// <summary>
    /// Clone the readable native Lox saddle meshes into the classic style geometry.
    /// </summary>
    private static GameObject Classic(Transform parent)
    {
        // The captured data is labelled Bjorn-classic even though the meshes come from the Lox
        // prefab, so the pick surface gets the same identity as the Bjorn resource naming.
        const string species = "Bjorn";
        GameObject prefab = PrefabManager.Instance.GetPrefab("Lox");
        Tameable tameable = prefab ? prefab.GetComponent<Tameable>() : null;
        if (!tameable || !tameable.m_saddle || !tameable.m_saddle.m_attachPoint)
            throw new InvalidOperationException("Native classic saddle visual is unavailable");
        Transform visual = prefab.transform.Find("Visual") ?? prefab.transform;
        GameObject root = new("ZF_Style_classic", typeof(SaddleGeometryLifetime));
        root.transform.SetParent(parent, false);
        SaddleMeshData capture = new() { format = 2, species = species, style = "classic" };
        // The seat is the Lox saddle's attach point expressed in the Lox visual's space, the
        // origin that the cloned vertices are moved against.
        Vector3 seat = visual.InverseTransformPoint(tameable.m_saddle.m_attachPoint.position);
        foreach (Renderer renderer in tameable.m_saddle.GetComponentsInChildren<Renderer>(true))
        {
            // Skinned renderers give their shared mesh in bind pose, not a baked pose, and meshes
            // that are not CPU-readable are skipped because their vertices cannot be copied.
            Mesh shared = renderer is SkinnedMeshRenderer skinned ? skinned.sharedMesh :
                renderer.GetComponent<MeshFilter>()?.sharedMesh;
            if (!shared || !shared.isReadable) continue;
            Mesh mesh = UnityEngine.Object.Instantiate(shared);
            mesh.name = "ZF_Classic_" + renderer.name;
            // Vertices are moved from renderer space into visual space, then moved so that the
            // seat lands at (0, 0.32, 0). A vertex exactly on the attach point becomes (0, 0.32,
            // 0), which Frame later puts back on the mount's seat.
            mesh.vertices = shared.vertices.Select(v => visual.InverseTransformPoint(renderer.transform.TransformPoint(v))
                                                        - seat + new Vector3(0f, .32f, 0f)).ToArray();
            // Normals are rebuilt because the original normals belong to the renderer's own
            // orientation, not the moved vertices.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            // Every vertex is fully bound to bone 0, so the classic clone moves rigidly and does
            // not flex.
            mesh.boneWeights = Enumerable.Repeat(new BoneWeight { boneIndex0 = 0, weight0 = 1f }, mesh.vertexCount).ToArray();
            GameObject piece = new(mesh.name, typeof(MeshFilter), typeof(MeshRenderer));
            piece.transform.SetParent(root.transform, false);
            piece.GetComponent<MeshFilter>().sharedMesh = mesh;
            piece.GetComponent<MeshRenderer>().sharedMaterial =
                UnityEngine.Object.Instantiate(renderer.sharedMaterial);
            // Only positions and triangles are recorded for the pick surface; UVs and normals are
            // left out of this capture.
            capture.parts.Add(new SaddleMeshPart { name = "seat-native-" + mesh.name,
                material = "leather", vertices = mesh.vertices.SelectMany(v => new[] { v.x, v.y, v.z }).ToArray(),
                triangles = mesh.triangles });
        }
        if (capture.parts.Count == 0)
        {
            UnityEngine.Object.Destroy(root);
            throw new InvalidOperationException("Classic visual has no readable mesh; native visual retained");
        }
        root.AddComponent<SaddlePickSurface>().Bind("Bjorn-classic", capture);
        root.GetComponent<SaddleGeometryLifetime>().Capture();
        return root;
    }

    /// <summary>
    /// Returns the box around all renderers' vertices in the space of frame, and throws when
    /// nothing usable is found or the box is flat in x or z.
    /// </summary>
    internal static Bounds Bounds(Renderer[] renderers, Transform frame)
    {
        bool first = true;
        Bounds bounds = default;
        foreach (Renderer renderer in renderers)
        {
            Mesh baked = null;
            Mesh mesh = renderer is SkinnedMeshRenderer skinned
                ? skinned.sharedMesh
                : renderer.GetComponent<MeshFilter>()?.sharedMesh;
            if (renderer is SkinnedMeshRenderer sk && !sk.sharedMesh) continue;
            // Skinned renderers are baked so the box follows the current pose; the temporary mesh
            // is destroyed after its points are used.
            if (renderer is SkinnedMeshRenderer skinnedVertices)
            {
                baked = new Mesh();
                skinnedVertices.BakeMesh(baked);
                mesh = baked;
            }
            if (!mesh) continue;
            Vector3[] vertices = mesh.isReadable ? mesh.vertices : Array.Empty<Vector3>();
            // When vertices cannot be read, or are all zero, the eight corners of the mesh's own
            // bounds stand in for them.
            if (vertices.Length == 0 || vertices.All(v => v == Vector3.zero))
                vertices = SaddleGeometry.Corners(renderer is SkinnedMeshRenderer sr
                    ? sr.sharedMesh.bounds : mesh.bounds).ToArray();
            foreach (Vector3 local in vertices)
            {
                Vector3 point = frame.InverseTransformPoint(renderer.transform.TransformPoint(local));
                if (first) { bounds = new Bounds(point, Vector3.zero); first = false; }
                else bounds.Encapsulate(point);
            }
            if (baked) UnityEngine.Object.Destroy(baked);
        }
        // A box thinner than 0.00001 in x or z counts as no geometry.
        if (first || bounds.size.x < .00001f || bounds.size.z < .00001f)
            throw new InvalidOperationException("Native saddle geometry unavailable; keep original model");
        return bounds;
    }
}

/// <summary>
/// Runs one cosmetic swap per component. The native array and enabledBefore are parallel snapshots
/// taken together, current holds the style key now shown, and failedStyle with retryAt suppresses
/// retries of a failed key for 60 seconds.
/// </summary>
internal sealed class SaddleStyleRenderer : MonoBehaviour
{
    private Renderer[] native = Array.Empty<Renderer>();
    private bool[] enabledBefore = Array.Empty<bool>();
    private GameObject geometry;
    private Bounds bounds;
    private SaddleAnimationFrame animationFrame;
    private string current = "";
    private string failedStyle = "";
    private bool framed;
    private float retryAt;
    private Transform frameBone;

    internal SaddlePickSurface PickSurface
    {
        get
        {
            // The pick surface, like Cargo below, is exposed only while the geometry is active, so
            // inactive geometry that has not been framed cannot be picked.
            return geometry && geometry.activeSelf ? geometry.GetComponent<SaddlePickSurface>() : null;
        }
    }

    internal bool AuthoredGeometry => geometry;
    internal bool RigidCarrier => geometry && geometry.GetComponent<CarrierGeometry>();
    internal Transform Cargo => geometry && geometry.activeSelf
        ? geometry.GetComponent<CarrierGeometry>()?.Cargo : null;

    internal Renderer[] NativeRenderers => native;

    /// <summary>
    /// Frame newly created authored geometry once, using the placement's
    /// construction frame when it is available.
    /// </summary>
    internal void ConstructionFrame(MountPlacement placement)
    {
        // Frames only once per geometry instance, because Show and Restore clear the framed flag
        // when the geometry changes; nothing happens without a construction frame.
        if (!geometry || framed || !placement.ConstructionFrame(out Matrix4x4 reference, out Vector3 seat)) return;
        Frame(placement, reference, seat);
    }

    /// <summary>
    /// Place the geometry relative to the reference frame at the given seat.
    /// Rigid carriers keep unit scale; other styles apply the species'
    /// authored factor and gain a flex binding.
    /// </summary>
    internal void Frame(MountPlacement placement, Matrix4x4 reference, Vector3 seat)
    {
        if (!geometry) return;
        bool rigid = geometry.GetComponent<CarrierGeometry>();
        // Rigid carriers keep unit scale; other styles multiply the visual's world scale by the
        // species' authored factor.
        Vector3 factor = rigid ? Vector3.one : MountMorphology.AuthoredFactor(placement.Species);
        // The seat pose, lowered by 0.32 in visual space to match the geometry's authored origin,
        // is expressed in the reference frame. Its decomposed values are written as the local
        // transform, so they are correct when reference is the world matrix of the geometry's
        // parent.
        Matrix4x4 transform = reference.inverse * Matrix4x4.TRS(
            seat - placement.Visual.TransformVector(new Vector3(0f, .32f, 0f)),
            placement.Visual.rotation, Vector3.Scale(placement.Visual.lossyScale, factor));
        Transform frame = geometry.transform;
        frame.localPosition = transform.MultiplyPoint3x4(Vector3.zero);
        frame.localRotation = transform.rotation;
        frame.localScale = transform.lossyScale;
        animationFrame = new SaddleAnimationFrame(frame, placement.Bone, placement.Visual, reference);
        framed = true;
        // This activation is what shows geometry that Show created inactive on a mount.
        geometry.SetActive(true);
        // The flex binding receives the geometry's world matrix, that is, reference times the new
        // local transform.
        if (!geometry.GetComponent<CarrierGeometry>()) geometry.AddComponent<SaddleFlex>().Bind(placement,
            reference * transform);
        Plugin.Info($"STYLE FRAME 021 {placement.Species} frozen Classic construction frame converted to author metres, independent model/seat presets retained; local={frame.localPosition} scale={frame.localScale}; visual check required.");
    }

    /// <summary>
    /// Show exactly one registered authored geometry or one completely restored
    /// native visual.  An invalid/missing asset disables only cosmetic geometry;
    /// gameplay and native equipment remain usable.
    /// </summary>
    internal void Show(string species, string style, Transform model, Transform bone = null)
    {
        // A different frame bone invalidates the native snapshot, so everything is restored and
        // captured again against the new bone.
        if (current.Length > 0 && bone && frameBone != bone) Restore();
        frameBone = bone;
        // A model is handled as a carrier when its native model already is one, or when a carrier
        // species asks for any non-native style. The "@carrier" suffix keeps the same style name
        // apart in the two modes.
        bool carrier = BackCarrier.NativeModel(species, model) ||
                       BackCarrier.For(species) && style != "native";
        string key = style + (carrier ? "@carrier" : "");
        // Nothing is done when the key is already shown, or when it failed less than 60 seconds
        // ago.
        if (current == key || failedStyle == key && Time.realtimeSinceStartup < retryAt) return;
        // Native styles, and classic on Bjorn, Lox or dropped items, need no authored geometry;
        // only the native renderers are shown.
        bool nativeMapped = !carrier && (style == "native" ||
            style == "classic" && (species == "Bjorn" || species == "Lox" ||
                                   model.GetComponent<ItemDrop>()));
        // With no snapshot yet there is nothing to hide or restore, so the key is just recorded.
        if (nativeMapped && native.Length == 0) { current = key; return; }
        if (native.Length == 0)
        {
            // Renderers under a SaddleGeometryLifetime are the cosmetic geometry itself and are
            // left out of the native snapshot and its bounds.
            Renderer[] found = model.GetComponentsInChildren<Renderer>(true).Where(r =>
                (r is MeshRenderer || r is SkinnedMeshRenderer) && !r.GetComponentInParent<SaddleGeometryLifetime>(true)).ToArray();
            // Without renderers, current stays unchanged, so the next call tries again.
            if (found.Length == 0) return;
            bounds = SaddleStyles.Bounds(found, model);
            native = found;
            enabledBefore = native.Select(r => r.enabled).ToArray();
        }

        GameObject next;
        try
        {
            next = nativeMapped ? null : SaddleStyles.Geometry(
                carrier ? "BackCarrier" : species, style,
                model, bounds, native[0].sharedMaterial);
        }
        catch (Exception error) when (error is IOException or InvalidOperationException or SerializationException)
        {
            // Missing or malformed assets (IOException, including InvalidDataException),
            // unavailable native visuals and serializer errors all restore the native visual and
            // start the 60-second retry window.
            Restore();
            failedStyle = key;
            retryAt = Time.realtimeSinceStartup + 60f;
            MountRegistry.Diagnostic("saddle-visual-" + species + "/" + style,
                error.Message + "; native visual retained, saved equipment unchanged.");
            return;
        }
        // On a mount the new geometry stays hidden until Frame places it; dropped items were
        // already placed by Geometry.
        if (next && !model.GetComponent<ItemDrop>()) next.SetActive(false);
        if (geometry)
        {
            // The old geometry is deactivated first because Destroy takes effect only at the end
            // of the frame.
            geometry.SetActive(false);
            UnityEngine.Object.Destroy(geometry);
        }
        geometry = next;
        animationFrame = null;
        framed = false;
        // Native renderers return to their recorded states only for native-mapped styles and are
        // hidden otherwise. For example, switching from native to an authored style disables every
        // one of them.
        for (int i = 0; i < native.Length; i++)
            if (native[i]) native[i].enabled = nativeMapped && enabledBefore[i];
        current = key;
    }

    internal void AnimateNative(Transform bone, bool follow)
    {
        if (!geometry) return;
        // The bone-driven frame update runs before flex, so flex works on the updated pose.
        animationFrame?.Apply(geometry.transform, bone, follow);
        geometry.GetComponent<SaddleFlex>()?.Apply();
    }

    /// <summary>
    /// Current bone motion of the framed saddle/cargo geometry; false while
    /// it has no parent or frame.
    /// </summary>
    internal bool SeatMotion(out Matrix4x4 motion, out Quaternion turn)
    {
        motion = Matrix4x4.identity;
        turn = Quaternion.identity;
        // There is no motion while the geometry is missing, has no parent or has not been framed.
        if (!geometry || !geometry.transform.parent || animationFrame == null) return false;
        motion = animationFrame.Motion(geometry.transform, out turn);
        return true;
    }

    /// <summary>
    /// Clearing the snapshot and current makes the next Show capture the native renderers again;
    /// failedStyle is kept, so a running retry window still applies.
    /// </summary>
    internal void Restore()
    {
        if (geometry)
        {
            geometry.SetActive(false);
            UnityEngine.Object.Destroy(geometry);
        }
        geometry = null;
        animationFrame = null;
        framed = false;
        // Renderers that were destroyed in the meantime are skipped; the rest get back the enabled
        // state recorded at snapshot time.
        for (int i = 0; i < native.Length; i++) if (native[i]) native[i].enabled = enabledBefore[i];
        native = Array.Empty<Renderer>();
        enabledBefore = Array.Empty<bool>();
        current = "";
    }

    /// <summary>
    /// Disabling or destroying the component always brings the native visual back.
    /// </summary>
    private void OnDisable() { Restore(); }
    private void OnDestroy() { Restore(); }
}
