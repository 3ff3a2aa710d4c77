/*
 * Runs a self-contained diagnostic of how native star (level) visuals interact with per-bear
 * genetic coats. It spawns temporary Bjorn, Boar and Lox actors with hand-built ZDOs, drives the
 * native LevelEffects start and level callbacks by reflection, and asserts material, scale, stat
 * and genome outcomes through Check. It first removes the PreserveBearStarCoat transpiler to run
 * the native control, then reapplies it for the coat runs. It saves PNG portraits through an
 * isolated camera. Global state it touches, including the Harmony patch, the static material
 * cache, config flags, scene lights and shader globals, is saved first and restored in finally
 * blocks.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace RenteNo
{
    internal static class Release046Diagnostics
    {
        internal static void Inspect(Transform root)
        {
            // Builds a fixed foundation genome with the given variant, stores it as JSON under the
            // bear's genes key in its ZDO, and applies it through BearAppearance so the renderer
            // gets the genetic material.
            BearGenes Coat(Character bag, string variant)
            {
                var genes = BearGenetics.FoundationRecord("star-fixture");
                genes.variant = variant;
                bag.GetComponent<ZNetView>().GetZDO().Set("zf_bjorn_genes_v1", PresetJson.ToJson(genes, false));
                BearAppearance.Bind(bag).Refresh(genes); return genes;
            }
            // Invokes the private LevelEffects.Start by reflection. If m_character is still unset
            // afterwards, it wires the character, the OnLevelSet callback and the current level by
            // hand, so that later SetLevel calls reach the effects component.
            void Start(Character bid)
            {
                var effects = bid.GetComponentInChildren<LevelEffects>(true);
                AccessTools.Method(typeof(LevelEffects), "Start").Invoke(effects, Array.Empty<object>());
                if (!(Character)AccessTools.Field(typeof(LevelEffects), "m_character").GetValue(effects))
                {
                    AccessTools.Field(typeof(LevelEffects), "m_character").SetValue(effects, bid);
                    bid.m_onLevelSet += (Action<int>)Delegate.CreateDelegate(typeof(Action<int>), effects, AccessTools.Method(typeof(LevelEffects), "OnLevelSet"));
                    effects.SetupLevelVisualization(bid.GetLevel());
                }
            }
            // The config flag and lifecycle flag are captured here so the finally block can put
            // them back whatever the outcome; objects and records collect everything Actor creates
            // for teardown.
            int checks = 0; var priorReady = Plugin.ConfigReady; var priorTerminal = PlacementLifecycle.Ending;
            var objects = new List<GameObject>(); var records = new List<ZDO>();
            // ZNetScene's private view-per-ZDO map; Actor registers each fake view here and the
            // finally block removes it.
            var instances = (Dictionary<ZDO, ZNetView>)AccessTools.Field(typeof(ZNetScene), "m_instances").GetValue(ZNetScene.instance);
            // A failed check throws, so the catch below logs only the first failed reason and
            // skips every later check; checks counts only passes.
            void Check(bool ok, string reason) { if (!ok) throw new InvalidOperationException(reason); checks++; }
            Character Actor(string species)
            {
                // Renaming drops the clone suffix, giving the object the plain prefab name.
                var go = UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab(species), root, false); go.name = species; objects.Add(go);
                var c = go.GetComponent<Character>(); var view = go.GetComponent<ZNetView>();
                // Each actor gets a fresh ZDO owned by this session with 100 health, hooked into
                // the view, the scene map and the character by reflection, so network reads and
                // writes work without a loaded world.
                var z = ZDOMan.instance.CreateNewZDO(go.transform.position, species.GetStableHashCode()); records.Add(z);
                z.SetOwner(ZDOMan.GetSessionID()); z.SetPrefab(species.GetStableHashCode());
                z.Set(ZDOVars.s_health, 100f); z.Set(ZDOVars.s_maxHealth, 100f);
                AccessTools.Field(typeof(ZNetView), "m_zdo").SetValue(view, z); instances[z] = view;
                AccessTools.Field(typeof(Character), "m_nview").SetValue(c, view);
                AccessTools.Field(typeof(Character), "m_level").SetValue(c, 1);
                var e = go.GetComponentInChildren<LevelEffects>(true);
                // Species without their own LevelEffects get a component whose level setups copy
                // Bjorn's scale, HSV and emission values. m_enableObject is not copied, so those
                // controls never toggle star objects.
                if (!e && species != "Bjorn")
                {
                    e = go.AddComponent<LevelEffects>(); e.m_mainRender = go.GetComponentsInChildren<SkinnedMeshRenderer>(true).First();
                    e.m_levelSetups = PrefabManager.Instance.GetPrefab("Bjorn").GetComponentInChildren<LevelEffects>(true).m_levelSetups
                        .Select(bad => new LevelEffects.LevelSetup { m_scale = bad.m_scale, m_hue = bad.m_hue, m_saturation = bad.m_saturation, m_value = bad.m_value, m_setEmissiveColor = bad.m_setEmissiveColor, m_emissiveColor = bad.m_emissiveColor }).ToList();
                    Plugin.Info("AUDIT046 nonbear control " + species + " has no native LevelEffects; supplied test-only component/settings, original prefab untouched.");
                }
                AccessTools.Field(typeof(LevelEffects), "m_character").SetValue(e, c);
                return c;
            }
            // Asserts that a bear shows no star overlay: the renderer still holds an individual
            // ZF_Bjorn_ material, with zero emission and zero HSV shift, and the death colour
            // query also reports zero shift.
            void Neutral(Character box, string label)
            {
                var effects = box.GetComponentInChildren<LevelEffects>(true); var material = effects.m_mainRender.sharedMaterial;
                Check(material.name.StartsWith("ZF_Bjorn_"), label + " individual material retained");
                Check(material.GetColor("_EmissionColor").maxColorComponent == 0, label + " no star HDR emission");
                Check(material.GetFloat("_Hue") == 0 && material.GetFloat("_Saturation") == 0 && material.GetFloat("_Value") == 0, label + " star HSV does not overlay coat");
                effects.GetColorChanges(out var hue, out var saturation, out var value);
                Check(hue == 0 && saturation == 0 && value == 0, label + " death color query has no star overlay");
            }
            // The static species/level material cache on LevelEffects (read with a null instance).
            // The copy lets finally destroy only materials created during this run and restore the
            // original entries.
            var materials = (Dictionary<string, Material>)AccessTools.Field(typeof(LevelEffects), "m_materials").GetValue(null);
            var priorMaterials = new Dictionary<string, Material>(materials);
            var hookHarmony = new Harmony("RenteNo"); var setup = AccessTools.Method(typeof(LevelEffects), "SetupLevelVisualization");
            var preserve = new HarmonyMethod(AccessTools.Method(typeof(PreserveBearStarCoat), "Transpiler")); bool hookRemoved = false;
            string folder = Path.Combine(PresetLibrary.Folder, "diagnostics"); Directory.CreateDirectory(folder);
            try
            {
                // Clearing the cache makes the control below build its star material fresh, not
                // pick up one cached earlier.
                Plugin.ConfigReady = true; PlacementLifecycle.Ending = false; materials.Clear();
                var oneStar = PrefabManager.Instance.GetPrefab("Bjorn").GetComponentInChildren<LevelEffects>(true);
                // The control only proves anything if Bjorn's first star setup has HDR emission
                // (red channel above 10) and the second has none.
                Check(oneStar.m_levelSetups.Count >= 2 && oneStar.m_levelSetups[0].m_setEmissiveColor && oneStar.m_levelSetups[0].m_emissiveColor.r > 10 && !oneStar.m_levelSetups[1].m_setEmissiveColor,
                    "installed one-star template has HDR orange emission; two-star template does not");
                // Runs the native path without the transpiler. hookRemoved makes finally reapply
                // it if anything fails before the patch is restored below.
                hookHarmony.Unpatch(setup, AccessTools.Method(typeof(PreserveBearStarCoat), "Transpiler")); hookRemoved = true;
                var bjorn = Actor("Bjorn"); Coat(bjorn, "grizzly"); Start(bjorn); var oldMaterial = bjorn.GetComponentInChildren<LevelEffects>(true).m_mainRender.sharedMaterial;
                bjorn.SetLevel(2); var oldStarMaterial = bjorn.GetComponentInChildren<LevelEffects>(true).m_mainRender.sharedMaterial;
                Plugin.Info($"AUDIT046 old control assigned={oldMaterial.name} current={oldStarMaterial.name} emission={oldStarMaterial.GetColor("_EmissionColor")} level={bjorn.GetLevel()} callbacks={bjorn.m_onLevelSet?.GetInvocationList().Length} graphics={SystemInfo.graphicsDeviceType} remainingTranspilers={string.Join(",", Harmony.GetPatchInfo(setup).Transpilers.Select(p => p.PatchMethod.DeclaringType?.Name))}");
                Check(oldStarMaterial != oldMaterial && oldStarMaterial.GetColor("_EmissionColor").r > 10, "actual old native callback overwrites genetic material with HDR star material");
                // A second bear with a different coat reaching level 2 must receive the very same
                // cached star material instance. This shows the cache shares one material across
                // individuals with distinct textures.
                var second = Actor("Bjorn"); Coat(second, "black"); Start(second); var differentMaterial = second.GetComponentInChildren<LevelEffects>(true).m_mainRender.sharedMaterial;
                second.SetLevel(2);
                Check(second.GetComponentInChildren<LevelEffects>(true).m_mainRender.sharedMaterial == oldStarMaterial && oldStarMaterial.mainTexture != differentMaterial.mainTexture,
                    "old species/level cache also replaces a second individual's distinct coat");
                Render(bjorn, folder, "bjorn-032-before-one-star");
                // From here on the transpiler is active, and every bear check expects the genetic
                // coat to survive star callbacks.
                hookHarmony.Patch(setup, transpiler: preserve); hookRemoved = false;
                foreach (var variant in BearInheritance.Variants)
                {
                    // Applies stars before the coat, checking that a later genetic refresh is not
                    // overlaid by an earlier star setup.
                    var first = Actor("Bjorn"); Start(first); first.SetLevel(2); Coat(first, variant); Neutral(first, variant + " stars-before-coat");
                    var bear = Actor("Bjorn"); var genes = Coat(bear, variant); var effects = bear.GetComponentInChildren<LevelEffects>(true);
                    var coatMaterial = effects.m_mainRender.sharedMaterial; var texture = coatMaterial.mainTexture; var mesh = ((SkinnedMeshRenderer)effects.m_mainRender).sharedMesh;
                    // Genes string, run speed and faction are captured before Start so each level
                    // step can be compared against them.
                    var receivedGenes = bear.GetComponent<ZNetView>().GetZDO().GetString("zf_bjorn_genes_v1", "");
                    float receivedSpeed = bear.m_runSpeed; var receivedFaction = bear.GetFaction();
                    Start(bear);
                    // The final 2 checks stepping back down from 3, not only climbing.
                    foreach (var level in new[] { 1, 2, 3, 2 })
                    {
                        bear.SetLevel(level); Neutral(bear, variant + " native level " + level);
                        Check(bear.GetLevel() == level && bear.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_level) == level, variant + " native level and network field preserved");
                        // Max health must scale linearly with level, e.g. level 3 gives three
                        // times the base.
                        Check(Mathf.Abs(bear.GetMaxHealth() - bear.GetMaxHealthBase() * level) < .001f && bear.m_runSpeed == receivedSpeed && bear.GetFaction() == receivedFaction,
                            variant + " native star health/speed/faction preserved");
                        // Level setups begin at two stars: level 2 reads index 0, level 3 reads
                        // index 1, and level 1 expects unit scale.
                        float expectedScale = level > 1 ? effects.m_levelSetups[level - 2].m_scale : 1f;
                        Check(Vector3.Distance(effects.transform.localScale, Vector3.one * expectedScale) < .0001f, variant + " native visual star scale preserved");
                        Check(effects.m_mainRender.sharedMaterial == coatMaterial && coatMaterial.mainTexture == texture && ((SkinnedMeshRenderer)effects.m_mainRender).sharedMesh == mesh, variant + " own texture/rig retained across native callbacks");
                        Check(bear.GetComponent<ZNetView>().GetZDO().GetString("zf_bjorn_genes_v1", "") == receivedGenes, variant + " genome/ancestry never rerolled by stars");
                        if (level > 1 && effects.m_levelSetups[level - 2].m_enableObject) Check(effects.m_levelSetups[level - 2].m_enableObject.activeSelf, variant + " native star object toggle retained");
                        // Re-running the genetic refresh after every level change must keep the
                        // same material instance, not allocate a new one.
                        BearAppearance.Bind(bear).Refresh(genes);
                        Check(effects.m_mainRender.sharedMaterial == coatMaterial,
                            variant + " repeated genetic tick does not recreate materials");
                        // Level 2 appears twice in the sequence, so its portrait file is written
                        // twice and the later render replaces the first.
                        if (variant == "grizzly") Render(bear, folder, "bjorn-032-fixed-" + variant + "-level" + level);
                    }
                    var replica = Actor("Bjorn"); Start(replica); replica.SetLevel(2); Coat(replica, variant);
                    var replicaZdo = replica.GetComponent<ZNetView>().GetZDO();
                    // Clearing ownership on the ZDO simulates a non-owning client, then the
                    // visualization is called directly as that client would see it.
                    AccessTools.Property(typeof(ZDO), "Owner").SetValue(replicaZdo, false, null);
                    replica.GetComponentInChildren<LevelEffects>(true).SetupLevelVisualization(2);
                    Neutral(replica, variant + " replica visual");
                }
                // Non-bear controls: their native star path must still swap in a tinted material
                // whose HSV equals the first level setup, and report the same values to the colour
                // query.
                foreach (var species in new[] { "Boar", "Lox" })
                {
                    var animal = Actor(species); Start(animal); var effects = animal.GetComponentInChildren<LevelEffects>(true);
                    var material = effects.m_mainRender.sharedMaterial; animal.SetLevel(2);
                    var levelSetup = effects.m_levelSetups[0];
                    var nativeMaterial = effects.m_mainRender.sharedMaterial;
                    Check(nativeMaterial != material && Mathf.Abs(nativeMaterial.GetFloat("_Hue") - levelSetup.m_hue) < .0001f && Mathf.Abs(nativeMaterial.GetFloat("_Saturation") - levelSetup.m_saturation) < .0001f && Mathf.Abs(nativeMaterial.GetFloat("_Value") - levelSetup.m_value) < .0001f,
                        species + " native material tint/cache unchanged");
                    effects.GetColorChanges(out var hue, out var saturation, out var value);
                    Check(hue == levelSetup.m_hue && saturation == levelSetup.m_saturation && value == levelSetup.m_value, species + " native ragdoll color query unchanged");
                }
                // Renaming to MiniBjorn and giving it a Growup that grows into Bjorn checks that
                // BearStarAppearance still applies to the growing form.
                var grower = Actor("Bjorn"); grower.gameObject.name = "MiniBjorn"; var growup = grower.gameObject.GetComponent<Growup>();
                if (!growup) growup = grower.gameObject.AddComponent<Growup>(); growup.m_grownPrefab = PrefabManager.Instance.GetPrefab("Bjorn");
                Check(BearStarAppearance.Applies(grower.GetComponentInChildren<LevelEffects>(true)), "growing Bjorn species mapping remains scoped to bears");
                Plugin.Info($"ISOLATED 046 {checks} native star/coat checks passed; actual old HDR/cache control, four coats, levels 1/2/3, ordering/repeated callbacks, replica visual and Boar/Lox controls. Native Start/SetLevel/materials/rigs execute with supplied inactive Awake/ZDOs; portraits use an isolated camera, no loaded-world lighting or two-client validation. graphics={SystemInfo.graphicsDeviceType}");
            }
            catch (Exception error) { Plugin.Error("ISOLATED 046 FAILED " + error); }
            finally
            {
                // Reapplies the transpiler only when the control removed it and the body failed
                // before patching it back.
                if (hookRemoved) hookHarmony.Patch(setup, transpiler: preserve);
                foreach (var go in objects) if (go) UnityEngine.Object.DestroyImmediate(go);
                // Removes the instance-map entry before destroying the ZDO, so the scene never
                // keeps a destroyed record.
                foreach (var z in records) { instances.Remove(z); ZDOMan.instance.DestroyZDO(z); }
                // Only cache materials absent from the snapshot are destroyed; Distinct avoids
                // destroying one material twice when several keys share it.
                foreach (var material in materials.Values.Except(priorMaterials.Values).Distinct()) if (material) UnityEngine.Object.DestroyImmediate(material);
                materials.Clear(); foreach (var pair in priorMaterials) materials[pair.Key] = pair.Value;
                Plugin.ConfigReady = priorReady; PlacementLifecycle.Ending = priorTerminal;
            }
        }
        /// <summary>
        /// Portrait from a fixed front-side, slightly raised viewpoint.
        /// </summary>
        static void Render(Character c, string folder, string filename)
        {
            RenderFrom(c, folder, filename, new Vector3(5, 2.5f, 4));
        }

        internal static void RenderFrom(Character c, string folder, string filename, Vector3 cameraOffset)
        {
            // Does nothing without a graphics device, so headless runs skip portraits.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
            // The stage stays inactive while the copy is stripped, so the removed components never
            // wake; activation happens only once camera and light are configured.
            var stage = new GameObject("ZF_046_portrait"); stage.SetActive(false);
            // Active render target, fog, sun/ambient shader globals and sun direction are saved
            // here and restored in finally.
            var previousActive = RenderTexture.active; bool priorFog = RenderSettings.fog;
            var priorLighting = new[] { "_SunColor", "_AmbientColor", "_SunFogColor" }.ToDictionary(n => n, n => Shader.GetGlobalColor(n));
            var priorSunDir = Shader.GetGlobalVector("_SunDir");
            var target = new RenderTexture(640, 640, 24); var image = new Texture2D(640, 640, TextureFormat.RGB24, false);
            var lights = UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None);
            var masks = lights.Select(l => l.cullingMask).ToArray();
            try
            {
                // Scene lights stop lighting layer 31, the portrait layer; their original masks
                // are restored by index in finally, skipping lights destroyed meanwhile.
                foreach (var light in lights) light.cullingMask &= ~(1 << 31);
                RenderSettings.fog = false;
                var portrait = UnityEngine.Object.Instantiate(c.transform.Find("Visual").gameObject, stage.transform, false);
                // Only the Visual child is copied, so it is multiplied by the character root's
                // scale to keep root-level size in the portrait.
                portrait.transform.localScale = Vector3.Scale(portrait.transform.localScale, c.transform.localScale);
                foreach (var component in portrait.GetComponentsInChildren<CharacterAnimEvent>(true)) UnityEngine.Object.DestroyImmediate(component);
                foreach (var effects in portrait.GetComponentsInChildren<LevelEffects>(true)) UnityEngine.Object.DestroyImmediate(effects);
                foreach (var saddle in portrait.GetComponentsInChildren<Sadle>(true)) UnityEngine.Object.DestroyImmediate(saddle);
                foreach (var t in portrait.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = 31;
                // Disabling the animator freezes the copied pose.
                var animator = portrait.GetComponentInChildren<Animator>(true); if (animator) animator.enabled = false;
                var cameraObject = new GameObject("camera"); cameraObject.transform.SetParent(stage.transform, false);
                // The disabled camera draws only on the explicit Render call below and sees only
                // layer 31.
                var camera = cameraObject.AddComponent<Camera>(); camera.enabled = false; camera.cullingMask = 1 << 31;
                camera.clearFlags = CameraClearFlags.SolidColor; camera.backgroundColor = new Color(.035f, .045f, .06f);
                camera.nearClipPlane = .01f; camera.farClipPlane = 30; camera.targetTexture = target; camera.orthographic = true;
                var lightObject = new GameObject("key"); lightObject.transform.SetParent(stage.transform, false);
                var key = lightObject.AddComponent<Light>(); key.type = LightType.Directional; key.intensity = 1.2f; key.cullingMask = 1 << 31;
                lightObject.transform.rotation = Quaternion.Euler(25, -35, 0);
                stage.SetActive(true);
                var renderers = portrait.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                // Requires at least one skinned renderer; bounds grow to cover them all.
                var bounds = renderers[0].bounds; foreach (var renderer in renderers.Skip(1)) bounds.Encapsulate(renderer.bounds);
                // Half-height is 0.6 of the larger of height and depth, e.g. bounds 2 high and 3
                // deep give 1.8, leaving margin around the model.
                camera.orthographicSize = Mathf.Max(bounds.size.y, bounds.size.z) * .6f;
                camera.transform.position = bounds.center + cameraOffset;
                camera.transform.LookAt(bounds.center);
                // Shader globals are overridden for this one render so the game's shaders use the
                // key light, no sun fog and a fixed ambient.
                Shader.SetGlobalColor("_AmbientColor", new Color(.2f, .21f, .23f)); Shader.SetGlobalColor("_SunColor", Color.white * 1.2f);
                Shader.SetGlobalVector("_SunDir", -key.transform.forward); Shader.SetGlobalColor("_SunFogColor", Color.black);
                // ReadPixels reads from the active render target, so the target is made active
                // after rendering; Apply commits the pixels before PNG encoding.
                camera.Render(); RenderTexture.active = target; image.ReadPixels(new Rect(0, 0, 640, 640), 0, 0); image.Apply();
                File.WriteAllBytes(Path.Combine(folder, filename + ".png"), image.EncodeToPNG());
            }
            finally
            {
                foreach (var pair in priorLighting) Shader.SetGlobalColor(pair.Key, pair.Value);
                Shader.SetGlobalVector("_SunDir", priorSunDir);
                RenderSettings.fog = priorFog;
                RenderTexture.active = previousActive;
                for (int i = 0; i < lights.Length; i++) if (lights[i]) lights[i].cullingMask = masks[i];
                // Destroying the stage also removes the portrait copy, camera and key light
                // created under it.
                UnityEngine.Object.DestroyImmediate(image); target.Release(); UnityEngine.Object.DestroyImmediate(target);
                UnityEngine.Object.DestroyImmediate(stage);
            }
        }
    }
}
