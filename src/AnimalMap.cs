/*
 * Stores which animals a map view shows: on/off flags plus lists of hidden species, hidden animal
 * keys and favourite keys. Checks reject malformed, duplicate or oversized lists, and a key is
 * valid only if Identity can parse it back. A helper picks deer sex and name key from level. An
 * editor-only fixture renders a creature's visual model to PNG files, temporarily changing shader
 * globals, fog and scene light masks and restoring them afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace RenteNo;

[Serializable]
internal sealed class AnimalMapPreferences
{
    public bool enabled = true;
    public bool favoritesOnly;
    public List<string> hiddenSpecies = new();
    public List<string> hiddenAnimals = new();
    public List<string> favorites = new();
    /// <summary>
    /// Builds scope/owner:id with invariant digits; for example, scope "s", user 42 and id 7 give
    /// "s/42:7", the shape Identity parses.
    /// </summary>
    internal static string Key(string scope, long user, uint id) => scope + "/" + user.ToString(CultureInfo.InvariantCulture) + ":" + id.ToString(CultureInfo.InvariantCulture);
    internal static bool Identity(string key)
    {
        // Null becomes empty. The split on '/' and ':' rejects a scope or owner that contains
        // either separator. Owner and id must both be nonzero, and the id allows no sign, so
        // "s/0:7" and "s/42:+7" fail.
        string[] a = (key ?? "").Split('/');
        if (a.Length != 2 || !MountBridgeRules.Scope(a[0])) return false;
        string[] b = a[1].Split(':');
        return b.Length == 2 && long.TryParse(b[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long owner) && owner != 0 && uint.TryParse(b[1], NumberStyles.None, CultureInfo.InvariantCulture, out uint id) && id != 0;
    }
    /// <summary>
    /// The master switch is checked first, and a hidden species or animal always loses; with
    /// favoritesOnly set, only favourite keys pass.
    /// </summary>
    internal bool Visible(string species, string key) => enabled && !hiddenSpecies.Contains(species) && !hiddenAnimals.Contains(key) && (!favoritesOnly || favorites.Contains(key));
    /// <summary>
    /// Removes one occurrence if present and adds the key otherwise, so two calls undo each other.
    /// </summary>
    internal static void Toggle(List<string> list, string key) { if (!list.Remove(key)) list.Add(key); }
    internal bool Valid()
    {
        // Null lists fail. Limits are 256 species and 10000 keys per list, exact duplicates are
        // refused, and each species must pass MountBridgeRules.Prefab.
        return hiddenSpecies != null && hiddenSpecies.Count <= 256 && hiddenSpecies.All(MountBridgeRules.Prefab) &&
            hiddenSpecies.Distinct().Count() == hiddenSpecies.Count && ValidList(hiddenAnimals) && ValidList(favorites);
    }
    private static bool ValidList(List<string> list) => list != null && list.Count <= 10000 && list.All(Identity) && list.Distinct().Count() == list.Count;
}

internal static class DeerTraits
{
    /// <summary>
    /// Level 1 gives female and any higher level gives male, so deer sex follows level, not stored
    /// data.
    /// </summary>
    internal static AnimalSex Sex(int level) => level > 1 ? AnimalSex.Male : AnimalSex.Female;
    internal static string NameKey(int level) => level > 1 ? "$zf_stag" : "$zf_doe";
}

internal static class AnimalMapVisualFixture
{
    internal static void Render(Character c, string folder, string name)
    {
        // Returns at once unless the process was started with this exact argument.
        if (!Environment.GetCommandLineArgs().Contains("-zf-editor-regression")) return;
        // The stage starts inactive and far away, so the clone does not wake before its scripts
        // are stripped.
        GameObject stage = new("ZF_AnimalMap042_RenderOnly"); stage.SetActive(false);
        stage.transform.position = new Vector3(10000, 10000, 10000);
        Dictionary<string,Color> ambient = new[] { "_SunColor", "_AmbientColor", "_SunFogColor" }.ToDictionary(n => n, Shader.GetGlobalColor);
        Vector4 sun = Shader.GetGlobalVector("_SunDir"); bool fog = RenderSettings.fog;
        Light[] lights = UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None); int[] masks = lights.Select(l => l.cullingMask).ToArray();
        RenderTexture previous = RenderTexture.active, target = new(768,512,24,RenderTextureFormat.ARGB32); Texture2D shot = new(768,512,TextureFormat.RGB24,false);
        try {
            GameObject model = UnityEngine.Object.Instantiate(c.transform.Find("Visual").gameObject, stage.transform, false);
            // Stripping every MonoBehaviour means that activating the stage runs no game logic on
            // the clone.
            foreach (var behaviour in model.GetComponentsInChildren<MonoBehaviour>(true)) UnityEngine.Object.DestroyImmediate(behaviour);
            foreach (var transform in model.GetComponentsInChildren<Transform>(true)) transform.gameObject.layer = 31;
            var animator = model.GetComponentInChildren<Animator>(true); if (animator) animator.enabled = false;
            var camera = new GameObject("camera").AddComponent<Camera>(); camera.transform.SetParent(stage.transform, false); camera.enabled = false;
            // int.MinValue has only bit 31 set, so the camera and key light see only layer 31,
            // where the model was moved.
            camera.cullingMask = int.MinValue; camera.clearFlags = CameraClearFlags.SolidColor; camera.backgroundColor = new Color(.06f,.085f,.1f);
            camera.orthographic = true; camera.nearClipPlane = .01f; camera.farClipPlane = 30; camera.targetTexture = target;
            var keyLight = new GameObject("light").AddComponent<Light>(); keyLight.transform.SetParent(stage.transform, false); keyLight.type = LightType.Directional; keyLight.cullingMask = int.MinValue; keyLight.intensity = 1.2f;
            keyLight.transform.rotation = Quaternion.Euler(30, -40, 0);
            foreach (Light l in lights) l.cullingMask &= ~(1 << 31); RenderSettings.fog = false; stage.SetActive(true);
            var renderers = model.GetComponentsInChildren<SkinnedMeshRenderer>(true); var bounds = renderers[0].bounds; foreach (var renderer in renderers.Skip(1)) bounds.Encapsulate(renderer.bounds);
            // A half-height of 0.62 times the model height gives a frame 1.24 times as tall; a 2 m
            // model gets a 2.48 m frame.
            foreach (string viewName in new[] { "side", "quarter" }) { camera.orthographicSize = bounds.size.y * .62f;
            camera.transform.position = bounds.center + (viewName == "side" ? new Vector3(6, 0, 0) : new Vector3(6, 1.5f, 3));
            camera.transform.LookAt(bounds.center); Shader.SetGlobalColor("_AmbientColor", new Color(.34f,.34f,.35f)); Shader.SetGlobalColor("_SunColor", Color.white); Shader.SetGlobalVector("_SunDir", -keyLight.transform.forward); Shader.SetGlobalColor("_SunFogColor", Color.black);
            // ReadPixels copies from the active render texture, so target is made active first;
            // output is name-side.png and name-quarter.png in folder.
            camera.Render(); RenderTexture.active = target; shot.ReadPixels(new Rect(0,0,768,512),0,0); shot.Apply(); File.WriteAllBytes(Path.Combine(folder,name + "-" + viewName + ".png"), shot.EncodeToPNG()); }
        }
        finally { foreach (var item in ambient) Shader.SetGlobalColor(item.Key,item.Value); Shader.SetGlobalVector("_SunDir",sun); RenderSettings.fog = fog; RenderTexture.active = previous;
            // Restores shader globals, fog, the active texture and light masks, skipping destroyed
            // lights, then destroys the stage and textures even if rendering threw.
            for (int i=0;i<lights.Length;i++) if (lights[i]) lights[i].cullingMask = masks[i]; UnityEngine.Object.DestroyImmediate(stage); UnityEngine.Object.DestroyImmediate(shot); target.Release(); UnityEngine.Object.DestroyImmediate(target); }
    }
}
