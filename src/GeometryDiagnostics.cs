/*
 * When isolated diagnostics are enabled, builds inactive copies of the Bjorn and Lox visuals and
 * places a saddle on each model's spine bone. It then logs saddle bounds at two scale factors,
 * whether repeated rescaling stays stable, seat drift, and the result of SaddleGeometry.Fit.
 * Bjorn's saddle comes from the Mount Up tier configuration, while Lox uses its own Sadle
 * component. Each species runs in its own try, with the host destroyed in finally, so a failure in
 * one does not stop the other. The skipped and error counts are returned.
 */
using HarmonyLib;
using Jotunn.Managers;
using System.Linq;
using UnityEngine;

namespace RenteNo;

internal static class GeometryDiagnostics
{
    /// <summary>
    /// Bakes the first skinned renderer found, including inactive ones, with scale applied. It
    /// returns the world-space bounds size, or zero if there is none, and destroys the temporary
    /// mesh in finally.
    /// </summary>
    private static Vector3 BakedSize(Transform model)
    {
        var skin = model.GetComponentInChildren<SkinnedMeshRenderer>(true);
        if (!skin) return Vector3.zero;
        var baked = new Mesh();
        try { skin.BakeMesh(baked, true); return SaddleGeometry.Transform(baked.bounds, skin.transform.localToWorldMatrix).size; }
        finally { Object.Destroy(baked); }
    }
    internal static void Describe(string species, Transform model)
    {
        string chain = "";
        // Walks from the model up to the scene root, appending each transform's local and world
        // scale.
        for (Transform c = model; c; c = c.parent) chain += $"/{c.name}(local={c.localScale:G9},world={c.lossyScale:G9})";
        Plugin.Info("SADDLE GEOMETRY " + species + " chain=" + chain);
        foreach (var r in model.GetComponentsInChildren<Renderer>(true))
        {
            var mf = r.GetComponent<MeshFilter>();
            // The mesh comes from a skinned renderer or a MeshFilter, otherwise null. The
            // null-conditional calls in the log then print nothing.
            Mesh? mesh = r is SkinnedMeshRenderer sm ? sm.sharedMesh : mf ? mf.sharedMesh : null;
            Plugin.Info($"SADDLE RENDERER {species} name={r.name} type={r.GetType().Name} active={r.gameObject.activeInHierarchy} enabled={r.enabled} mesh={mesh?.name} meshBounds={mesh?.bounds} localBounds={r.localBounds} worldBounds={r.bounds} rootBone={(r is SkinnedMeshRenderer s ? s.rootBone?.name : "none")} bones={(r is SkinnedMeshRenderer sk ? string.Join(",", sk.bones.Select(b => b?.name)) : "none")}");
        }
    }

