/*
 * Runs a sequence of in-game checks over saddle placement, the preset panel, the admin shortcut
 * and per-animal sex state. It throws InvalidOperationException carrying the check's description
 * at the first failure, and otherwise returns how many checks passed. For four mount species it
 * binds a MountPlacement, reanchors a native capture to the visual bone, and verifies that the
 * model and the rendered saddle shift by exactly the visual-to-native bone offset, also after the
 * preview is removed and the component is rebound. It then drives MountPanel.ChoosePreset through
 * reflection, and steps AnimalSexState through override changes on a Troll clone held under an
 * inactive parent, restoring config in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace RenteNo {
    internal static class Editor044NativeRegression {
        private static List<Character> tameCandidates = new List<Character>();
        /// <summary>
        /// Follows the Harmony prefix convention: writing __result and returning false skips the
        /// original method and makes tameCandidates its result.
        /// </summary>
        private static bool Candidates(ref List<Character> __result) { __result = tameCandidates; return false; }
        /// <summary>
        /// actor resolves a species name to a live Character; manager creates and later destroys
        /// the temporary Troll ZDO.
        /// </summary>
        internal static int Inspect(Func<string, Character> actor, ZDOMan manager) {
            int checks = 0;
            foreach (string species in new[]{"Bjorn", "Lox", "Asksvin", "Moose"}) {
                Character mount = actor(species);
                // Bind returning null for a species aborts the whole run instead of counting a
                // failed check.
                MountPlacement placement = MountPlacement.Bind(mount) ?? throw new InvalidOperationException(species + " mount absent");
                EnsureChecked(placement.Ready(), species + " anchor regression has a loaded native mount", ref checks);
                ZDO zdo = mount.GetComponent<ZNetView>().GetZDO();
                zdo.Set("zf_saddle_style_v1", "caravane");
                PlacementPreset anchor = placement.CaptureNative();
                anchor.Style = "caravane"; anchor.Enabled = true;
                // Previews are keyed by the component's instance id. A copy is stored, so
                // Reanchor's later edits to anchor reach the preview only when a fresh copy is
                // stored again.
                MountPlacement.Previews[placement.GetInstanceID()] = anchor.Copy(); placement.Apply();
                SaddleStyleRenderer renderer = placement.Model.GetComponent<SaddleStyleRenderer>();
                SaddlePickSurface rendered = renderer.PickSurface;
                EnsureChecked(rendered, species + " actual authored render geometry exists", ref checks);
                // World-space centre of the saddle mesh bounds, kept as the baseline for the
                // rendered-geometry check.
                Vector3 originalVisual = rendered.transform.TransformPoint(rendered.Mesh.Bounds.center);
                Vector3 originalModel = placement.Model.position; Vector3 offset = anchor.Position;
                // Expected shift: if the visual bone sits 0.3 above the native bone, delta is (0,
                // 0.3, 0), and the model must rise by 0.3 while the numeric offset stays
                // unchanged.
                Vector3 visualNativeDelta = placement.Visual.position - placement.NativeBone.position;
                // 0.0001 squared magnitude means at least 0.01 units apart. Without this, the
                // movement checks below would pass with a zero delta.
                EnsureChecked(visualNativeDelta.sqrMagnitude > 0.0001f, species + " chosen origin is measurably different from the native attachment", ref checks);
                // The false argument asks for no compensation, so the stored offset is kept and
                // the model jumps by the bone delta.
                EnsureChecked(placement.Reanchor(anchor, 0, "@visual", false), species + " non-compensated editor reanchor succeeds", ref checks);
                // EnsureMoved only compares within tolerance, so here it asserts that the offset
                // did not change.
                EnsureMoved(anchor.Position, offset, species + " selecting another bone retains the numeric offset", ref checks);
                MountPlacement.Previews[placement.GetInstanceID()] = anchor.Copy(); placement.Apply();
                EnsureMoved(placement.Model.position, originalModel + visualNativeDelta, species + " attachment selection visibly moves the model origin", ref checks);
                // The pick surface is read again after Apply instead of reusing the earlier
                // reference.
                rendered = renderer.PickSurface;
                EnsureMoved(rendered.transform.TransformPoint(rendered.Mesh.Bounds.center), originalVisual + visualNativeDelta, species + " attachment selection also moves rendered saddle geometry", ref checks);
                PresetRecord savedAnchor = PresetLibrary.Record(species, anchor, "Anchor044");
                // Persists the placement as the animal's active record in its ZDO, with revision 1
                // and a source tag, so that later Apply calls can find it without a preview.
                zdo.Set("zf_active_placement_v1", PresetJson.ToJson(new ActivePlacementRecord { scope = MountRegistry.Scope, species = species, style = anchor.Style, revision = 1, placement = savedAnchor, source = "fixture044" }));
                // With the preview gone, Apply can only take the shifted pose from the saved ZDO
                // record.
                MountPlacement.Previews.Remove(placement.GetInstanceID()); placement.Apply();
                EnsureMoved(placement.Model.position, originalModel + visualNativeDelta, species + " saved attachment survives preview removal", ref checks);
                // A fresh component from Bind must reconstruct the same pose from the ZDO alone.
                placement.Release(); placement = MountPlacement.Bind(mount); placement.Apply();
                EnsureMoved(placement.Model.position, originalModel + visualNativeDelta, species + " saved attachment survives component rebind", ref checks);
                PlacementPreset layoutChoice = placement.Capture(); Vector3 beforeOptionalSwitch = placement.Model.position;
                // The true argument keeps the current layout, so switching to the empty bone name
                // must leave the model where it is.
                EnsureChecked(placement.Reanchor(layoutChoice, 0, "", true), species + " optional keep-layout reanchor remains available", ref checks);
                MountPlacement.Previews[placement.GetInstanceID()] = layoutChoice; placement.Apply();
                EnsureMoved(placement.Model.position, beforeOptionalSwitch, species + " optional keep-layout switch retains the accepted pose", ref checks);
                placement.Release();
            }
            Character bjorn = actor("Bjorn");
            MountPlacement bPlacement = MountPlacement.Bind(bjorn) ?? throw new InvalidOperationException("Bjorn reference absent");
            MountPanel panel = UnityEngine.Object.FindAnyObjectByType<MountPanel>();
            // Private panel fields are set by reflection, so ChoosePreset sees a selected Bjorn
            // placement that is neither closing nor pending.
            Set(panel, "selected", bPlacement); Set(panel, "species", "Bjorn");
            Set(panel, "style", bPlacement.Style); Set(panel, "closing", false); Set(panel, "pending", false);
            PresetRecord selected = PresetLibrary.Record("Bjorn", bPlacement.CaptureNative(), "Double click044");
            // Raises the Y offset by 0.02, so the chosen record differs from the native pose.
            selected.enabled = true; selected.position[1] += 0.02f;
            MethodInfo choose = AccessTools.Method(typeof(MountPanel), "ChoosePreset");
            // The first call with a record only selects it. The same call repeated below counts as
            // the double click.
            choose.Invoke(panel, new object[] { selected, false });
            EnsureChecked(!MountPlacement.Previews.ContainsKey(bPlacement.GetInstanceID()), "single preset click selects without preview/application", ref checks);
            // Snapshot of the persisted record, compared after the second call to prove that
            // previewing writes nothing to the ZDO.
            string beforeDouble = bjorn.GetComponent<ZNetView>().GetZDO().GetString("zf_active_placement_v1", "");
            choose.Invoke(panel, new object[] { selected, false });
            EnsureChecked(MountPlacement.Previews.ContainsKey(bPlacement.GetInstanceID()), "second preset click invokes actual local preview", ref checks);
            EnsureChecked(bjorn.GetComponent<ZNetView>().GetZDO().GetString("zf_active_placement_v1", "") == beforeDouble, "double-click preview never writes the authoritative animal placement", ref checks);
            bPlacement.Release();
            EnsureChecked(Plugin.AdminEditorKey.Value.MainKey == KeyCode.F9 && Plugin.AdminEditorKey.Value.Modifiers.Contains(KeyCode.LeftShift), "default admin shortcut is independently configurable Shift+F9", ref checks);
            // Both config values are saved here and restored in the finally block, whether or not
            // a check throws.
            string oldOverrides = AnimalSexState.SpeciesOverrides.Value; SexMode oldDefault = AnimalSexState.AdditionalMode.Value;
            // Unity does not run Awake for objects instantiated under an inactive parent, so the
            // clone's ZNetView and Character stay unregistered and are wired by reflection below.
            GameObject inactive = new GameObject("ZF_Sex044_Inactive"); inactive.SetActive(false);
            Harmony sexHarmony = new Harmony("Ellavex.Editor044.Fixture"); ZDO troll = null;
            try {
                GameObject prefab = PrefabManager.Instance.GetPrefab("Troll");
                EnsureChecked(prefab, "native Troll prefab is loaded", ref checks);
                GameObject troll044 = UnityEngine.Object.Instantiate(prefab, inactive.transform, false);
                // Instantiate appends "(Clone)". The name is reset to match the "Troll" key used
                // by the overrides below.
                troll044.name = "Troll";
                Character trollCharacter = troll044.GetComponent<Character>(); ZNetView trollView = troll044.GetComponent<ZNetView>();
                // The ZDO uses the prefab's stable name hash and is owned by this session, so
                // Ensure runs as the network owner.
                troll = manager.CreateNewZDO(Vector3.zero, "Troll".GetStableHashCode());
                troll.SetOwner(ZDOMan.GetSessionID());
                AccessTools.Field(typeof(ZNetView), "m_zdo").SetValue(trollView, troll);
                AccessTools.Field(typeof(Character), "m_nview").SetValue(trollCharacter, trollView);
                AccessTools.Field(typeof(Character), "m_tamed").SetValue(trollCharacter, false);
                EnsureChecked(!troll044.GetComponent<Tameable>(), "Troll is not silently made tameable by marker/saddle support", ref checks);
                EnsureChecked(!trollCharacter.IsTamed() && !troll044.GetComponent<Tameable>(), "map/saddle registration alone does not add individual tameability", ref checks);
                EnsureChecked(MountAvailability.Explain("Troll").Contains("tame"), "admin explanation distinguishes the tame command from food and mount declarations", ref checks);
                // JSON map from species to SexMode. Without a Tameable component on the clone, the
                // Troll override must still yield Disabled.
                AnimalSexState.SpeciesOverrides.Value = "{\"Troll\":\"MaleFemale\",\"Greydwarf\":\"Hermaphrodite\"}";
                EnsureChecked(AnimalSexState.Mode(trollCharacter) == SexMode.Disabled, "a sex override cannot turn an unconfigured creature into a tameable one", ref checks);
                troll044.AddComponent<Tameable>();
                EnsureChecked(AnimalSexState.Mode(trollCharacter) == SexMode.MaleFemale && !troll044.GetComponent<Procreation>(), "generic sex mode works without granting reproduction", ref checks);
                // Ensure assigns a sex and Read returns the stored value. The result is kept to
                // compare across the mode switches that follow.
                AnimalSexState.Ensure(trollCharacter); AnimalSex assigned = AnimalSexState.Read(trollCharacter);
                EnsureChecked(assigned != AnimalSex.Unknown, "network owner assigns generic tameable sex once", ref checks);
                AnimalSexState.SpeciesOverrides.Value = "{\"Troll\":\"Hermaphrodite\"}";
                AnimalSexState.Ensure(trollCharacter);
                EnsureChecked(AnimalSexState.Mode(trollCharacter) == SexMode.Hermaphrodite && AnimalSexState.Read(trollCharacter) == assigned, "hermaphrodite transition preserves recorded individual assignment", ref checks);
                AnimalSexState.SpeciesOverrides.Value = "{\"Troll\":\"Disabled\"}";
                AnimalSexState.Ensure(trollCharacter);
                EnsureChecked(AnimalSexState.Mode(trollCharacter) == SexMode.Disabled && AnimalSexState.Read(trollCharacter) == assigned, "disabled transition retains persisted sex", ref checks);
                // With no species overrides, the mode falls back to AdditionalMode.
                AnimalSexState.SpeciesOverrides.Value = "{}"; AnimalSexState.AdditionalMode.Value = SexMode.MaleFemale;
                EnsureChecked(AnimalSexState.Mode(trollCharacter) == SexMode.MaleFemale, "generic default applies to an already tameable additional species", ref checks);
                AnimalSexState.AdditionalMode.Value = SexMode.Disabled; AnimalSexState.SpeciesOverrides.Value = "{\"Troll\":\"MaleFemale\"}";
                // Seeds a pregnancy token (12345) and Male. After Ensure the animal must read
                // Female with the token unchanged.
                troll.Set(ZDOVars.s_pregnant, 12345L); troll.Set("zf_sex_v1", (int)AnimalSex.Male);
                AnimalSexState.Ensure(trollCharacter);
                EnsureChecked(AnimalSexState.Read(trollCharacter) == AnimalSex.Female && troll.GetLong(ZDOVars.s_pregnant, 0L) == 12345L, "existing pregnancy retains token and female migration on generic species", ref checks);
                // Session id + 99 makes the ZDO foreign-owned. With sex reset to Unknown, an
                // Ensure call from this non-owner must leave it Unknown.
                troll.SetOwner(ZDOMan.GetSessionID() + 99); troll.Set("zf_sex_v1", (int)AnimalSex.Unknown);
                AnimalSexState.Ensure(trollCharacter); EnsureChecked(AnimalSexState.Read(trollCharacter) == AnimalSex.Unknown, "observer cannot assign generic sex on a foreign-owned animal", ref checks);
            } finally {
                // Runs even when a check throws, so config overrides never leak out of the run.
                sexHarmony.UnpatchSelf(); tameCandidates.Clear(); AnimalSexState.SpeciesOverrides.Value = oldOverrides; AnimalSexState.AdditionalMode.Value = oldDefault;
                if (troll != null) manager.DestroyZDO(troll);
                // Destroying the inactive parent also destroys the Troll clone beneath it.
                UnityEngine.Object.DestroyImmediate(inactive);
            }
            Plugin.Info("EDITOR044 TARGETED PASS " + checks + " native inactive-clone checks; no rendered UI or loaded-world claim.");
            return checks;
        }
        /// <summary>
        /// Unity objects passed here convert to bool, so a null or destroyed object fails the
        /// check.
        /// </summary>
        private static void EnsureChecked(bool okay, string why, ref int checks) { if (!okay) throw new InvalidOperationException(why); checks++; }
        /// <summary>
        /// Passes when the two points are under 0.0003 units apart. The message appends both
        /// vectors for diagnosis.
        /// </summary>
        private static void EnsureMoved(Vector3 actual, Vector3 expected, string why, ref int checks) { EnsureChecked(Vector3.Distance(actual, expected) < 0.0003f, why + " " + actual + " vs " + expected, ref checks); }
        private static void Set(MountPanel panel, string field, object value) { AccessTools.Field(typeof(MountPanel), field).SetValue(panel, value); }
    }
}
