/*
 * Checks map markers, portraits and pannier visuals for each species in MountMarkers.Species on
 * native prefab copies with hand-made owned tamed ZDOs. For each species it tests capability
 * admission and marker eligibility as the ZDO flips between wild, dead, restored from a serialized
 * copy and juvenile. It also tests discovery by ZDOMan's prefab iterator and the generated
 * 96-pixel map portrait, whose PNG is written to the diagnostics folder. Species that
 * MountCapabilities.Supported rejects also get pack flags and storage, and MountPackVisual is
 * checked on the native saddle bone through scaling, bone movement, repeats, a second pair and
 * saddle removal. The first failed check throws and is logged; finally destroys rigs, ZDOs and
 * textures and restores two flags.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
namespace RenteNo
{
    internal static class Release050Diagnostics
    {
        /// <summary>
        /// Passed by ref so that Check's increment reaches the caller's counter instead of a copy.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)] private struct Tally { public int checks; }
        /// <summary>
        /// Throws on the first failed expectation; the tally counts only checks that passed.
        /// </summary>
        private static void Check(bool ok, string why, ref Tally tally) { if (!ok) throw new System.InvalidOperationException(why); tally.checks++; }
        internal static void Inspect(UnityEngine.Transform parent)
        {
            Tally tally = default;
            bool configReady = Plugin.ConfigReady;
            bool ending = PlacementLifecycle.Ending;
            // Lists kept outside try, so finally can destroy everything made before a failure;
            // pngs holds earlier portraits for the distinctness check.
            var instantiated = new System.Collections.Generic.List<GameObject>();
            var zdos = new System.Collections.Generic.List<ZDO>();
            var sprites = new System.Collections.Generic.List<Sprite>();
            var pngs = new System.Collections.Generic.List<byte[]>();
            System.Collections.Generic.Dictionary<ZDO, ZNetView> instances = (System.Collections.Generic.Dictionary<ZDO, ZNetView>)AccessTools.Field(typeof(ZNetScene), "m_instances").GetValue(ZNetScene.instance);
            // Portraits and renders go into this folder, created up front.
            var proof = System.IO.Path.Combine(PresetLibrary.Folder, "diagnostics", "companions-036");
            System.IO.Directory.CreateDirectory(proof);
            try
            {
                Plugin.ConfigReady = true; PlacementLifecycle.Ending = false;
                foreach (string species in MountMarkers.Species)
                {
                    GameObject prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(species);
                    Check(prefab != null, "installed native prefab " + species, ref tally);
                    if (prefab == null) throw new System.InvalidOperationException("Missing native " + species);
                    GameObject candidate = Object.Instantiate(prefab, parent, false);
                    candidate.name = species;
                    instantiated.Add(candidate);
                    Character character = candidate.GetComponent<Character>();
                    ZNetView view = candidate.GetComponent<ZNetView>();
                    // Each species gets its own session-owned ZDO at (3000, 100, 3000) with 100
                    // health and the tamed flag.
                    ZDO zdo = ZDOMan.instance.CreateNewZDO(new Vector3(3000f, 100f, 3000f), species.GetStableHashCode());
                    zdos.Add(zdo);
                    zdo.SetOwner(ZDOMan.GetSessionID());
                    zdo.SetPrefab(species.GetStableHashCode());
                    zdo.Set(ZDOVars.s_health, 100f);
                    zdo.Set(ZDOVars.s_tamed, true);
                    // The view and Character fields are wired by hand, as in the other fixtures,
                    // because the copy's components are not set up by Awake.
                    AccessTools.Field(typeof(ZNetView), "m_zdo").SetValue(view, zdo);
                    instances[zdo] = view;
                    AccessTools.Field(typeof(Character), "m_nview").SetValue(character, view);
                    AccessTools.Field(typeof(Character), "m_tamed").SetValue(character, true);
                    Check(MountCapabilities.CompanionSupported(character) && MountCapabilities.StorageSupported(character), species + " adult companion/storage admitted", ref tally);
                    // The ZDO has no saddle flag yet, so eligibility here depends only on tamed,
                    // living and species.
                    Check(MountMarkers.Eligible(zdo) && MountMarkers.SpeciesName(zdo.GetPrefab()) == species, species + " tamed living ZDO registered even without saddle", ref tally);
                    // Each flag is changed, checked, then put back, so every case differs from the
                    // eligible state by one value.
                    zdo.Set(ZDOVars.s_tamed, false);
                    Check(!MountMarkers.Eligible(zdo), species + " wild creature excluded", ref tally);
                    zdo.Set(ZDOVars.s_tamed, true);
                    zdo.Set(ZDOVars.s_health, 0f);
                    Check(!MountMarkers.Eligible(zdo), species + " dead ZDO excluded", ref tally);
                    zdo.Set(ZDOVars.s_health, 100f);
                    // The ZDO is serialized while tamed and then untamed; deserializing the saved
                    // bytes must bring tamed back and make it eligible again.
                    var package = new ZPackage(); zdo.Serialize(package); zdo.Set(ZDOVars.s_tamed, false);
                    zdo.Deserialize(new ZPackage(package.GetArray()));
                    Check(MountMarkers.Eligible(zdo), species + " native ZDO persistence restores marker eligibility", ref tally);
                    // Each call adds matches and returns true once the scan is done; the guard
                    // stops after 10000 calls, and the check below then fails.
                    var found = new System.Collections.Generic.List<ZDO>(); int offset = 1; int guard = 0;
                    do { if (ZDOMan.instance.GetAllZDOsWithPrefabIterative(species, found, ref offset)) break; } while (++guard < 10000);
                    Check(found.Contains(zdo), species + " native sector iterator discovers the saved animal", ref tally);
                    Sprite art = MountMapArt.Create(species); sprites.Add(art);
                    Color32[] pixels = art.texture.GetPixels32();
                    // The texture must be 96 wide and contain both fully opaque and fully
                    // transparent pixels.
                    Check(art.texture.width == 96 && pixels.Any(p => p.a == 255) && pixels.Any(p => p.a == 0), species + " original map portrait has alpha and solid silhouette", ref tally);
                    // Treats the pixels as 96 rows of 96: index i is the first row, 9120 + i (95 ×
                    // 96 + i) the last row, i × 96 the left column and i × 96 + 95 the right. For
                    // i = 0 these are 0, 9120, 0 and 95.
                    Check(Enumerable.Range(0, 96).All(i => pixels[i].a == 0 && pixels[9120 + i].a == 0 && pixels[i * 96].a == 0 && pixels[i * 96 + 95].a == 0), species + " portrait has transparent margins on all four sides", ref tally);
                    byte[] png = art.texture.EncodeToPNG();
                    // Compares the encoded bytes with the PNG of every species checked earlier in
                    // the loop.
                    Check(!pngs.Any(p => p.SequenceEqual(png)), species + " portrait is distinct from every other species", ref tally);
                    pngs.Add(png); System.IO.File.WriteAllBytes(System.IO.Path.Combine(proof, "map-" + species + "-036.png"), png);
                    // The pannier checks run only for species that Supported rejects.
                    if (!MountCapabilities.Supported(character))
                    {
                        MountCapabilities.EnableCommands(character);
                        Check(candidate.GetComponent<Tameable>().m_commandable, species + " native commandable flag enabled", ref tally);
                        // The ZDO gets a saddle flag, the packs flag and a pair count of 1, which
                        // storage and visual read.
                        zdo.Set(ZDOVars.s_haveSaddleHash, true);
                        zdo.Set("zf_mount_packs_v1", true);
                        zdo.Set("zf_mount_pack_pairs_v1", 1);
                        MountPackStorage storage = candidate.AddComponent<MountPackStorage>();
                        storage.Initialize(character, view);
                        MountPackVisual visual = new MountPackVisual(); visual.Show(storage);
                        // The bags are looked up under the native saddle's attach point.
                        UnityEngine.Transform bone = candidate.GetComponent<Tameable>().m_saddle.m_attachPoint;
                        UnityEngine.Transform packs = bone.Find("ZF_StoragePanniers");
                        // One pair means one child under the container and at least two mesh
                        // renderers.
                        Check(packs != null && packs.childCount == 1 && packs.GetComponentsInChildren<MeshRenderer>(true).Length >= 2, species + " visible pair attaches to native animated saddle bone", ref tally);
                        Check(candidate.GetComponent<MountPlacement>() == null && candidate.GetComponent<RiderPlacement>() == null, species + " storage never adds Bjorn/Lox placement components", ref tally);
                        if (packs == null) throw new System.InvalidOperationException("Missing native panniers");
                        Transform visualRoot = character.transform.Find("Visual");
                        // World scales must match within 0.001 before and after the Visual root is
                        // enlarged by 1.5; the original scale is put back afterwards.
                        Check(UnityEngine.Vector3.Distance(packs.lossyScale, visualRoot.lossyScale) < 0.001f, species + " initial bags share native visual scale without double import scaling", ref tally);
                        UnityEngine.Vector3 originalVisualScale = visualRoot.localScale;
                        visualRoot.localScale = originalVisualScale * 1.5f;
                        Check(UnityEngine.Vector3.Distance(packs.lossyScale, visualRoot.lossyScale) < 0.001f, species + " native star visual scaling also scales the attached pair", ref tally);
                        visualRoot.localScale = originalVisualScale;
                        // The pack's world origin is recorded, then the bone is raised by 0.01;
                        // any shift of the pack's position shows it moved with the bone. The bone
                        // is then put back.
                        Matrix4x4 boneBefore = packs.localToWorldMatrix; Vector3 attachBefore = bone.localPosition;
                        bone.localPosition += Vector3.up * 0.01f;
                        Check((packs.position - boneBefore.MultiplyPoint3x4(Vector3.zero)).sqrMagnitude > 0f, species + " bags follow the native attach point without a second animation loop", ref tally);
                        bone.localPosition = attachBefore;
                        // Ten more Show calls must still leave exactly one container under the
                        // bone.
                        for (int i = 0; i < 10; i++) visual.Show(storage);
                        Check(bone.GetComponentsInChildren<UnityEngine.Transform>(true).Count(t => t.name == "ZF_StoragePanniers") == 1, species + " repeated visual updates do not duplicate bags", ref tally);
                        if (species == "Asksvin")
                        {
                            candidate.GetComponent<Tameable>().m_saddle.gameObject.SetActive(true);
                            Release046Diagnostics.RenderFrom(character, proof, "Asksvin-panniers-038-one-rear", new Vector3(0, 1.8f, -5));
                            Release046Diagnostics.RenderFrom(character, proof, "Asksvin-panniers-038-one-side", new Vector3(5, 1, 0));
                        }
                        // Raising the pair count to 2 must give the container a second child.
                        zdo.Set("zf_mount_pack_pairs_v1", 2);
                        visual.Show(storage);
                        packs = bone.Find("ZF_StoragePanniers");
                        Check(packs != null && packs.childCount == 2, species + " optional second pair is separately visible", ref tally);
                        if (packs == null) throw new System.InvalidOperationException("Missing native second pannier pair");
                        // Every bag renderer must receive and cast shadows and sit at a finite
                        // position.
                        Check(packs.GetComponentsInChildren<MeshRenderer>(true).All(r => r.receiveShadows && r.shadowCastingMode == UnityEngine.Rendering.ShadowCastingMode.On && SaddleGeometry.Finite(r.transform.position)), species + " native lit bag materials and finite scaled transforms", ref tally);
                        candidate.GetComponent<Tameable>().m_saddle.gameObject.SetActive(true);
                        // Render is invoked by reflection, and the saddle object is activated
                        // first so the render includes it.
                        AccessTools.Method(typeof(Release046Diagnostics), "Render").Invoke(null, new object[] { character, proof, species + "-panniers-036" });
                        if (species == "Asksvin")
                        {
                            Release046Diagnostics.RenderFrom(character, proof, "Asksvin-panniers-038-two-rear", new Vector3(0, 1.8f, -5));
                        }
                        // Once the saddle flag is cleared, Show must deactivate the existing
                        // container; the kept packs reference is still valid for the check.
                        zdo.Set(ZDOVars.s_haveSaddleHash, false);
                        visual.Show(storage);
                        Check(!packs.gameObject.activeSelf, species + " saddle removal hides own bags immediately", ref tally);
                        // After Clear and Release, the storage must no longer appear in
                        // MountPacks.Active.
                        visual.Clear(); storage.Release(); Check(!MountPacks.Active.Contains(storage), species + " release removes runtime registration", ref tally);
                        // Moose maps to Moose_calf and any other species to Asksvin_hatchling;
                        // swapping in that prefab hash must make the ZDO ineligible.
                        string juvenile = species == "Moose" ? "Moose_calf" : "Asksvin_hatchling";
                        zdo.SetPrefab(juvenile.GetStableHashCode());
                        Check(!MountMarkers.Eligible(zdo), species + " juvenile marker excluded", ref tally);
                    }
                }
                // A species outside the policy must get an empty name.
                Check(MountMarkers.SpeciesName("Wolf".GetStableHashCode()) == "", "unrelated species stays outside map policy", ref tally);
                Plugin.Info("ISOLATED 050 " + tally.checks + " native companion marker/pannier checks passed; four identities, persistence, native bone attachment, repeated visuals, optional pair and cleanup. Inactive real rigs; no loaded-world/two-client validation.");
            }
            catch (System.Exception failure) { Plugin.Error("ISOLATED 050 FAILED " + failure); }
            finally
            {
                foreach (GameObject candidate in instantiated) { if (candidate != null) Object.DestroyImmediate(candidate); }
                // Destruction runs after removal from the scene map so no view keeps a cleared ZDO.
                foreach (ZDO zdo in zdos) { instances.Remove(zdo); ZDOMan.instance.DestroyZDO(zdo); }
                // Each portrait's texture is destroyed before its sprite.
                foreach (Sprite pixel in sprites) { if (pixel.texture != null) Object.DestroyImmediate(pixel.texture); Object.DestroyImmediate(pixel); }
                Plugin.ConfigReady = configReady; PlacementLifecycle.Ending = ending;
            }
        }
    }
}
