/*
 * Keeps other mods' taming and mount tables limited to Greyling, Greydwarf, Hare and Bjorn, using
 * this plugin's config values. Harmony patches rewrite the shared tables (LetMeTameYou's
 * customTamesList, Setup.customMounts) at load and packing time, then call QueueRefresh.
 * Policy.Tick later pushes the same values onto every Tameable, Character and Growup found in
 * memory, once the scene, ObjectDB and config exist. The MountRegistry ownership flags (OwnTames,
 * OwnBreeding, OwnMount) decide which groups of fields are overwritten.
 */
namespace RenteNo;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using LetMeTameYou;
using MountUp;
using Splatform;
using UnityEngine;
/// <summary>
/// The prefix limits the dictionary before LoadInCreatures reads it. The postfix queues a refresh
/// so objects already spawned receive the same values.
/// </summary>
[HarmonyPatch]
internal static class LimitTaming { static MethodBase TargetMethod() => AccessTools.Method(typeof(TameManager), "LoadInCreatures"); [HarmonyPrefix] static void Prefix(Dictionary<string, LetMeTameYou.LetMeTameYou.TameConfig> tamesList) => Policy.LimitList(tamesList); [HarmonyPostfix] static void Postfix() => Policy.QueueRefresh(); }
[HarmonyPatch(typeof(Setup), nameof(Setup.LoadBuiltInMounts))]
internal static class LimitBuiltInMounts { [HarmonyPostfix] static void Postfix() => Policy.LimitMounts(); }
/// <summary>
/// The prefix makes sure the Bjorn entry exists before mounts are set up.
/// DependencyRegistrySession.After runs only on a connected client, never on the server.
/// </summary>
[HarmonyPatch(typeof(Setup), nameof(Setup.SetupMountable), typeof(bool))]
internal static class LimitAppliedMounts { [HarmonyPrefix] static void Prefix() => Policy.LimitMounts(); [HarmonyPostfix] static void Postfix() { if (ZNet.instance && !ZNet.instance.IsServer()) DependencyRegistrySession.After(); Policy.QueueRefresh(); } }
/// <summary>
/// On the server the tame list is limited and the stored zpack is cleared just before PackTamelist
/// runs.
/// </summary>
[HarmonyPatch(typeof(LetMeTameYou.RPC.CfgPackage), "PackTamelist")]
internal static class FreshTamingPacket { [HarmonyPrefix] static void Prefix() { if (ZNet.instance && ZNet.instance.IsServer()) { Policy.LimitList(LetMeTameYou.LetMeTameYou.customTamesList); LetMeTameYou.RPC.CfgPackage.zpack = null; } } }
/// <summary>
/// Priority.Last runs this after other Shutdown postfixes. It restores local registry state, clears
/// the mount registry and stored package, and queues a refresh for the next scene.
/// </summary>
[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Shutdown))]
internal static class RestoreLocalPolicy { [HarmonyPostfix][HarmonyPriority(Priority.Last)] static void Postfix() { DependencyRegistrySession.Restore(); Policy.QueueRefresh(); MountRegistry.Reset(); LetMeTameYou.RPC.CfgPackage.zpack=null; } }
/// <summary>
/// Turns newly spawned Bjorn and Hare young into plain, unrideable creatures.
/// </summary>
[HarmonyPatch(typeof(TameManager), "SpawnMini")]
internal static class UnmountedOffspring {
    [HarmonyPostfix]
    static void Postfix(GameObject __result) {
        if (!__result) return; Growup growup=__result.GetComponent<Growup>();
        // Offspring of any other grown prefab, or with no Growup, are left untouched.
        if (!growup || !growup.m_grownPrefab || (growup.m_grownPrefab.name!="Bjorn"&&growup.m_grownPrefab.name!="Hare")) return;
        __result.GetComponent<Character>().m_name = growup.m_grownPrefab.name=="Bjorn"?"$zf_bear_cub":"$zf_hare_baby";
        // DestroyImmediate removes each component at once, so nothing later in the same frame sees
        // a half-mounted cub.
        Mountable mountable=__result.GetComponent<Mountable>(); if(mountable) UnityEngine.Object.DestroyImmediate(mountable);
        BearMount bear=__result.GetComponent<BearMount>(); if(bear) UnityEngine.Object.DestroyImmediate(bear);
        MountRiding riding=__result.GetComponent<MountRiding>(); if(riding) UnityEngine.Object.DestroyImmediate(riding);
        MountPlacement[] placements=__result.GetComponents<MountPlacement>(); for(int i=0;i<placements.Length;i++) UnityEngine.Object.DestroyImmediate(placements[i]);
        RiderPlacement[] riderPlacements=__result.GetComponents<RiderPlacement>(); for(int i=0;i<riderPlacements.Length;i++) UnityEngine.Object.DestroyImmediate(riderPlacements[i]);
        StyledSaddleEquip[] saddles=__result.GetComponents<StyledSaddleEquip>(); for(int i=0;i<saddles.Length;i++) UnityEngine.Object.DestroyImmediate(saddles[i]);
        MountLocomotion[] locomotion=__result.GetComponents<MountLocomotion>(); for(int i=0;i<locomotion.Length;i++) UnityEngine.Object.DestroyImmediate(locomotion[i]);
        MountPackStorage[] packs=__result.GetComponents<MountPackStorage>(); for(int i=0;i<packs.Length;i++) UnityEngine.Object.DestroyImmediate(packs[i]);
        // Pack containers sit on child objects, inactive ones included (true). Each is removed
        // together with its whole GameObject.
        MountPackContainer[] containers=__result.GetComponentsInChildren<MountPackContainer>(true); for(int i=0;i<containers.Length;i++) UnityEngine.Object.DestroyImmediate(containers[i].gameObject);
    }
}
internal static class Policy {
    /// <summary>
    /// Ordinal comparison: prefab names must match exactly, case included.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> Allowed = new System.Collections.Generic.HashSet<string>(new[]{"Greyling","Greydwarf","Hare","Bjorn"}, System.StringComparer.Ordinal);
    /// <summary>
    /// Set by QueueRefresh and consumed by Tick, so many requests collapse into one pass.
    /// </summary>
    private static bool refresh;
    /// <summary>
    /// foodRules and foodDb hold the references that bearFoods was built from. A change to either
    /// reference triggers a rebuild.
    /// </summary>
    private static Dictionary<string,float> foodRules;
    private static ObjectDB foodDb;
    private static List<ItemDrop> bearFoods;
    internal static void QueueRefresh()=>refresh=true;
    /// <summary>
    /// Returns false when a prerequisite is missing, a meat prefab cannot be found, or no
    /// Procreation can be had. Otherwise it returns true.
    /// </summary>
    internal static bool RefreshBear(Tameable tame) {
        if (!tame || !Plugin.ConfigReady || !ObjectDB.instance || !ZNetScene.instance || Plugin.ValidMeats==null) return false;
        // The comparison is by reference only. A new ValidMeats dictionary or ObjectDB instance
        // forces a rebuild, but edits inside the same dictionary do not.
        if (!ReferenceEquals(foodRules,Plugin.ValidMeats) || !ReferenceEquals(foodDb,ObjectDB.instance)) {
            List<ItemDrop> prefabs=new List<ItemDrop>();
            foreach (string item in Plugin.ValidMeats.Keys) {
                GameObject prefab=ObjectDB.instance.GetItemPrefab(item);
                ItemDrop drop=prefab?prefab.GetComponent<ItemDrop>():null;
                // Returns before the cache fields are updated, so the next call tries the whole
                // lookup again.
                if(!drop) {MountRegistry.Diagnostic("food-"+item,"Missing Bjorn food prefab; paired food policy not applied: "+item); return false;}
                prefabs.Add(drop);
            }
            bearFoods=prefabs;foodDb=ObjectDB.instance;foodRules=Plugin.ValidMeats;
        }
        MonsterAI ai=tame.GetComponent<MonsterAI>();
        // The list is replaced only when the foods differ in content or order. The copy keeps the
        // cached list from being shared with the AI.
        if (MountRegistry.OwnTames && ai && !ai.m_consumeItems.SequenceEqual(bearFoods)) ai.m_consumeItems=new List<ItemDrop>(bearFoods);
        if(MountRegistry.OwnTames) tame.m_tamingTime=Plugin.BearTime.Value;
        // Without breeding ownership, food and taming time are still applied and the call counts
        // as successful.
        if (!MountRegistry.OwnBreeding) return true;
        Procreation canonicalBear=ZNetScene.instance.GetPrefab("Bjorn")?.GetComponent<Procreation>();
        Procreation procreation=tame.GetComponent<Procreation>();
        // A Procreation is added only to live bears, never to the Bjorn prefab itself. Effects and
        // chances are copied from that prefab, and existing ZDO progress stays on the object.
        if(!procreation && canonicalBear && !ReferenceEquals(tame.gameObject,canonicalBear.gameObject)) {
            procreation=tame.gameObject.AddComponent<Procreation>();
            procreation.m_birthEffects=canonicalBear.m_birthEffects;procreation.m_loveEffects=canonicalBear.m_loveEffects;
            procreation.m_requiredLovePoints=canonicalBear.m_requiredLovePoints;procreation.m_pregnancyChance=canonicalBear.m_pregnancyChance;
            procreation.m_spawnOffset=canonicalBear.m_spawnOffset;procreation.m_spawnOffsetMax=canonicalBear.m_spawnOffsetMax;
            procreation.m_spawnRandomDirection=canonicalBear.m_spawnRandomDirection;
            Plugin.Info("BREEDING repaired missing live Bjorn Procreation; existing ZDO progress/pregnancy retained.");
        }
        if(!procreation) return false;
        procreation.m_pregnancyDuration=Plugin.BearPregnancy.Value;procreation.m_maxCreatures=Plugin.BearDensity.Value;
        procreation.m_partnerCheckRange=Plugin.BearPartnerRange.Value;procreation.m_totalCheckRange=Plugin.BearPopulationRange.Value;
        GameObject prefabBear=ZNetScene.instance.GetPrefab("MiniBjorn");
        // MiniBjorn becomes the offspring only if it grows into Bjorn. Its growth time is set on
        // the prefab, so it affects every later cub.
        if(prefabBear && prefabBear.GetComponent<Growup>() && prefabBear.GetComponent<Growup>().m_grownPrefab && prefabBear.GetComponent<Growup>().m_grownPrefab.name=="Bjorn") {procreation.m_offspring=prefabBear;prefabBear.GetComponent<Growup>().m_growTime=Plugin.BearGrowth.Value;}
        return true;
    }
    internal static void LimitList(Dictionary<string, LetMeTameYou.LetMeTameYou.TameConfig> list) {
        // A connected client without received config leaves the list as it is.
        if (ZNet.instance && !ZNet.instance.IsServer() && !Plugin.ConfigReady) return;
        var meats=ProgressMath.ParseMeats(Plugin.Meats.Value);
        foreach (var name in Allowed) {
            // For example, for Hare: tamingTime is HareTime, foods are "Carrot,Turnip,Cloudberry",
            // procreation is true, offspringName is "Levreau" and consumeRange is 1.5. Greyling
            // and Greydwarf get procreation false but still carry Hare's pregnancy and growth
            // values.
            var wanted=new LetMeTameYou.LetMeTameYou.TameConfig{commandable=true,tamingTime=name=="Bjorn"?Plugin.BearTime.Value:name=="Hare"?Plugin.HareTime.Value:name=="Greyling"?Plugin.GreylingTime.Value:Plugin.GreydwarfTime.Value,consumeItems=name=="Bjorn"?string.Join(",",meats.Keys):name=="Hare"?"Carrot,Turnip,Cloudberry":"Dandelion,AncientSeed",procreation=name=="Bjorn"||name=="Hare",pregnancyDuration=name=="Bjorn"?Plugin.BearPregnancy.Value:Plugin.HarePregnancy.Value,growTime=name=="Bjorn"?Plugin.BearGrowth.Value:Plugin.HareGrowth.Value,maxCreatures=name=="Bjorn"?Plugin.BearDensity.Value:Plugin.HareDensity.Value,offspringName=name=="Bjorn"?"Ourson":"Levreau",fedDuration=600f,pregnancyChance=.66f,consumeRange=name=="Bjorn"?2f:1.5f,consumeSearchRange=15f,consumeSearchInterval=10f};
            // A missing entry is inserted whole regardless of ownership. An existing entry is
            // edited in place, and only the field groups whose flag is owned are overwritten.
            if (!list.TryGetValue(name,out var live)) list[name]=wanted;
            else { if (MountRegistry.OwnTames){live.commandable=wanted.commandable;live.tamingTime=wanted.tamingTime;live.consumeItems=wanted.consumeItems;live.fedDuration=wanted.fedDuration;live.consumeRange=wanted.consumeRange;live.consumeSearchRange=wanted.consumeSearchRange;live.consumeSearchInterval=wanted.consumeSearchInterval;} if(MountRegistry.OwnBreeding){live.procreation=wanted.procreation;live.pregnancyDuration=wanted.pregnancyDuration;live.growTime=wanted.growTime;live.maxCreatures=wanted.maxCreatures;live.offspringName=wanted.offspringName;live.pregnancyChance=wanted.pregnancyChance;} }
        }
    }
    internal static void LimitMounts() {
        // Adds a default Bjorn mount and late-load entry only if none exists. Otherwise the entry
        // is left for the ownership check below.
        if (!Setup.customMounts.ContainsKey("Bjorn")) { Setup.customMounts["Bjorn"]=new Mount{PrefabName="Bjorn",mountPath="Armature/Root/CoG/Hip/Spine_01/Spine_02",customSaddle="Ellavex_BjornSaddle",saddleTier=0,flyingStamina=-1f,stamina=Plugin.BearStamina.Value}; if(!Setup.LateLoadMounts.Contains("Bjorn")) Setup.LateLoadMounts.Add("Bjorn"); }
        if (!MountRegistry.OwnMount || !Setup.customMounts.TryGetValue("Bjorn", out Mount bear)) return;
        bear.customSaddle="Ellavex_BjornSaddle"; bear.saddleTier=0;
        // Stamina is written when there is no network, on the server, or on a client whose config
        // has arrived.
        if (!ZNet.instance || ZNet.instance.IsServer() || Plugin.ConfigReady) bear.stamina=Plugin.BearStamina.Value;
    }
    internal static void Tick() {
        // The flag is cleared before the work starts, so a pass that throws is not retried until
        // QueueRefresh runs again.
        if(!refresh || !ZNetScene.instance || !ObjectDB.instance || !Plugin.ConfigReady) return; refresh=false;
        try {
            LimitList(LetMeTameYou.LetMeTameYou.customTamesList); LimitMounts();
            // FindObjectsOfTypeAll also returns inactive objects and loaded prefab assets, not
            // only creatures in the scene.
            foreach(Character candidate in Resources.FindObjectsOfTypeAll<Character>()) if(PlacementLifecycle.RidingLive(candidate)) {MountRiding marker=MountRiding.Bind(candidate);MountPacks.Bind(candidate);MountCapabilities.EnableCommands(candidate);if(marker&&!Plugin.CommonControls.Value)marker.Clear();}
            foreach(Tameable tame in Resources.FindObjectsOfTypeAll<Tameable>()) {
                // Commands are enabled for every Tameable, including creatures outside the allowed
                // four.
                MountCapabilities.EnableCommands(tame.GetComponent<Character>());
                string prefab = Utils.GetPrefabName(tame.gameObject);
                if(!Allowed.Contains(prefab)) continue;
                // Tick requires ConfigReady, so the LimitList call above has inserted every
                // allowed name and this indexer finds it.
                var cfg=LetMeTameYou.LetMeTameYou.customTamesList[prefab];
                if(MountRegistry.OwnTames) {tame.m_tamingTime=cfg.tamingTime;tame.m_commandable=true;}
                var ai=tame.GetComponent<MonsterAI>();
                if(ai && MountRegistry.OwnTames) {
                    var prefabs=new List<ItemDrop>();
                    // A missing food prefab throws into the catch below. That abandons the rest of
                    // the pass, including recipes and the registry queue.
                    foreach(string itemName in cfg.consumeItems.Split(',')) { var item=ObjectDB.instance.GetItemPrefab(itemName); if(!item||!item.GetComponent<ItemDrop>()) throw new InvalidOperationException("Missing food prefab "+itemName); prefabs.Add(item.GetComponent<ItemDrop>()); }
                    ai.m_consumeItems=prefabs;
                }
                Procreation pro=tame.GetComponent<Procreation>();
                if(MountRegistry.OwnBreeding && cfg.procreation && pro) {pro.m_pregnancyDuration=cfg.pregnancyDuration;pro.m_maxCreatures=cfg.maxCreatures;if(pro.m_offspring&&pro.m_offspring.GetComponent<Growup>())pro.m_offspring.GetComponent<Growup>().m_growTime=cfg.growTime;}
                if(prefab=="Bjorn") {
                    // Runs after the generic food step, so the bear ends with the ValidMeats foods
                    // instead of the names from the config string.
                    RefreshBear(tame); BjornMountSetup.Repair(tame);
                    Mountable mount=tame.GetComponent<Mountable>();
                    if(mount) BearMount.Bind(mount);
                    var saddle=ObjectDB.instance.GetItemPrefab("Ellavex_BjornSaddle");
                    if(saddle && MountRegistry.OwnMount) tame.m_saddleItem=saddle.GetComponent<ItemDrop>();
                    if(tame.m_saddle && MountRegistry.OwnMount) tame.m_saddle.m_maxStamina=Plugin.BearStamina.Value;
                    if(tame.m_saddle) tame.m_saddle.m_hoverText="$zf_bear_saddle";
                }
            }
            // Covers cubs and leverets already in memory, which SpawnMini's postfix did not
            // handle.
            foreach(Growup g in Resources.FindObjectsOfTypeAll<Growup>()) {
                if(g.m_grownPrefab && MountRegistry.OwnBreeding) {
                    if(g.m_grownPrefab.name=="Bjorn"){g.m_growTime=Plugin.BearGrowth.Value;g.GetComponent<Character>().m_name="$zf_bear_cub";}
                    else if(g.m_grownPrefab.name=="Hare"){g.m_growTime=Plugin.HareGrowth.Value;g.GetComponent<Character>().m_name="$zf_hare_baby";}
                }
            }
            // Recipes and the mount registry refresh only after every object above has been
            // updated.
            Saddle.RefreshRecipe(); MountPacks.RefreshRecipe(); MountRegistry.Queue();
        } catch (Exception ex) { Plugin.Error("Policy application failed: "+ex); }
    }
}
