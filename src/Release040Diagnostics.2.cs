/*
 * Runs a self-contained in-game check of SmallTameFood feeding repair on cloned Greyling and
 * Greydwarf creatures, driving the game's own MonsterAI, BaseAI and Tameable methods through
 * reflection. Inspect swaps global state (config and lifecycle flags, network time, the ObjectDB
 * instance, TameManager statics, the live tame rules) for test values, and Harmony prefixes supply
 * item discovery, movement and facing for the one selected AI. Creatures and meals get hand-built
 * ZDOs registered in the scene. The first failed Check throws, so one failure is logged and the
 * pass count is logged only on full success. The finally block unpatches and restores the swapped
 * state whether or not a check failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using LetMeTameYou;
using UnityEngine;
namespace RenteNo;
internal static class Release040Diagnostics
{
  // Patch names and parameters must not be renamed
  static MonsterAI selected;
  static ItemDrop meal;
  static Character healing;
  static int searches;
  /// <summary>
  /// Prefix for FindClosestConsumableItem: for the selected AI it counts the call in searches and
  /// returns meal, and returning false skips the original search.
  /// </summary>
  static bool Find(MonsterAI __instance, ref ItemDrop __result)
  {
    if(__instance != selected) return true;
    ++searches;
    __result=meal;
    return false;
  }
  /// <summary>
  /// Shared prefix for MoveTo and IsLookingAt, so the selected AI always counts as arrived and
  /// facing, and consumption does not depend on pathing.
  /// </summary>
  static bool Move(BaseAI __instance, ref bool __result)
  {
    if(__instance != selected) return true;
    __result=true;
    return false;
  }
  /// <summary>
  /// Only hides the floating heal text for the tracked character; the heal itself still runs.
  /// </summary>
  static void Heal(Character __instance, ref bool showText)
  {
    if(__instance == healing) showText=false;
  }
  internal static void Inspect(Transform root)
  {
    int checks=0;
    // Saved before the try so the finally block can put the flags back even after a failure.
    bool wasReady=Plugin.ConfigReady;
    bool wasEnding=PlacementLifecycle.Ending;
    var objects=new List<GameObject>();
    var records=new List<ZDO>();
    ZNet net=ZNet.instance;
    FieldInfo netTime=AccessTools.Field(typeof(ZNet),"m_netTime");
    // Network time is forced to 1200 seconds inside the try, and this saved value is restored
    // afterwards.
    object old=netTime.GetValue(net);
    // Scene map from ZDO to view; Network adds each test ZDO here and the finally block removes
    // them again.
    var instances=(Dictionary<ZDO,ZNetView>)AccessTools.Field(typeof(ZNetScene),"m_instances").GetValue(ZNetScene.instance);
    // Throws with the label on a false condition, so later checks never run; checks counts only
    // passed conditions.
    void Check(bool ok,string label){ if(!ok) throw new InvalidOperationException(label); ++checks; }
    GameObject Clone(string species)
    {
      // Instantiated under root with local placement, and the name is reset because Unity appends
      // "(Clone)" and Network hashes the name as the prefab id.
      var go=UnityEngine.Object.Instantiate(Jotunn.Managers.PrefabManager.Instance.GetPrefab(species),root,false);
      go.name=species;
      objects.Add(go);
      return go;
    }
    ZNetView Network(GameObject add)
    {
      var view=GetOrAdd<ZNetView>(add);
      // Each object gets its own ZDO owned by this session, at 50 of 100 health and tamed, so the
      // regeneration checks have room to raise HP.
      ZDO zdo=ZDOMan.instance.CreateNewZDO(add.transform.position,add.name.GetStableHashCode());
      records.Add(zdo);
      zdo.SetPrefab(add.name.GetStableHashCode());
      zdo.SetOwner(ZDOMan.GetSessionID());
      zdo.Set(ZDOVars.s_health,50f);
      zdo.Set(ZDOVars.s_maxHealth,100f);
      zdo.Set(ZDOVars.s_tamed,true);
      AccessTools.Field(typeof(ZNetView),"m_zdo").SetValue(view,zdo);
      instances.Add(zdo,view);
      Type[] links={typeof(Character),typeof(Tameable),typeof(BaseAI),typeof(ItemDrop)};
      // The Unity truthiness test skips missing or destroyed components; each found component of
      // the four types is pointed at the new view.
      foreach(var link in links)
        if(add.GetComponent(link) is Component found && found) AccessTools.Field(link,"m_nview").SetValue(found,view);
      var ch=add.GetComponent<Character>();
      var ai=add.GetComponent<MonsterAI>();
      var tm=add.GetComponent<Tameable>();
      // Only creatures have a Character; meal clones skip this block, which fills the
      // cross-references between Character, BaseAI, ZSyncAnimation and Tameable.
      if(ch)
      {
        AccessTools.Field(typeof(Character),"m_tamed").SetValue(ch,true);
        AccessTools.Field(typeof(Character),"m_baseAI").SetValue(ch,ai);
        AccessTools.Field(typeof(Character),"m_collider").SetValue(ch,add.GetComponent<CapsuleCollider>());
        AccessTools.Field(typeof(BaseAI),"m_character").SetValue(ai,ch);
        AccessTools.Field(typeof(BaseAI),"m_animator").SetValue(ai,add.GetComponent<ZSyncAnimation>());
        AccessTools.Field(typeof(ZSyncAnimation),"m_animator").SetValue(add.GetComponent<ZSyncAnimation>(),add.GetComponentInChildren<Animator>(true));
        var anim=add.GetComponent<ZSyncAnimation>();
        AccessTools.Field(typeof(ZSyncAnimation),"m_nview").SetValue(anim,view);
        // Binds the SetTrigger RPC to the animation's private handler so triggers sent through
        // this view reach the animator.
        view.Register<string>("SetTrigger",(Action<long,string>)Delegate.CreateDelegate(typeof(Action<long,string>),anim,
          AccessTools.Method(typeof(ZSyncAnimation),"RPC_SetTrigger")));
        AccessTools.Field(typeof(Tameable),"m_character").SetValue(tm,ch);
        AccessTools.Field(typeof(Tameable),"m_monsterAI").SetValue(tm,ai);
        AccessTools.Field(typeof(BaseAI),"m_tamable").SetValue(ai,tm);
      }
      return view;
    }
    FieldInfo scenes=AccessTools.Field(typeof(ObjectDB),"m_instance");
    ObjectDB originalDatabase=ObjectDB.instance;
    FieldInfo managerTame=AccessTools.Field(typeof(TameManager),"wtame");
    object oldTame=managerTame.GetValue(null);
    FieldInfo modified=AccessTools.Field(typeof(TameManager),"modifiedTameList");
    object oldModified=modified.GetValue(null);
    var liveRules=LetMeTameYou.LetMeTameYou.customTamesList;
    // Copy taken before LimitList changes the live dictionary; the finally block clears and
    // refills the live one from it.
    var oldRules=new Dictionary<string,LetMeTameYou.LetMeTameYou.TameConfig>(liveRules);
    var harmony=new Harmony("Ellavex.Audit040.Feeding");
    try
    {
      Plugin.ConfigReady=true;
      PlacementLifecycle.Ending=false;
      netTime.SetValue(net,1200.0);
      var database=new GameObject("ZF_040_food_database");
      database.transform.SetParent(root,false);
      objects.Add(database);
      // A throwaway ObjectDB holding only three prefabs; UpdateRegisters builds its lookups before
      // it is installed as the static instance.
      var item=database.AddComponent<ObjectDB>();
      foreach(string valid in new[]{"AncientSeed","Dandelion","Resin"})
        item.m_items.Add(Jotunn.Managers.PrefabManager.Instance.GetPrefab(valid));
      AccessTools.Method(typeof(ObjectDB),"UpdateRegisters").Invoke(item,Array.Empty<object>());
      scenes.SetValue(null,item);
      managerTame.SetValue(null,Jotunn.Managers.PrefabManager.Instance.GetPrefab("Wolf").GetComponent<Tameable>());
      modified.SetValue(null,new List<TameManager.ModifiedTame>());
      // Limits the live rules before the liveRules[species] lookups below, which throw and fail
      // the run if a species is absent.
      Policy.LimitList(liveRules);
      harmony.Patch(AccessTools.Method(typeof(MonsterAI),"FindClosestConsumableItem"),
        prefix:new HarmonyMethod(AccessTools.Method(typeof(Release040Diagnostics),nameof(Find))));
      foreach(string name in new[]{"MoveTo","IsLookingAt"})
        harmony.Patch(AccessTools.Method(typeof(BaseAI),name),prefix:new HarmonyMethod(AccessTools.Method(typeof(Release040Diagnostics),nameof(Move))));
      harmony.Patch(AccessTools.Method(typeof(Character),"Heal"),prefix:new HarmonyMethod(AccessTools.Method(typeof(Release040Diagnostics),nameof(Heal))));
      foreach(string species in new[]{"Greyling","Greydwarf"})
      {
        GameObject animal=Clone(species);
        TameManager.AddTame(animal,liveRules[species]);
        // Empty effect lists so soothing and eating spawn no effects.
        animal.GetComponent<Tameable>().m_sootheEffect=new EffectList();
        animal.GetComponent<Humanoid>().m_consumeItemEffects=new EffectList();
        ZNetView animalView=Network(animal);
        ZDO animalZDO=animalView.GetZDO();
        var healer=animal.GetComponent<Character>();
        var native=animal.GetComponent<MonsterAI>();
        var tame=animal.GetComponent<Tameable>();
        // Baselines captured before any feeding, compared at the end to show durations and
        // regeneration time were not altered.
        float fedDuration=tame.m_fedDuration;
        float healInterval=healer.m_regenAllHPTime;
        float tamingTime=tame.m_tamingTime;
        // The heal check later divides by this interval, so it must be positive and finite.
        Check(healInterval>0f && !float.IsInfinity(healInterval) && !float.IsNaN(healInterval),species+" actual native regeneration duration valid");
        // Builds a stale state: an alerted AI aimed at a leftover static target, with an empty
        // diet, a 5 unit search range and no cached Tameable; the next check confirms the game's
        // own gate blocks eating here.
        var wall=new GameObject("ZF_040_cached_wild_wall");
        wall.transform.SetParent(root,false);
        objects.Add(wall);
        StaticTarget stale=wall.AddComponent<StaticTarget>();
        AccessTools.Field(typeof(MonsterAI),"m_targetStatic").SetValue(native,stale);
        AccessTools.Field(typeof(BaseAI),"m_alerted").SetValue(native,true);
        native.m_consumeItems.Clear();
        native.m_consumeSearchRange=5f;
        AccessTools.Field(typeof(BaseAI),"m_tamable").SetValue(native,null);
        Check(native.IsAlerted() && native.GetStaticTarget() && !native.GetTargetCreature(),
          species+" exact native alert/static-target gate blocks consumption before repair");
        Check(SmallTameFood.Prepare(native),species+" current owner repair succeeds");
        Check(!native.GetStaticTarget() && !native.IsAlerted(),species+" abandoned wild wall/alert cleared");
        // Prepare must restore the diet in this order with search range 15, consume range 1.5 and
        // search interval 10.
        Check(native.m_consumeItems.Select(i=>Utils.GetPrefabName(i.gameObject)).SequenceEqual(new[]{"Dandelion","AncientSeed"}) &&
          native.m_consumeSearchRange==15f && native.m_consumeRange==1.5f && native.m_consumeSearchInterval==10f,
          species+" current server diet and search ranges restored");
        Check(AccessTools.Field(typeof(BaseAI),"m_tamable").GetValue(native)==tame,species+" native feeding cache repaired");
        MethodInfo callback=AccessTools.Method(typeof(Tameable),"OnConsumedItem");
        // Thirty more Prepare calls must still leave exactly one OnConsumedItem subscription for
        // this Tameable.
        for(int exact=0;exact<30;++exact) Check(SmallTameFood.Prepare(native),species+" repeated owner refresh");
        Check(native.m_onConsumedItem.GetInvocationList().Count(d=>d.Method==callback && d.Target==tame)==1,
          species+" exactly one native consumed callback");
        int otherCalls=0;
        // A foreign subscriber whose calls and survival show Prepare does not strip other
        // delegates.
        Action<ItemDrop> other=_=>++otherCalls;
        native.m_onConsumedItem+=other;
        ItemDrop resin=Jotunn.Managers.PrefabManager.Instance.GetPrefab("Resin").GetComponent<ItemDrop>();
        Check(!(bool)AccessTools.Method(typeof(MonsterAI),"CanConsume").Invoke(native,new object[]{resin.m_itemData}),
          species+" native candidate rejects resin");
        foreach(string food in new[]{"AncientSeed","Dandelion"})
        {
          selected=native; healing=healer;
          meal=Clone(food).GetComponent<ItemDrop>();
          Network(meal.gameObject);
          // A stack of 3 with a spawn time one second in the past; one eaten meal must leave 2.
          meal.m_itemData.m_stack=3;
          AccessTools.Field(typeof(ItemDrop),"m_spawnTime").SetValue(meal,Time.time-1f);
          Check((bool)AccessTools.Method(typeof(MonsterAI),"CanConsume").Invoke(native,new object[]{meal.m_itemData}),
            species+" actual native candidate accepts "+food);
          // A last-feeding value of 0 makes the animal hungry.
          animalZDO.Set(ZDOVars.s_tameLastFeeding,0L);
          int beforeOther=otherCalls; searches=0;
          AccessTools.Field(typeof(MonsterAI),"m_consumeTarget").SetValue(native,null);
          // A search timer of 11 is above the 10 second interval, so this update searches once,
          // eats one item and sets last feeding to the forced network time.
          AccessTools.Field(typeof(MonsterAI),"m_consumeSearchTimer").SetValue(native,11f);
          Check((bool)AccessTools.Method(typeof(MonsterAI),"UpdateConsumeItem").Invoke(native,new object[]{healer,0.1f}) && searches==1 &&
            meal.m_itemData.m_stack==2,
            species+" native consumption removes exactly one "+food);
          Check(!tame.IsHungry() && animalZDO.GetLong(ZDOVars.s_tameLastFeeding,0L)==net.GetTime().Ticks &&
            otherCalls==beforeOther+1,
            species+" native timer and foreign delegate preserved");
          // The same timer again, but the animal is now fed, so no search runs and the stack stays
          // at 2.
          AccessTools.Field(typeof(MonsterAI),"m_consumeSearchTimer").SetValue(native,11f); searches=0;
          AccessTools.Method(typeof(MonsterAI),"UpdateConsumeItem").Invoke(native,new object[]{healer,0.1f});
          Check(searches==0 && meal.m_itemData.m_stack==2,species+" fed wounded animal does not waste another meal");
          // 30,000,000 ticks is 3 seconds before now; the expected gain is 300/healInterval, so
          // with healInterval 3600 it is about 0.0833 HP within a 0.001 tolerance.
          animalZDO.Set(ZDOVars.s_worldTimeHash,net.GetTime().Ticks-30000000L);
          AccessTools.Field(typeof(BaseAI),"m_regenTimer").SetValue(native,3f);
          float beforeHP=healer.GetHealth();
          AccessTools.Method(typeof(BaseAI),"UpdateRegeneration").Invoke(native,new object[]{0.1f});
          Check(healer.GetHealth()>beforeHP && Mathf.Abs(healer.GetHealth()-beforeHP-300f/healInterval)<.001f,
            species+" real native RPC_Heal restores HP at unchanged regeneration rate");
        }
        // A tamed Greydwarf as a live creature target; Prepare must keep the alert and target,
        // unlike the stale static target.
        GameObject targeted=Clone("Greydwarf");
        GetOrAdd<Tameable>(targeted);
        Network(targeted);
        Character friendly=targeted.GetComponent<Character>();
        AccessTools.Field(typeof(MonsterAI),"m_targetCreature").SetValue(native,friendly);
        AccessTools.Field(typeof(BaseAI),"m_alerted").SetValue(native,true);
        Check(SmallTameFood.Prepare(native) && native.IsAlerted() && native.GetTargetCreature()==friendly,
          species+" real creature target and combat alert untouched");
        AccessTools.Field(typeof(MonsterAI),"m_targetCreature").SetValue(native,null);
        Check(SmallTameFood.Prepare(native) && native.IsAlerted(),species+" alert without abandoned static target not forcibly reset");
        // Back to hungry: regeneration must leave health unchanged.
        animalZDO.Set(ZDOVars.s_tameLastFeeding,0L);
        AccessTools.Field(typeof(BaseAI),"m_regenTimer").SetValue(native,3f);
        float hungryHP=healer.GetHealth();
        AccessTools.Method(typeof(BaseAI),"UpdateRegeneration").Invoke(native,new object[]{.1f});
        Check(healer.GetHealth()==hungryHP && tame.IsHungry(),species+" hungry animals cannot regenerate for free");
        Check(tame.m_fedDuration==fedDuration && tame.m_tamingTime==tamingTime && healer.m_regenAllHPTime==healInterval,
          species+" feeding/taming durations and healing coefficients unchanged");
        // With the ZDO marked not owned, Prepare must fail and leave the cleared diet empty.
        AccessTools.Property(typeof(ZDO),"Owner").SetValue(animalZDO,false,null);
        native.m_consumeItems.Clear();
        Check(!SmallTameFood.Prepare(native) && native.m_consumeItems.Count==0,species+" remote/nonowner does not repair authoritative feeding");
        AccessTools.Property(typeof(ZDO),"Owner").SetValue(animalZDO,true,null);
        // Config not ready and scene ending are each checked alone, with the other flag at its
        // normal value.
        Plugin.ConfigReady=false;
        Check(!SmallTameFood.Prepare(native),species+" unavailable server rules wait");
        Plugin.ConfigReady=true;
        PlacementLifecycle.Ending=true;
        Check(!SmallTameFood.Prepare(native),species+" scene teardown does not touch feeding");
        PlacementLifecycle.Ending=false;
        // Destroying the Tameable must make Prepare wait; a fresh Tameable with the old fed
        // duration must then rebind.
        UnityEngine.Object.DestroyImmediate(tame);
        Check(!SmallTameFood.Prepare(native),species+" destroyed Tameable safely waits");
        animal.AddComponent<Tameable>().m_fedDuration=fedDuration;
        Check(SmallTameFood.Prepare(native),species+" replacement Tameable rebinds without resetting health/data");
        // After the rebind only one OnConsumedItem delegate remains on any target, and the foreign
        // delegate is still subscribed.
        Check(native.m_onConsumedItem.GetInvocationList().Count(d=>d.Method==callback)==1 &&
          native.m_onConsumedItem.GetInvocationList().Any(d=>d.Equals(other)),
          species+" destroyed native callback removed, foreign callback retained");
        Plugin.Info("AUDIT040 FEEDING "+species+
          " nativeAI="+native.GetType().Name+" fedDuration="+fedDuration+" regenAllHPTime="+healInterval+
          " HP="+healer.GetHealth().ToString("G9")+"/"+healer.GetMaxHealth().ToString("G9")+
          "; native eating/healing with path, facing and discovery supplied.");
      }
      // These species must stay unpermitted by SmallTameFood.
      Check(!SmallTameFood.Species("Greydwarf_Elite") &&
        !SmallTameFood.Species("Greydwarf_Shaman") && !SmallTameFood.Species("Bjorn"),
        "Species permissions and other creature AI unchanged");
      Plugin.Info("ISOLATED 040 "+checks+" native small-tame feeding checks passed; real RemoveOne, candidate matching, callback, hunger and RPC_Heal; cached wild static target regression, owner/lifecycle, seed/dandelion meals and rejected resin. Inactive Awake references, target state, path/facing and item discovery supplied; cosmetics muted (qualified separately by 037); no loaded-world or two-client validation.");
    }
    catch(Exception exception){ Plugin.Error("ISOLATED 040 FAILED "+exception); }
    finally
    {
      // Unpatch first so the restored game state no longer runs through these prefixes.
      harmony.UnpatchSelf();
      selected=null; meal=null; healing=null; SmallTameFood.Reset();
      liveRules.Clear();
      foreach(var rule in oldRules) liveRules.Add(rule.Key,rule.Value);
      scenes.SetValue(null,originalDatabase);
      netTime.SetValue(net,old); managerTame.SetValue(null,oldTame); modified.SetValue(null,oldModified);
      Plugin.ConfigReady=wasReady; PlacementLifecycle.Ending=wasEnding;
      // Meals, creatures and helper objects; the Unity test skips any already destroyed.
      foreach(var go in objects) if(go) UnityEngine.Object.DestroyImmediate(go);
      // Takes each test ZDO out of the scene map and resets it, undoing the registrations made in
      // Network.
      foreach(var record in records) { instances.Remove(record); record.Reset(); }
    }
  }
  /// <summary>
  /// Reuses an existing component of type T, or adds one when none is present.
  /// </summary>
  internal static T GetOrAdd<T>(GameObject go) where T : Component => go.GetComponent<T>() ? go.GetComponent<T>() : go.AddComponent<T>();
}
