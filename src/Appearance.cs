/*
 * Recolors and reshapes a character's bear model per variant: Refresh finds skinned renderers
 * using Bjorn materials, remembers their native mesh and materials, and swaps in cloned materials
 * with repainted atlases plus a reshaped mesh. BearMesh.Read takes positions, normals and bone
 * weights from the native vertex buffers and UVs and triangles from a baked copy. Mask rasterizes
 * those UV triangles so Paint only recolors covered texels, and Create scales head-weighted
 * vertices. Painted textures and read meshes sit in static caches shared by every bear, while
 * cloned materials and meshes belong to one component and are destroyed by Restore.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
namespace RenteNo;

/// <summary>
/// applied and failed hold the last variant that succeeded or threw, so Refresh returns early for
/// either instead of rebuilding or retrying it.
/// </summary>
internal sealed class BearAppearance:MonoBehaviour{static readonly Dictionary<string,Texture2D>textures=new Dictionary<string,Texture2D>();string applied="",failed="";
 /// <summary>
 /// originals keeps each renderer's native mesh and materials for Restore; owned lists the clones
 /// this component must destroy.
 /// </summary>
 readonly List<(SkinnedMeshRenderer,Mesh,Material[])>originals=new List<(SkinnedMeshRenderer,Mesh,Material[])>();readonly List<UnityEngine.Object>owned=new List<UnityEngine.Object>();
 /// <summary>
 /// Reuses an existing component so repeated binds share one set of originals.
 /// </summary>
 internal static BearAppearance Bind(Character c)=>c.GetComponent<BearAppearance>()??c.gameObject.AddComponent<BearAppearance>();
 internal void Refresh(BearGenes genes){
  if(genes==null||genes.variant==applied||genes.variant==failed||SystemInfo.graphicsDeviceType==GraphicsDeviceType.Null)return;
  try{
   // Captured only while empty, so originals always describe the native state and never a
   // previously swapped one; inactive children are included.
   if(originals.Count==0)foreach(var r in GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(r=>r.sharedMesh&&r.sharedMaterials.Any(m=>m&&m.name.StartsWith("Bjorn_mat",StringComparison.Ordinal)))) originals.Add((r,r.sharedMesh,r.sharedMaterials));
   if(originals.Count==0)return;
   // Puts native meshes back and destroys the previous variant's clones before new ones are built.
   Restore();
   foreach(var(r,native,mats) in originals){
    if(!r)continue;var geometry=BearMesh.Read(native,r);
    var clones=mats.Select(m=>new Material(m){name="ZF_Bjorn_"+genes.variant+"_"+r.name}).ToArray();
    foreach(var m in clones){
      // Convert each atlas once per mesh+texture+variant and reuse it.
      var key=native.GetInstanceID()+":"+m.mainTexture.GetInstanceID()+":"+genes.variant;
      // Painted textures go to the static cache, not owned, so they outlive Restore and are shared
      // with other bears.
      if(!textures.TryGetValue(key,out var paint)){paint=Paint(m.mainTexture,geometry,r.name,genes.variant);textures[key]=paint;}
      m.mainTexture=paint;
      // Emission, glow and hue shifts are cleared so the painted colors render as painted.
      if(m.HasProperty("_EmissionMap"))m.SetTexture("_EmissionMap",null);
      if(m.HasProperty("_EmissionColor"))m.SetColor("_EmissionColor",Color.black);
      if(m.HasProperty("_NoiseGlowEnabled"))m.SetFloat("_NoiseGlowEnabled",0);
      foreach(var h in new[]{"_Hue","_Saturation","_Value"})if(m.HasProperty(h))m.SetFloat(h,0);
      m.DisableKeyword("_EMISSION");owned.Add(m);
    }
    r.sharedMaterials=clones;
    var mesh=geometry.Create(native,genes.variant,r);r.sharedMesh=mesh;owned.Add(mesh);
   }
   applied=genes.variant;
  }catch(Exception e){Restore();failed=genes.variant;Plugin.Error("BJORN appearance refused, native visual and gameplay retained: "+e);}
 }
 void Restore(){
  foreach(var o in originals){if(o.Item1){o.Item1.sharedMesh=o.Item2;o.Item1.sharedMaterials=o.Item3;}}
  foreach(var o in owned)if(o)Destroy(o);owned.Clear();
 }
 void OnDestroy()=>Restore();
 internal static Texture2D Paint(Texture source,BearMesh geometry,string renderer,string variant){
  // Blitting through a temporary render target lets ReadPixels copy the atlas even when the source
  // texture is not CPU-readable.
  var previous=RenderTexture.active;var temp=RenderTexture.GetTemporary(source.width,source.height,0,RenderTextureFormat.ARGB32,RenderTextureReadWrite.sRGB);
  var t=new Texture2D(source.width,source.height,TextureFormat.RGBA32,true,false){name="ZF_Bjorn_"+variant+"_"+renderer,filterMode=FilterMode.Bilinear,wrapMode=source.wrapMode};
  // The finally block restores the previous active render target and releases the temporary one
  // even if reading fails.
  try{Graphics.Blit(source,temp);RenderTexture.active=temp;t.ReadPixels(new Rect(0,0,source.width,source.height),0,0);t.Apply();}finally{RenderTexture.active=previous;RenderTexture.ReleaseTemporary(temp);}
  var pixels=t.GetPixels();var body=geometry.Mask(source.width,source.height,false);var upper=geometry.Mask(source.width,source.height,true);
  bool eyeRenderer=renderer=="Sphere",wrap=renderer=="Asora"||renderer=="Plane";
  var tint=variant=="grizzly"?new Color(0.29f,0.12f,0.028f):variant=="brown"?new Color(0.34f,0.46f,0.10f):variant=="black"?new Color(0.60f,0.018f,0.027f):new Color(0.10f,0.40f,0.72f);
  // Luma uses Rec. 709 weights; texels outside the body mask keep their source color.
  for(int i=0;i<pixels.Length;i++)if(body[i]){int x=i%source.width,y=i/source.width;var c=pixels[i];float luma=c.r*0.2126f+c.g*0.7152f+c.b*0.0722f;
   if(eyeRenderer){
    // Distance is in UV space from a fixed eye center; under 0.0115 becomes a dark pupil, under
    // 0.060 a tinted iris scaled 0.8 to 1.0 by luma.
    float d=Vector2.Distance(new Vector2((x+0.5f)/source.width,(y+0.5f)/source.height),new Vector2(0.281f,0.943f));
    if(d<0.0115f)c=new Color(0.012f,0.009f,0.007f,c.a);
    else if(d<0.060f){float w=0.8f+0.2f*Mathf.Clamp01(luma*3f);c=new Color(tint.r*w,tint.g*w,tint.b*w,c.a);}
   }else if(wrap&&luma>0.055f&&luma<0.72f){
    // Reject the colored Rune Bear marks and otherwise leave source outlines untouched.
    if(c.r>c.g*1.7f&&c.r>0.35f)continue;
    // For example luma 0.2 gives t0 0.56, and brown then paints about (0.33, 0.15, 0.044).
    float t0=Mathf.Clamp01(luma*2.8f);Color from,to;
    if(variant=="black"){from=new Color(0.018f,0.022f,0.028f);to=new Color(0.17f,0.19f,0.215f);}
    else if(variant=="gray"){from=new Color(0.045f,0.055f,0.065f);to=new Color(0.340f,0.35f,0.33f);}
    else if(variant=="brown"){from=new Color(0.08f,0.035f,0.014f);to=new Color(0.53f,0.235f,0.068f);}
    else{from=new Color(0.10f,0.055f,0.024f);to=new Color(0.64f,0.47f,0.27f);}
    var paintColor=Color.Lerp(from,to,t0);
    // Gray runs through a silver midpoint: 0 to 0.55 fades from dark to silver, 0.55 to 1 from
    // silver to light.
    if(variant=="gray"){var graySilver=new Color(0.17f,0.185f,0.19f);paintColor=t0<0.55f?Color.Lerp(from,graySilver,t0/0.55f):Color.Lerp(graySilver,to,(t0-0.55f)/0.45f);}
    // A per-texel hash lightens about half of the upper-body texels (h%100 of 49 to 99), blending
    // 0.25 at t0 0 up to 0.70 at t0 1.
    if(variant=="grizzly"&&upper[i]){var f=((x*73856093)^(y*19349663));uint h=(uint)(f^(int)((uint)f>>13));if(h%100u/100f>0.48f)paintColor=Color.Lerp(paintColor,new Color(0.72f,0.72f,0.66f),0.25f+0.45f*t0);}
    c=new Color(paintColor.r,paintColor.g,paintColor.b,c.a);
   }
   pixels[i]=c;
  }
  // Apply(true,true) rebuilds mipmaps and drops the CPU copy, so the result is no longer readable.
  t.SetPixels(pixels);t.Apply(true,true);return t;
 }
}

internal sealed class BearMesh{
 internal Vector3[] vertices=Array.Empty<Vector3>();internal Vector3[] normals=Array.Empty<Vector3>();internal Vector2[] uv=Array.Empty<Vector2>();
 internal BoneWeight[] weights=Array.Empty<BoneWeight>();internal int[] triangles=Array.Empty<int>();
 /// <summary>
 /// Keyed by source mesh instance id, so the baked copy comes from whichever renderer read it
 /// first.
 /// </summary>
 static readonly Dictionary<int,BearMesh>cache=new Dictionary<int,BearMesh>();Mesh baked;
 internal static BearMesh Read(Mesh native,SkinnedMeshRenderer renderer){
  if(cache.TryGetValue(native.GetInstanceID(),out var cached))return cached;
  var m=new BearMesh();m.baked=new Mesh();renderer.BakeMesh(m.baked);m.uv=m.baked.uv;m.triangles=m.baked.triangles;
  Vector3[] Attribute(VertexAttribute a){
   // Raw bytes are decoded below as three floats, so any other format or dimension throws.
   if(native.GetVertexAttributeFormat(a)!=VertexAttributeFormat.Float32||native.GetVertexAttributeDimension(a)!=3)throw new InvalidOperationException("Bjorn native vertex contract changed: "+a);
   int stream=native.GetVertexAttributeStream(a),stride=native.GetVertexBufferStride(stream),offset=native.GetVertexAttributeOffset(a);var data=new byte[native.vertexCount*stride];
   using(var b=native.GetVertexBuffer(stream))b.GetData(data);
   // Each vertex starts at i*stride within its stream, and the attribute sits offset bytes into
   // it.
   return Enumerable.Range(0,native.vertexCount).Select(i=>new Vector3(BitConverter.ToSingle(data,i*stride+offset),BitConverter.ToSingle(data,i*stride+offset+4),BitConverter.ToSingle(data,i*stride+offset+8))).ToArray();
  }
  m.vertices=Attribute(VertexAttribute.Position);m.normals=Attribute(VertexAttribute.Normal);m.weights=new BoneWeight[native.vertexCount];
  using(var b=native.GetBoneWeightBuffer(SkinWeights.FourBones))b.GetData(m.weights);cache[native.GetInstanceID()]=m;return m;
 }
 internal Mesh Create(Mesh native,string variant,SkinnedMeshRenderer renderer){
  var mesh=new Mesh{name="ZF_Bjorn_"+variant+"_"+native.name};
  var vs=(Vector3[])vertices.Clone();var names=renderer.bones.Select(b=>b?b.name:"").ToArray();
  // Positive values widen the head and negative values narrow it, e.g. grizzly scales a fully
  // head-weighted vertex's x by 1.08.
  float headScale=variant=="grizzly"?0.080f:variant=="brown"?0.035f:variant=="black"?-0.035f:-0.020f;
  // Without a Head bone the mesh bounds center is used as the pivot.
  var head=renderer.bones.FirstOrDefault(b=>b&&b.name=="Head");var headC=head?renderer.transform.InverseTransformPoint(head.position):native.bounds.center;
  for(int i=0;i<vs.Length;i++){var bw=weights[i];float w=0,neck=0;
   foreach(var(id,weight) in new[]{(bw.boneIndex0,bw.weight0),(bw.boneIndex1,bw.weight1),(bw.boneIndex2,bw.weight2),(bw.boneIndex3,bw.weight3)}){
    // w sums the weights on Head, Nose and Jaw, so a vertex split half Head and half Neck gets w
    // 0.5 and neck 0.5.
    if(id<names.Length&&new[]{"Head","Nose","Jaw"}.Contains(names[id]))w+=weight;
    if(id<names.Length&&names[id]=="Neck")neck+=weight;
   }
   vs[i].x*=1+headScale*w+(variant=="grizzly"?0.045f*neck:0);
   // Black stretches head vertices vertically by up to 2.5% away from the head center; brown,
   // below, lengthens them along z by up to 1.5%.
   if(variant=="black")vs[i].y+=(vs[i].y-headC.y)*0.025f*w;
   if(variant=="brown")vs[i].z+=(vs[i].z-headC.z)*0.015f*w;
  }
  mesh.vertices=vs;mesh.normals=normals;mesh.boneWeights=weights;mesh.bindposes=native.bindposes;
  // Only UV channels whose length matches the vertex count are copied.
  for(int ch=0;ch<8;ch++){var c=new List<Vector4>();baked.GetUVs(ch,c);if(c.Count==vs.Length)mesh.SetUVs(ch,c);}
  if(baked.colors32.Length==vs.Length)mesh.colors32=baked.colors32;
  mesh.subMeshCount=baked.subMeshCount;for(int sm=0;sm<baked.subMeshCount;sm++)mesh.SetTriangles(baked.GetTriangles(sm),sm);
  mesh.RecalculateNormals();mesh.RecalculateTangents();mesh.RecalculateBounds();return mesh;
 }
 internal bool[] Mask(int width,int height,bool upper){
  var pixels=new bool[width*height];float top=vertices.Max(v=>v.z),bottom=vertices.Min(v=>v.z);
  static float Cross(Vector2 a,Vector2 b)=>a.x*b.y-a.y*b.x;
  for(int i=0;i<triangles.Length;i+=3){
   int a=triangles[i],b=triangles[i+1],c=triangles[i+2];
   // The upper mask keeps triangles whose mean z is in the top 35% of the range; for z from 0 to 2
   // the cutoff is 1.3.
   if(upper&&(vertices[a].z+vertices[b].z+vertices[c].z)/3f<bottom+(top-bottom)*0.65f)continue;
   var u0=uv[a];var u1=uv[b];var u2=uv[c];
   int minX=Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(u0.x,u1.x,u2.x)*width),0,width-1),maxX=Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(u0.x,u1.x,u2.x)*width),0,width-1);
   int minY=Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(u0.y,u1.y,u2.y)*height),0,height-1),maxY=Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(u0.y,u1.y,u2.y)*height),0,height-1);
   // Zero-area UV triangles are skipped to avoid dividing by zero.
   float area=Cross(u1-u0,u2-u0);if(Mathf.Abs(area)<1e-10f)continue;
   for(int y=minY;y<=maxY;y++)for(int x=minX;x<=maxX;x++){
    var p=new Vector2((x+0.5f)/width,(y+0.5f)/height);float w0=Cross(u1-p,u2-p)/area,w1=Cross(u2-p,u0-p)/area,w2=1-w0-w1;
    // The -0.02 barycentric tolerance also marks texels just outside each edge, covering seams.
    if(w0>=-0.02f&&w1>=-0.02f&&w2>=-0.02f)pixels[y*width+x]=true;
   }
  }
  return pixels;
 }
}
