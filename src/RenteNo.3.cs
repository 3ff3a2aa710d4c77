/*
 * Runs a regression check that registers each additional mount species with a spine-based mount
 * path and a taming rule. It then rebuilds the mount registry from a fixed allowlist and, for each
 * species, binds a placement to an actor from the supplied delegate, cycles its saddle styles,
 * saves presets and confirms the rig is untouched before releasing it. The map markers are then
 * ticked until every species has a tracked record. The mount and tame rules, allowlist, registry
 * snapshot and fields, server catalog and marker setting are captured first and written back in
 * the finally block, even when a check throws. A small serializable options class validates an
 * admin creature's name, sex and pack count.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using UnityEngine;

namespace RenteNo
{
    internal static class AdditionalMountsNativeRegression
    {
        /// <summary>
        /// Returns how many checks passed; the delegate must map a species name to a live Character
        /// carrying that species' components.
        /// </summary>
        internal static int Inspect(Func<string, Character> actor, ZNetScene scene)
        {
            int checks = 0;
            // Only passing checks are counted; the first failure throws with its reason, which
            // skips the rest and goes straight to the restoring finally block.
            void Require(bool okay, string why)
            {
                if (!okay)
                    throw new InvalidOperationException(why);
                ++checks;
            }

            // Positions must agree within 0.0003 units, and the message carries both vectors so a
            // failure shows the drift.
            void Close(Vector3 a, Vector3 b, string why) =>
                Require(Vector3.Distance(a, b) < .0003f, why + " " + a + " vs " + b);

            var species = CreatureMapCatalog.AdditionalMounts;
            // A null value marks a species that had no rule beforehand, so the finally block
            // removes the test rule instead of restoring one.
            Dictionary<string, MountRule> rules = species.ToDictionary(
                s => s,
                s => MountUpSetup.customMounts.TryGetValue(s, out var r) ? r : null);
            string allow = MountRegistry.Allow.Value;
            MountRegistrySnapshot snapshot = MountRegistry.Snapshot;
            PresetCatalog arrivedCatalog = PresetLibrary.Server;
            // Reads three private static fields by reflection so their values can be written back
            // after the registry is rebuilt below.
            Dictionary<string, object> identity = new[] { "identity", "fingerprint", "records" }.ToDictionary(
                n => n,
                n => AccessTools.Field(typeof(MountRegistry), n).GetValue(null));
            RuleTable<TameRule> tames = Providers.Tames;
            Dictionary<string, TameRule> tameRules = species.ToDictionary(
                s => s,
                s => tames.TryGetValue(s, out var t) ? t : null);
            bool markersWereEnabled = Plugin.Markers.Value;
            // Markers are forced on for the marker checks near the end; the old value is put back
            // in the finally block.
            Plugin.Markers.Value = true;
            // Every shown pack visual is kept here so the finally block can clear any left over
            // when a check throws mid-style.
            List<MountPackVisual> transientPacks = new();
            string diagnostics = Path.Combine(PresetLibrary.Folder, "diagnostics", "mounts043");
            Directory.CreateDirectory(diagnostics);
            try
            {
                foreach (string species1 in species)
                {
                    GameObject source = PrefabManager.Instance.GetPrefab(species1);
                    // Each species prefab needs Humanoid and MonsterAI, and is then stored in the
                    // scene's private named-prefab table under its stable hash, replacing any
                    // existing entry.
                    Require(source && source.GetComponent<Humanoid>() && source.GetComponent<MonsterAI>(),
                        species1 + " native supported rig/AI available");
                    ((Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs")
                        .GetValue(scene))[species1.GetStableHashCode()] = source;

                    Transform nativeBody = source.transform.Find("Visual");
                    Require(nativeBody, species1 + " native Visual root");
                    // Searches active and inactive children in order: a bone named exactly Spine2,
                    // then Spine1, then the first name containing "spine", all case-insensitive. A
                    // rig with Spine, Spine1 and Spine2 yields Spine2.
                    Transform box = nativeBody.GetComponentsInChildren<Transform>(true).FirstOrDefault(
                        t => t.name.Equals("Spine2", StringComparison.OrdinalIgnoreCase)) ??
                        nativeBody.GetComponentsInChildren<Transform>(true).FirstOrDefault(
                            t => t.name.Equals("Spine1", StringComparison.OrdinalIgnoreCase)) ??
                        nativeBody.GetComponentsInChildren<Transform>(true).FirstOrDefault(
                            t => t.name.IndexOf("spine", StringComparison.OrdinalIgnoreCase) >= 0);
                    Require(box, species1 + " verified native spinal attachment");
                    // The path runs from the Visual root to the chosen bone and must pass the
                    // anchor check before it is used as the mount path.
                    string matt = MountMorphology.Path(nativeBody, box);
                    Require(PresetRules.Anchor(matt), species1 + " native path fits placement schema");
                    // Replaces any existing rule for the species; the earlier one, if any, was
                    // captured in rules.
                    MountUpSetup.customMounts[species1] = new MountRule
                    {
                        PrefabName = species1,
                        mountPath = matt,
                        customSaddle = "Ellavex_BjornSaddle",
                        saddleTier = 0,
                        stamina = 120,
                        flyingStamina = -1
                    };
                    // Each species becomes tameable with raspberries and cannot breed; the
                    // previous entry was captured in tameRules.
                    tames[species1] = new TameRule
                    {
                        consumeItems = "Raspberry",
                        tamingTime = 3600,
                        procreation = false
                    };
                    // Appends, so repeated runs add further entries to the same file.
                    File.AppendAllText(Path.Combine(diagnostics, "verified-mount-paths.txt"),
                        species1 + "\n  mountPath: " + matt + "\n");
                    Plugin.Info("MOUNT043 CONFIG species=" + species1 + " attachment=" + matt +
                        " flying=" + source.GetComponent<Character>().IsFlying() + " nativeScale=" +
                        source.transform.localScale);
                }

                MountRegistry.Allow.Value = "Troll,Hatchling,GoblinBrute";
                // The private Build method is invoked by reflection so the registry is rebuilt
                // from the new allowlist before it is queried.
                AccessTools.Method(typeof(MountRegistry), "Build", null, null).Invoke(null, Array.Empty<object>());
                Require(species.All(MountRegistry.Allowed), "effective server registry admits declared/allowed three species");
                Require(!MountRegistry.Allowed("Wolf"), "registry never bypasses explicit species allowlist");

                // A fresh catalog in the registry's scope stands in for the server catalog until
                // the finally block restores the captured one.
                PresetLibrary.Server = new PresetCatalog { scope = MountRegistry.Scope };
                foreach (string species2 in species)
                {
                    MountRule rule = MountUpSetup.customMounts[species2];
                    TameRule tame = tames[species2];
                    // The limit calls must leave the very same rule objects in place and keep the
                    // raspberry diet.
                    Policy.LimitList(tames);
                    Policy.LimitMounts();
                    Require(
                        ReferenceEquals(rule, MountUpSetup.customMounts[species2])
                            && ReferenceEquals(tame, tames[species2])
                            && tame.consumeItems == "Raspberry",
                        species2 + " external declaration and diet preserved");

                    Character original = actor(species2);
                    ZNetView view = original.GetComponent<ZNetView>();
                    Tameable def = original.GetComponent<Tameable>();
                    Component placementComponent = original.GetComponent(Providers.Mountable);
                    // The mountable component, the tameable saddle and its attach point must all
                    // exist before placement can bind.
                    Require(placementComponent && def.m_saddle && def.m_saddle.m_attachPoint,
                        species2 + " dependency actually builds native saddle and seat");
                    // Flight capability is recorded here so the end of the species loop can check
                    // it is unchanged.
                    bool flying = MountUpSetup.CanFly(original);
                    MountPlacement placement = MountPlacement.Bind(original);
                    Require(placement && placement.Ready(), species2 + " generic placement binds actual dependency rig");
                    MountPlacement owner = placement;

                    // Snapshots the local pose of rig transforms outside the saddle model, the
                    // seat and the placement's own visuals, to prove later that placement never
                    // moved them.
                    var rigBefore = owner.Visual.GetComponentsInChildren<Transform>(true)
                        .Where(t => !t.IsChildOf(owner.Model) && t != owner.Seat && !owner.OwnedVisual(t))
                        .ToDictionary(t => t, t => (t.localPosition, t.localRotation, t.localScale));

                    // Each style id is written to the ZDO first, so the captured native preset and
                    // the applied saddle follow that style.
                    foreach (string style in StyleIds.For(species2))
                    {
                        view.GetZDO().Set("zf_saddle_style_v1", style);
                        PlacementPreset native = owner.CaptureNative();
                        native.Style = style; native.Enabled = true;
                        // Small fixed offsets make the preset differ from the native pose, so the
                        // later reset checks would notice a saddle or seat snapping back.
                        native.Position += new Vector3(.03f, .02f, -.01f);
                        native.Scale = Vector3.one * .95f;
                        native.Seat += new Vector3(.03f, .06f, .04f);
                        native.Packs = MountPackVisual.AutomaticPlacement(owner);
                        native.Packs.position[1] += .04f;
                        // A copy goes into the preview table under the instance id so Apply
                        // renders the edited preset rather than the saved one.
                        MountPlacement.Previews[owner.GetInstanceID()] = native.Copy();
                        owner.Apply();
                        // Authored styles must expose a pick surface; the native style must keep
                        // at least one enabled native saddle renderer.
                        if (style != "native")
                            Require(owner.Model.GetComponent<SaddleStyleRenderer>().PickSurface, species2 + "/" + style +
                                " authored saddle exists");
                        else
                            Require(owner.Model.GetComponent<SaddleStyleRenderer>().NativeRenderers.Any(
                                r => r && r.enabled), species2 + " native saddle remains available");

                        PresetRecord record = PresetLibrary.Record(species2, native, "Configured " + species2, null);
                        Require(PresetRules.Valid(record), species2 + "/" + style +
                            " F9 schema supports complete placement");
                        // Stores the placement as the active record in the ZDO at revision 1, so
                        // once the preview is removed below, Apply draws from this saved record.
                        view.GetZDO().Set("zf_active_placement_v1", PresetJson.ToJson(new ActivePlacementRecord
                        {
                            scope = MountRegistry.Scope,
                            species = species2,
                            style = style,
                            revision = 1,
                            placement = record,
                            source = "fixture"
                        }, false));
                        MountPlacement.Previews.Remove(owner.GetInstanceID());
                        owner.Apply();
                        // Positions are sampled after applying the saved record and compared after
                        // the dependency's private reset, which must leave both within 0.0003
                        // units.
                        Vector3 seatBefore = owner.Seat.position;
                        Vector3 modelBefore = owner.Model.position;
                        AccessTools.Method(Providers.Mountable, "ResetMountPoint", null, null).Invoke(placementComponent, Array.Empty<object>());
                        Close(owner.Seat.position, seatBefore,
                            species2 + "/" + style + " dependency reset retains saved rider offset");
                        Close(owner.Model.position, modelBefore,
                            species2 + "/" + style + " dependency reset retains saddle position");
                        // Tracked before showing, so a failure between show and clear still gets
                        // cleaned up.
                        MountPackVisual shown = new();
                        transientPacks.Add(shown);
                        shown.ShowPlacement(owner, native.Packs, 1, true, null, null);
                        Require(owner.Visual.GetComponentsInChildren<Transform>(true)
                            .Any(t => t.name == "ZF_CosmeticPanniers"), species2 + "/" + style +
                            " F9 cosmetic pannier editor available");
                        shown.Clear();
                    }

                    // Saves the effective placement as a personal preset and requires it to be the
                    // selection for this species and style.
                    PresetLibrary.Save(PresetLibrary.Record(species2, owner.Effective, "Personal " + species2, null), true);
                    Require(PresetLibrary.Selected(species2, owner.Style)?.species == species2,
                        species2 + " F9 personal model stored and selected");

                    MountPanel panel = UnityEngine.Object.FindAnyObjectByType<MountPanel>();
                    // The private Select method is called by reflection and the panel's private
                    // species field must then match.
                    AccessTools.Method(typeof(MountPanel), "Select", null, null).Invoke(panel, new object[] { owner });
                    Require((string)AccessTools.Field(typeof(MountPanel), "species").GetValue(panel) == species2,
                        species2 + " F9 selects declared mount");
                    // Entries whose transform has since been destroyed compare false in Unity and
                    // are skipped.
                    foreach (var pair in rigBefore.Where(p => p.Key))
                    {
                        Close(pair.Key.localPosition, pair.Value.localPosition, species2 + " rig position retained");
                        Require(Quaternion.Angle(pair.Key.localRotation, pair.Value.localRotation) < .02f,
                            species2 + " rig rotation retained");
                    }
                    // Flight must match the value taken before placement, and no MountRiding
                    // component may have been added.
                    Require(MountUpSetup.CanFly(original) == flying && !original.GetComponent<MountRiding>(),
                        species2 + " dependency flight/movement retained");

                    // After release the placement must have no effective preset, be gone from the
                    // bound set and be cleared from the rider placement.
                    owner.Release();
                    Require(owner.Effective == null && !PlacementLifecycle.Bound.Contains(owner) &&
                        AccessTools.Field(typeof(RiderPlacement), "placement").GetValue(original.GetComponent<RiderPlacement>()) == null,
                        species2 + " release clears owned placement references");
                }

                // Ensure the native local RPC cache is a reusable singleton:
                // the actual marker tick must preserve the live instance.
                ZRoutedRpc rpcBeforeRepeat = ZRoutedRpc.instance;
                MountMarkers.Reset();
                MountMarkers.Tick();
                MountMarkers.Reset();
                MountMarkers.Tick();
                Require(rpcBeforeRepeat == ZRoutedRpc.instance,
                    "map reset safely reuses the same native RPC instance without duplicate registration");

                // Resetting the private next field to zero lets each Tick run at once instead of
                // waiting; this repeats at most 80 times and stops as soon as every species has a
                // record.
                for (int attempt = 0; attempt < 80 && !species.All(s => MountMarkers.Snapshot().Any(r => r.Species == s)); ++attempt)
                {
                    AccessTools.Field(typeof(MountMarkers), "next").SetValue(null, 0d);
                    MountMarkers.Tick();
                }
                foreach (string species3 in species)
                {
                    MountMarkers.Record record = MountMarkers.Snapshot().FirstOrDefault(r => r.Species == species3);
                    Require(record != null, species3 + " actual tamed ZDO is tracked");
                    // The label built with false must equal the species label for index 0.
                    Require(MountMarkers.Label(record, false) == MountMarkers.SpeciesLabel(species3, 0),
                        species3 + " marker label uses localized species");
                }

                Plugin.Info("MOUNT043 PASS " + checks +
                    " native inactive-prefab checks; all nineteen styles + native saddle, F9 placement, persistent offsets and dependency reset. No real riding, flight or multiplayer claim.");
                return checks;
            }
            finally
            {
                // Restoration runs on success and on any failed check alike, undoing the shared
                // state changed above.
                foreach (MountPackVisual shown in transientPacks)
                    shown.Clear();
                MountPlacement.Previews.Clear();
                MountMarkers.Reset();
                Plugin.Markers.Value = markersWereEnabled;
                foreach (var pair in rules)
                {
                    // Species with no earlier rule are removed; the others get their original rule
                    // object back.
                    if (pair.Value == null) MountUpSetup.customMounts.Remove(pair.Key);
                    else MountUpSetup.customMounts[pair.Key] = pair.Value;
                }
                foreach (var pair in tameRules)
                {
                    if (pair.Value == null) tames.Remove(pair.Key);
                    else tames[pair.Key] = pair.Value;
                }
                MountRegistry.Allow.Value = allow;
                MountRegistry.Snapshot = snapshot;
                PresetLibrary.Server = arrivedCatalog;
                // Writes the three captured private registry fields back by reflection.
                foreach (var pair in identity)
                    AccessTools.Field(typeof(MountRegistry), pair.Key).SetValue(null, pair.Value);
            }
        }
    }

    /// <summary>
    /// The packs field is marked optional, so serialized data without it still deserializes,
    /// leaving packs at 0.
    /// </summary>
    [Serializable]
    internal sealed class AdminCreatureOptions
    {
        public string name = "";
        public string sex = "Automatic";
        [OptionalField] public int packs;
        /// <summary>
        /// A name must pass ValidName. Packs may not be negative and, when nonzero, may not exceed
        /// packLimit, so 3 packs with a limit of 2 fails. "Automatic" sex always passes; otherwise
        /// the mode must be MaleFemale and the sex Male or Female. A Deer must be Female exactly
        /// when level is 1, so a level 1 male or level 2 female Deer fails.
        /// </summary>
        internal bool Valid(SexMode mode, string species, int level, int packLimit = 0)
        {
            if (!ValidName(name) || packs < 0 || (packs != 0 && packs > packLimit))
                return false;
            if (sex == "Automatic")
                return true;
            return mode == SexMode.MaleFemale &&
                sex is "Male" or "Female" &&
                (species != "Deer" || (sex == "Female") == (level == 1));
        }
        /// <summary>
        /// Allows any non-null name up to 64 characters, the empty string included, that has no
        /// control characters or angle brackets.
        /// </summary>
        internal static bool ValidName(string value) => value is not null && value.Length <= 64 &&
            !value.Any(c => char.IsControl(c) || c is '<' or '>');
    }
}