    internal static (int,int) Inspect()
    {
        if (!Diagnostics.IsolatedEnabled) return (0,0);
        int skipped=0,errors=0;
        foreach (var species in new[] { "Bjorn", "Lox" })
        {
            var template = PrefabManager.Instance.GetPrefab(species);
            // A missing prefab is skipped without counting toward skipped or errors.
            if (!template) continue;
            var host = new GameObject("Ellavex_IsolatedGeometryProbe"); host.SetActive(false);
            try
            {
                var clone = Object.Instantiate(template.transform.Find("Visual").gameObject, host.transform, false).transform;
                // First throws if the spine bone is absent, and the catch below counts that as an
                // error.
                var model = clone.GetComponentsInChildren<Transform>(true).First(t => t.name == (species == "Bjorn" ? "Spine_02" : "Spine2"));
                Transform saddle, any; Vector3 nativeScale, nativeBaked; SaddleSkin? skin;
                if (species == "Bjorn")
                {
                    if (!MountUpSetup.customMounts.TryGetValue(species, out var rule))
                    {
                        skipped++;
                        Plugin.Info("ISOLATED GEOMETRY Bjorn skipped: Mount Up Restored configuration is not available yet.");
                        // continue from inside try still runs finally, so the host is destroyed.
                        continue;
                    }
                    var tieredSaddles = MountUpSetup.tieredSaddlePrefabs;
                    // Checks the tier index range, the entry and a child before GetChild(0) is
                    // used.
                    if (tieredSaddles == null || rule.saddleTier < 0 || rule.saddleTier >= tieredSaddles.Length || !tieredSaddles[rule.saddleTier] || tieredSaddles[rule.saddleTier].transform.childCount == 0)
                    {
                        skipped++;
                        Plugin.Info("ISOLATED GEOMETRY Bjorn skipped: saddle template is not available yet.");
                        continue;
                    }
                    saddle = Object.Instantiate(tieredSaddles[rule.saddleTier].transform.GetChild(0).gameObject, clone, false).transform;
                    saddle.localScale = rule.saddleScale;
                    // worldPositionStays=true keeps the saddle's placement while moving it from
                    // the clone root to the spine bone.
                    saddle.SetParent(model, true);
                    saddle.localRotation = Quaternion.Euler(rule.saddleRotation + MountUpSetup.rotationAdjust);
                    // An empty transform under the spine bone serves as Bjorn's seat point.
                    var seat = new GameObject("IsolatedSeat").transform; seat.SetParent(model, false);
                    any = seat;
                    nativeScale = saddle.localScale;
                    nativeBaked = BakedSize(saddle);
                    skin = new SaddleSkin(saddle, model);
                }
                else
                {
                    // Single throws unless exactly one Sadle exists in the clone.
                    saddle = clone.GetComponentsInChildren<Sadle>(true).Single().transform;
                    any = saddle.GetComponent<Sadle>().m_attachPoint;
                    nativeScale = saddle.localScale;
                    nativeBaked = BakedSize(saddle);
                    skin = new SaddleSkin(saddle, model);
                    if (species == "Lox")
                        foreach (var renderer in clone.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                            Plugin.Info($"BODY GEOMETRY Lox renderer={renderer.name} local={renderer.localBounds} shared={renderer.sharedMesh?.bounds} scale={renderer.transform.lossyScale:G9} rootBone={renderer.rootBone?.name} rootScale={renderer.rootBone?.lossyScale:G9}");
                }
                Describe(species, saddle);
                bool modelUsable = SaddleGeometry.ModelBounds(saddle, out Bounds model0, out string reason);
                // The seat's world position and scale are captured first. A seat inside the saddle
                // is moved to the saddle's parent so that rescaling the saddle does not carry it
                // along. The drift values measure any movement that remains.
                var seatAny = any; Vector3 seatPosition = seatAny.position, seatScale = seatAny.lossyScale;
                if (seatAny.IsChildOf(saddle)) seatAny.SetParent(saddle.parent, true);
                // Scale factors are 0.025 and 0.001 of the native local scale, and skin.Apply
                // follows each change.
                saddle.localScale = Vector3.Scale(nativeScale, Vector3.one * 0.025f); skin.Apply();
                Vector3 full = BakedSize(saddle);
                Bounds full0 = SaddleGeometry.Transform(model0, saddle.localToWorldMatrix);
                saddle.localScale = Vector3.Scale(nativeScale, Vector3.one * 0.001f); skin.Apply();
                Vector3 diagnosticRide = BakedSize(saddle);
                Bounds diagnosticRide0 = SaddleGeometry.Transform(model0, saddle.localToWorldMatrix);
                // Applying the same 0.025 scale 100 times must leave localScale within a squared
                // distance of 1e-8 of the target, which shows the repeated calls do not compound.
                for (int i = 0; i < 100; i++) { saddle.localScale = Vector3.Scale(nativeScale, Vector3.one * 0.025f); skin.Apply(); }
                bool stable = (saddle.localScale - Vector3.Scale(nativeScale, Vector3.one * 0.025f)).sqrMagnitude < 0.00000001f;
                float positionDrift = Vector3.Distance(seatPosition, seatAny.position);
                float scaleDrift = Vector3.Distance(seatScale, seatAny.lossyScale);
                // Fit gets null and a default PlacementPreset.
                bool isolatedFit = SaddleGeometry.Fit(clone, model, saddle, seatAny, nativeScale, null, new PlacementPreset(), out var fit, out var fitReason, out bool approximate);
                Plugin.Info("ISOLATED GEOMETRY " + species + " nativeLocal=" + nativeScale.ToString("G9") + " modelUsable=" + modelUsable + " " + reason + " factor025WorldSize=" + full0.size.ToString("G9") + " factor001WorldSize=" + diagnosticRide0.size.ToString("G9") + " repeatedStable=" + stable + " seatPositionDrift=" + positionDrift.ToString("G9") + " seatScaleDrift=" + scaleDrift.ToString("G9") + " fit=" + isolatedFit + " candidateFactor=" + fit?.Scale.ToString("G9") + " approximate=" + approximate + "; " + fitReason + "; inactive copies, NOT a world visual test.");
                if (species == "Lox")
                    Plugin.Info("ISOLATED SKIN SCALE Lox nativeBakedWorldSize=" + nativeBaked.ToString("G9") + " bakedFactor025=" + full.ToString("G9") + " bakedFactor001=" + diagnosticRide.ToString("G9") + "; CPU skinning of private saddle bones; native body rig untouched; NOT rendered validation.");
                // Restore runs only on success; after an exception the host is destroyed without
                // it.
                skin.Restore();
            }
            catch (System.Exception error) { errors++; Plugin.Error("Isolated geometry inspection: " + error); }
            finally { Object.Destroy(host); }
        }
        return (skipped, errors);
    }
}
