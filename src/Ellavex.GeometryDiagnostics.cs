/*
 * Runs only when isolated diagnostics are enabled. It builds inactive copies of the Bjorn and Lox
 * visuals, attaches a saddle near each spine, and logs how the saddle's size, skinning and seat
 * respond to rescaling. For Bjorn, the saddle comes from the Mount Up configuration, and the
 * species is skipped if that is not ready; Lox uses its own Sadle. Each saddle is scaled to 0.025
 * and then 0.001 of its native scale, and the bounds are logged at each step. The code checks that
 * repeated skin application keeps the scale, measures seat drift, and runs SaddleGeometry.Fit.
 * Inspect returns the counts of skipped and failed species.
 */
using Jotunn.Managers;
using MountUp;
using System;
using System.Linq;
using UnityEngine;

namespace RenteNo
{
    internal static class GeometryDiagnostics
    {
        /// <summary>
        /// Bakes the first skinned renderer, including inactive ones, with its current pose and
        /// scale, and maps the bounds to world space to measure size. Returns zero when there is no
        /// skinned renderer, and destroys the temporary mesh afterwards.
        /// </summary>
        private static Vector3 BakedSize(Transform model)
        {
            SkinnedMeshRenderer renderer = model.GetComponentInChildren<SkinnedMeshRenderer>(true);
            if (!renderer) return Vector3.zero;
            Mesh baked = new Mesh();
            try
            {
                renderer.BakeMesh(baked, true);
                Bounds bounds = SaddleGeometry.Transform(baked.bounds, renderer.transform.localToWorldMatrix, false);
                return bounds.size;
            }
            finally
            {
                UnityEngine.Object.Destroy(baked);
            }
        }

