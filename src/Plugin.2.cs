/*
 * Keeps four creatures (Greyling, Greydwarf, Hare, Bjorn) on this plugin's taming, breeding and
 * mount settings while other taming and mount providers load, apply or send their own lists.
 * Harmony patches rewrite the provider lists at those points and then set a shared refresh flag.
 * Policy.Tick later consumes that flag once the scene, object database and config are ready, and
 * pushes the rules onto live and loaded Tameable, Procreation and Growup components. Scene
 * shutdown restores local settings and queues a fresh refresh, and newly spawned Bjorn or Hare
 * offspring lose every mount and pack component.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;
using Object = UnityEngine.Object;
namespace RenteNo {
 internal static class Policy {
  /// <summary>
  /// Set by QueueRefresh from patches and by scene shutdown; Tick reads it, and a single flag means
  /// several queued refreshes collapse into one pass.
  /// </summary>
  private static bool refresh;
  /// <summary>
  /// Cache keys for bearFoods, compared by reference, so a new ValidMeats dictionary or a new
  /// ObjectDB instance forces the food list to be rebuilt.
  /// </summary>
  private static Dictionary<string, float> foodRules;
  private static ObjectDB foodDb;
  private static List<ItemDrop> bearFoods;
  /// <summary>
  /// The only creature names that LimitList writes and Tick configures; lookups are case-sensitive
  /// because of the ordinal comparer.
  /// </summary>
  private static readonly HashSet<string> Allowed = new HashSet<string>(new[] { "Greyling", "Greydwarf", "Hare", "Bjorn" }, StringComparer.Ordinal);
  internal static void QueueRefresh() => refresh = true;
  /// <summary>
  /// An explicit removeTameable rule blocks the creature, so its own control method is kept.
  /// </summary>
  internal static bool Blocks(LetMeTameYou.LetMeTameYou.TameConfig config) => config.removeTameable;
  /// <summary>
  /// Returns false when the game or config is not ready, Bjorn is blocked by removeTameable, a food
  /// prefab is missing, or no Procreation can be found or copied. Otherwise it returns true,
  /// including early when breeding is not owned.
  /// </summary>
  internal static bool RefreshBear(Tameable tame) {
   if (!tame || !Plugin.ConfigReady || !ObjectDB.instance || !ZNetScene.instance || Plugin.ValidMeats == null) return false;
   if (Providers.Tames.TryGetValue("Bjorn", out var bearRule) && bearRule.removeTameable) return false;
   // Edits made in place to the same ValidMeats dictionary do not trigger a rebuild; only a
   // replaced dictionary or database does.
   if (!ReferenceEquals(foodRules, Plugin.ValidMeats) || !ReferenceEquals(foodDb, ObjectDB.instance)) {
    var items = new List<ItemDrop>();
    foreach (var meat in Plugin.ValidMeats.Keys) {
     var prefab = ObjectDB.instance.GetItemPrefab(meat); var item = prefab ? prefab.GetComponent<ItemDrop>() : null;
     // Returns before the cache fields are assigned, so the next call retries the whole build
     // instead of keeping a partial list.
     if (!item) { MountRegistry.Diagnostic("food-" + meat, "Missing Bjorn food prefab; paired food policy not applied: " + meat); return false; }
     items.Add(item);
    }
    bearFoods = items; foodDb = ObjectDB.instance; foodRules = Plugin.ValidMeats;
   }
   var ai = tame.GetComponent<MonsterAI>();
   var natural = NaturalFoodSettings.Active("Bjorn");
   var naturalItems = natural != null ? NaturalFoodSettings.Items(natural) : null;
   // Natural food settings take precedence, and the plugin's meat list and bear taming time apply
   // only when none are active.
   if (naturalItems != null) NaturalFoodSettings.Apply(tame, natural, naturalItems);
   else if (MountRegistry.OwnTames) {
    // Copies the cached list so that later changes to the AI's list cannot alter bearFoods, and
    // skips the copy when the items already match in order.
    if (ai && !ai.m_consumeItems.SequenceEqual(bearFoods)) ai.m_consumeItems = new List<ItemDrop>(bearFoods);
    tame.m_tamingTime = Plugin.BearTime.Value;
   }
   if (!MountRegistry.OwnBreeding) return true;
   var source = ZNetScene.instance.GetPrefab("Bjorn")?.GetComponent<Procreation>();
   var p = tame.GetComponent<Procreation>();
   // The gameObject check stops the prefab itself from receiving a second Procreation. A live bear
   // gets the prefab's effects, love points, chance and spawn offsets, while its saved progress
   // stays in place.
   if (!p && source && tame.gameObject != source.gameObject) {
    p = tame.gameObject.AddComponent<Procreation>();
    p.m_birthEffects = source.m_birthEffects; p.m_loveEffects = source.m_loveEffects; p.m_requiredLovePoints = source.m_requiredLovePoints; p.m_pregnancyChance = source.m_pregnancyChance;
    p.m_spawnOffset = source.m_spawnOffset; p.m_spawnOffsetMax = source.m_spawnOffsetMax; p.m_spawnRandomDirection = source.m_spawnRandomDirection;
    Plugin.Info("BREEDING repaired missing live Bjorn Procreation; existing ZDO progress/pregnancy retained.");
   }
   // Without a Procreation here, neither the breeding values nor the offspring can be set.
   if (!p) return false;
   p.m_pregnancyDuration = Plugin.BearPregnancy.Value; p.m_maxCreatures = Plugin.BearDensity.Value; p.m_partnerCheckRange = Plugin.BearPartnerRange.Value; p.m_totalCheckRange = Plugin.BearPopulationRange.Value;
   var mini = ZNetScene.instance.GetPrefab("MiniBjorn");
   // The offspring is switched to MiniBjorn only when its Growup grows into "Bjorn". Its growTime
   // is written on the prefab, so every future cub uses it.
   if (mini && mini.GetComponent<Growup>() && mini.GetComponent<Growup>().m_grownPrefab && mini.GetComponent<Growup>().m_grownPrefab.name == "Bjorn") { p.m_offspring = mini; mini.GetComponent<Growup>().m_growTime = Plugin.BearGrowth.Value; }
   return true;
  }
  /// <summary>
  /// Adds missing entries for the Allowed creatures and overwrites owned fields on existing ones;
  /// tame fields and breeding fields are gated separately.
  /// </summary>
  internal static void LimitList(Dictionary<string, LetMeTameYou.LetMeTameYou.TameConfig> list) {
   // Clients wait for synced config, but with no ZNet instance at all the list is still written
   // from local settings.
   if (ZNet.instance && !ZNet.instance.IsServer() && !Plugin.ConfigReady) return;
   // A refused meat list (ValidMeats null) leaves the Bjorn with no foods.
   var meats=Plugin.ValidMeats??new Dictionary<string,float>();
   foreach (var name in Allowed) {
    // For "Hare" this gives HareTime, "Carrot,Turnip,Cloudberry", procreation true and offspring
    // "Levreau". Greyling and Greydwarf carry the Hare breeding values but procreation false. For
    // Bjorn, ValidMeats keys "A" and "B" become consumeItems "A,B".
    var wanted=new LetMeTameYou.LetMeTameYou.TameConfig{commandable=true,tamingTime=name=="Bjorn"?Plugin.BearTime.Value:name=="Hare"?Plugin.HareTime.Value:name=="Greyling"?Plugin.GreylingTime.Value:Plugin.GreydwarfTime.Value,consumeItems=name=="Bjorn"?string.Join(",",meats.Keys):name=="Hare"?"Carrot,Turnip,Cloudberry":"Dandelion,AncientSeed",procreation=name=="Bjorn"||name=="Hare",pregnancyDuration=name=="Bjorn"?Plugin.BearPregnancy.Value:Plugin.HarePregnancy.Value,growTime=name=="Bjorn"?Plugin.BearGrowth.Value:Plugin.HareGrowth.Value,maxCreatures=name=="Bjorn"?Plugin.BearDensity.Value:Plugin.HareDensity.Value,offspringName=name=="Bjorn"?"Ourson":"Levreau",fedDuration=600f,pregnancyChance=.66f,consumeRange=name=="Bjorn"?2f:1.5f,consumeSearchRange=15f,consumeSearchInterval=10f};
    // Existing entries are edited on the value fetched from the list; unlike the TameRule
    // overload, removeTameable is not checked here.
    if (!list.TryGetValue(name,out var live)) list[name]=wanted;
    else { if (MountRegistry.OwnTames){live.commandable=wanted.commandable;live.tamingTime=wanted.tamingTime;live.consumeItems=wanted.consumeItems;live.fedDuration=wanted.fedDuration;live.consumeRange=wanted.consumeRange;live.consumeSearchRange=wanted.consumeSearchRange;live.consumeSearchInterval=wanted.consumeSearchInterval;} if(MountRegistry.OwnBreeding){live.procreation=wanted.procreation;live.pregnancyDuration=wanted.pregnancyDuration;live.growTime=wanted.growTime;live.maxCreatures=wanted.maxCreatures;live.offspringName=wanted.offspringName;live.pregnancyChance=wanted.pregnancyChance;} }
   }
  }
  internal static void LimitList(IDictionary<string, TameRule> list) {
   if (ZNet.instance && !ZNet.instance.IsServer() && !Plugin.ConfigReady) return;
   // A refused meat list (ValidMeats null) leaves the Bjorn with no foods.
   var meats = Plugin.ValidMeats ?? new Dictionary<string, float>();
   foreach (var name in Allowed) {
    var canonical = new TameRule { commandable = true,
     tamingTime = name == "Bjorn" ? Plugin.BearTime.Value : name == "Hare" ? Plugin.HareTime.Value : name == "Greyling" ? Plugin.GreylingTime.Value : Plugin.GreydwarfTime.Value,
     consumeItems = name == "Bjorn" ? string.Join(",",meats.Keys) : name == "Hare" ? "Carrot,Turnip,Cloudberry" : "Dandelion,AncientSeed",
     procreation = name == "Bjorn" || name == "Hare", pregnancyDuration = name == "Bjorn" ? Plugin.BearPregnancy.Value : Plugin.HarePregnancy.Value,
     growTime = name == "Bjorn" ? Plugin.BearGrowth.Value : Plugin.HareGrowth.Value, maxCreatures = name == "Bjorn" ? Plugin.BearDensity.Value : Plugin.HareDensity.Value,
     offspringName = name == "Bjorn" ? "Ourson" : "Levreau", fedDuration = 600f, pregnancyChance = 0.66f,
     consumeRange = name == "Bjorn" ? 2f : 1.5f, consumeSearchRange = 15f, consumeSearchInterval = 10f };
    // A missing creature gets the whole canonical rule, tame and breeding fields alike, whatever
    // is owned.
    if (!list.TryGetValue(name, out var rule)) { list[name] = canonical; continue; }
    // A rule with removeTameable stays exactly as the provider set it, matching Blocks.
    if (rule.removeTameable) continue;
    if (MountRegistry.OwnTames) {
     rule.commandable = canonical.commandable; rule.tamingTime = canonical.tamingTime; rule.consumeItems = canonical.consumeItems;
     rule.fedDuration = canonical.fedDuration; rule.consumeRange = canonical.consumeRange; rule.consumeSearchRange = canonical.consumeSearchRange;
     rule.consumeSearchInterval = canonical.consumeSearchInterval;
    }
    if (MountRegistry.OwnBreeding) {
     rule.procreation = canonical.procreation; rule.pregnancyDuration = canonical.pregnancyDuration; rule.growTime = canonical.growTime;
     rule.maxCreatures = canonical.maxCreatures; rule.offspringName = canonical.offspringName; rule.pregnancyChance = canonical.pregnancyChance;
    }
    // Storing the rule back under its key keeps the edits whether TameRule is a class or a struct.
    list[name] = rule;
   }
  }
  internal static void LimitMounts() {
   // Seeds a Bjorn mount only when the provider has none, and lists it in LateLoadMounts only
   // once.
   if (!MountUpSetup.customMounts.ContainsKey("Bjorn")) {
    MountUpSetup.customMounts["Bjorn"] = new MountRule { PrefabName = "Bjorn", mountPath = "Armature/Root/CoG/Hip/Spine_01/Spine_02", customSaddle = "Ellavex_BjornSaddle", saddleTier = 0, flyingStamina = -1f, stamina = Plugin.BearStamina.Value };
    if (!MountUpSetup.LateLoadMounts.Contains("Bjorn")) MountUpSetup.LateLoadMounts.Add("Bjorn");
   }
   if (MountRegistry.OwnMount && MountUpSetup.customMounts.TryGetValue("Bjorn", out var bear)) {
    bear.customSaddle = "Ellavex_BjornSaddle";
    bear.saddleTier = 0;
    // A client that has no synced config yet keeps the stamina it already had rather than taking
    // its local value.
    if (!ZNet.instance || ZNet.instance.IsServer() || Plugin.ConfigReady) bear.stamina = Plugin.BearStamina.Value;
    // Written back so the change holds even if MountRule is a value type.
    MountUpSetup.customMounts["Bjorn"] = bear;
   }
  }
  internal static void Tick() {
   if (!refresh || !ZNetScene.instance || !ObjectDB.instance || !Plugin.ConfigReady) return;
   // Cleared before the work starts, so an exception is logged once and nothing retries until
   // QueueRefresh runs again.
   refresh = false;
   try {
    LimitList(Providers.Tames); LimitMounts();
    // FindObjectsOfTypeAll also returns inactive objects and loaded prefabs, so prefabs pick up
    // the same settings as spawned creatures.
    foreach (var c in Resources.FindObjectsOfTypeAll<Character>()) {
     if (PlacementLifecycle.RidingLive(c)) {
      var riding = MountRiding.Bind(c); MountPacks.Bind(c); MountCapabilities.EnableCommands(c);
      // When common controls are off, riding state bound by the plugin is cleared again straight
      // away.
      if (riding && !Plugin.CommonControls.Value) riding.Clear();
     }
    }
    foreach (var tame in Resources.FindObjectsOfTypeAll<Tameable>()) {
     MountCapabilities.EnableCommands(tame.GetComponent<Character>());
     var key = Utils.GetPrefabName(tame.gameObject);
     // Natural food settings are applied to every Tameable, including creatures outside Allowed.
     var natural = NaturalFoodSettings.Active(key); var naturalItems = natural != null ? NaturalFoodSettings.Items(natural) : null;
     if (naturalItems != null) NaturalFoodSettings.Apply(tame, natural, naturalItems);
     if (!Allowed.Contains(key) || !Providers.Tames.TryGetValue(key, out var rule) || rule.removeTameable) continue;
     if (MountRegistry.OwnTames) {
      if (naturalItems == null) tame.m_tamingTime = rule.tamingTime;
      tame.m_commandable = true;
     }
     var ai = tame.GetComponent<MonsterAI>();
     // A missing food prefab throws, and the outer catch then skips the rest of this pass,
     // including recipe refresh and MountRegistry.Queue.
     if (ai && MountRegistry.OwnTames && naturalItems == null) { var items = new List<ItemDrop>(); foreach (var item in rule.consumeItems.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)) { var prefab = ObjectDB.instance.GetItemPrefab(item); if (!prefab || !prefab.GetComponent<ItemDrop>()) throw new InvalidOperationException("Missing food prefab " + item); items.Add(prefab.GetComponent<ItemDrop>()); } ai.m_consumeItems = items; }
     var procreation = tame.GetComponent<Procreation>();
     // growTime goes onto the offspring prefab's Growup, so it affects all later babies of that
     // kind.
     if (MountRegistry.OwnBreeding && rule.procreation && procreation) { procreation.m_pregnancyDuration = rule.pregnancyDuration; procreation.m_maxCreatures = rule.maxCreatures; if (procreation.m_offspring && procreation.m_offspring.GetComponent<Growup>()) procreation.m_offspring.GetComponent<Growup>().m_growTime = rule.growTime; }
     if (key == "Bjorn") {
      // Bear-specific food, breeding and mount repair run after the generic rule pass, so they
      // override it for Bjorn.
      RefreshBear(tame); BjornMountSetup.Repair(tame);
      if (tame.m_saddle) BearMount.Bind(tame);
      var saddle = ObjectDB.instance.GetItemPrefab("Ellavex_BjornSaddle"); if (saddle && MountRegistry.OwnMount) tame.m_saddleItem = saddle.GetComponent<ItemDrop>();
      if (tame.m_saddle && MountRegistry.OwnMount) tame.m_saddle.m_maxStamina = Plugin.BearStamina.Value;
      if (tame.m_saddle) tame.m_saddle.m_hoverText = "$zf_bear_saddle";
     }
    }
    // Growing creatures are matched by the prefab they grow into; for example a Growup whose grown
    // prefab is "Hare" gets HareGrowth and the hare baby name.
    foreach (var growup in Resources.FindObjectsOfTypeAll<Growup>()) if (growup.m_grownPrefab && MountRegistry.OwnBreeding) { if (growup.m_grownPrefab.name == "Bjorn") { growup.m_growTime = Plugin.BearGrowth.Value; growup.GetComponent<Character>().m_name = "$zf_bear_cub"; } else if (growup.m_grownPrefab.name == "Hare") { growup.m_growTime = Plugin.HareGrowth.Value; growup.GetComponent<Character>().m_name = "$zf_hare_baby"; } }
    Saddle.RefreshRecipe(); MountPacks.RefreshRecipe();
    MountRegistry.Queue();
   } catch (Exception ex) { Plugin.Error("Policy application failed: " + ex); }
  }
 }
 /// <summary>
 /// Patched only when a taming provider exists. The prefix rewrites the list before the provider
 /// loads creatures, and the postfix queues a refresh to reach spawned objects.
 /// </summary>
 [HarmonyPatch] internal static class LimitTaming { [HarmonyPrepare] static bool Prepare() => Providers.Taming != null; static MethodBase TargetMethod() => AccessTools.Method(Providers.TameManager, "LoadInCreatures"); [HarmonyPrefix] static void Prefix() => Policy.LimitList(Providers.Tames); [HarmonyPostfix] static void Postfix() => Policy.QueueRefresh(); }
 [HarmonyPatch] internal static class LimitBuiltInMounts { [HarmonyPrepare] static bool Prepare() => Providers.Mounts != null; [HarmonyTargetMethod] static MethodBase TargetMethod() => MountUpSetup.Method("LoadBuiltInMounts"); [HarmonyPostfix] static void Postfix() => Policy.LimitMounts(); }
 [HarmonyPatch] internal static class LimitAppliedMounts {
  /// <summary>
  /// The prefix makes sure the Bjorn mount rule exists before mountables are set up, and clients
  /// then run DependencyRegistrySession.After.
  /// </summary>
  [HarmonyPrepare] static bool Prepare() => Providers.Mounts != null; [HarmonyTargetMethod] static MethodBase TargetMethod() => MountUpSetup.Method("SetupMountable", typeof(bool));
  [HarmonyPrefix] static void Prefix() => Policy.LimitMounts(); [HarmonyPostfix] static void Postfix() { if (ZNet.instance && !ZNet.instance.IsServer()) DependencyRegistrySession.After(); Policy.QueueRefresh(); }
 }
 [HarmonyPatch] internal static class FreshTamingPacket {
  [HarmonyPrepare] static bool Prepare() => Providers.Taming != null; [HarmonyTargetMethod] static MethodBase Target() => AccessTools.Method(Providers.TamePackage, "PackTamelist");
  /// <summary>
  /// Only the server rewrites the list, then calls Providers.ClearTamePacket before the list is
  /// packed for sending.
  /// </summary>
  [HarmonyPrefix] static void Prefix() { if (ZNet.instance && ZNet.instance.IsServer()) { Policy.LimitList(Providers.Tames); Providers.ClearTamePacket(); } }
 }
 /// <summary>
 /// Priority.Last runs this after other Shutdown postfixes, restoring local tame, dependency and
 /// settings state for the next session.
 /// </summary>
 [HarmonyPatch(typeof(ZNetScene), "Shutdown")]
 internal static class RestoreLocalPolicy { [HarmonyPostfix] [HarmonyPriority(Priority.Last)] static void Postfix() { StandaloneTames.Restore(); DependencyRegistrySession.Restore(); StandaloneSettings.Restore(); Policy.QueueRefresh(); MountRegistry.Reset(); Providers.ClearTamePacket(); } }
 [HarmonyPatch] internal static class UnmountedOffspring {
  [HarmonyPrepare] static bool Prepare() => Providers.Taming != null; [HarmonyTargetMethod] static MethodBase Target() => AccessTools.Method(Providers.TameManager, "SpawnMini");
  /// <summary>
  /// Runs only for offspring that grow into Bjorn or Hare. Each mount, saddle, locomotion and pack
  /// component is destroyed immediately, and pack containers are removed as whole child objects,
  /// including inactive ones.
  /// </summary>
  [HarmonyPostfix] static void Postfix(GameObject __result) { if (!__result) return; var growup = __result.GetComponent<Growup>(); if (!growup || !growup.m_grownPrefab || growup.m_grownPrefab.name != "Bjorn" && growup.m_grownPrefab.name != "Hare") return; __result.GetComponent<Character>().m_name = growup.m_grownPrefab.name == "Bjorn" ? "$zf_bear_cub" : "$zf_hare_baby"; var mount = Providers.Mount(__result.transform); if (mount) Object.DestroyImmediate(mount); var bear = __result.GetComponent<BearMount>(); if (bear) Object.DestroyImmediate(bear); var riding = __result.GetComponent<MountRiding>(); if (riding) Object.DestroyImmediate(riding); foreach (var p in __result.GetComponents<MountPlacement>()) Object.DestroyImmediate(p); foreach (var p in __result.GetComponents<RiderPlacement>()) Object.DestroyImmediate(p); foreach (var s in __result.GetComponents<StyledSaddleEquip>()) Object.DestroyImmediate(s); foreach (var locomotion in __result.GetComponents<MountLocomotion>()) Object.DestroyImmediate(locomotion); foreach (var storage in __result.GetComponents<MountPackStorage>()) Object.DestroyImmediate(storage); foreach (var pack in __result.GetComponentsInChildren<MountPackContainer>(true)) Object.DestroyImmediate(pack.gameObject); }
 }
}
