/*
 * Recolours an Asksvin character's body materials to match a coat variant, and can undo the
 * change. Refresh finds the skinned renderers whose materials use one of two body textures, clones
 * those materials, swaps in a repainted texture and turns off hue, glow and emission settings.
 * Restore puts the captured original arrays back and destroys the clones. Paint bakes the current
 * mesh pose and rasterises its triangles into UV space to build a height mask per texel. It then
 * recolours the texture, darkening the upper parts. Painted textures are cached statically across
 * instances by mesh, texture and variant.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace RenteNo;

internal sealed class AsksvinAppearance : MonoBehaviour
{
    /// <summary>
    /// Static cache shared by every instance, keyed "meshId:textureId:variant". Restore does not
    /// destroy these textures, so they stay reusable after the component that painted them is gone.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> textures = new();
    private readonly List<Entry> entries = new();
    /// <summary>
    /// Material clones created by this component; Restore destroys them, but not the cached
    /// textures they point to.
    /// </summary>
    private readonly List<Material> owned = new();
    /// <summary>
    /// Last variant applied successfully, and last variant that threw. Refresh returns early for
    /// either, so a failing variant is not retried while it remains the recorded failure.
    /// </summary>
    private int applied;
    private int failed;

    private static bool BodyTexture(Texture texture)
    {
        return texture && (texture.name == "asksvin_d" || texture.name == "asksvincub_d");
    }

    internal static AsksvinAppearance Bind(Character c)
    {
        return c.GetComponent<AsksvinAppearance>() ?? c.gameObject.AddComponent<AsksvinAppearance>();
    }

    internal void Refresh(int variant)
    {
        // Skips invalid variants, repeats of the current one, and runs with a Null graphics
        // device, where there is no GPU to blit or read pixels.
        if (!AsksvinCoats.Valid(variant) || applied == variant || failed == variant ||
            SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
        try
        {
            // Renderers are collected once, on first use, including inactive children; their
            // shared material arrays at that moment become the originals.
            if (entries.Count == 0)
                foreach (var r in GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(r =>
                             r.sharedMesh && r.sharedMaterials.Any(m => m && BodyTexture(m.mainTexture))))
                    entries.Add(new Entry { Renderer = r, Original = r.sharedMaterials });
            if (entries.Count == 0) return;
            // Undoes the previous variant first, so clones are made from the originals rather than
            // from earlier clones.
            Restore();
            foreach (var e in entries)
            {
                if (!e.Renderer) continue;
                // Clones every slot and keeps null slots null, so Assigned lines up index by index
                // with Original.
                e.Assigned = e.Original.Select(m => m ? new Material(m) { name = $"ZF_Asksvin_{variant}_{m.name}" } : null)
                    .ToArray();
                foreach (var m in e.Assigned)
                {
                    if (!m) continue;
                    owned.Add(m);
                    // Variant 1 keeps the stock texture but still gets the property resets below.
                    if (variant != 1 && BodyTexture(m.mainTexture))
                    {
                        var key = e.Renderer.sharedMesh.GetInstanceID() + ":" + m.mainTexture.GetInstanceID() + ":" + variant;
                        if (!textures.TryGetValue(key, out var painted))
                            textures[key] = painted = Paint(m.mainTexture, e.Renderer, variant);
                        m.mainTexture = painted;
                    }

                    // Zeroes these properties where the shader has them and turns emission off, so
                    // the shader's own tint and glow do not shift the painted colours.
                    foreach (var p in new[] { "_Hue", "_Saturation", "_Value", "_NoiseGlowEnabled" })
                        if (m.HasProperty(p)) m.SetFloat(p, 0);
                    if (m.HasProperty("_EmissionMap")) m.SetTexture("_EmissionMap", null);
                    if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
                    m.DisableKeyword("_EMISSION");
                }

                e.Renderer.sharedMaterials = e.Assigned;
            }

            applied = variant;
        }
        catch (Exception error)
        {
            Restore();
            // Any exception reverts to the native materials and records the variant, so later
            // Refresh calls for it return at once.
            failed = variant;
            Plugin.Error("Asksvin appearance refused; native visuals retained: " + error);
        }
    }

    private void Restore()
    {
        foreach (var e in entries)
            if (e.Renderer && e.Assigned.Length > 0 && e.Renderer.sharedMaterials.SequenceEqual(e.Assigned))
                e.Renderer.sharedMaterials = e.Original;
        foreach (var m in owned)
            if (m) Destroy(m);
        owned.Clear();
    }

    private void OnDestroy() => Restore();

    /// <summary>
    /// Returns a new mipmapped texture that the caller owns; if anything throws, the texture is
    /// destroyed and the exception is rethrown.
    /// </summary>
    internal static Texture2D Paint(Texture source, SkinnedMeshRenderer renderer, int variant)
    {
        var oldTarget = RenderTexture.active;
        var temp = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32,
            RenderTextureReadWrite.sRGB);
        var target = new Texture2D(source.width, source.height, TextureFormat.RGBA32, true, false)
            { name = "ZF_Asksvin_coat_" + variant };
        target.filterMode = source.filterMode;
        target.wrapMode = source.wrapMode;
        try
        {
            // ReadPixels reads from the active render target, so the source is first blitted into
            // a temporary sRGB one; the previous active target is restored in finally.
            Graphics.Blit(source, temp);
            RenderTexture.active = temp;
            target.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0);
            target.Apply();
        }
        finally
        {
            RenderTexture.active = oldTarget;
            RenderTexture.ReleaseTemporary(temp);
        }

        var baked = new Mesh();
        try
        {
            renderer.BakeMesh(baked, false);
            var uvs = baked.uv;
            var vertices = baked.vertices;
            var triangles = baked.GetTriangles(0);
            // Heights are vertex positions projected onto the owning Character's up axis,
            // expressed in the renderer's local space; without a Character, world up is used.
            var up = renderer.transform.InverseTransformDirection(transformUp(renderer)).normalized;
            var heights = vertices.Select(v => Vector3.Dot(v, up)).ToArray();
            var minHeight = heights.Min();
            // Clamped to at least 0.001 so a flat mesh does not cause a division by zero when
            // heights are normalised.
            var height = Mathf.Max(0.001f, heights.Max() - minHeight);
            var width = source.width;
            var rows = source.height;
            var mask = new float[width * rows];
            var covered = mask.Select(v => false).ToArray();
            float Cross(Vector2 a, Vector2 b) => a.x * b.y - a.y * b.x;
            for (var t = 0; t < triangles.Length; t += 3)
            {
                var a = triangles[t];
                var b = triangles[t + 1];
                var c = triangles[t + 2];
                var pa = uvs[a];
                var pb = uvs[b];
                var pc = uvs[c];
                var denominator = Cross(pb - pa, pc - pa);
                // Skips triangles with near-zero UV area, where the barycentric division would
                // blow up.
                if (Mathf.Abs(denominator) < 0.0000000001f) continue;
                // Texel bounding box, padded by one and clamped to the texture. For example, u
                // from 0.10 to 0.20 on a 512-wide texture gives columns 50 to 104.
                var left = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(pa.x, pb.x, pc.x) * width) - 1, 0, width - 1);
                var right = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(pa.x, pb.x, pc.x) * width) + 1, 0, width - 1);
                var lowV = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(pa.y, pb.y, pc.y) * rows) - 1, 0, rows - 1);
                var topV = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(pa.y, pb.y, pc.y) * rows) + 1, 0, rows - 1);
                for (var y = lowV; y <= topV; y++)
                for (var x = left; x <= right; x++)
                {
                    var p = new Vector2((x + .5f) / width, (y + .5f) / rows);
                    var l1 = Cross(pb - p, pc - p) / denominator;
                    var l2 = Cross(pc - p, pa - p) / denominator;
                    var l3 = 1 - l1 - l2;
                    // Accepts texel centres slightly outside the triangle (any weight down to
                    // -0.04) so seams get no gaps. The mask is the barycentric blend of vertex
                    // heights mapped to 0..1, and the last triangle written wins.
                    if (l1 < -.04f || l2 < -.04f || l3 < -.04f) continue;
                    var i = y * width + x;
                    covered[i] = true;
                    mask[i] = Mathf.Clamp01((heights[a] * l1 + heights[b] * l2 + heights[c] * l3 - minHeight) / height);
                }
            }

            // Dilation: each uncovered texel copies the mask of the nearest originally covered
            // texel with squared distance below 9. It reads from snapshots so that filled texels
            // do not spread any further.
            var originalCovered = (bool[])covered.Clone();
            var seed = (float[])mask.Clone();
            for (var y = 0; y < rows; y++)
            for (var x = 0; x < width; x++)
            {
                var index = y * width + x;
                if (originalCovered[index]) continue;
                var bestDistance = 9;
                for (var yy = -2; yy <= 2; yy++)
                for (var xx = -2; xx <= 2; xx++)
                {
                    var distance = xx * xx + yy * yy;
                    var sx = x + xx;
                    var sy = y + yy;
                    if (distance >= bestDistance || sx < 0 || sx >= width || sy < 0 || sy >= rows) continue;
                    var si = sy * width + sx;
                    if (!originalCovered[si]) continue;
                    bestDistance = distance;
                    covered[index] = true;
                    mask[index] = seed[si];
                }
            }

            var pixels = target.GetPixels();
            for (var i = 0; i < pixels.Length; i++)
            {
                if (!covered[i]) continue;
                var texel = pixels[i];
                var u = (i % width + .5f) / width;
                var v = (i / width + .5f) / rows;
                // Texels inside the ellipse centred at (0.091, 0.917) with radii 0.063 and 0.04
                // get the marking colour, with a dark centre whose radii never drop below 1.8
                // texels; only alpha is kept from the source.
                var eye = Mathf.Sqrt(Mathf.Pow((u - .091f) / .063f, 2) + Mathf.Pow((v - .917f) / .04f, 2));
                if (eye < 1.05f)
                {
                    var marking = variant == 2
                        ? new Color(.52f, .025f, .018f)
                        : new Color(.74f, .48f, .055f);
                    var pupil = Mathf.Pow((u - .091f) / Mathf.Max(.014f, 1.8f / width), 2) +
                                Mathf.Pow((v - .917f) / Mathf.Max(.010f, 1.8f / rows), 2) < 1;
                    var eyePixel = pupil ? new Color(.008f, .007f, .006f) :
                        Color.Lerp(marking * .68f, marking, Mathf.Clamp01(1 - eye * .4f));
                    pixels[i] = new Color(eyePixel.r, eyePixel.g, eyePixel.b, texel.a);
                    continue;
                }
                var luminance = texel.r * .2126f + texel.g * .7152f + texel.b * .0722f;
                // Near-black texels are left as they are.
                if (luminance < .025f) continue;
                // Luminance picks the blend from the deep colour to the high colour and saturates
                // at about 0.345; for example, luminance 0.2 gives 0.58.
                var age = Mathf.Clamp01(luminance * 2.9f);
                var deep = variant == 2 ? new Color(.032f, .038f, .042f) : new Color(.105f, .037f, .014f);
                var high = variant == 2 ? new Color(.28f, .29f, .27f) : new Color(.54f, .29f, .105f);
                var painted = Color.Lerp(deep, high, age);
                // Mask values from 0.36 to 0.82 smoothly scale brightness from 1.12 down to 0.65,
                // so higher parts of the body come out darker.
                var upper = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.36f, .82f, mask[i]));
                painted *= Mathf.Lerp(1.12f, .65f, upper);
                pixels[i] = new Color(painted.r, painted.g, painted.b, texel.a);
            }

            target.SetPixels(pixels);
            // Rebuilds mipmaps and makes the texture non-readable, which drops its CPU-side copy.
            target.Apply(true, true);
            return target;
        }
        catch
        {
            Destroy(target);
            throw;
        }
        finally
        {
            // The baked mesh is temporary and is destroyed whether painting succeeds or fails.
            DestroyImmediate(baked);
        }
    }

    private static Vector3 transformUp(SkinnedMeshRenderer r)
    {
        var c = r.GetComponentInParent<Character>(true);
        return c ? c.transform.up : Vector3.up;
    }

    /// <summary>
    /// One matched renderer with its captured materials and the clones currently assigned; Assigned
    /// starts empty, so Restore skips renderers that were never painted.
    /// </summary>
    private sealed class Entry
    {
        internal SkinnedMeshRenderer Renderer;
        internal Material[] Original = Array.Empty<Material>();
        internal Material[] Assigned = Array.Empty<Material>();
    }
}
