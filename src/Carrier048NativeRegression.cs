/*
 * Runs a self-check of the back carrier on Troll and GoblinBrute fixtures. It snapshots the mount
 * registry, its private records, the custom mounts, the scene prefab list and the Allow setting.
 * It then sets Allow to "*", declares both species and rebuilds the registry. Next it checks the
 * style model, cargo socket, pack placement and item variant for every style plus native. Check
 * throws on the first failure, so a count is returned only when all checks pass, and the finally
 * block restores every snapshot either way.
 */
namespace RenteNo;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

internal static class Carrier048NativeRegression {
  internal static int Inspect(Func<string, Character> actor, ZNetScene scene) {
    int checks = 0;
    MountRegistrySnapshot snapshot = MountRegistry.Snapshot;
    FieldInfo recordsField = AccessTools.Field(typeof(MountRegistry), "records");
    object records = recordsField.GetValue(null);
    Dictionary<string, MountUp.Mount> customMounts =
      new Dictionary<string, MountUp.Mount>(Setup.customMounts);
    // ToArray takes a copy because prefabs are added to the live list below.
    GameObject[] prefabs = scene.m_prefabs.ToArray();
    string allow = MountRegistry.Allow.Value;
    MountPackVisual visual = new MountPackVisual();
    try {
      MountRegistry.Allow.Value = "*";
      foreach (string species in new[] { "Troll", "GoblinBrute" }) {
        GameObject declared = PrefabManager.Instance.GetPrefab(species);
        if (!scene.m_prefabs.Contains(declared)) scene.m_prefabs.Add(declared);
        AutomaticSaddles.Declare(declared);
      }
      // Build is invoked after both species are declared, so the rebuilt registry includes them.
      AccessTools.Method(typeof(MountRegistry), "Build").Invoke(null, Array.Empty<object>());
      GameObject item = PrefabManager.Instance.GetPrefab("Ellavex_BackCarrier");
      Check(item.GetComponent<ItemDrop>().m_itemData.m_shared.m_variants == 19,
        "carrier crafting Style dialog declares nineteen variants", ref checks);
      foreach (string species in new[] { "Troll", "GoblinBrute" }) {
        Character instance = actor(species);
        ZDO zdo = instance.GetComponent<ZNetView>().GetZDO();
        Tameable tameable = instance.GetComponent<Tameable>();
        tameable.m_saddleItem = item.GetComponent<ItemDrop>();
        // These ZDO values and the cleared valid-user flag make the saddle read as equipped with
        // the carrier and not ridden.
        zdo.Set(ZDOVars.s_haveSaddleHash, true);
        zdo.Set(ZDOVars.s_user, 0L);
        zdo.Set("zf_equipped_saddle_prefab_v1", "Ellavex_BackCarrier");
        AccessTools.Field(typeof(Sadle), "m_haveValidUser").SetValue(tameable.m_saddle, false);
        MountPlacement placement = MountPlacement.Bind(instance) ??
          throw new InvalidOperationException("Carrier placement not initialized");
        // The fixtures are expected to be inactive, so the model lookup has to work without an
        // active hierarchy.
        Check(!instance.gameObject.activeInHierarchy &&
          BackCarrier.NativeModel(species, placement.Model),
          species + " carrier identity resolves its owner even in an inactive hierarchy", ref checks);
        foreach (string style in StyleIds.All.Concat(new[] { "native" })) {
          // Clearing the visual and any preview makes Apply use the style just written to the ZDO.
          visual.Clear();
          MountPlacement.Previews.Remove(placement.GetInstanceID());
          zdo.Set("zf_saddle_style_v1", style);
          placement.Apply();
          string expected = BackCarrier.AssetStyle(style);
          // Inactive children are included and then filtered by activeSelf, so finding exactly one
          // enabled geometry proves that no duplicate model stays visible.
          CarrierGeometry[] visible = placement.Model.GetComponentsInChildren<CarrierGeometry>(true)
            .Where(g => g.gameObject.activeSelf).ToArray();
          Check(visible.Length == 1 && visible[0].name == "ZF_Style_BackCarrier-" + expected,
            species + " " + style + " matching upright model without a duplicate", ref checks);
          Check(!visible[0].GetComponent<SaddleFlex>(),
            species + " " + style + " carrier is rigid instead of quadruped skirt skinning",
            ref checks);
          Transform declaredCargo = BackCarrier.Cargo(placement.Model);
          Check(declaredCargo && declaredCargo == visible[0].Cargo,
            species + " " + style + " rendered backrest owns the cargo socket", ref checks);
          // Setting the variant from the style index and then normalizing must yield the same
          // asset style that the model used.
          ItemDrop.ItemData carrier = item.GetComponent<ItemDrop>().m_itemData.Clone();
          carrier.m_dropPrefab = item;
          carrier.m_variant = StyleIds.Index(style);
          SaddleStyles.Normalize(carrier);
          Check(SaddleStyles.ItemStyle(carrier) == expected,
            species + " " + style + " item variant and stable custom style agree", ref checks);

          // Sides 1 and 2 must each attach a single backpack at the cargo socket, with zero local
          // offset and rotation.
          foreach (int side in new[] { 1, 2 }) {
            visual.ShowPlacement(placement, new PackPlacement(), side, false);
            GameObject root = (GameObject)AccessTools.Field(typeof(MountPackVisual), "root")
              .GetValue(visual);
            Check(root.transform.parent == declaredCargo && root.transform.localPosition == Vector3.zero &&
              root.transform.localRotation == Quaternion.identity,
              species + " " + style + " automatic cargo is fixed to the backrest", ref checks);
            Check(root.GetComponentsInChildren<Transform>(true).Count(t =>
              t.name == "ZF_DorsalBackpack") == 1,
              species + " " + style + " one/two pairs use one backpack", ref checks);
          }

          Vector3 backpack = declaredCargo.position;
          PlacementPreset rider = placement.Capture();
          // Raising the seat by 0.08 through a preview must move the cargo socket by less than
          // 0.004, so the backpack stays tied to the backrest rather than to the rider.
          rider.Seat += Vector3.up * 0.08f;
          MountPlacement.Previews[placement.GetInstanceID()] = rider;
          placement.Apply();
          visual.ShowPlacement(placement, new PackPlacement(), 1, false);
          Check(Vector3.Distance(declaredCargo.position, backpack) < 0.004f,
            species + " " + style + " rider adjustment does not displace the backpack", ref checks);

          PackPlacement manual = MountPackVisual.AutomaticPlacement(placement);
          // Shifting the automatic placement by 0.12 and saving a copy checks that a manual
          // placement parents to its own anchor and is not rewritten by ShowPlacement.
          manual.position[0] += 0.12f;
          PackPlacement saved = manual.Copy();
          visual.ShowPlacement(placement, manual, 1, false);
          GameObject manualRoot = (GameObject)AccessTools.Field(typeof(MountPackVisual), "root")
            .GetValue(visual);
          Check(manualRoot.transform.parent == placement.Resolve(manual.anchor) &&
            manual.Same(saved),
            species + " " + style + " explicit manual placement stays independent and unmodified",
            ref checks);
          MountPlacement.Previews.Remove(placement.GetInstanceID());
        }
      }
      Plugin.Info("CARRIER048 PASS " + checks + " native inactive-fixture checks; no crafting " +
        "interaction, loaded-world fit or multiplayer claim.");
    } finally {
      visual.Clear();
      MountPlacement.Previews.Clear();
      AutomaticSaddles.Reset();
      Setup.customMounts.Clear();
      foreach (KeyValuePair<string, MountUp.Mount> entry in customMounts)
        Setup.customMounts[entry.Key] = entry.Value;
      // Restoration runs even after a failed Check, putting back the prefab list, the Allow value,
      // the registry snapshot and the records captured at the start.
      scene.m_prefabs.Clear();
      scene.m_prefabs.AddRange(prefabs);
      MountRegistry.Allow.Value = allow;
      MountRegistry.Snapshot = snapshot;
      recordsField.SetValue(null, records);
    }
    return checks;
  }
  static void Check(bool ok, string message, ref int checks) {
    if (!ok) throw new InvalidOperationException(message);
    checks++;
  }
}
