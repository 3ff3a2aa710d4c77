/*
 * Builds and poses pannier or dorsal-pack meshes on a mount. Static helpers read mesh JSON from
 * embedded resources once per asset name, merge the pieces by material and side, and cache the
 * resulting meshes; Build turns a cached set into child renderers under a group object. An
 * instance owns one root object, which is rebuilt only when the carrier transform, the
 * configuration key, or the enabled or spacing pack options change, and is otherwise only re-posed
 * on each ShowPlacement call. Clear retires the root and resets the stored key, so the next call
 * rebuilds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace RenteNo
{
    internal sealed class MountPackVisual
    {
        private GameObject root;
        private Transform model;
        private string configuration = "";
        /// <summary>
        /// Copy of the options used at the last rebuild; only its enabled and spacing values are
        /// compared to decide on a rebuild.
        /// </summary>
        private PackPlacement configuredPacks;
        /// <summary>
        /// Anchor rest rotation captured at rebuild; its inverse is applied to the carrier rotation
        /// when posing the root.
        /// </summary>
        private Quaternion rest;
        /// <summary>
        /// Cache of built parts keyed by asset name, shared by all instances and filled lazily by
        /// ReadParts.
        /// </summary>
        private static readonly Dictionary<string, Part[]> meshes = new Dictionary<string, Part[]>();
        /// <summary>
        /// For these styles the first pair is skipped unless the pack is a backpack, cosmetic, or
        /// placed through enabled options.
        /// </summary>
        private static readonly HashSet<string> AlreadyPacked = new HashSet<string> { "hunter", "expedition", "nomade", "caravane" };

        private static Part[] Parts(string species)
        {
            // Every species other than Lox, Asksvin and Moose falls back to the Bjorn asset, so
            // "Wolf" reads "Bjorn-mount-packs".
            species = species == "Lox" || species == "Asksvin" || species == "Moose" ? species : "Bjorn";
            return ReadParts(species + "-mount-packs", false);
        }

        private static Part[] ReadParts(string asset, bool dorsal)
        {
            if (meshes.TryGetValue(asset, out Part[] visual)) return visual;
            // A missing resource throws FileNotFoundException before anything is cached, so the
            // next call tries again.
            using (Stream stream = typeof(Plugin).Assembly.GetManifestResourceStream("Ellavex.Saddles." + asset + ".json") ??
                   throw new FileNotFoundException("Own cargo mesh unavailable"))
            using (StreamReader reader = new StreamReader(stream))
            {
                SaddleMeshData data = PresetJson.FromJson<SaddleMeshData>(reader.ReadToEnd());
                List<Part> parts = new List<Part>();
                // Pieces group by material plus side: dorsal packs use side 0, otherwise the mean
                // of each piece's x coordinates (every third float) picks 1 when at least 0 and -1
                // when below; x values -0.3 and -0.1 average -0.2 and give "mat|-1", while an
                // empty piece averages 0 and gives 1.
                foreach (IGrouping<string, SaddleMeshPart> group in data.parts.GroupBy(p => p.material + "|" +
                    (dorsal ? "0" : (((p.vertices.Where((v, i) => i % 3 == 0).DefaultIfEmpty(0f).Average()) >= 0f ? "1" : "-1")))))
                {
                    List<Vector3> vertices = new List<Vector3>(), normals = new List<Vector3>();
                    List<Vector2> uv = new List<Vector2>();
                    List<int> triangles = new List<int>();
                    foreach (SaddleMeshPart piece in group)
                    {
                        // Triangle indices of each piece are rebased by the vertex count already
                        // merged; after a piece with 8 vertices, the next piece's index 0 becomes
                        // 8.
                        int offset = vertices.Count;
                        // Requires normals to hold three floats and uv two floats per vertex, or
                        // the indexing throws.
                        for (int i = 0; i < piece.vertices.Length / 3; i++)
                        {
                            vertices.Add(new Vector3(piece.vertices[i * 3], piece.vertices[i * 3 + 1], piece.vertices[i * 3 + 2]));
                            normals.Add(new Vector3(piece.normals[i * 3], piece.normals[i * 3 + 1], piece.normals[i * 3 + 2]));
                            uv.Add(new Vector2(piece.uv[i * 2], piece.uv[i * 2 + 1]));
                        }
                        triangles.AddRange(piece.triangles.Select(t => t + offset));
                    }
                    Mesh mesh = new Mesh { name = (dorsal ? "ZF_DorsalPack_" : "ZF_Panniers_") + asset + "_" + group.Key, vertices = vertices.ToArray(),
                        normals = normals.ToArray(), uv = uv.ToArray(), triangles = triangles.ToArray() };
                    // Tangents are computed after normals and uv are assigned because they depend
                    // on both.
                    mesh.RecalculateTangents();
                    mesh.RecalculateBounds();
                    // Side is parsed back from the text after the bar in the group key.
                    parts.Add(new Part { Mesh = mesh, Material = SaddleMaterials.Create(group.First().material),
                        Side = int.Parse(group.Key.Split('|')[1]) });
                }
                // An asset with no parts throws and is not cached.
                if (parts.Count == 0) throw new InvalidDataException("Own pannier parts missing");
                meshes[asset] = parts.ToArray();
                return meshes[asset];
            }
        }

        internal static bool Backpack(MountPlacement p)
        {
            // A mount counts as a backpack carrier if either its model or its species qualifies.
            return BackCarrier.NativeModel(p.Species, p.Model) || BackCarrier.For(p.Species);
        }

        private static GameObject Build(Transform parent, string species, float spacing = 0f, bool backpack = false,
            string style = "classic")
        {
            GameObject group = new GameObject("ZF_StoragePanniers");
            group.transform.SetParent(parent, false);
            Part[] parts = backpack ? ReadParts("BackCarrier-pack-" + BackCarrier.AssetStyle(style), true) : Parts(species);
            foreach (Part part in parts)
            {
                GameObject child = new GameObject(part.Mesh.name, typeof(MeshFilter), typeof(MeshRenderer));
                child.transform.SetParent(group.transform, false);
                // Pieces are pushed apart along x by spacing times side; with spacing 0.1, side -1
                // lands at x = -0.1, and dorsal parts (side 0) stay centered.
                child.transform.localPosition = Vector3.right * spacing * part.Side;
                child.GetComponent<MeshFilter>().sharedMesh = part.Mesh;
                MeshRenderer renderer = child.GetComponent<MeshRenderer>();
                renderer.sharedMaterial = part.Material;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                renderer.receiveShadows = true;
            }
            return group;
        }

        internal static void ItemModel(Transform parent)
        {
            GameObject group = Build(parent, "Bjorn");
            // Bounds start from the first part's bounds so the local origin is not pulled into the
            // union.
            Bounds bounds = Parts("Bjorn")[0].Mesh.bounds;
            foreach (Part part in Parts("Bjorn")) bounds.Encapsulate(part.Mesh.bounds);
            group.transform.localScale = Vector3.one * 0.45f;
            // Shrinks the combined mesh to 0.45 and centers it on the parent; a bounds center of
            // (0,1,0) gives a position of (0,-0.45,0).
            group.transform.localPosition = -bounds.center * 0.45f;
        }

        private static Vector3 AutomaticOffset(string species)
        {
            // Offset from the seat in the visual's local space, moved forward only for Asksvin and
            // Moose.
            return new Vector3(0f, -0.32f, species == "Asksvin" ? 0.95f : species == "Moose" ? 0.25f : 0f);
        }

        internal static PackPlacement AutomaticPlacement(MountPlacement p)
        {
            Transform cargo = Backpack(p) ? BackCarrier.Cargo(p.Model) : null;
            if (cargo)
            {
                // Position of the cargo relative to the native bone, in the visual's local axes,
                // matching how ShowPlacement reapplies option offsets.
                Vector3 position = p.Visual.InverseTransformVector(cargo.position - p.NativeBone.position);
                // Rotation relative to the bone with the default anchor rest removed, the inverse
                // of the pose ShowPlacement builds from options.
                Quaternion rotation = Quaternion.Inverse(p.NativeBone.rotation * Quaternion.Inverse(p.AnchorRest(""))) * cargo.rotation;
                Vector3 euler = rotation.eulerAngles;
                Vector3 ratio = MountPlacement.Ratio(cargo.lossyScale, p.Visual.lossyScale);
                // DeltaAngle maps Euler angles into -180..180, so 350 becomes -10.
                return new PackPlacement { enabled = true, position = new[] { position.x, position.y, position.z },
                    rotation = new[] { Mathf.DeltaAngle(0f, euler.x), Mathf.DeltaAngle(0f, euler.y), Mathf.DeltaAngle(0f, euler.z) },
                    scale = new[] { ratio.x, ratio.y, ratio.z } };
            }
            // Without a cargo bone, the position falls back to the seat plus the same automatic
            // offset ShowPlacement uses.
            Vector3 local = p.Visual.InverseTransformVector(p.Seat.position - p.NativeBone.position) +
                (Backpack(p) ? new Vector3(0f, 0.5f, -0.35f) : AutomaticOffset(p.Species));
            return new PackPlacement { enabled = true, position = new[] { local.x, local.y, local.z } };
        }

        internal static GameObject Cosmetic(Transform parent, string species, float spacing)
        {
            return Build(parent, species, spacing);
        }

        internal void Show(MountPackStorage storage)
        {
            MountPlacement placement = MountPlacement.Bind(storage.Animal);
            // An unsaddled or unbound animal clears the visual; missing pack options fall back to
            // a default PackPlacement.
            if (!storage.Saddled || !placement || !placement.Ready()) { Clear(); return; }
            ShowPlacement(placement, placement.Effective?.Packs ?? new PackPlacement(), storage.PairCount, false);
        }

        internal void ShowPlacement(MountPlacement p, PackPlacement options, int pairs, bool cosmetic,
            Transform cosmeticModel = null, string cosmeticStyle = null)
        {
            // Only one or two pairs are supported; any other count clears.
            if (!p || !p.Ready() || pairs < 1 || pairs > 2) { Clear(); return; }
            string style = cosmeticStyle ?? p.Style;
            bool backpack = Backpack(p), bakedInMesh = backpack || cosmetic || options.enabled;
            // With style "hunter", options disabled and no backpack, already is 1: one pair
            // clears, two pairs build only index 1.
            int already = !bakedInMesh && AlreadyPacked.Contains(style) ? 1 : 0;
            if (pairs <= already) { Clear(); return; }
            // A cargo bone is used only for backpacks in automatic placement, taken from the
            // cosmetic model when one is given.
            Transform cargo = backpack && !options.enabled ? BackCarrier.Cargo(cosmeticModel ? cosmeticModel : p.Model) : null;
            Transform carrier = !options.enabled ? (cargo ? cargo : p.NativeBone) : p.Resolve(options.anchor);
            if (!carrier) { Clear(); return; }
            // Position, rotation and scale options are left out of the key because they are
            // reapplied on every call.
            string key = p.Species + "/" + style + "/" + pairs + "/" + cosmetic + "/" + backpack;
            if (!root || model != carrier || configuration != key || configuredPacks == null ||
                configuredPacks.enabled != options.enabled || configuredPacks.spacing != options.spacing)
            {
                Clear();
                root = new GameObject(cosmetic ? "ZF_CosmeticPanniers" : "ZF_StoragePanniers");
                root.transform.SetParent(carrier, false);
                // A backpack builds at most one group whatever the pair count.
                for (int index = already; index < (backpack ? Math.Min(pairs, 1) : pairs); index++)
                {
                    GameObject part = Build(root.transform, p.Species, options.enabled ? options.spacing : 0f, backpack, style);
                    part.name = backpack ? "ZF_DorsalBackpack" : "ZF_StoragePair_" + (index + 1);
                    if (backpack && pairs == 2) part.transform.localScale = new Vector3(1.04f, 1.12f, 1.10f);
                    // The second pair sits behind the first and is drawn at 90 percent size.
                    if (index > 0) { part.transform.localPosition = new Vector3(0f, 0.025f, -0.48f); part.transform.localScale = Vector3.one * 0.9f; }
                }
                model = carrier; configuration = key; configuredPacks = options.Copy(); rest = p.AnchorRest(options.enabled ? options.anchor : "");
            }
            Vector3 scale = carrier.lossyScale;
            // A near-zero carrier scale clears instead of deriving a local scale against it.
            if (Mathf.Abs(scale.x) < 0.00001f || Mathf.Abs(scale.y) < 0.00001f || Mathf.Abs(scale.z) < 0.00001f)
            {
                Clear();
                return;
            }
            // On a cargo bone the root simply copies the bone's transform.
            if (cargo)
            {
                root.transform.localPosition = Vector3.zero; root.transform.localRotation = Quaternion.identity; root.transform.localScale = Vector3.one;
                return;
            }
            Vector3 offset = options.enabled ? new Vector3(options.position[0], options.position[1], options.position[2])
                : (backpack ? new Vector3(0f, 0.5f, -0.35f) : AutomaticOffset(p.Species));
            // Option offsets start from the carrier, automatic ones from the seat, both in the
            // visual's local axes.
            root.transform.position = (options.enabled ? carrier.position : p.Seat.position) + p.Visual.TransformVector(offset);
            root.transform.rotation = carrier.rotation * Quaternion.Inverse(rest) *
                (options.enabled ? Quaternion.Euler(options.rotation[0], options.rotation[1], options.rotation[2]) : Quaternion.identity);
            Vector3 factor = backpack ? Vector3.one : MountMorphology.PannierFactor(p.Species);
            if (options.enabled) factor = Vector3.Scale(factor, new Vector3(options.scale[0], options.scale[1], options.scale[2]));
            // The target world scale (visual scale times factor) and the carrier's world scale are
            // passed to Ratio to get the local scale.
            root.transform.localScale = MountPlacement.Ratio(Vector3.Scale(p.Visual.lossyScale, factor), scale);
        }

        internal void Clear()
        {
            if (root)
            {
                // Destroy is deferred to the end of the frame, so the root is renamed and
                // deactivated to keep it from showing until then.
                root.name = "ZF_StoragePanniers_Retired";
                root.SetActive(false);
                UnityEngine.Object.Destroy(root);
            }
            // Emptying the configuration forces the next ShowPlacement to rebuild.
            root = null; model = null; configuration = ""; configuredPacks = null;
        }

        /// <summary>
        /// One merged mesh with its material and side (-1, 0 or 1), used to offset it by spacing.
        /// </summary>
        private sealed class Part
        {
            internal Mesh Mesh;
            internal Material Material;
            internal int Side;
        }
    }
}
