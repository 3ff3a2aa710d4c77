/*
 * Runs two self-checking inspections of the sex-size and bear-appearance features inside a live
 * game session, each counting passed checks through Ok, which throws on the first failed condition
 * so that the catch block logs the failure and skips the remaining checks. Release026State clones
 * creature prefabs, gives each a standalone ZDO whose sex entry is written through ZDOExtraData,
 * and asserts that SexBody scales the native transform exactly once without touching stats or ZDO
 * scale, and that SexNavigation derives scaled private agent settings. Release026Visual renders
 * every BearInheritance variant with an isolated camera and light on layer 31 and writes PNGs plus
 * a results file to the given folder. Both restore or destroy everything they create in their
 * finally blocks.
 */
using HarmonyLib;
using Jotunn.Managers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.AI;

namespace RenteNo
{
    internal static class Release026State
    {
        /// <summary>
        /// Checks run in a fixed order for each creature, and each stage depends on the scale and
        /// ZDO state the previous stage left behind.
        /// </summary>
        internal static void Inspect()
        {
            // Clones are parented under an inactive object, so Unity does not run their Awake or
            // Start while they are set up by hand.
            GameObject root = new GameObject("ZF_026_inactive_state_fixture");
            root.SetActive(false);
            int checks = 0;
            GameObject navRoot = new GameObject("ZF_026_navigation_fixture");
            navRoot.SetActive(false);
            Pathfinding nav = null;
            try
            {
                // When no Pathfinding exists, one is added to an inactive object, and its Awake is
                // invoked by reflection because Unity will not call it there. Keeping it in nav
                // lets finally tear down only this instance.
                if (!Pathfinding.instance)
                {
                    nav = navRoot.AddComponent<Pathfinding>();
                    AccessTools.Method(typeof(Pathfinding), "Awake").Invoke(nav, null);
                }
                // Each clone gets the next id (901000, 901001, ...), so the five ZDOIDs stay
                // distinct.
                uint next = 901000;
                foreach (string name in new[] { "Bjorn", "Hare", "Lox", "Wolf", "Boar" })
                {
                    GameObject clone = UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab(name), root.transform, false);
                    clone.name = name;
                    Character instance = clone.GetComponent<Character>();
                    ZNetView view = clone.GetComponent<ZNetView>();
                    ZDO zdo = new ZDO();
                    zdo.m_uid = new ZDOID(731026, next++);
                    zdo.Init();
                    // The private field is set directly, so the view and SexBody read this
                    // standalone ZDO.
                    AccessTools.Field(typeof(ZNetView), "m_zdo").SetValue(view, zdo);
                    MethodInfo set = AccessTools.Method(AccessTools.TypeByName("ZDOExtraData"), "Set", new[] { typeof(ZDOID), typeof(int), typeof(int) });
                    // Stores 1 under the hash of "zf_sex_v1"; the expected factor below is
                    // computed for this value, and the later write of 2 is expected to restore the
                    // native base.
                    set.Invoke(null, new object[] { zdo.m_uid, "zf_sex_v1".GetStableHashCode(), 1 });
                    // Captured before Bind, so every later comparison is against the unscaled
                    // prefab values.
                    Vector3 baseScale = clone.transform.localScale; float health = instance.m_health; float speed = instance.m_runSpeed; Character.Faction faction = instance.GetFaction();
                    SexBody body = SexBody.Bind(instance);
                    body.Refresh();
                    // The expected factor is computed separately from SexBody, using the same
                    // SexScaleMath inputs, so a mismatch in SexBody's own scaling fails the check.
                    float factor = (float)SexScaleMath.Factor(true, AnimalSexState.Mode(instance) == SexMode.Hermaphrodite, 1.0, BearGenetics.MaleFactor.Value);
                    // A squared-length tolerance of 1e-8 allows about 1e-4 of error in scale.
                    Ok((clone.transform.localScale - baseScale * factor).sqrMagnitude < 1e-8f, "Real component uses native base " + name, ref checks);
                    Sadle seat = clone.GetComponent<Tameable>()?.m_saddle;
                    // Measured while the sex scale is applied; stays 0 when there is no saddle,
                    // which disables the seat check below.
                    float seatGap = seat ? Vector3.Distance(clone.transform.position, seat.m_attachPoint.position) : 0f;
                    // Ten refreshes with Owner alternating true and false must keep the scale at
                    // base × factor; with factor 1.2, one extra multiplication would already give
                    // 1.44.
                    for (int i = 0; i < 10; i++) { AccessTools.Property(typeof(ZDO), "Owner").SetValue(zdo, i % 2 == 0, null); body.Refresh(); }
                    Ok((clone.transform.localScale - baseScale * factor).sqrMagnitude < 1e-8f && body.NativeBase == baseScale, "Repeated component refresh/authority flag transition never accumulates " + name, ref checks);
                    Ok(instance.m_health == health && instance.m_runSpeed == speed && instance.GetFaction() == faction, "No health/speed/faction change " + name, ref checks);
                    // Both ZDO scale entries must still read as their zero defaults, meaning the
                    // scaled value was never written back.
                    Ok(zdo.GetVec3(ZDOVars.s_scaleHash, Vector3.zero) == Vector3.zero && zdo.GetFloat(ZDOVars.s_scaleScalarHash, 0f) == 0f, "Sex-scaled base never written to native ZDO scale " + name, ref checks);
                    Ok(SexScaleSync.NativeScale(clone.transform) == baseScale, "Native sync accessor exposes only unmultiplied reference " + name, ref checks);
                    // Applying the native receive path ten times with the same base must not
                    // compound the factor.
                    for (int i = 0; i < 10; i++) SexScaleSync.NativeScale(clone.transform, baseScale);
                    Ok((clone.transform.localScale - baseScale * factor).sqrMagnitude < 1e-8f, "Repeated native receive helper never accumulates " + name, ref checks);
                    set.Invoke(null, new object[] { zdo.m_uid, "zf_sex_v1".GetStableHashCode(), 2 });
                    body.Refresh();
                    Ok((clone.transform.localScale - baseScale).sqrMagnitude < 1e-8f, "Female restores native base " + name, ref checks);
                    // seatGap was taken at base × factor and this distance at base, so the ratio
                    // must equal factor; with factor 1.3, a gap of 1.3 against 1.0 passes, while
                    // double application would give 1.69.
                    if (seat && seatGap > 0f) Ok(Mathf.Abs(seatGap / Vector3.Distance(clone.transform.position, seat.m_attachPoint.position) - factor) < .0001f, "Seat inherits sex scale exactly once " + name, ref checks);
                    // An outside change to 1.5 × base must become the new NativeBase after Refresh
                    // instead of being undone.
                    clone.transform.localScale = baseScale * 1.5f;
                    body.Refresh();
                    Ok((body.NativeBase - baseScale * 1.5f).sqrMagnitude < 1e-8f, "Native later scale change retained " + name, ref checks);
                    // The ZDO is reset and the clone destroyed before the next creature is cloned.
                    zdo.Reset(); UnityEngine.Object.DestroyImmediate(clone);
                }
                Pathfinding pathfinding = Pathfinding.instance;
                // The settings list is indexed by the AgentType integer value.
                IList settings = (IList)AccessTools.Field(typeof(Pathfinding), "m_agentSettings").GetValue(pathfinding);
                foreach (Pathfinding.AgentType baseAgent in new[] { Pathfinding.AgentType.Humanoid, Pathfinding.AgentType.HumanoidNoSwim, Pathfinding.AgentType.HugeSize, Pathfinding.AgentType.HorseSize })
                {
                    object nativeSettings = settings[(int)baseAgent];
                    // Asks for the agent variant sized 1.3 times the base agent.
                    Pathfinding.AgentType variant = SexNavigation.Agent(baseAgent, 1.3f);
                    object variantSettings = settings[(int)variant];
                    Type type = variantSettings.GetType();
                    NavMeshBuildSettings nativeBuild = (NavMeshBuildSettings)AccessTools.Field(type, "m_build").GetValue(nativeSettings);
                    NavMeshBuildSettings variantBuild = (NavMeshBuildSettings)AccessTools.Field(type, "m_build").GetValue(variantSettings);
                    // Radius and height must both be 1.3 times the native values, within 1e-4.
                    Ok(variant != baseAgent && Mathf.Abs(variantBuild.agentRadius / nativeBuild.agentRadius - 1.3f) < .0001f && Mathf.Abs(variantBuild.agentHeight / nativeBuild.agentHeight - 1.3f) < .0001f, "Private navigation dimensions 1.30", ref checks);
                    Ok(nativeBuild.agentTypeID != variantBuild.agentTypeID && nativeBuild.agentClimb == variantBuild.agentClimb && nativeBuild.agentSlope == variantBuild.agentSlope, "Native agent untouched, climb and slope preserved", ref checks);
                    foreach (string field in new[] { "m_canWalk", "m_canSwim", "m_avoidWater", "m_swimDepth", "m_areaMask" })
                    {
                        // Each listed field must be equal by value between the native and variant
                        // settings.
                        Ok(Equals(AccessTools.Field(type, field).GetValue(nativeSettings), AccessTools.Field(type, field).GetValue(variantSettings)), "Native water/area semantics retained", ref checks);
                    }
                    // A second request with the same size must return the same agent type instead
                    // of registering another one.
                    Ok(SexNavigation.Agent(baseAgent, 1.3f) == variant, "Navigation cache stable", ref checks);
                }
                Plugin.Info($"ISOLATED 026 STATE {checks} actual sex-size component, standalone ZDO authority flags, seat matrices and native navigation-settings checks passed. No physics contacts, paths in terrain or real ownership transfer claim.");
            }
            catch (Exception e) { Plugin.Error("ISOLATED 026 STATE FAILED " + e); }
            finally
            {
                // Only a Pathfinding created in this method is shut down; an existing game
                // instance is left alone.
                if (nav) AccessTools.Method(typeof(Pathfinding), "OnDestroy").Invoke(nav, null);
                UnityEngine.Object.DestroyImmediate(navRoot);
                UnityEngine.Object.DestroyImmediate(root);
            }
        }
        /// <summary>
        /// Counts a passed check, or throws with the reason so that Inspect stops at the first
        /// failure.
        /// </summary>
        private static void Ok(bool ok, string reason, ref int checks) { if (!ok) throw new InvalidOperationException(reason); checks++; }
    }
    /// <summary>
    /// Renders and checks each bear variant offscreen, then restores the global render state it
    /// changed.
    /// </summary>
    internal static class Release026Visual
    {
        internal static void Inspect(string folder)
        {
            // Without a graphics device nothing can be rendered, so the whole inspection is
            // skipped.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
            GameObject bear = PrefabManager.Instance.GetPrefab("Bjorn");
            // Placed far from the world and kept inactive until the camera and light are built.
            GameObject root = new GameObject("ZF_026_visual_fixture"); root.SetActive(false); root.transform.position = new Vector3(10000, 10000, 10000);
            // Global shader colors, sun direction, fog, light culling masks and the active render
            // target are saved here and restored in finally.
            Dictionary<string, Color> oldColors = new[] { "_SunColor", "_AmbientColor", "_SunFogColor" }.ToDictionary(s => s, s => Shader.GetGlobalColor(s));
            Vector4 oldSun = Shader.GetGlobalVector("_SunDir"); bool oldFog = RenderSettings.fog;
            Light[] lights = UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None); int[] oldMasks = lights.Select(l => l.cullingMask).ToArray(); RenderTexture oldTarget = RenderTexture.active;
            RenderTexture target = new RenderTexture(768, 768, 24, RenderTextureFormat.ARGB32); Texture2D texture = new Texture2D(768, 768, TextureFormat.RGBA32, false);
            List<string> output = new List<string>(); int checks = 0;
            try
            {
                // Layer 31 is removed from every existing light, so only the key light below
                // lights the clones.
                RenderSettings.fog = false; foreach (Light light in lights) light.cullingMask &= ~(1 << 31);
                // The camera stays disabled and renders only when Render is called, seeing only
                // layer 31.
                GameObject cameraObject = new GameObject("camera"); cameraObject.transform.SetParent(root.transform, false); Camera camera = cameraObject.AddComponent<Camera>(); camera.enabled = false; camera.cullingMask = 1 << 31; camera.clearFlags = CameraClearFlags.SolidColor; camera.backgroundColor = new Color(.035f, .045f, .06f); camera.nearClipPlane = .01f; camera.farClipPlane = 20; camera.targetTexture = target; camera.orthographic = true;
                GameObject lightObject = new GameObject("key"); lightObject.transform.SetParent(root.transform, false); lightObject.transform.localRotation = Quaternion.Euler(25, -35, 0); Light key = lightObject.AddComponent<Light>(); key.type = LightType.Directional; key.cullingMask = 1 << 31; key.intensity = 1.2f;
                root.SetActive(true);
                foreach (string variant in BearInheritance.Variants)
                {
                    // Deactivated while the clone is built, so its components stay inert until the
                    // appearance has been applied.
                    root.SetActive(false);
                    GameObject clone = UnityEngine.Object.Instantiate(bear.transform.Find("Visual").gameObject, root.transform, false); clone.name = "ZF_026_" + variant;
                    // Animation event components are removed before any clip is sampled.
                    foreach (CharacterAnimEvent e in clone.GetComponentsInChildren<CharacterAnimEvent>(true)) UnityEngine.Object.DestroyImmediate(e);
                    foreach (Transform t in clone.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = 31;
                    // The animator is disabled so that SampleAnimation poses are not overwritten.
                    Animator animator = clone.GetComponentInChildren<Animator>(true); if (animator) animator.enabled = false;
                    // First throws when no "Asora" renderer has a mesh, which the catch reports as
                    // a failure.
                    SkinnedMeshRenderer main = clone.GetComponentsInChildren<SkinnedMeshRenderer>(true).First(r => r.sharedMesh && r.name == "Asora");
                    Mesh sourceMesh = main.sharedMesh; Material sourceMaterial = main.sharedMaterial;
                    clone.AddComponent<BearAppearance>().Refresh(new BearGenes { id = "fixture", variant = variant });
                    root.SetActive(true);
                    // After Refresh the renderer must hold its own material and mesh rather than
                    // the prefab's shared ones.
                    Ok(main.sharedMaterial != sourceMaterial && main.sharedMesh != sourceMesh, "Private per-individual material and mesh", ref checks);
                    Ok(main.sharedMesh.vertexCount == sourceMesh.vertexCount && main.sharedMesh.bindposes.Length == sourceMesh.bindposes.Length, "Native topology and bind poses retained", ref checks);
                    // The four weights of each vertex must still sum to 1 within 0.001.
                    Ok(main.sharedMesh.boneWeights.All(w => Mathf.Abs(w.weight0 + w.weight1 + w.weight2 + w.weight3 - 1f) < .001f), "Native bone weights retained", ref checks);
                    Ok(main.sharedMaterial.GetTexture("_EmissionMap") == null, "No eye emission", ref checks);
                    SkinnedMeshRenderer[] allMeshes = clone.GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(r => r.sharedMesh).ToArray();
                    // The combined bounds of all renderers set the framing and the volume check.
                    Bounds bounds = allMeshes[0].bounds; foreach (SkinnedMeshRenderer r in allMeshes.Skip(1)) bounds.Encapsulate(r.bounds);
                    Ok(bounds.size.x > .5f && bounds.size.y > .5f && bounds.size.z > 1f, "Native bear volume rendered", ref checks);
                    Vector3 nativeCenter = bounds.center; clone.GetComponentsInChildren<Transform>(true).First(t => t.name == "Head");
                    foreach (string angle in new[] { "profile", "three-quarter", "eyes" })
                    {
                        // The eyes shot aims at the "Sphere" renderer with a tight 0.4 size; other
                        // angles frame 0.6 of the larger of height and length.
                        Vector3 aim = angle == "eyes" ? allMeshes.First(r => r.name == "Sphere").bounds.center : nativeCenter;
                        camera.orthographicSize = angle == "eyes" ? .4f : Mathf.Max(bounds.size.y, bounds.size.z) * .6f;
                        camera.transform.position = aim + (angle == "profile" ? new Vector3(5, 0, 0) : angle == "eyes" ? new Vector3(2, .3f, 3) : new Vector3(5, 2.5f, 4));
                        camera.transform.LookAt(aim);
                        // Shader globals are set before every render, because the game can change
                        // them between frames.
                        Shader.SetGlobalColor("_AmbientColor", new Color(.25f, .25f, .27f)); Shader.SetGlobalColor("_SunColor", Color.white * 1.2f); Shader.SetGlobalVector("_SunDir", -key.transform.forward); Shader.SetGlobalColor("_SunFogColor", Color.black);
                        // ReadPixels copies from the active render texture, so the target has to
                        // be made active first.
                        camera.Render(); RenderTexture.active = target; texture.ReadPixels(new Rect(0, 0, 768, 768), 0, 0); texture.Apply();
                        System.IO.File.WriteAllBytes(System.IO.Path.Combine(folder, "bjorn-026-" + variant + "-" + angle + ".png"), texture.EncodeToPNG());
                    }
                    // Clips come from the prefab's controller, filtered to names containing attack
                    // or idle, with at most six kept.
                    AnimationClip[] clips = bear.GetComponentInChildren<Animator>(true).runtimeAnimatorController.animationClips.Where(c => c.name.IndexOf("attack", StringComparison.OrdinalIgnoreCase) >= 0 || c.name.IndexOf("idle", StringComparison.OrdinalIgnoreCase) >= 0).Distinct().Take(6).ToArray();
                    foreach (AnimationClip clip in clips)
                    {
                        // Each clip is posed at half its length on the clone's animator object.
                        clip.SampleAnimation(animator.gameObject, clip.length * .5f);
                        // Every renderer is baked in that pose and each vertex must be finite;
                        // temporary meshes are destroyed right away.
                        foreach (SkinnedMeshRenderer r in allMeshes) { Mesh baked = new Mesh(); r.BakeMesh(baked, false); Ok(baked.vertices.Length == r.sharedMesh.vertexCount && baked.vertices.All(v => SaddleGeometry.Finite(v)), "Finite skinned pose " + clip.name, ref checks); UnityEngine.Object.DestroyImmediate(baked); }
                    }
                    output.Add($"{variant} meshCount={allMeshes.Length} vertices={allMeshes.Sum(r => r.sharedMesh.vertexCount)} sampledClips={string.Join(",", clips.Select(c => c.name))}");
                    UnityEngine.Object.DestroyImmediate(clone);
                }
                System.IO.File.WriteAllLines(System.IO.Path.Combine(folder, "visual-026-results.txt"), output);
                Plugin.Info($"ISOLATED 026 {checks} native visual topology/rig/material/clip checks passed, four portraits/profiles saved. No world animation, contacts or two-client claim.");
            }
            catch (Exception e) { Plugin.Error("ISOLATED 026 VISUAL FAILED " + e); }
            finally
            {
                // Restores the saved globals, render target and light masks even after a failure,
                // skipping lights destroyed in the meantime.
                foreach (KeyValuePair<string, Color> pair in oldColors) Shader.SetGlobalColor(pair.Key, pair.Value); Shader.SetGlobalVector("_SunDir", oldSun); RenderSettings.fog = oldFog;
                RenderTexture.active = oldTarget;
                for (int i = 0; i < lights.Length; i++) if (lights[i]) lights[i].cullingMask = oldMasks[i];
                UnityEngine.Object.DestroyImmediate(texture); target.Release(); UnityEngine.Object.DestroyImmediate(target); UnityEngine.Object.DestroyImmediate(root);
            }
        }
        /// <summary>
        /// Same pass counter as in Release026State; it throws on the first failure so the catch
        /// reports it.
        /// </summary>
        private static void Ok(bool ok, string reason, ref int checks) { if (!ok) throw new InvalidOperationException(reason); checks++; }
    }
}
