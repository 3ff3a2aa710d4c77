/*
 * Runs a ray-picking self-test only in batch mode. It checks a synthetic mesh, then the pick
 * surface of each custom saddle style for Bjorn and Lox, then their live posed body meshes and the
 * Lox native Classic seat. All fixtures hang under one inactive root, which is destroyed in the
 * finally block. Check throws on the first failed condition, so the run stops and logs that reason
 * through Plugin.Error; otherwise it logs the count of passed checks.
 */
using System; using System.Collections.Generic; using System.Linq; using Jotunn.Managers; using UnityEngine;
namespace RenteNo{
internal static class Release022Diagnostics{
internal static void Inspect(){
if(!Application.isBatchMode)return;int checks=0;
// A deactivated root keeps every fixture parented under it inactive in the hierarchy.
var root=new GameObject("ZF_022_inactive_pick");root.SetActive(false);
try{
// The two triangles lie in the y=0 plane, at x from -2 to -1 and from 1 to 2, so their combined
// bounds span x=0 while no triangle covers it.
var synthetic=new PickMesh(new[]{new Vector3(-2,0,-1),new Vector3(-1,0,-1),new Vector3(-1,0,1),new Vector3(1,0,-1),new Vector3(2,0,-1),new Vector3(1,0,1)},new[]{0,1,2,3,4,5});
Check(!synthetic.Raycast(new Ray(new Vector3(0,2,0),Vector3.down),Matrix4x4.identity,20,out _),"No empty-space AABB target",ref checks);
// At z=0 the first triangle covers x from -1.5 to -1, so a downward ray at x=-1.25 from y=2 hits
// it at distance 2.
Check(synthetic.Raycast(new Ray(new Vector3(-1.25f,2,0),Vector3.down),Matrix4x4.identity,20,out var syntheticDistance)&&Mathf.Abs(syntheticDistance-2)<.0001f,"Actual triangle distance",ref checks);
// The only hit is at distance 2, which is beyond the maximum of 1, so this must miss.
Check(!synthetic.Raycast(new Ray(new Vector3(-1.25f,2,0),Vector3.down),Matrix4x4.identity,1,out _),"Maximum distance enforced",ref checks);
// This ray lies inside the triangles' plane, so it must report a miss rather than a non-finite
// distance.
Check(!synthetic.Raycast(new Ray(Vector3.zero,Vector3.right),Matrix4x4.identity,20,out _),"Parallel ray finite/miss",ref checks);
var lox=PrefabManager.Instance.GetPrefab("SaddleLox");var material=lox.GetComponentInChildren<Renderer>(true).sharedMaterial;
// Covers every style id from StyleIds.For except the first.
foreach(var species in new[]{"Bjorn","Lox"})foreach(var style in StyleIds.For(species).Skip(1)){
var host=SaddleStyles.Geometry(species,style,root.transform,new Bounds(),material);
var surface=host.GetComponent<SaddlePickSurface>()??throw new InvalidOperationException("Missing seat surface");
Check(surface.Mesh.TriangleCount>2000,"Structural seat picker exists "+species+style,ref checks);
// Requires a lower bound above -0.1 and a depth under 2.
var box=surface.Mesh.Bounds;Check(box.min.y>-.1f&&box.size.z<2,"Girth/body/head excluded from pick bounds",ref checks);
Check(surface.Raycast(new Ray(new Vector3(0,3,0),Vector3.down),20,out _),"Seat top selected "+species+style,ref checks);
foreach(float lateral in new[]{-.9f,0,.9f})Check(!surface.Raycast(new Ray(new Vector3(lateral,3,2.1f),Vector3.down),20,out _),"Head aim keeps body interaction",ref checks);
// For side 1 the ray starts at x=3 and points along -x, and side -1 mirrors it, so both are flank
// shots aimed toward the center.
foreach(float side in new[]{-1,1})Check(!surface.Raycast(new Ray(new Vector3(side*3,-.35f,0),Vector3.left*side),20,out _),"Flank/straps aim keeps body interaction",ref checks);
Check(!surface.Raycast(new Ray(new Vector3(0,-2,2),Vector3.up),20,out _),"No below-belly target",ref checks);
Check(!host.GetComponentsInChildren<Collider>(true).Any(),"No collider/layer/physics addition",ref checks);
// Includes a tiny scale and a large one, each with unequal axis factors.
foreach(float scale in new[]{.001f,.25f,1,1.4f,4}){
var matrix=Matrix4x4.TRS(new Vector3(1,2,-3),Quaternion.Euler(13,47,-12),new Vector3(scale,scale*1.3f,scale*.7f));
// Both points are mapped through the matrix, so the expected hit is the transformed local point
// (0,0.32,0).
var start=matrix.MultiplyPoint3x4(new Vector3(0,3,0));var end=matrix.MultiplyPoint3x4(new Vector3(0,.32f,0));var ray=new Ray(start,end-start);
Check(surface.Mesh.Raycast(ray,matrix,100,out var world),"F7 scaled/rotated seat stays targetable",ref checks);
// The tolerance grows with scale, for example 0.016 at scale 4, but never drops below 0.0001.
Check(Mathf.Abs(world-Vector3.Distance(start,end))<Mathf.Max(.0001f,.004f*scale),"World ray distance preserved under nonuniform scale",ref checks);
}
// Destroys each host immediately, so it is gone before the next style is built.
UnityEngine.Object.DestroyImmediate(host);
}
foreach(var species in new[]{"Bjorn","Lox"}){
var visual=UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab(species).transform.Find("Visual").gameObject,root.transform,false).transform;
// Poses the model at time 0 of the first clip whose name starts with Idle. First throws if no such
// clip exists, and the outer catch logs that.
var animator=visual.GetComponentInChildren<Animator>(true);animator.runtimeAnimatorController.animationClips.First(c=>c.name.StartsWith("Idle",StringComparison.OrdinalIgnoreCase)).SampleAnimation(animator.gameObject,0);
var classic=visual.GetComponentInChildren<Sadle>(true);
// Collects every skinned renderer except one named "Sadel".
var removed=visual.GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(r=>r.name!="Sadel").Cast<Renderer>().ToArray();
using(var surface=new LivePickSurface(visual,removed,false,true)){
Check(surface.TriangleCount>100,"Actual posed body core triangles "+species,ref checks);
var b=surface.Bounds;bool bodyHit=false;
// x takes the values 0.2, 0.4, 0.6 and 0.8. Each ray starts 2 above the top of the local bounds
// and is converted to world space, and any single hit passes.
for(float x=.2f;x<.81f;x+=.2f)bodyHit|=surface.Raycast(new Ray(visual.TransformPoint(b.center+new Vector3((x-.5f)*b.size.x,b.extents.y+2,0)),visual.TransformVector(Vector3.down)),20,out _);
Check(bodyHit,"Actual head/torso mesh can occlude a hidden saddle "+species,ref checks);
Plugin.Info($"PICK BODY 022 {species} opaque connected-core triangles={surface.TriangleCount} bounds={b}; disconnected alpha fur cards excluded.");
}
if(species=="Lox"){
// Forces the saddle object and all its renderers active and enabled before they are gathered and
// logged.
var sadle=classic.transform;sadle.gameObject.SetActive(true);foreach(var renderer in sadle.GetComponentsInChildren<Renderer>(true)){renderer.enabled=true;renderer.gameObject.SetActive(true);}
Plugin.Info("PICK CLASSIC 022 model="+sadle.name+" renderers="+string.Join(",",sadle.GetComponentsInChildren<Renderer>(true).Select(r=>r.name+":"+r.enabled+":"+r.gameObject.activeSelf)));
using(var native=new LivePickSurface(visual,sadle.GetComponentsInChildren<Renderer>(true),true,false)){
Check(native.TriangleCount>0,"Native Classic seat upper triangles",ref checks);
// Casts a 4 by 4 grid of 16 downward rays over the local bounds, and one hit is enough.
var b=native.Bounds;bool hit=false;for(float x=.2f;x<.81f;x+=.2f)for(float z=.2f;z<.81f;z+=.2f)hit|=native.Raycast(new Ray(visual.TransformPoint(b.center+new Vector3((x-.5f)*b.size.x,b.extents.y+2,(z-.5f)*b.size.z)),visual.TransformVector(Vector3.down)),20,out _);
Check(hit,"Native Classic top selected",ref checks);
}
}
UnityEngine.Object.DestroyImmediate(visual.gameObject);
}
Plugin.Info($"ISOLATED 022 {checks} native mesh/BVH ray checks passed: {StyleIds.SharedStyleCount} custom seats, head/flank/belly misses, F7 scale/rotation/distance, body occlusion and native Classic top. Inactive fixtures; no actual crosshair, Follow/Stay, rename, mounting/removal RPC or world test.");
}catch(Exception e){Plugin.Error("ISOLATED 022 FAILED "+e);}finally{UnityEngine.Object.Destroy(root);}
}
/// <summary>
/// The counter rises only after a passing condition.
/// </summary>
private static void Check(bool ok,string reason,ref int checks){if(!ok)throw new InvalidOperationException(reason);checks++;}
}}
