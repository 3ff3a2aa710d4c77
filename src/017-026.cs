/*
 * Runs two sets of self-checks for custom saddles, and only in batch mode. One set covers saddle
 * picking: ray tests against generated seat meshes, posed creature bodies and the native Lox
 * saddle. The other covers saddle style data: factory calibration seeding, embedded concept
 * geometry, renderer limits, icons and the item save/load round trip. Each check goes through a
 * local V helper that throws on the first false condition. The catch logs that through
 * Plugin.Error, and on success a summary with the check count is logged. Each method builds its
 * objects under an inactive fixture and destroys it in finally, so a failed run still cleans up.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using LetMeTameYou;
using MountUp.Solver;
using UnityEngine;

namespace RenteNo {
    /// <summary>
    /// Checks ray picking against seat surfaces, posed creature bodies and the native Lox saddle.
    /// </summary>
    internal static class Release022Diagnostics {
        internal static void Inspect() {
            // Returns at once outside batch mode, so interactive sessions never build these
            // fixtures.
            if (!Application.isBatchMode) return;
            int checks = 0;
            // Counts passed checks for the summary; a false condition throws, which skips all
            // later checks.
            void V(bool ok,string reason){if(!ok)throw new InvalidOperationException(reason);checks++;}
            // The fixture stays inactive, so the saddles and creature visuals created under it
            // stay inactive in the hierarchy.
            GameObject fixture = new GameObject("ZF_022_inactive_pick");
            fixture.SetActive(false);
            try {
                // Two separate triangles, with x spanning -2..-1 and 1..2 at y=0. Their combined
                // bounds still cover x=0, which the next check uses.
                PickMesh bounds = new PickMesh(new[]{new Vector3(-2,0,-1),new Vector3(-1,0,-1),new Vector3(-1,0,1),new Vector3(1,0,-1),new Vector3(2,0,-1),new Vector3(1,0,1)}, new[]{0,1,2,3,4,5});
                // The ray at x=0 falls inside the overall bounds but between the triangles. It
                // must miss, so a bounds hit alone does not count as a target.
                V(!bounds.Raycast(new Ray(new Vector3(0,2,0),Vector3.down),Matrix4x4.identity,20,out _),"No empty-space AABB target");
                // At z=0 the left triangle spans x from -1.5 to -1, so x=-1.25 hits it 2 units
                // below the origin.
                V(bounds.Raycast(new Ray(new Vector3(-1.25f,2,0),Vector3.down),Matrix4x4.identity,20,out float d)&&Mathf.Abs(d-2)<.0001f,"Actual triangle distance");
                // The same hit is at distance 2, which is past the limit of 1, so it must be
                // rejected.
                V(!bounds.Raycast(new Ray(new Vector3(-1.25f,2,0),Vector3.down),Matrix4x4.identity,1,out _),"Maximum distance enforced");
                // This ray lies in the triangles' own plane (y=0, direction +X). It must report a
                // miss rather than a degenerate hit.
                V(!bounds.Raycast(new Ray(Vector3.zero,Vector3.right),Matrix4x4.identity,20,out _),"Parallel ray finite/miss");
                Material mat=PrefabManager.Instance.GetPrefab("SaddleLox").GetComponentInChildren<Renderer>(true).sharedMaterial;
                // Skip(1) leaves the first style id of each species out of these geometry checks.
                foreach(string species in new[]{"Bjorn","Lox"})foreach(string style in StyleIds.For(species).Skip(1)){
                    GameObject first=SaddleStyles.Geometry(species,style,fixture.transform,default(Bounds),mat);
                    SaddlePickSurface surface=first.GetComponent<SaddlePickSurface>()??throw new InvalidOperationException("Missing seat surface");
                    V(surface.Mesh.TriangleCount>2000,"Structural seat picker exists "+species+style);
                    // The pick mesh must start no lower than y=-0.1 and be under 2 units deep in
                    // z. This keeps lower straps and the head region out of the pickable area.
                    V(surface.Mesh.Bounds.min.y>-.1f&&surface.Mesh.Bounds.size.z<2,"Girth/body/head excluded from pick bounds");
                    V(surface.Raycast(new Ray(new Vector3(0,3,0),Vector3.down),20,out _),"Seat top selected "+species+style);
                    // Downward rays at z=2.1, across the width, must miss. Aiming there must still
                    // reach the creature, not the saddle.
                    foreach(float x in new[]{-.9f,0,.9f})V(!surface.Raycast(new Ray(new Vector3(x,3,2.1f),Vector3.down),20,out _),"Head aim keeps body interaction");
                    // Horizontal rays from x=±3 at y=-0.35, pointing inward, must miss the flanks.
                    foreach(float side in new[]{-1f,1f})V(!surface.Raycast(new Ray(new Vector3(side*3,-.35f,0),Vector3.left*side),20,out _),"Flank/straps aim keeps body interaction");
                    V(!surface.Raycast(new Ray(new Vector3(0,-2,2),Vector3.up),20,out _),"No below-belly target");
                    V(!first.GetComponentsInChildren<Collider>(true).Any(),"No collider/layer/physics addition");
                    // Scale factors from tiny (0.001) to large (4), all with rotation and unequal
                    // axis scaling.
                    foreach(float s in new[]{.001f,.25f,1,1.4f,4}){
                        Matrix4x4 tm=Matrix4x4.TRS(new Vector3(1,2,-3),Quaternion.Euler(13,47,-12),new Vector3(s,s*1.3f,s*.7f));
                        // The ray aims from local (0,3,0) at local (0,0.32,0), both moved into
                        // world space, so the expected hit is the transformed target point.
                        Vector3 origin=tm.MultiplyPoint3x4(new Vector3(0,3,0)),target=tm.MultiplyPoint3x4(new Vector3(0,.32f,0));Ray ray=new Ray(origin,target-origin);
                        V(surface.Mesh.Raycast(ray,tm,100,out float ad),"F7 scaled/rotated seat stays targetable");
                        // The tolerance scales with size: s=1 allows 0.004, while s=0.001 falls
                        // back to the 0.0001 floor.
                        V(Mathf.Abs(ad-Vector3.Distance(origin,target))<Mathf.Max(.0001f,.004f*s),"World ray distance preserved under nonuniform scale");
                    }
                    UnityEngine.Object.DestroyImmediate(first);
                }
                foreach(string species in new[]{"Bjorn","Lox"}){
                    // Copies only the Visual child of the creature prefab, under the inactive
                    // fixture.
                    Transform visual=UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab(species).transform.Find("Visual").gameObject,fixture.transform,false).transform;
                    Animator animator=visual.GetComponentInChildren<Animator>(true);
                    // Samples the first clip whose name starts with Idle at time 0, giving a fixed
                    // pose. First throws if there is none, and that counts as a failure.
                    animator.runtimeAnimatorController.animationClips.First(c=>c.name.StartsWith("Idle",StringComparison.OrdinalIgnoreCase)).SampleAnimation(animator.gameObject,0);
                    // The body set leaves out the renderer named Sadel, so saddle geometry cannot
                    // satisfy the body checks.
                    Sadle classic=visual.GetComponentInChildren<Sadle>(true);Renderer[] body=visual.GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(s=>s.name!="Sadel").Cast<Renderer>().ToArray();
                    using(LivePickSurface body_mesh=new LivePickSurface(visual,body,false,true)){
                        V(body_mesh.TriangleCount>100,"Actual posed body core triangles "+species);
                        // Casts four downward rays at -30%, -10%, +10% and +30% of the bounds
                        // width, starting 2 units above the top. The bound of .81 instead of .8
                        // keeps the last step despite float rounding. A single hit is enough.
                        Bounds bb=body_mesh.Bounds;bool hit=false;for(float x=.2f;x<.81f;x+=.2f)hit|=body_mesh.Raycast(new Ray(visual.TransformPoint(bb.center+new Vector3((x-.5f)*bb.size.x,bb.extents.y+2,0)),visual.TransformVector(Vector3.down)),20,out _);
                        V(hit,"Actual head/torso mesh can occlude a hidden saddle "+species);Plugin.Info($"PICK BODY 022 {species} opaque connected-core triangles={body_mesh.TriangleCount} bounds={bb}; disconnected alpha fur cards excluded.");
                    }
                    // Only Lox turns its native saddle model and all its renderers on. It logs
                    // their states, then builds a surface with flags opposite to the body surface.
                    if(species=="Lox"){Transform model=classic.transform;model.gameObject.SetActive(true);foreach(Renderer renderer in model.GetComponentsInChildren<Renderer>(true)){renderer.enabled=true;renderer.gameObject.SetActive(true);}Plugin.Info("PICK CLASSIC 022 model="+model.name+" renderers="+string.Join(",",model.GetComponentsInChildren<Renderer>(true).Select(r=>r.name+":"+r.enabled+":"+r.gameObject.activeSelf)));using(LivePickSurface classic_mesh=new LivePickSurface(visual,model.GetComponentsInChildren<Renderer>(true),true,false)){V(classic_mesh.TriangleCount>0,"Native Classic seat upper triangles");Bounds bb=classic_mesh.Bounds;bool hit=false;
                    // A 4x4 grid of downward rays over the native saddle's bounds, where at least
                    // one must hit.
                    for(float x=.2f;x<.81f;x+=.2f)for(float z=.2f;z<.81f;z+=.2f)hit|=classic_mesh.Raycast(new Ray(visual.TransformPoint(bb.center+new Vector3((x-.5f)*bb.size.x,bb.extents.y+2,(z-.5f)*bb.size.z)),visual.TransformVector(Vector3.down)),20,out _);V(hit,"Native Classic top selected");}}
                    // Removed at once, so the next species starts with an empty fixture.
                    UnityEngine.Object.DestroyImmediate(visual.gameObject);
                }
                Plugin.Info($"ISOLATED 022 {checks} native mesh/BVH ray checks passed: {StyleIds.SharedStyleCount} custom seats, head/flank/belly misses, F7 scale/rotation/distance, body occlusion and native Classic top. " +
                    "Inactive fixtures; no actual crosshair, Follow/Stay, rename, mounting/removal RPC or world test.");
            }catch(Exception e){Plugin.Error("ISOLATED 022 FAILED "+e);}finally{UnityEngine.Object.Destroy(fixture);}
        }
    }

    /// <summary>
    /// Checks saddle style data: variant counts, factory seeding, concept meshes, renderer limits,
    /// item persistence and icons.
    /// </summary>
    internal static class Release023Diagnostics {
        internal static void Inspect() {
            if (!Application.isBatchMode) return; int checks = 0;
            void V(bool ok,string reason){if(!ok)throw new InvalidOperationException(reason);checks++;}
            GameObject fixture=new GameObject("ZF_023_inactive_concepts");fixture.SetActive(false);
            try {
                ItemDrop saddle=PrefabManager.Instance.GetPrefab("Ellavex_BjornSaddle").GetComponent<ItemDrop>();
                // Requires exactly 19 crafting variants on both saddle items.
                V(saddle.m_itemData.m_shared.m_variants==19,"19 native crafting variants");
                V(PrefabManager.Instance.GetPrefab("SaddleLox").GetComponent<ItemDrop>().m_itemData.m_shared.m_variants==19,"19 native Lox crafting variants; historic indices retained");
                Material mat=PrefabManager.Instance.GetPrefab("SaddleLox").GetComponentInChildren<Renderer>(true).sharedMaterial;
                // A source preset with distinct values, so any write-back to it by SeedStyle can
                // be detected.
                PresetRecord factory=new PresetRecord {enabled=true,species="Bjorn",position=new[]{.1f,.2f,.3f},seat=new[]{.4f,.5f,.6f}};
                // Only the styles after the first twelve ids are checked here.
                foreach(string style in StyleIds.All.Skip(12)) {
                    PresetRecord seeded=PresetLibrary.SeedStyle(factory,"Bjorn",style),factory_calibration=FactoryPresets.Get("Bjorn",style);
                    V(seeded.position.SequenceEqual(factory_calibration.position)&&seeded.rotation.SequenceEqual(factory_calibration.rotation)&&seeded.scale.SequenceEqual(factory_calibration.scale),"Factory model uses the saved per-saddle calibration");
                    V(seeded.seat.SequenceEqual(factory_calibration.seat)&&seeded.seatRotation.SequenceEqual(factory_calibration.seatRotation),"Factory rider uses the saved base position and rotation");
                    // The source values must still be .2 and .5, and the seed needs its own id.
                    V(factory.position[1]==.2f&&factory.seat[1]==.5f&&seeded.id!=factory.id,"Seed never edits source calibration");
                    SaddleMeshData style_mesh=PresetJson.FromJson<SaddleMeshData>(Encoding.UTF8.GetString(SaddleStyles.Resource("Bjorn-"+style+".json")));
                    // Tressee and nomade have no stirrups; every other style must have one A and
                    // one B stirrup frame.
                    int feet=style=="tressee"||style=="nomade"?0:2;
                    V(style_mesh.conceptRevision==2&&style_mesh.sideA=="+X"&&style_mesh.forward=="+Z","Concept coordinate convention");
                    V(style_mesh.footAssemblies==feet&&style_mesh.parts.Count(p=>p.name=="foot-A-frame")==feet/2,"Saddle A stirrup count "+style);
                    V(style_mesh.parts.Count(p=>p.name=="foot-B-frame")==feet/2,"Saddle B stirrup count "+style);
                    foreach(SaddleMeshPart part in style_mesh.parts.Where(p=>p.name.StartsWith("foot-",StringComparison.Ordinal))){
                        // Vertices are flat xyz triples, so index i*3 is x. A parts need x > 0.4
                        // and B parts x < -0.4, and every foot part must have zero flex.
                        float side=part.name.StartsWith("foot-B-",StringComparison.Ordinal)?-1:1;V(Enumerable.Range(0,part.vertices.Length/3).All(i=>part.vertices[i*3]*side>.4f),"Every foot component stays on its side");V(part.flex.All(f=>f==0),"Foot assembly rigid");
                    }
                    // Only parts named soft- may carry nonzero flex.
                    foreach(SaddleMeshPart part in style_mesh.parts.Where(p=>!p.name.StartsWith("soft-",StringComparison.Ordinal)))V(part.flex.All(f=>f==0),"Framework / luggage never skins like animal");
                    GameObject visuals=SaddleStyles.Geometry("Bjorn",style,fixture.transform,default(Bounds),mat);
                    // Each mesh must stay under 65535 vertices, which fits 16-bit indices.
                    V(visuals.GetComponentsInChildren<MeshFilter>(true).All(f=>f.sharedMesh.vertexCount<65535),"16-bit renderer batches");
                    V(!visuals.GetComponentsInChildren<Collider>(true).Any(),"Cosmetic model has no physical component");
                    // A clone with its variant set to the style index, so the prefab's own item
                    // data is left unchanged.
                    ItemDrop.ItemData styled=saddle.m_itemData.Clone();styled.m_variant=StyleIds.Index(style);SaddleStyles.Normalize(styled);
                    V(new Inventory("023 style",null,4,4).AddItem(styled),"Styled item inserted");
                    // Saves the item to a package, then loads it into a fresh ItemData from a copy
                    // of its bytes.
                    ZPackage package=new ZPackage();styled.Save(package);ItemDrop.ItemData loaded=new ItemDrop.ItemData();ItemDrop.ItemData.Load(new ZPackage(package.GetArray()),loaded,(Version.Item)109);
                    // The drop prefab and shared data come from the source, so the check covers
                    // the saved variant and the style read back from it.
                    loaded.m_dropPrefab=saddle.gameObject;loaded.m_shared=styled.m_shared;V(loaded.m_variant==StyleIds.Index(style)&&SaddleStyles.ItemStyle(loaded)==style,"Native ItemData persistence "+style);
                    V(SaddleStyles.Icon("Bjorn",style).texture.width==256,"Own icon embedded");UnityEngine.Object.DestroyImmediate(visuals);
                }
                Plugin.Info($"ISOLATED 023 {checks} embedded concept geometry, one stirrup pair on equipped saddles / none on Tressée and Nomade, rigid luggage, native ItemData style roundtrips and icons passed. No rider-foot contact, interactive style change, world animation or two-client validation.");
                // Logs the distinct names of all loaded clips containing saddle or ride, ignoring
                // case.
                Plugin.Info("RIDER CLIPS 023 "+string.Join(",",UnityEngine.Resources.FindObjectsOfTypeAll<AnimationClip>().Where(c=>c.name.IndexOf("saddle",StringComparison.OrdinalIgnoreCase)>=0||c.name.IndexOf("ride",StringComparison.OrdinalIgnoreCase)>=0).Select(c=>c.name).Distinct()));
                GameObject player=PrefabManager.Instance.GetPrefab("Player");
                // If the Player prefab or its Visual child is missing, pose logging is skipped
                // without a failure.
                if(player&&player.transform.Find("Visual")){
                    Transform visual=UnityEngine.Object.Instantiate(player.transform.Find("Visual").gameObject,fixture.transform,false).transform;Animator animator=visual.GetComponentInChildren<Animator>(true);
                    // Samples each saddle clip at half its length. It logs the foot, pelvis and
                    // hips positions relative to the visual root, in G9 format.
                    if(animator&&animator.runtimeAnimatorController)foreach(AnimationClip clip in animator.runtimeAnimatorController.animationClips.Where(c=>c.name.IndexOf("saddle",StringComparison.OrdinalIgnoreCase)>=0).Distinct().ToArray()){clip.SampleAnimation(animator.gameObject,clip.length*.5f);Plugin.Info("RIDER POSE 023 "+clip.name+" "+string.Join("; ",visual.GetComponentsInChildren<Transform>(true).Where(t=>t.name.IndexOf("foot",StringComparison.OrdinalIgnoreCase)>=0||t.name.IndexOf("pelvis",StringComparison.OrdinalIgnoreCase)>=0||t.name.IndexOf("hips",StringComparison.OrdinalIgnoreCase)>=0).Select(t=>t.name+"="+visual.InverseTransformPoint(t.position).ToString("G9"))));}
                    UnityEngine.Object.DestroyImmediate(visual.gameObject);
                }
            }catch(Exception e){Plugin.Error("ISOLATED 023 FAILED "+e);}finally{UnityEngine.Object.Destroy(fixture);}
        }
    }
}
