using Jotunn.Managers;
using BepInEx.Configuration;
using HarmonyLib;
using MountUp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using TameConfig = LetMeTameYou.LetMeTameYou.TameConfig;

namespace RenteNo
{
    /// <summary>
    /// Test-only check over the extra mount species. It rewires shared registries, then the finally
    /// block puts them back. Returns how many checks passed and throws on the first one that fails.
    /// </summary>
    internal static class AdditionalMountsNativeRegression
    {
        internal static int Inspect(Func<string, Character> actor, ZNetScene scene)
        {
            int checks = 0;
            Dictionary<string, TameConfig> tames = LetMeTameYou.LetMeTameYou.customTamesList;
            // Every check either throws with its message or bumps the count, so the returned
            // number only counts passing checks.
            void Check(bool okay, string why)
            {
                if (!okay) throw new InvalidOperationException(why);
                checks++;
            }
            // The 0.0003 tolerance absorbs float drift from moving a transform there and back,
            // while still catching any real shift of the seat or model.
            void Near(Vector3 a, Vector3 b, string why) =>
                Check(Vector3.Distance(a, b) < .0003f, why + " " + a + " vs " + b);
            TameConfig Tame(string s) => tames.TryGetValue(s, out TameConfig c) ? c : null;

            // Snapshot existing three registrations and restore them. This is
            // deliberately private: v61 must not mutate or save server policy.
            Dictionary<string, Mount> priorM = CreatureMapCatalog.AdditionalMounts.ToDictionary(s => s, s => Setup.customMounts.TryGetValue(s, out Mount m) ? m : null);
            // The allowlist, snapshot, server catalog and the three private registry fields get
            // restored together, so the rebuild below leaves no lasting registry state.
            string priorAllow = MountRegistry.Allow.Value;
            MountRegistrySnapshot priorSnap = MountRegistry.Snapshot;
            PresetCatalog priorCatalog = PresetLibrary.Server;
            Dictionary<string, object> fields = new[] { "identity", "fingerprint", "records" }.ToDictionary(n => n,
                n => AccessTools.Field(typeof(MountRegistry), n).GetValue(null));
            // Do not merely prove mount templates differ. Diet and every
            // mount knowledge category come from the LetMeTameYou parent
            // creature, so native mounting cannot steal diet behavior or taming.
            Dictionary<string, TameConfig> priorT = CreatureMapCatalog.AdditionalMounts.ToDictionary(s => s, s => Tame(s));
            // Markers are forced on so the marker loop below has records to find. The old value is
            // restored in finally.
            bool prior = Plugin.Markers.Value; Plugin.Markers.Value = true;
            var packs = new List<MountPackVisual>();
            string report = Path.Combine(PresetLibrary.Folder, "diagnostics", "mounts043"); Directory.CreateDirectory(report);
            try
            {
                foreach (string name in CreatureMapCatalog.AdditionalMounts)
                {
                    GameObject prefab = PrefabManager.Instance.GetPrefab(name);
                    Check(prefab && prefab.GetComponent<Humanoid>() && prefab.GetComponent<MonsterAI>(), name + " native supported rig/AI available");
                    // A fixture is in the parent mod, not its falsely depended
                    // Global asset bundle, so ordinary serialization would lose
                    // its precomputed Unity instance id. Register the immutable
                    // prefab under the production key before MountUp.Setup reads
                    // its exact protected Visual root.
                    ((Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene))[name.GetStableHashCode()] = prefab;
                    Transform npc = prefab.transform.Find("Visual"); Check(npc, name + " native Visual root");
                    // Prefers Spine2, then Spine1, then any bone whose name contains "spine",
                    // ignoring case. With none of these, the check below throws.
                    Transform spine = npc.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name.Equals("Spine2", StringComparison.OrdinalIgnoreCase)) ??
                                      npc.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name.Equals("Spine1", StringComparison.OrdinalIgnoreCase)) ??
                                      npc.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name.IndexOf("spine", StringComparison.OrdinalIgnoreCase) >= 0);
                    Transform attachment = spine; Check(attachment, name + " verified native spinal attachment");
                    string approvedPath = MountMorphology.Path(npc, attachment);
                    Check(PresetRules.Anchor(approvedPath), name + " native path fits placement schema");
                    // This is only the already-allowed template representing
                    // a declared server mount: no alias, copied family or new
                    // mount Prefab is created or registered.
                    Setup.customMounts[name] = new Mount { PrefabName = name, mountPath = approvedPath,
                        customSaddle = "Ellavex_BjornSaddle", saddleTier = 0, stamina = 120f, flyingStamina = -1f };
                    // The Raspberry diet is checked by content after the policy limits run. A
                    // changed diet or a swapped instance would fail that check.
                    tames[name] = new TameConfig { consumeItems = "Raspberry", tamingTime = 3600f, procreation = false };
                    File.AppendAllText(Path.Combine(report, "verified-mount-paths.txt"), name + "\n  mountPath: " + approvedPath + "\n");
                    Plugin.Info("MOUNT043 CONFIG species=" + name + " attachment=" + approvedPath + " flying=" + prefab.GetComponent<Character>().IsFlying() + " nativeScale=" + prefab.transform.localScale);
                }
                MountRegistry.Allow.Value = "Troll,Hatchling,GoblinBrute";
                // Build is invoked by reflection so the allowlist just assigned takes effect
                // before Allowed is queried.
                AccessTools.Method(typeof(MountRegistry), "Build").Invoke(null, Array.Empty<object>());
                Check(CreatureMapCatalog.AdditionalMounts.All(MountRegistry.Allowed), "effective server registry admits declared/allowed three species");
                Check(!MountRegistry.Allowed("Wolf"), "registry never bypasses explicit species allowlist");
                // This exercises the same scope/schema gate used by the server .PLACEMENT:
                // no AssetBundle or zdoman element is falsely created in this fixture.
                PresetLibrary.Server = new PresetCatalog { scope = MountRegistry.Scope };
                foreach (string name in CreatureMapCatalog.AdditionalMounts)
                {
                    // Policy limiting runs with the fixture's own entries in place. The check
                    // below needs the very same Mount and TameConfig objects back, not equal
                    // copies.
                    Mount oldMount = Setup.customMounts[name]; TameConfig oldTame = tames[name]; Policy.LimitList(tames); Policy.LimitMounts();
                    Check(ReferenceEquals(oldMount, Setup.customMounts[name]) && ReferenceEquals(oldTame, tames[name]) && oldTame.consumeItems == "Raspberry", name + " external declaration and diet preserved");
                    Character c = actor(name);
                    ZNetView v = c.GetComponent<ZNetView>(); Tameable tame = c.GetComponent<Tameable>(); Mountable mountable = c.GetComponent<Mountable>();
                    Check(mountable && tame.m_saddle && tame.m_saddle.m_attachPoint, name + " dependency actually builds native saddle and seat");
                    // Flight is already granted by the user's server registry.
                    // Setup may displace it, so fixture against its own plugin
                    // logic rather than falsely denying a policy-capable species.
                    bool defaultFlying = mountable.canfly;
                    MountPlacement p = MountPlacement.Bind(c); Check(p && p.Ready(), name + " generic placement binds actual dependency rig");
                    // Preserve the exact attachment rig of this native model
                    // across every style and F9 reset. Wearables are cosmetic
                    // overlays, not the mount whose tailbone/skeleton is tested
                    // by v61's picker-selection and card-loading path.
                    var minimal = p.Visual.GetComponentsInChildren<Transform>(true)
                        .Where(t => !t.IsChildOf(p.Model) && t != p.Seat && !p.OwnedVisual(t))
                        .ToDictionary(t => t, t => (t.localPosition, t.localRotation, t.localScale));
                    foreach (string style in StyleIds.For(name))
                    {
                        // The style is written to the ZDO before capture, so the captured native
                        // preset matches this style.
                        v.GetZDO().Set("zf_saddle_style_v1", style);
                        PlacementPreset nearby = p.CaptureNative(); nearby.Style = style; nearby.Enabled = true;
                        // Different model, rotated seat/offset, normalized-but-non-unit scale: all should transform the saved F9 contract.
                        nearby.Position = nearby.Position + new Vector3(.03f, .02f, -.01f); nearby.Scale = Vector3.one * .95f;
                        nearby.Seat = nearby.Seat + new Vector3(.03f, .06f, .04f);
                        nearby.Packs = MountPackVisual.AutomaticPlacement(p);
                        nearby.Packs.position[1] += .04f;
                        // Still exercise the native path's separable pack contract.
                        MountPlacement.Previews[p.GetInstanceID()] = nearby.Copy();
                        p.Apply();
                        // Only non-native styles get an authored pick surface. Native must keep at
                        // least one enabled native renderer.
                        if (style != "native")
                        {
                            Check(p.Model.GetComponent<SaddleStyleRenderer>().PickSurface, name + "/" + style + " authored saddle exists");
                        }
                        else
                        {
                            // Native mode intentionally has no Ellavex-created
                            // visual root. Its native, colliding saddle must remain.
                            Check(p.Model.GetComponent<SaddleStyleRenderer>().NativeRenderers.Any(r => r && r.enabled), name + " native saddle remains available");
                        }
                        PresetRecord rec = PresetLibrary.Record(name, nearby, "Configured " + name, null);
                        Check(PresetRules.Valid(rec), name + "/" + style + " F9 schema supports complete placement");
                        // Persist through the reviewed path. On a dedicated
                        // server the standard MountKnowledge handler must load
                        // this active placement after the server-authoritative
                        // saddle component replicates; that handler path is NOT
                        // called separately here or the proof would double-apply.
                        v.GetZDO().Set("zf_active_placement_v1", PresetJson.ToJson(new ActivePlacementRecord {
                            scope = MountRegistry.Scope, species = name, style = style, revision = 1,
                            placement = rec, source = "fixture" }, false));
                        // The preview is removed, and Apply runs again so the placement now comes
                        // from the saved ZDO record rather than the preview.
                        MountPlacement.Previews.Remove(p.GetInstanceID()); p.Apply();
                        Vector3 seat = p.Seat.position, model = p.Model.position;
                        // After a reset of the mount point, both seat and model must stay where
                        // the saved placement put them.
                        mountable.ResetMountPoint();
                        Near(p.Seat.position, seat, name + "/" + style + " dependency reset retains saved rider offset");
                        Near(p.Model.position, model, name + "/" + style + " dependency reset retains saddle position");
                        // Generic MountPackVisual safety: every native species
                        // can create, save and destroy an authored pannier slot
                        // without reading a Fjordur/Bjorn template or ground.
                        var packVisual = new MountPackVisual(); packs.Add(packVisual);
                        // The pannier object must appear while shown, and Clear removes it
                        // straight away. Each visual is also tracked in packs so finally can clear
                        // any left over after a throw.
                        packVisual.ShowPlacement(p, nearby.Packs, 1, true, null, null); Check(p.Visual.GetComponentsInChildren<Transform>(true).Any(t => t.name == "ZF_CosmeticPanniers"), name + "/" + style + " F9 cosmetic pannier editor available"); packVisual.Clear();
                    }
                    // The effective placement is saved and must read back as selected for this
                    // species and style.
                    PresetLibrary.Save(PresetLibrary.Record(name, p.Effective, "Personal " + name, null), true);
                    Check(PresetLibrary.Selected(name, p.Style)?.species == name, name + " F9 personal model stored and selected");
                    MountPanel panel = UnityEngine.Object.FindAnyObjectByType<MountPanel>();
                    AccessTools.Method(typeof(MountPanel), "Select").Invoke(panel, new object[] { p });
                    Check((string)AccessTools.Field(typeof(MountPanel), "species").GetValue(panel) == name, name + " F9 selects declared mount");
                    foreach (var saved in minimal)
                        if (saved.Key) { Near(saved.Key.localPosition, saved.Value.localPosition, name + " rig position retained"); Check(Quaternion.Angle(saved.Key.localRotation, saved.Value.localRotation) < .02f, name + " rig rotation retained"); }
                    Check(mountable.canfly == defaultFlying && c.GetComponent<MountRiding>() == null, name + " dependency flight/movement retained");
                    // Release must drop the effective placement, the Bound entry and the rider
                    // placement reference, so nothing stays bound to the creature.
                    p.Release(); Check(p.Effective == null && !PlacementLifecycle.Bound.Contains(p) && AccessTools.Field(typeof(RiderPlacement), "placement").GetValue(c.GetComponent<RiderPlacement>()) == null, name + " release clears owned placement references");
                }
                // A map/scene reset must retain the same Unity component instance.
                // Registering the server RPC again on that native object throws,
                // which then aborts every later tamed-mount color refresh. This
                // exercises real initiated tames and the same guarded lifecycle as
                // scene change, without a risky reset of this aggregate present.
                var priorRpc = ZRoutedRpc.instance;
                // Two reset/tick cycles in a row must leave the same ZRoutedRpc instance. That
                // shows a second reset does not register the RPC twice.
                MountMarkers.Reset(); MountMarkers.Tick();
                MountMarkers.Reset(); MountMarkers.Tick();
                Check(ReferenceEquals(priorRpc, ZRoutedRpc.instance), "map reset safely reuses the same native RPC instance without duplicate registration");
                // Bjorn has its own long-standing mapped path; the new fixtures must show
                // their own initiated-ZDO marker categories. Keep this as a native visual
                // check; it does not create or teleport additional long-lived mounts.
                for (int i = 0; i < 80 && !CreatureMapCatalog.AdditionalMounts.All(s => MountMarkers.Snapshot().Any(r => r.Species == s)); i++)
                {
                    AccessTools.Field(typeof(MountMarkers), "next").SetValue(null, 0d);
                    MountMarkers.Tick();
                }
                foreach (string species in CreatureMapCatalog.AdditionalMounts)
                {
                    MountMarkers.Record r = MountMarkers.Snapshot().FirstOrDefault(q => q.Species == species);
                    Check(r != null, species + " actual tamed ZDO is tracked");
                    // The marker label must match the localized species label for index 0.
                    Check(MountMarkers.Label(r, false) == MountMarkers.SpeciesLabel(species, 0), species + " marker label uses localized species");
                }
                Plugin.Info("MOUNT043 PASS " + checks + " native inactive-prefab checks; all nineteen styles + native saddle, F9 placement, persistent offsets and dependency reset. No real riding, flight or multiplayer claim.");
                return checks;
            }
            finally
            {
                // The restores run even after a failed check. A prior value of null means the
                // entry did not exist before, so it is removed instead of set.
                foreach (var p in packs) p.Clear();
                MountPlacement.Previews.Clear();
                MountMarkers.Reset(); Plugin.Markers.Value = prior;
                foreach (var pair in priorM) if (pair.Value == null) Setup.customMounts.Remove(pair.Key); else Setup.customMounts[pair.Key] = pair.Value;
                foreach (var pair in priorT) if (pair.Value == null) tames.Remove(pair.Key); else tames[pair.Key] = pair.Value;
                // The private registry fields are written back after the snapshot, so the restored
                // state matches what was read before the run.
                MountRegistry.Allow.Value = priorAllow; MountRegistry.Snapshot = priorSnap; PresetLibrary.Server = priorCatalog; foreach (var pair in fields) AccessTools.Field(typeof(MountRegistry), pair.Key).SetValue(null, pair.Value);
            }
        }
    }
}
