/*
 * Computes where a saddle and its rider seat sit on a species' body. Stored fits come from an
 * embedded JSON resource read once, on first use. ReferenceFit picks a support bone with Joint and
 * uses a stored fit for the species and style when the live body size matches the recorded one.
 * Otherwise, for supplied species, it derives the seat from mesh vertices around that bone or from
 * the mount rule. Upright species get ClearBack, which pushes the seat out past the back surface.
 * Build passes a found preset through the mount's DorsalFit, and null means no usable placement.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using UnityEngine;
using Ellavex.Factory;

namespace RenteNo;

internal static class SpeciesSaddleFit
{
    /// <summary>
    /// Lazy makes the resource be read and parsed only once, on the first access to Value.
    /// </summary>
    private static readonly Lazy<Fit[]> fits = new(() =>
    {
        using Stream stream = typeof(SpeciesSaddleFit).Assembly.GetManifestResourceStream(
            "Ellavex.Factory.Species.json");
        using StreamReader reader = new(stream);
        return PresetJson.FromJson<Fit[]>(reader.ReadToEnd());
    });

    [DataContract]
    private sealed class Fit
    {
        [DataMember] public string species = "", style = "", anchor = "";
        [DataMember] public string seatAnchor = "";
        [DataMember] public float[] position, rotation, scale, seat, seatRotation, reference;
    }

    /// <summary>
    /// The array must hold at least three elements.
    /// </summary>
    private static Vector3 Vec(float[] v) => new(v[0], v[1], v[2]);

    private static Transform Neutral(Transform visual, string path, Transform original) =>
        path switch { "" => original, "@visual" => visual, _ => visual.Find(path) };

    internal static Transform Joint(GameObject prefab, Transform visual, Transform original)
    {
        // The skinned mesh with the most vertices is taken as the body mesh.
        SkinnedMeshRenderer dominant = visual.GetComponentsInChildren<SkinnedMeshRenderer>(true)
            .Where(s => s.sharedMesh && s.bones.Length > 0)
            .OrderByDescending(s => s.sharedMesh.vertexCount).FirstOrDefault();
        if (!dominant) return original;
        Transform[] bones = dominant.bones.Where(t => t && t != visual && t.IsChildOf(visual)).ToArray();
        // The earliest name in the list wins: serpents prefer head, then neck, then main, and
        // others prefer chest, then spine segments from upper to lower, then body or hips.
        string[] role = prefab.name == "Serpent" || prefab.name == "BonemawSerpent"
            ? new[] { "head", "neck", "main" }
            : new[] { "chest", "spine2", "spine02", "spine002", "upperchest", "thorax",
                "spine3", "spine03", "spine003", "spine1", "spine01", "spine001",
                "body", "spine", "abdomen", "hips", "pelvis", "main" };
        int best = role.Length;
        Transform result = original;
        foreach (Transform t in bones)
        {
            string r = t.name;
            // Bone names are normalized: text up to the last ':' or '|' is dropped, underscores,
            // spaces and dots are removed, and the result is lowercased, so "Armature|Spine_02"
            // becomes "spine02" and "Bip001 Spine1" becomes "spine1".
            r = r.Substring(Math.Max(r.LastIndexOf(':'), r.LastIndexOf('|')) + 1).Replace("_", "")
                .Replace(" ", "").Replace(".", "").ToLowerInvariant();
            if (r.StartsWith("bip001", StringComparison.Ordinal)) r = r.Substring(6);
            int index = Array.IndexOf(role, r);
            // On equal rank the first bone found is kept, and if no name matches the original
            // transform is returned.
            if (index >= 0 && index < best) { best = index; result = t; }
        }
        return result;
    }

    private static void ClearBack(GameObject prefab, Transform visual, Transform joint,
        PlacementPreset p)
    {
        Transform creature = prefab.transform;
        // The seat is converted into the creature root's local space so it can be compared with
        // the vertex positions.
        Vector3 seat = creature.InverseTransformPoint(joint.position + visual.TransformVector(p.Seat));
        CapsuleCollider body = prefab.GetComponent<CapsuleCollider>();
        // Without a capsule, the preset's reference size supplies width and length.
        float width = body ? body.radius * 2f : p.Reference.x;
        float length = body ? body.height : p.Reference.y;
        List<float> samples = new();
        SkinnedMeshRenderer dominant = visual.GetComponentsInChildren<SkinnedMeshRenderer>(true)
            .Where(s => s.sharedMesh && s.sharedMesh.isReadable && Array.IndexOf(s.bones, joint) >= 0)
            .OrderByDescending(s => s.sharedMesh.vertexCount).FirstOrDefault();
        if (dominant != null)
        {
            Mesh m = dominant.sharedMesh; Vector3[] v = m.vertices; BoneWeight[] w = m.boneWeights;
            Transform[] bones = dominant.bones; Matrix4x4[] bind = m.bindposes;
            for (int i = 0; i < Math.Min(v.Length, w.Length); i++)
            {
                int b = w[i].boneIndex0;
                if (b >= bones.Length || b >= bind.Length || !bones[b]) continue;
                Vector3 p0 = creature.InverseTransformPoint(bones[b].TransformPoint(bind[b].MultiplyPoint3x4(v[i])));
                // Only vertices inside a narrow window around the seat count, for example ±0.22 m
                // across and ±0.18 m along for a body 1 m wide and 2 m long.
                if (!SaddleGeometry.Finite(p0) || Mathf.Abs(p0.x - seat.x) >= Mathf.Max(0.14f, width * 0.22f) ||
                    Mathf.Abs(p0.y - seat.y) >= Mathf.Max(0.15f, length * 0.09f)) continue;
                samples.Add(p0.z);
            }
        }
        float crest;
        if (samples.Count >= 5)
        {
            samples.Sort();
            // Index (n-1)/14 takes a low percentile of z, the side the upright back faces; with 29
            // samples it is index 2.
            crest = samples[(samples.Count - 1) / 14];
        }
        else if (body) crest = creature.InverseTransformPoint(
            body.transform.TransformPoint(body.center)).z - width * 0.5f;
        else return;
        // The seat must end at least 0.28 behind the crest: with a seat z of 0.1 and crest 0 the
        // pull is 0.38, and seat and saddle both move back by that amount.
        float pull = seat.z - (crest - 0.28f);
        if (pull <= 0f) return;
        Vector3 local = visual.InverseTransformVector(creature.TransformVector(Vector3.back * pull));
        p.Seat += local; p.Position += local;
    }

    internal static PlacementPreset Build(MountPlacement mount, string style, bool includeNative = false)
    {
        PlacementPreset result = ReferenceFit(mount, style, includeNative);
        // DorsalFit only refines an existing result, so a null reference fit stays null.
        return result == null || mount.DorsalFit == null ? result : mount.DorsalFit.Fit(mount, result);
    }

    internal static PlacementPreset ReferenceFit(MountPlacement mount, string style, bool includeNative = false)
    {
        string species = mount.Species;
        bool supplied = AutomaticSaddles.IsSupplied(species) || StandaloneMounts.UsesDefaultRig(species);
        // Besides supplied species, only Bjorn when this mod owns mounts, and the native Asksvin
        // style when requested, are considered.
        if (!supplied && !(species == "Bjorn" && MountRegistry.OwnMount) &&
            !(includeNative && species == "Asksvin" && style == "native")) return null;
        GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(species) : null;
        if (!prefab) return null;
        Transform visual = prefab.transform.Find("Visual");
        if (!visual) return null;
        string selectedPath = MountMorphology.Path(mount.Visual, mount.NativeBone);
        Transform source = selectedPath == "" ? visual : visual.Find(selectedPath);
        if (!source) return null;
        Transform vertebra = Joint(prefab, visual, source);
        Fit fit = fits.Value.FirstOrDefault(f => f.species == species && f.style == style);
        // When there is no exact style, a supplied species falls back to any stored fit, allowing
        // the native one only for upright species.
        if (fit == null && supplied)
            fit = fits.Value.FirstOrDefault(f => f.species == species &&
                (f.style != "native" || AutomaticSaddles.Upright(species)));
        if (!vertebra || (!supplied && fit == null)) return null;
        string support = MountMorphology.Path(visual, vertebra);
        if (!mount.Resolve(support)) return null;
        Quaternion liveOffset = Quaternion.Inverse(visual.rotation) * prefab.transform.rotation;
        PlacementPreset result = new()
        {
            Enabled = true, Style = style, Anchor = support, SeatAnchor = support,
            Reference = MountMorphology.Reference(prefab)
        };
        if (fit != null)
        {
            Transform anchor = Neutral(visual, fit.anchor, source);
            Transform seatAnchor = Neutral(visual, fit.seatAnchor, source);
            Vector3 expectedReference = Vec(fit.reference);
            // The stored fit applies only if the live reference is within about 10% of the
            // recorded size: for a reference of length 2 the squared tolerance is 0.04, a distance
            // under 0.2.
            if (anchor && seatAnchor && (expectedReference - result.Reference).sqrMagnitude <
                    Mathf.Max(0.0001f, result.Reference.sqrMagnitude * 0.01f))
            {
                // Stored offsets are relative to their anchors, so the anchor-to-vertebra offset
                // rebases them onto the chosen support bone.
                result.Position = Vec(fit.position) + visual.InverseTransformVector(anchor.position - vertebra.position);
                result.Seat = Vec(fit.seat) + visual.InverseTransformVector(seatAnchor.position - vertebra.position);
                result.Rotation = Vec(fit.rotation);
                result.SeatRotation = Vec(fit.seatRotation);
                result.Scale = Vec(fit.scale);
                // If the stored seat's forward direction is off from the live creature forward by
                // more than about 75° (cosine 0.25), the live orientation is used instead.
                if (Vector3.Dot(Quaternion.Euler(result.SeatRotation) * Vector3.forward,
                        liveOffset * Vector3.forward) < 0.25f) result.SeatRotation = liveOffset.eulerAngles;
                if (supplied && AutomaticSaddles.Upright(species))
                    ClearBack(prefab, visual, vertebra, result);
                // A stored fit that fails validation or rider safety falls through to the derived
                // placement.
                if (result.Normalize().Valid() && mount.RiderSafe(result)) return result;
            }
        }
        if (!supplied) return null;
        Transform root = prefab.transform;
        bool upright = AutomaticSaddles.Upright(species);
        Vector3 creaturePivot = root.InverseTransformPoint(vertebra.position);
        // For upright species the back faces the creature's local -z, so heights are measured
        // along that direction.
        Vector3 up = upright ? Vector3.back : Vector3.up;
        List<float> heights = new();
        SkinnedMeshRenderer mesh = visual.GetComponentsInChildren<SkinnedMeshRenderer>(true)
            .Where(s => s.sharedMesh && s.sharedMesh.isReadable)
            .OrderByDescending(s => s.sharedMesh.vertexCount).FirstOrDefault();
        if (mesh)
        {
            Mesh m0 = mesh.sharedMesh; BoneWeight[] w = m0.boneWeights; Transform[] bones = mesh.bones;
            Vector3[] verts = m0.vertices; Matrix4x4[] b0 = m0.bindposes;
            for (int i = 0; i < Math.Min(w.Length, verts.Length); i++)
            {
                int a = w[i].boneIndex0;
                if (a >= bones.Length || a >= b0.Length || !bones[a]) continue;
                // Only vertices whose main weight is on the support bone, its child or its parent
                // are sampled.
                if (bones[a] != vertebra && bones[a].parent != vertebra && vertebra.parent != bones[a])
                    continue;
                Vector3 p0 = root.InverseTransformPoint(bones[a].TransformPoint(b0[a].MultiplyPoint3x4(verts[i]))) - creaturePivot;
                if (!SaddleGeometry.Finite(p0)) continue;
                float up0 = Vector3.Dot(p0, up);
                // The sample keeps vertices above the pivot and inside a box about 23% of the
                // width across and 20% of the length along, with minimum sizes.
                if (up0 <= 0f || Mathf.Abs(p0.x) >= Mathf.Max(0.15f, result.Reference.x * 0.23f) ||
                    Mathf.Abs(upright ? p0.y : p0.z) >= Mathf.Max(0.18f, (upright ? result.Reference.y : result.Reference.z) * 0.2f))
                    continue;
                heights.Add(up0);
            }
        }
        heights.Sort();
        if (heights.Count < 5)
        {
            // With fewer than five samples, the seat and saddle come from the species' MountRule,
            // or there is no result without a rule.
            if (!MountUpSetup.customMounts.TryGetValue(species, out MountRule rule)) return null;
            result.Seat = visual.InverseTransformVector(
                source.TransformPoint(rule.mountPoint + MountUpSetup.Adjustment) - vertebra.position);
            result.Position = visual.InverseTransformVector(source.TransformPoint(rule.saddlePos) - vertebra.position);
        }
        else
        {
            // The saddle sits at the 90th-percentile height, for example index 18 of 21 samples,
            // which ignores a few outlying spikes.
            Vector3 valid = creaturePivot + up * heights[(heights.Count - 1) * 9 / 10];
            result.Position = visual.InverseTransformVector(root.TransformPoint(valid) - vertebra.position);
            result.Seat = result.Position + visual.InverseTransformVector(root.TransformVector(upright
                ? new Vector3(0f, 0.32f, -0.1f) : new Vector3(0f, 0.32f, 0f)));
        }
        // Both rotations follow the creature's live orientation relative to Visual.
        result.SeatRotation = liveOffset.eulerAngles; result.Rotation = result.SeatRotation;
        if (upright) ClearBack(prefab, visual, vertebra, result);
        return result.Normalize().Valid() && mount.RiderSafe(result) ? result : null;
    }
}
