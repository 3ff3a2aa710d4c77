/*
 * Generates MountUp mount declarations for tamable Humanoid/MonsterAI prefabs that have no saddle
 * of their own, and picks either a fixed saddle or a back carrier for each species. Each
 * declaration it creates is kept in supplied and also written into Setup.customMounts, and it is
 * withdrawn later only while the live entry is still that same one. Tick runs the cycle every two
 * seconds. Prepare rereads the posture overrides, withdraws entries that are no longer permitted
 * and calls Declare on each scene prefab, then Repair adds a Mountable to live tamed creatures of
 * supplied species. Reset withdraws everything and clears the caches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace RenteNo;

internal static class AutomaticSaddles {
  internal static ConfigEntry<bool> Enabled = null!;
  internal static ConfigEntry<string> Postures = null!;
  /// <summary>
  /// Declarations created here, keyed by prefab name. A species only counts as supplied while
  /// Setup.customMounts still holds this same entry.
  /// </summary>
  private static readonly Dictionary<string, MountUp.Mount> supplied = new(StringComparer.Ordinal);
  /// <summary>
  /// Cached posture per species: true means back carrier, false means fixed saddle. It is cleared
  /// whenever the overrides change.
  /// </summary>
  private static readonly Dictionary<string, bool> upright = new(StringComparer.Ordinal);
  /// <summary>
  /// Last posture text read. ReadOverrides skips all work while the config value is unchanged, and
  /// that includes a text that failed to parse.
  /// </summary>
  private static string parsed = "";
  private static Dictionary<string, string> overrides = new();
  private static float next;
  /// <summary>
  /// Prefabs whose rig had no usable torso anchor, keyed by instance ID. The object is kept so a
  /// lookup can confirm the ID still refers to the same prefab.
  /// </summary>
  private static readonly Dictionary<int, GameObject> rejectedRigs = new();
  /// <summary>
  /// Per-creature creation guard and backoff. Entries go away with their Tameable because the table
  /// holds its keys weakly.
  /// </summary>
  private static readonly ConditionalWeakTable<Tameable, Retry> retries = new();
  /// <summary>
  /// Reads the Tameable's own network view and character fields. Repair uses them to confirm they
  /// point at the components on the same object.
  /// </summary>
  private static readonly AccessTools.FieldRef<Tameable, ZNetView> View = AccessTools.FieldRefAccess<Tameable, ZNetView>("m_nview");
  private static readonly AccessTools.FieldRef<Tameable, Character> Body = AccessTools.FieldRefAccess<Tameable, Character>("m_character");
  /// <summary>
  /// Counts the rigs that reached the bone search in Declare; Reset sets it back to zero.
  /// </summary>
  internal static int RigInspections;
  internal static void Configure(ConfigFile config) {
    var adminOnly = new ConfigurationManagerAttributes { IsAdminOnly = true };
    Enabled = config.Bind("Mount Bridge", "Automatic saddle support", true,
      new ConfigDescription("Supply a missing saddle/attachment for supported adult Humanoid + MonsterAI creatures permitted by Allowed mounted prefabs. Native and explicit MountUpRestored declarations and removals take priority. Does not add food or reproduction.", null, adminOnly));
    Postures = config.Bind("Mount Bridge", "Species saddle posture overrides", "{}", new ConfigDescription(
      "JSON exact prefab IDs to Saddle, BackCarrier or Disabled, e.g. {\"Troll\":\"BackCarrier\",\"Hatchling\":\"Saddle\"}. Other rigs are classified from their skeleton and body proportions. Does not replace existing external declarations.",
      null, adminOnly));
  }
  private static void ReadOverrides() {
    if (parsed == Postures.Value) return;
    // The text is recorded before parsing, so a rejected value is not reparsed on every call. The
    // previous rules stay in force until the text changes again.
    parsed = Postures.Value;
    try {
      var parsedOverrides = PresetJson.FromJson<Dictionary<string, string>>(parsed);
      // The whole map is rejected if it has over 256 entries, if any key is not a valid prefab ID,
      // or if any value is outside the three postures.
      if (parsedOverrides == null || parsedOverrides.Count > 256 ||
          parsedOverrides.Any(e => !MountBridgeRules.Prefab(e.Key) ||
            !new[] { "Saddle", "BackCarrier", "Disabled" }.Contains(e.Value)))
        throw new ArgumentException("Invalid posture overrides");
      // Earlier declarations are withdrawn because their posture may now differ. The next Prepare
      // re-declares them under the new rules.
      foreach (var kvp in supplied)
        if (Setup.customMounts.TryGetValue(kvp.Key, out var m) && m == kvp.Value)
          Setup.customMounts.Remove(kvp.Key);
      supplied.Clear();
      overrides = parsedOverrides;
      upright.Clear();
      rejectedRigs.Clear();
    } catch (Exception e) when (e is ArgumentException or System.Runtime.Serialization.SerializationException) {
      MountRegistry.Diagnostic("saddle-posture", e.Message + "; previous valid posture rules retained.");
    }
  }
  internal static bool Upright(string species) {
    ReadOverrides();
    // An override wins over both the cache and the geometry. Saddle and Disabled both read as not
    // upright.
    if (overrides.TryGetValue(species, out var style)) return style == "BackCarrier";
    if (upright.TryGetValue(species, out var cached)) return cached;
    var prefab = PrefabManager.Instance.GetPrefab(species);
    // A missing prefab or Visual child returns false without caching, so a later call can still
    // classify the species.
    if (!prefab) return false;
    // Large/digitigrade species use the ordinary fixed saddle; the carrier posture
    // would be wrong for four-legged animal silhouettes.
    if (new[] { "Eikthyr", "Deer", "Bjorn", "Lox", "Asksvin", "Moose", "Boar", "Wolf", "Hare",
        "Serpent", "BonemawSerpent", "Hatchling" }.Contains(species)) {
      upright[species] = false; return false;
    }
    var visual = prefab.transform.Find("Visual");
    if (!visual) return false;
    var names = visual.GetComponentsInChildren<Transform>(true)
      .Select(t => t.name.ToLowerInvariant()).ToArray();
    // A rig counts as biped when some bone name contains an arm-part word and some other contains
    // a lower-leg word, compared in lower case.
    var hasBipedLimbs = names.Any(n => n.Contains("hand") || n.Contains("upperarm") || n.Contains("upper_arm")) &&
      names.Any(n => n.Contains("foot") || n.Contains("calf") || n.Contains("lowerleg"));
    var reference = MountMorphology.Reference(prefab);
    // Ordinary humanoid geometry should remain ordinary. Exceptionally tall,
    // hunched humanoids use the carrier because a neck saddle detaches badly;
    // long quadrupeds and small spine-driven creatures do not trigger this.
    upright[species] = new[] { "Troll", "GoblinBrute", "Goblin", "GoblinShaman", "Greyling",
      "Greydwarf", "Greydwarf_Elite", "Greydwarf_Shaman", "Draugr", "Draugr_Elite", "Skeleton",
      "Skeleton_Poison", "Fenring", "Dverger", "DvergerMage", "Charred_Melee", "Charred_Archer",
      "Charred_Mage" }.Contains(species) ||
      hasBipedLimbs && reference.y > reference.z * 1.25f;
    return upright[species];
  }
  /// <summary>
  /// True only when this class made the declaration and no other source has since replaced it in
  /// Setup.customMounts.
  /// </summary>
  internal static bool IsSupplied(string species) =>
    supplied.TryGetValue(species, out var mount) && Setup.customMounts.TryGetValue(species, out var live) && mount == live;
  internal static string Item(string species) => Upright(species) ? BackCarrier.Id : "Ellavex_BjornSaddle";
  /// <summary>
  /// The fixed saddle fits only non-upright species. The carrier fits upright ones, and also
  /// Eikthyr unless an override names it.
  /// </summary>
  internal static bool Compatible(string species, string item) {
    var upright = Upright(species);
    return item == "Ellavex_BjornSaddle" ? !upright :
      item == BackCarrier.Id && (upright || species == "Eikthyr" && !overrides.ContainsKey(species));
  }

  internal static bool Declare(GameObject prefab) {
    // Only non-player, networked Humanoids with MonsterAI and no Growup qualify.
    if (!prefab || !Enabled.Value || !Plugin.ConfigReady || prefab.GetComponent<Player>() || prefab.GetComponent<Growup>() ||
        !prefab.GetComponent<Humanoid>() || !prefab.GetComponent<MonsterAI>() || !prefab.GetComponent<ZNetView>()) return false;
    var name = prefab.name; ReadOverrides();
    // The allow list, the removal list, a Disabled override and the taming permission can each
    // veto a declaration.
    if (!MountBridgeRules.Prefab(name) || !MountBridgeRules.Selected(MountRegistry.Allow.Value, name) ||
        Setup.removeMounts.ContainsKey(name) || overrides.TryGetValue(name, out var posture) && posture == "Disabled" ||
        !AdministrativeTaming.Permitted(name)) return false;
    var tame = prefab.GetComponent<Tameable>();
    // A native saddle or an existing custom declaration takes priority. The result then only
    // reports whether that declaration belongs to this class.
    if (tame && tame.m_saddle || Setup.customMounts.ContainsKey(name)) return IsSupplied(name);
    // Rigs already rejected are skipped. Comparing the stored object guards against a reused
    // instance ID.
    if (rejectedRigs.TryGetValue(prefab.GetInstanceID(), out var rejected) && rejected == prefab) return false;
    var visual = prefab.transform.Find("Visual"); if (!visual || !prefab.GetComponentInChildren<Animator>(true)) return false;
    RigInspections++;
    var transforms = visual.GetComponentsInChildren<Transform>(true);
    // Anchor search order: a bone named Chest, then Spine2 or Spine_02, then the first bone whose
    // name contains spine.
    var anchor = transforms.FirstOrDefault(t => t.name.Equals("Chest", StringComparison.OrdinalIgnoreCase)) ??
      transforms.FirstOrDefault(t => t.name.Equals("Spine2", StringComparison.OrdinalIgnoreCase) || t.name.Equals("Spine_02", StringComparison.OrdinalIgnoreCase)) ??
      transforms.FirstOrDefault(t => t.name.IndexOf("spine", StringComparison.OrdinalIgnoreCase) >= 0);
    if (!anchor) {
      // Without a chest or spine bone, fall back to a rendered Main/Thorax/Body/Abdomen
      // deformer bone in that order.
      var deformers = new HashSet<Transform>(prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true)
        .Where(s => s.sharedMesh).SelectMany(s => s.bones).Where(t => t && t.IsChildOf(visual)));
      foreach (var alias in new[] { "Main", "Thorax", "Body", "Abdomen" }) {
        anchor = transforms.FirstOrDefault(t => deformers.Contains(t) &&
          t.name.Equals(alias, StringComparison.OrdinalIgnoreCase));
        if (anchor) break;
      }
    }
    if (!anchor || !PresetRules.Anchor(MountMorphology.Path(visual, anchor))) {
      // The rejection cache is bounded: at 512 entries it is emptied all at once rather than
      // trimmed.
      if (rejectedRigs.Count >= 512) rejectedRigs.Clear();
      rejectedRigs[prefab.GetInstanceID()] = prefab;
      MountRegistry.Diagnostic("auto-saddle-" + name, "No recognized torso attachment; add an explicit MountUpRestored declaration."); return false;
    }
    // Anchor relative to the actual collider capsule and body proportions rather
    // than an absolute offset: rigs do not share a centre.
    var reference = MountMorphology.Reference(prefab); var up = Upright(name);
    var collider = prefab.GetComponent<CapsuleCollider>();
    // The body point is taken in Visual space, from the capsule centre when there is a capsule and
    // from the anchor bone otherwise.
    var body = collider ? visual.InverseTransformPoint(collider.transform.TransformPoint(collider.center)) :
      visual.InverseTransformPoint(anchor.position);
    // Keep the rider above and behind the chest. An unshifted capsule centre can
    // place the item through a humanoid torso; shift upright bodies back, beasts up.
    body += new Vector3(0f, reference.y * (up ? .12f : .4f), up ? -reference.z * .56f : 0f);
    // With a reference of (x, 2, 1), an upright body moves up 0.24 and back 0.56, while a beast
    // moves up 0.8. The saddle then sits 0.32 below that shifted point.
    var saddle = body - new Vector3(0f, .32f, 0f);
    // This is Visual's rotation relative to the anchor bone, as Euler angles, minus the shared
    // Setup.rotationAdjust.
    var rotation = (Quaternion.Inverse(anchor.rotation) * visual.rotation).eulerAngles - Setup.rotationAdjust;
    // Positions are stored relative to the anchor bone named by mountPath. The mount point also
    // subtracts the configured adjustment.
    var mount = new MountUp.Mount { PrefabName = name, mountPath = MountMorphology.Path(visual, anchor),
      customSaddle = up ? BackCarrier.Id : "Ellavex_BjornSaddle",
      saddleTier = 0, stamina = 120f, flyingStamina = -1f,
      mountPoint = anchor.InverseTransformPoint(visual.TransformPoint(body)) - Setup.MountPointAdjustment.Value,
      saddlePos = anchor.InverseTransformPoint(visual.TransformPoint(saddle)), saddleScale = Vector3.one,
      saddleRotation = rotation };
    // Recording the mount in both maps lets IsSupplied and later withdrawal recognise it.
    supplied[name] = mount; Setup.customMounts[name] = mount;
    return true;
  }
  internal static void Prepare() {
    if (!ZNetScene.instance || !Plugin.ConfigReady) return;
    ReadOverrides();
    // The loop runs over a copy because entries are removed inside it. An entry is withdrawn when
    // the feature is off, the species is no longer allowed or permitted, or its override is
    // Disabled.
    foreach (var kvp in supplied.ToArray())
      if (!Enabled.Value || !MountBridgeRules.Selected(MountRegistry.Allow.Value, kvp.Key) ||
          !AdministrativeTaming.Permitted(kvp.Key) ||
          overrides.TryGetValue(kvp.Key, out var posture) && posture == "Disabled") {
        // The live declaration is removed only if it is still this class's own.
        if (Setup.customMounts.TryGetValue(kvp.Key, out var mount) && mount == kvp.Value) Setup.customMounts.Remove(kvp.Key);
        supplied.Remove(kvp.Key);
      }
    // Declare returns before the bone search for prefabs already declared, so only new prefabs get
    // inspected on later passes.
    if (!Enabled.Value) return; foreach (var prefab in ZNetScene.instance.m_prefabs) Declare(prefab);
  }
  internal static void Tick() {
    // Runs at most once per two seconds of real time. Reset sets next to zero so the following
    // Tick runs at once.
    if (!ZNet.instance || !ZNetScene.instance || !Plugin.ConfigReady ||
        PlacementLifecycle.Ending ||
        Time.realtimeSinceStartup < next) return; next = Time.realtimeSinceStartup + 2f;
    var before = supplied.ToArray(); Prepare();
    // If any declaration was added, removed or replaced since the snapshot, the registry is asked
    // to queue again.
    if (supplied.Count != before.Length || before.Any(kvp => !supplied.TryGetValue(kvp.Key, out var m) || m != kvp.Value)) MountRegistry.Queue();
    // Only active, living, adult tameable characters are passed to Repair.
    foreach (var character in Character.GetAllCharacters())
      if (character && character.gameObject.activeInHierarchy && !character.IsDead() &&
          !character.GetComponent<Growup>() &&
          character.GetComponent<Tameable>() is { } t) Repair(t);
  }
  internal static bool Repair(Tameable tame) {
    if (!tame || PlacementLifecycle.Ending || !Plugin.ConfigReady || !ZNet.instance || !ZNetScene.instance) return false;
    var body = tame.GetComponent<Character>(); var view = tame.GetComponent<ZNetView>(); var species = Utils.GetPrefabName(tame.gameObject);
    // The accessor checks require the Tameable's own fields to match the components found here;
    // otherwise the creature is skipped.
    if (!Enabled.Value || !body || !body.IsTamed() || body.IsDead() || !view || !view.IsValid() ||
        View(tame) != view || Body(tame) != body || !MountRegistry.Allowed(species) || !IsSupplied(species)) return false;
    var retry = retries.GetValue(tame, _ => new Retry());
    // Creating blocks a second attempt for the same creature while its Mountable is being added.
    if (retry.Creating) return false;
    var mount = tame.GetComponent<MountUp.Mountable>();
    if (!mount) {
      // Creation waits for an active object, the retry time, and a loaded first-tier saddle
      // prefab.
      if (!tame.gameObject.activeInHierarchy || Time.realtimeSinceStartup < retry.At || Setup.tieredSaddlePrefabs is not { Length: > 0 } || !Setup.tieredSaddlePrefabs[0]) return false;
      var item = PrefabManager.Instance.GetPrefab(Item(species));
      if (!item) return false;
      // The five-second backoff is set before the attempt, so a failing addition is not retried on
      // every Tick.
      retry.At = Time.realtimeSinceStartup + 5f; retry.Creating = true;
      // The saddle or carrier item is assigned first, so it is already in place when the Mountable
      // is created.
      try { tame.m_saddleItem = item.GetComponent<ItemDrop>(); mount = tame.gameObject.AddComponent<MountUp.Mountable>(); }
      finally { retry.Creating = false; }
    }
    // Success needs the Mountable to have a saddle and a mount point. Only then are the style,
    // placement and pack helpers bound.
    if (!mount || !mount.getSaddle() || !mount.mountPoint) return false;
    StyledSaddleEquip.Bind(tame);
    MountPlacement.Bind(body);
    MountPacks.Bind(body);
    return true;
  }
  /// <summary>
  /// Creating marks an addition in progress. At is the earliest real time at which another attempt
  /// may start.
  /// </summary>
  private sealed class Retry { internal bool Creating; internal float At; }

  internal static void Reset() {
    // Only declarations still owned here are withdrawn. Then the caches, the counter and the
    // throttle are cleared.
    foreach (var kvp in supplied)
      if (Setup.customMounts.TryGetValue(kvp.Key, out var mount) && mount == kvp.Value) Setup.customMounts.Remove(kvp.Key);
    supplied.Clear(); upright.Clear(); rejectedRigs.Clear(); RigInspections = 0; next = 0f;
  }
}
