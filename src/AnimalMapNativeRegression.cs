/*
 * Runs an in-game self-check on live objects and returns how many assertions passed, throwing on
 * the first one that fails. It spawns five species through the supplied actor factory. On the Deer
 * it checks, for each star level, the sex assignment, names, size factor, health, coat material
 * and mesh. It then checks the map marker registry, the personal preference save, zone-unload and
 * death handling, and portrait generation. The Markers setting is forced on for the run, and both
 * it and the marker registry are reset in the finally block. Textures, renders and portraits are
 * written as PNGs under a diagnostics folder for inspection.
 */
using HarmonyLib;
using LetMeTameYou;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RenteNo {
    internal static class AnimalMapNativeRegression {
        internal static int Inspect(Func<string, Character> actor, ZNetScene scene, ZDOMan manager) {
            int checks = 0;
            // A failed check throws with its name as the message, so the count returned only ever
            // reflects a run in which every check passed.
            Action<bool, string> ok = (value, name) => { if (!value) throw new InvalidOperationException(name); checks++; };
            string dir = Path.Combine(PresetLibrary.Folder, "diagnostics", "animals042");
            Directory.CreateDirectory(dir);
            // The current value is kept so the finally block can restore it after the checks have
            // run with markers switched on.
            bool oldMarkers = Plugin.Markers.Value;
            Plugin.Markers.Value = true;
            var created = new List<Character>();
            try {
                string[] species = { "Wolf", "Boar", "Hare", "Greyling", "Deer" };
                for (int i = 0; i < species.Length; i++) {
                    string id = species[i]; var c = actor(id); created.Add(c);
                    var z = c.GetComponent<ZNetView>().GetZDO();
                    if (id == "Deer") {
                        var skinned = c.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                        foreach (var r in skinned) Plugin.Info("DEER042 NATIVE renderer=" + r.name + " mesh=" + r.sharedMesh?.name + " bones=" + string.Join(",", r.bones.Where(b=>b).Select(b=>b.name)) + " materials=" + string.Join(",", r.sharedMaterials.Where(m=>m).Select(m=>m.name + ":" + m.mainTexture?.name)));
                        for (int level = 1; level <= 3; level++) {
                            // For each star level, the sex state, body binding, stats and deer
                            // state are refreshed in this order before anything is read back.
                            c.SetLevel(level); AnimalSexState.Ensure(c); var binding = SexBody.Bind(c); binding.Refresh(); SexStats.Refresh(c); DeerState.Refresh(c);
                            ok(AnimalSexState.Read(c) == DeerTraits.Sex(level) && z.GetInt("zf_sex_v1", 0)==(int)DeerTraits.Sex(level), "native Deer level sex assignment " + level);
                            ok(c.GetHoverName() == Texts.L(DeerTraits.NameKey(level)), "native Deer default hover name " + level);
                            // Level 1 expects a size factor of exactly 1, while levels 2 and 3
                            // expect the configured MaleFactor.
                            ok(Mathf.Abs(binding.Factor - (level == 1 ? 1f : BearGenetics.MaleFactor.Value)) < 0.0001f, "Deer uses existing sex size factor " + level);
                            // Five more refresh rounds must leave max health and scale unchanged,
                            // which shows that repeated refreshes do not stack their bonuses.
                            float beforeHp=c.GetMaxHealth(), beforeScale=c.transform.localScale.x; for (int r=0;r<5;r++){binding.Refresh(); SexStats.Refresh(c); DeerState.Refresh(c);}
                            ok(Mathf.Abs(beforeHp-c.GetMaxHealth())<.0001f && Mathf.Abs(beforeScale-c.transform.localScale.x)<.0001f, "Deer idempotent stats/scale "+level);
                            // Expected max health is base × level, × 1.1 when the level is above
                            // 1. For example, base 100 gives 100 at level 1 and 330 at level 3.
                            ok(Mathf.Abs(beforeHp - c.GetMaxHealthBase()*level*(level==1?1f:1.1f))<.001f, "Deer star HP and sex bonus compose once "+level);
                            if (level == 1) {
                                ok(skinned.Any(r => r.sharedMaterials.Any(m => m && m.name.StartsWith("ZF_DoeSpots_", StringComparison.Ordinal))), "native doe actually receives a spotted private material");
                                foreach (var r in skinned) {
                                    // The native mesh is taken from the prefab renderer with the
                                    // same name. First throws if there is none, which fails the
                                    // whole run.
                                    var originalMesh=r.sharedMesh; var native=Jotunn.Managers.PrefabManager.Instance.GetPrefab("Deer").GetComponentsInChildren<SkinnedMeshRenderer>(true).First(n=>n.name==r.name).sharedMesh;
                                    // Both bakes use the same renderer and bones, first with the
                                    // native mesh and then with the private one, so the poses are
                                    // directly comparable. The finally block puts the private mesh
                                    // back and destroys both temporary meshes.
                                    var nativeBake=new Mesh(); var seamBake=new Mesh(); try { r.sharedMesh=native; r.BakeMesh(nativeBake); r.sharedMesh=originalMesh; r.BakeMesh(seamBake);
                                        var tris=nativeBake.triangles; var nativePositions=nativeBake.vertices; var atlasPositions=seamBake.vertices;
                                        // The private mesh is expected to have one vertex per
                                        // triangle corner. For example, 3000 native indices
                                        // require 3000 private vertices and the same index count.
                                        ok(tris.Length==originalMesh.vertexCount && tris.Length==seamBake.triangles.Length, "atlas duplicates vertices without adding or losing faces");
                                        // Corner k of the private bake must sit within 0.0001 of
                                        // the native vertex that native index k points to.
                                        ok(tris.Select((index,corner)=>Vector3.Distance(nativePositions[index],atlasPositions[corner])).All(distance=>distance<.0001f), "atlas preserves exact skinned native surface");
                                        ok(originalMesh.bindposes.Length==native.bindposes.Length && originalMesh.boneWeights.All(w=>Mathf.Abs(w.weight0+w.weight1+w.weight2+w.weight3-1f)<.001f), "private atlas retains native bind poses and normalized bone weights");
                                    } finally { r.sharedMesh=originalMesh; Object.Destroy(nativeBake); Object.Destroy(seamBake); }
                                }
                                // Exports the albedo of each spotted material. The cast assumes
                                // the main texture is a Texture2D.
                                foreach (var r in skinned) foreach (var material in r.sharedMaterials.Where(m => m && m.name.StartsWith("ZF_DoeSpots_", StringComparison.Ordinal))) File.WriteAllBytes(Path.Combine(dir, "doe-" + r.name + "-albedo.png"), ((Texture2D)material.mainTexture).EncodeToPNG());
                                AnimalMapVisualFixture.Render(c, dir, "doe-spotted");
                            } else ok(!skinned.Any(r => r.sharedMaterials.Any(m => m && m.name.StartsWith("ZF_DoeSpots_", StringComparison.Ordinal))), "starred stag keeps native coat "+level);
                            // The custom name is cleared again so that the next level's default
                            // hover-name check is not affected by it.
                            z.Set(ZDOVars.s_tamedName, "Map custom name"); ok(c.GetHoverName()=="Map custom name", "custom Deer name retains native precedence "+level); z.Set(ZDOVars.s_tamedName, "");
                        }
                        // After all levels, the shared prefab must carry no spotted material,
                        // showing that the per-instance materials did not leak into it.
                        ok(!Jotunn.Managers.PrefabManager.Instance.GetPrefab("Deer").GetComponentsInChildren<Renderer>(true).Any(r => r.sharedMaterials.Any(m=>m && m.name.StartsWith("ZF_DoeSpots_", StringComparison.Ordinal))), "prefab materials unchanged");
                        foreach (var r in skinned) ok(r.sharedMesh, "native Deer topology retained");
                    }
                }
                MountMarkers.Reset(); MountMarkers.Tick(); var records=MountMarkers.Snapshot();
                // Ticks up to 80 more times until every spawned creature has a record, clearing
                // MountMarkers' private static field next to 0 before each Tick.
                for (int i=0;i<80 && created.Any(c=>!records.Any(r=>r.Id==c.GetZDOID()));++i){ AccessTools.Field(typeof(MountMarkers),"next").SetValue(null,0d); MountMarkers.Tick(); records=MountMarkers.Snapshot(); }
                foreach (var c in created) { var id=c.GetZDOID(); ok(records.Any(r=>r.Id==id), "durable map registry includes "+c.name); ok(MountMarkers.Tracks(c), "optional duplicate admission owns tamed "+c.name); ok(AnimalMapPreferences.Identity(records.Single(item=>item.Id==id).Key), "world-scoped marker identity "+c.name); }
                // Single throws unless exactly one record matches the Greyling.
                var grey=created.First(c=>c.name=="Greyling"); var g=grey.GetComponent<ZNetView>(); var greyRecord=records.Single(r=>r.Id==grey.GetZDOID());
                var marker=MountMarkers.SpeciesLabel(greyRecord.Species,0);
                // Greyling is not in the illustrated species list, so its portrait initial has to
                // come from its localized label rather than falling back to '?'.
                ok(!MountMarkers.Species.Contains(greyRecord.Species) && MountPortraits.Initial(marker)!='?', "unillustrated species resolves localized initial");
                PresetLibrary.EditAnimalMap(p=>{ AnimalMapPreferences.Toggle(p.favorites,greyRecord.Key); AnimalMapPreferences.Toggle(p.hiddenAnimals,greyRecord.Key); });
                // The personal file is read back from disk, so the check covers what was actually
                // persisted rather than what is held in memory.
                var saved=PresetJson.FromJson<PersonalPresets>(File.ReadAllText(PresetLibrary.PersonalFile));
                ok(saved.animalMap.favorites.Contains(greyRecord.Key) && !saved.animalMap.Visible(greyRecord.Species,greyRecord.Key), "actual redirected personal save retains individual filters and favorites");
                // Removing the view from ZNetScene's private m_instances makes the creature look
                // unloaded while its ZDO stays alive.
                var instances=(Dictionary<ZDO,ZNetView>)AccessTools.Field(typeof(ZNetScene),"m_instances").GetValue(scene); instances.Remove(g.GetZDO());
                AccessTools.Field(typeof(MountMarkers),"next").SetValue(null,0d); MountMarkers.Tick();
                ok(MountMarkers.Snapshot().Any(r=>r.Id==greyRecord.Id), "zone unload retains durable marker");
                // Setting health to 0 on the ZDO must make the next Tick drop the marker.
                g.GetZDO().Set(ZDOVars.s_health,0f); AccessTools.Field(typeof(MountMarkers),"next").SetValue(null,0d); MountMarkers.Tick();
                ok(!MountMarkers.Snapshot().Any(r=>r.Id==greyRecord.Id), "dead ZDO removes durable marker");
                // All tamable first-party species and a generated letter both return usable portraits.
                foreach (var item in MountMarkers.Species.Concat(new[]{"Doe","letter:G"})) foreach (var favorite in new[]{false,true}) {
                    // Every portrait must be 96 pixels wide, with and without the favorite
                    // variant. The sprite and its texture are destroyed after export.
                    var sprite=MountPortraits.Create(item,favorite); ok(sprite && sprite.texture.width==96, "native map portrait "+item+" favorite="+favorite);
                    // ':' becomes '-' in file names, so "letter:G" with favorite set is saved as
                    // "letter-G-favorite.png".
                    File.WriteAllBytes(Path.Combine(dir,item.Replace(':','-')+(favorite?"-favorite":"")+".png"),sprite.texture.EncodeToPNG()); Object.Destroy(sprite.texture); Object.Destroy(sprite);
                }
                Plugin.Info("ANIMALMAP042 PASS " + checks + " native inactive-prefab checks; coat textures exported; no loaded-world or multiplayer claim.");
                return checks;
            } finally { Plugin.Markers.Value = oldMarkers; MountMarkers.Reset(); }
        }
    }
}