        /// <summary>
        /// Logs the transform chain from the model up to the root, with local and world scale at
        /// each node. It then logs one line per renderer, including inactive ones, with mesh,
        /// bounds and bones.
        /// </summary>
        internal static void Describe(string species, Transform model)
        {
            string chain = "";
            for (Transform node = model; node; node = node.parent)
                chain = chain + "/" + node.name + "(local=" + node.localScale.ToString("G9") + ",world=" + node.lossyScale.ToString("G9") + ")";
            Plugin.Info("SADDLE GEOMETRY " + species + " chain=" + chain);
            foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true))
            {
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
                Mesh mesh = skinned != null ? skinned.sharedMesh : filter ? filter.sharedMesh : null;
                Plugin.Info(string.Format("SADDLE RENDERER {0} name={1} type={2} active={3} enabled={4} mesh={5} meshBounds={6} localBounds={7} worldBounds={8} rootBone={9} bones={10}",
                    species,
                    renderer.name,
                    renderer.GetType().Name,
                    renderer.gameObject.activeInHierarchy,
                    renderer.enabled,
                    mesh?.name,
                    mesh?.bounds,
                    renderer.localBounds,
                    renderer.bounds,
                    skinned != null ? skinned.rootBone?.name : "none",
                    skinned != null ? string.Join(",", skinned.bones.Select(bone => bone?.name)) : "none"));
            }
        }

        internal static (int, int) Inspect()
        {
            if (!Diagnostics.IsolatedEnabled) return (0, 0);
            int skipped = 0;
            int failed = 0;
            foreach (string species in new[] { "Bjorn", "Lox" })
            {
                GameObject prefab = PrefabManager.Instance.GetPrefab(species);
                // A missing prefab is passed over without counting it as skipped or failed.
                if (!prefab) continue;
                GameObject probe = new GameObject("Ellavex_IsolatedGeometryProbe");
                probe.SetActive(false);
                try
                {
                    // The copy sits under the inactive probe, so it never becomes active. A
                    // missing Visual child throws here and is counted as failed.
                    Transform visual = UnityEngine.Object.Instantiate(prefab.transform.Find("Visual").gameObject, probe.transform, false).transform;
                    string spineName = species == "Bjorn" ? "Spine_02" : "Spine2";
                    // First throws if the spine bone is missing, and the species is then counted
                    // as failed.
                    Transform spine = visual.GetComponentsInChildren<Transform>(true).First(t => t.name == spineName);
                    Transform saddle, seat;
                    if (species == "Bjorn")
                    {
                        if (!Setup.customMounts.TryGetValue(species, out Mount mount))
                        {
                            skipped++;
                            Plugin.Info("ISOLATED GEOMETRY Bjorn skipped: Mount Up Restored configuration is not available yet.");
                            // Continue still runs the finally block, so the probe is destroyed.
                            continue;
                        }
                        GameObject[] templates = Setup.tieredSaddlePrefabs;
                        // The tier must index the template array, and the chosen template needs a
                        // child to copy.
                        if (templates == null || mount.saddleTier < 0 || mount.saddleTier >= templates.Length || !templates[mount.saddleTier] || templates[mount.saddleTier].transform.childCount == 0)
                        {
                            skipped++;
                            Plugin.Info("ISOLATED GEOMETRY Bjorn skipped: saddle template is not available yet.");
                            continue;
                        }
                        // The saddle is created under the visual with the configured scale. It is
                        // then reparented to the spine keeping its world pose, and its rotation is
                        // set relative to the spine with the global adjustment added.
                        saddle = UnityEngine.Object.Instantiate(templates[mount.saddleTier].transform.GetChild(0).gameObject, visual, false).transform;
                        saddle.localScale = mount.saddleScale;
                        saddle.SetParent(spine, true);
                        saddle.localRotation = Quaternion.Euler(mount.saddleRotation + Setup.rotationAdjust);
                        seat = new GameObject("IsolatedSeat").transform;
                        seat.SetParent(spine, false);
                    }
                    else
                    {
                        // Single throws unless the Lox visual has exactly one Sadle. Its attach
                        // point serves as the seat.
                        saddle = visual.GetComponentsInChildren<Sadle>(true).Single().transform;
                        seat = saddle.GetComponent<Sadle>().m_attachPoint;
                    }
                    // Native scale and baked size are captured before any change, so both factor
                    // scales and the sizes can be compared against them.
                    Vector3 nativeScale = saddle.localScale;
                    Vector3 nativeBaked = BakedSize(saddle);
                    SaddleSkin skin = new SaddleSkin(saddle, spine);
                    if (species == "Lox")
                    {
                        foreach (SkinnedMeshRenderer body in visual.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                        {
                            Plugin.Info(string.Format("BODY GEOMETRY Lox renderer={0} local={1} shared={2} scale={3} rootBone={4} rootScale={5}",
                                body.name,
                                body.localBounds,
                                body.sharedMesh?.bounds,
                                body.transform.lossyScale.ToString("G9"),
                                body.rootBone?.name,
                                body.rootBone?.lossyScale.ToString("G9")));
                        }
                    }
                    Describe(species, saddle);
                    // Model bounds are measured once at native scale and then mapped through each
                    // later scaled matrix.
                    bool usable = SaddleGeometry.ModelBounds(saddle, out Bounds modelBounds, out string modelNote);
                    Vector3 seatPosition = seat.position;
                    Vector3 seatScale = seat.lossyScale;
                    // The seat is detached from the saddle, keeping its world pose, so rescaling
                    // cannot move it through the hierarchy. The drift is measured against the pose
                    // captured just above.
                    if (seat.IsChildOf(saddle)) seat.SetParent(saddle.parent, true);
                    // For example, a native scale of (2,2,2) becomes (0.05,0.05,0.05).
                    saddle.localScale = Vector3.Scale(nativeScale, Vector3.one * 0.025f);
                    skin.Apply();
                    Vector3 baked025 = BakedSize(saddle);
                    Bounds world025 = SaddleGeometry.Transform(modelBounds, saddle.localToWorldMatrix, false);
                    saddle.localScale = Vector3.Scale(nativeScale, Vector3.one * 0.001f);
                    skin.Apply();
                    Vector3 baked001 = BakedSize(saddle);
                    Bounds world001 = SaddleGeometry.Transform(modelBounds, saddle.localToWorldMatrix, false);
                    // The same scale is reapplied 100 times. The result is stable only if
                    // localScale still matches the 0.025 target within a squared distance of 1e-8.
                    for (int i = 0; i < 100; i++)
                    {
                        saddle.localScale = Vector3.Scale(nativeScale, Vector3.one * 0.025f);
                        skin.Apply();
                    }
                    bool stable = (saddle.localScale - Vector3.Scale(nativeScale, Vector3.one * 0.025f)).sqrMagnitude < 1e-08f;
                    float positionDrift = Vector3.Distance(seatPosition, seat.position);
                    float scaleDrift = Vector3.Distance(seatScale, seat.lossyScale);
                    // Fit starts from the native scale and an empty preset, and returns a
                    // candidate preset, a note and an approximate flag. All of these are logged.
                    bool fit = SaddleGeometry.Fit(visual, spine, saddle, seat, nativeScale, null, new PlacementPreset(), out PlacementPreset candidate, out string fitNote, out bool approximate);
                    Plugin.Info(string.Format("ISOLATED GEOMETRY {0} nativeLocal={1} modelUsable={2} {3} factor025WorldSize={4} factor001WorldSize={5} repeatedStable={6} seatPositionDrift={7:G9} seatScaleDrift={8:G9} fit={9} candidateFactor={10} approximate={11}; {12}; inactive copies, NOT a world visual test.",
                        species, nativeScale.ToString("G9"), usable, modelNote, world025.size.ToString("G9"), world001.size.ToString("G9"), stable, positionDrift, scaleDrift, fit,
                        candidate != null ? candidate.Scale.ToString("G9") : null, approximate, fitNote));
                    if (species == "Lox")
                        Plugin.Info("ISOLATED SKIN SCALE Lox nativeBakedWorldSize=" + nativeBaked.ToString("G9") + " bakedFactor025=" + baked025.ToString("G9") + " bakedFactor001=" + baked001.ToString("G9") + "; CPU skinning of private saddle bones; native body rig untouched; NOT rendered validation.");
                    // Undoes the skinning before the probe is destroyed in finally.
                    skin.Restore();
                }
                catch (Exception ex)
                {
                    failed++;
                    Plugin.Error("Isolated geometry inspection: " + ex);
                }
                finally
                {
                    UnityEngine.Object.Destroy(probe);
                }
            }
            // Skipped counts only Bjorn cases where the configuration or template was not ready;
            // failed counts caught exceptions.
            return (skipped, failed);
        }
    }
}
