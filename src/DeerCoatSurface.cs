/*
 * Builds, once per shared mesh, an unwelded copy of a skinned deer mesh in which each triangle
 * owns three vertices and a square tile in a UV grid, then paints textures into that grid. Read
 * records each original vertex's animal-local position, UV and torso-bone weight, and bounds the
 * torso. Paint maps each tile pixel back through its triangle's barycentric coordinates to the
 * source UV. For albedo it also blends DeerSpotPattern spots over the torso, relying on the arrays
 * and grid that a successful Read fills.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RenteNo;

internal sealed class DeerCoatSurface
{
    /// <summary>
    /// Original vertices in the animal's local space.
    /// </summary>
    Vector3[] vertices = Array.Empty<Vector3>();
    Vector2[] uv = Array.Empty<Vector2>();
    /// <summary>
    /// Per original vertex, the summed weight of torso bones.
    /// </summary>
    float[] torso = Array.Empty<float>();
    /// <summary>
    /// Triangle indices of all submeshes in submesh order; atlas vertex k copies original vertex
    /// indices[k].
    /// </summary>
    int[] indices = Array.Empty<int>();
    /// <summary>
    /// Box around vertices with torso weight above .25, used to normalize spot positions.
    /// </summary>
    Bounds bounds;
    internal Mesh AtlasMesh;
    internal int NativeId;
    /// <summary>
    /// Atlas grid: tiles per row, texture side and tile side, in pixels.
    /// </summary>
    int columns, size, tile;
    const int Padding = 4;
    
    /// <summary>
    /// Keyed by shared mesh instance id; failed reads are not stored, so they repeat.
    /// </summary>
    static readonly Dictionary<int, DeerCoatSurface> cache = new();

    /// <summary>
    /// GPU fallback for unreadable meshes: vertex i's floats start at i * stride + offset, so
    /// stride 40 and offset 12 read vertex 2 from bytes 92 to 103.
    /// </summary>
    static Vector3[] Vectors(Mesh mesh, UnityEngine.Rendering.VertexAttribute attribute)
    {
        if (mesh.GetVertexAttributeFormat(attribute) != UnityEngine.Rendering.VertexAttributeFormat.Float32 || mesh.GetVertexAttributeDimension(attribute) != 3) throw new InvalidOperationException("Unsupported native Deer vertex format: " + attribute);
        int stream = mesh.GetVertexAttributeStream(attribute), stride = mesh.GetVertexBufferStride(stream), attributeOffset = mesh.GetVertexAttributeOffset(attribute);
        byte[] data = new byte[mesh.vertexCount * stride];
        using GraphicsBuffer buffer = mesh.GetVertexBuffer(stream);
        buffer.GetData(data);
        return Enumerable.Range(0, mesh.vertexCount).Select(i => new Vector3(BitConverter.ToSingle(data, i * stride + attributeOffset), BitConverter.ToSingle(data, i * stride + attributeOffset + 4), BitConverter.ToSingle(data, i * stride + attributeOffset + 8))).ToArray();
    }

    /// <summary>
    /// A mesh without tangents yields an empty array, which Read then skips.
    /// </summary>
    static Vector4[] Tangents(Mesh mesh)
    {
        if (!mesh.HasVertexAttribute(UnityEngine.Rendering.VertexAttribute.Tangent)) return Array.Empty<Vector4>();
        if (mesh.GetVertexAttributeFormat(UnityEngine.Rendering.VertexAttribute.Tangent) != UnityEngine.Rendering.VertexAttributeFormat.Float32 || mesh.GetVertexAttributeDimension(UnityEngine.Rendering.VertexAttribute.Tangent) != 4) throw new InvalidOperationException("Unsupported Deer tangent format");
        int stream = mesh.GetVertexAttributeStream(UnityEngine.Rendering.VertexAttribute.Tangent), stride = mesh.GetVertexBufferStride(stream), attributeOffset = mesh.GetVertexAttributeOffset(UnityEngine.Rendering.VertexAttribute.Tangent);
        byte[] data = new byte[mesh.vertexCount * stride];
        using GraphicsBuffer buffer = mesh.GetVertexBuffer(stream);
        buffer.GetData(data);
        return Enumerable.Range(0, mesh.vertexCount).Select(i => new Vector4(BitConverter.ToSingle(data, i * stride + attributeOffset), BitConverter.ToSingle(data, i * stride + attributeOffset + 4), BitConverter.ToSingle(data, i * stride + attributeOffset + 8), BitConverter.ToSingle(data, i * stride + attributeOffset + 12))).ToArray();
    }

    internal static DeerCoatSurface Read(SkinnedMeshRenderer renderer, Transform animal)
    {
        // A bone is torso when its name contains spine, hip or pelvis in any case, or is exactly
        // body.
        bool Torso(Transform bone) => bone && (bone.name.IndexOf("spine", StringComparison.OrdinalIgnoreCase) >= 0 || bone.name.IndexOf("hip", StringComparison.OrdinalIgnoreCase) >= 0 || bone.name.IndexOf("pelvis", StringComparison.OrdinalIgnoreCase) >= 0 || bone.name.Equals("body", StringComparison.OrdinalIgnoreCase));
        Mesh shared = renderer.sharedMesh;
        // A hit ignores this renderer's bones and the animal transform.
        if (cache.TryGetValue(shared.GetInstanceID(), out DeerCoatSurface cached)) return cached;
        Transform[] bones = renderer.bones;
        if (!bones.Any(Torso)) return null;
        if (shared.blendShapeCount > 0) throw new InvalidOperationException("Native Deer blend shapes require explicit atlas support");
        var result = new DeerCoatSurface { NativeId = shared.GetInstanceID() };
        var positions = shared.isReadable ? shared.vertices : Vectors(shared, UnityEngine.Rendering.VertexAttribute.Position);
        var normals = shared.isReadable ? shared.normals : Vectors(shared, UnityEngine.Rendering.VertexAttribute.Normal);
        var tangents = shared.isReadable ? shared.tangents : Tangents(shared);
        BoneWeight[] weights = new BoneWeight[shared.vertexCount];
        if (shared.isReadable) weights = shared.boneWeights;
        else
        {
            using GraphicsBuffer boneBuffer = shared.GetBoneWeightBuffer(UnityEngine.SkinWeights.FourBones);
            boneBuffer.GetData(weights);
        }
        if (weights.Length != positions.Length) return null;
        // Renderer-local to world to animal-local.
        Matrix4x4 nativeToAnimal = animal.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
        result.vertices = positions.Select(nativeToAnimal.MultiplyPoint3x4).ToArray();
        result.torso = new float[positions.Length];
        // Sums in-range torso influences, e.g. 0.6 spine plus 0.4 leg gives 0.6.
        for (int i = 0; i < weights.Length; i++)
        {
            BoneWeight w = weights[i];
            foreach ((int bone, float weight) in new[] { (w.boneIndex0, w.weight0), (w.boneIndex1, w.weight1), (w.boneIndex2, w.weight2), (w.boneIndex3, w.weight3) })
                if (bone >= 0 && bone < bones.Length && Torso(bones[bone])) result.torso[i] += weight;
        }
        // Fewer than 12 torso vertices give null.
        Vector3[] filtered = result.vertices.Where((p, i) => result.torso[i] > .25f).ToArray();
        if (filtered.Length < 12) return null;
        result.bounds = new Bounds(filtered[0], Vector3.zero); foreach (Vector3 p in filtered) result.bounds.Encapsulate(p);
        Mesh baked = new Mesh();
        try
        {
            // The baked copy supplies UVs, colours, extra channels and triangles; the finally
            // block destroys it even on the early returns.
            renderer.BakeMesh(baked, false);
            result.uv = baked.uv;
            if (result.uv.Length != positions.Length) return null;
            int[][] triangles = Enumerable.Range(0, baked.subMeshCount).Select(baked.GetTriangles).ToArray();
            result.indices = triangles.SelectMany(triangle => triangle).ToArray();
            int count = result.indices.Length, triangleCount = count / 3;
            // E.g. 1000 triangles: 32 columns, 32 * 28 = 896 rounds up to 1024, tiles of 32
            // pixels; tiles are never narrower than 28.
            result.columns = Mathf.CeilToInt(Mathf.Sqrt(triangleCount));
            result.size = Mathf.NextPowerOfTwo(result.columns * (Padding * 2 + 20));
            result.tile = result.size / result.columns;
            // One vertex per index, so more than 65535 indices need the 32-bit format.
            var atlas = new Mesh { name = "ZF_DoeSpots_" + shared.name, indexFormat = count > ushort.MaxValue ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16 };
            int[] slots = result.indices;
            atlas.vertices = slots.Select(i => positions[i]).ToArray();
            atlas.normals = slots.Select(i => normals[i]).ToArray();
            atlas.boneWeights = slots.Select(i => weights[i]).ToArray();
            atlas.bindposes = shared.bindposes;
            if (tangents.Length == positions.Length) atlas.tangents = slots.Select(i => tangents[i]).ToArray();
            Color32[] colors = baked.colors32;
            if (colors.Length == positions.Length) atlas.colors32 = slots.Select(i => colors[i]).ToArray();
            // Channel 0 is replaced by the atlas UVs below.
            for (int channel = 1; channel < 8; channel++)
            {
                List<Vector4> values = new List<Vector4>();
                baked.GetUVs(channel, values);
                if (values.Count == positions.Length) atlas.SetUVs(channel, slots.Select(i => values[i]).ToList());
            }
            Vector2[] atlasUv = new Vector2[count];
            // Each triangle is a right triangle in its tile's lower-left half, corners at texel
            // centres just inside the padding, e.g. 4.5 and 27.5 pixels into a 32-pixel tile.
            for (int triangle = 0; triangle < triangleCount; triangle++)
            {
                float x = triangle % result.columns * result.tile, y = triangle / result.columns * result.tile, inset = Padding + .5f, wrap = result.tile - Padding - .5f;
                atlasUv[triangle*3] = new Vector2((x+inset)/result.size,(y+inset)/result.size); atlasUv[triangle*3+1] = new Vector2((x+wrap)/result.size,(y+inset)/result.size); atlasUv[triangle*3+2] = new Vector2((x+inset)/result.size,(y+wrap)/result.size);
            }
            atlas.uv = atlasUv;
            atlas.subMeshCount = triangles.Length;
            int first = 0;
            // Atlas vertices follow the concatenated indices, so submesh i takes the next
            // consecutive range.
            for (int i=0;i<triangles.Length;i++) { atlas.SetTriangles(Enumerable.Range(first,triangles[i].Length).ToArray(), i); first += triangles[i].Length; }
            atlas.RecalculateBounds();
            result.AtlasMesh = atlas;
        }
        finally { UnityEngine.Object.Destroy(baked); }
        cache[result.NativeId] = result;
        return result;
    }

    /// <summary>
    /// Returns a new size × size texture laid out like the atlas UVs and owned by the caller; on an
    /// exception it is destroyed.
    /// </summary>
    internal Texture2D Paint(Texture source, bool albedo, Vector2 scale, Vector2 offset)
    {
        RenderTexture previous = RenderTexture.active;
        // Blit and ReadPixels give a CPU copy of a possibly unreadable source; albedo goes through
        // sRGB, other maps stay linear.
        RenderTexture temp = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32, albedo ? RenderTextureReadWrite.sRGB : RenderTextureReadWrite.Linear);
        Texture2D readable = new Texture2D(source.width,source.height,TextureFormat.RGBA32,false,!albedo); readable.wrapMode = source.wrapMode;
        Texture2D target = new Texture2D(size,size,TextureFormat.RGBA32,true,!albedo){name="ZF_DoeSpotted_"+source.name}; target.filterMode=FilterMode.Bilinear; target.wrapMode=TextureWrapMode.Clamp;
        try {
            Graphics.Blit(source,temp); RenderTexture.active=temp; readable.ReadPixels(new Rect(0,0,source.width,source.height),0,0); readable.Apply();
            Color[] pixels = new Color[size*size];
            // With a 32-pixel tile interior is 23, so pixels 4 and 27 map to 0 and 1, the atlas
            // corner texels.
            float interior = tile - Padding * 2 - 1;
            for (int triangle = 0; triangle < indices.Length/3; triangle++)
            {
                int a=indices[triangle*3],b=indices[triangle*3+1],c=indices[triangle*3+2];
                int ox=triangle%columns*tile,oy=triangle/columns*tile;
                for (int y=0;y<tile;y++) for (int x=0;x<tile;x++)
                {
                    // Padding clamps to edge values and points past the diagonal are scaled back
                    // onto it, e.g. l = m = .7 becomes .5 and .5, so every tile pixel holds its
                    // own triangle's colour.
                    float l=Mathf.Clamp01((x-Padding)/interior),m=Mathf.Clamp01((y-Padding)/interior); if(l+m>1){float n=l+m;l/=n;m/=n;}
                    float w=1-l-m; Vector2 p=w*uv[a]+l*uv[b]+m*uv[c];
                    Color col=readable.GetPixelBilinear(p.x*scale.x+offset.x,p.y*scale.y+offset.y);
                    float deerness=w*torso[a]+l*torso[b]+m*torso[c];
                    // Spots need torso weight above .05 and non-degenerate bounds, which are
                    // divided by next.
                    if(albedo&&deerness>.05f&&bounds.size.x>.001f&&bounds.size.y>.001f&&bounds.size.z>.001f)
                    {
                        Vector3 position=w*vertices[a]+l*vertices[b]+m*vertices[c];
                        // side runs from 0 at the centre plane to 1 at the box edge; height and
                        // length run from 0 at the minimum to 1 at the maximum.
                        float side=Mathf.Abs(position.x-bounds.center.x)/(bounds.size.x*.5f),height=(position.y-bounds.min.y)/bounds.size.y,length=(position.z-bounds.min.z)/bounds.size.z;
                        // Strength ramps from 0 at torso weight .05 to full at .45; value is Rec.
                        // 709 luminance.
                        float alpha=DeerSpotPattern.Opacity(side,height,length)*Mathf.Clamp01((deerness-.05f)/.4f),value=col.r*.2126f+col.g*.7152f+col.b*.0722f;
                        // Dark pixels stay; others lerp toward a pale tone whose shade rises from
                        // .83 to 1 at luminance .5, e.g. value .3 gives .932.
                        if(alpha>0&&value>.05f){float shade=.83f+Mathf.Clamp01(value*2)*.17f;col=Color.Lerp(col,new Color(.82f*shade,.80f*shade,.74f*shade,col.a),alpha);}
                    }
                    // Unused tiles stay transparent black.
                    pixels[(oy+y)*size+ox+x]=col;
                }
            }
            target.SetPixels(pixels); target.Apply(true,false); return target;
        } catch { UnityEngine.Object.Destroy(target); throw; }
        finally { RenderTexture.active=previous; RenderTexture.ReleaseTemporary(temp); UnityEngine.Object.Destroy(readable); }
    }
}
