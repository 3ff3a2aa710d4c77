/*
 * Overrides follow and feeding behaviour for tamed creatures. BearFollow replaces BaseAI.Follow
 * for locally owned tamed companions that are following a player, and holds a body-aware gap that
 * stays put once the creature has stopped. For creatures identified as "Bjorn", BearFood marks the
 * thread's current consumer during UpdateConsumeItem. BearFishSelection and BearFishCandidate drop
 * fish that are not ground food from the native search and then prefer the closest eligible fish.
 * BearMealAudit blocks and logs RemoveOne calls made while a consumer is marked. The thread-static
 * Consumer and Excluded values are saved in prefixes and restored in finalizers, and
 * BearFoodDiagnostics prints this state from a console command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
namespace RenteNo {
  [HarmonyPatch(typeof(BaseAI),"Follow")]
  internal static class BearFollow{
    /// <summary>
    /// Per-AI follow memory, kept in a ConditionalWeakTable so an entry does not keep its BaseAI
    /// alive and disappears once that AI is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<BaseAI,State>States=new ConditionalWeakTable<BaseAI,State>();
    /// <summary>
    /// Delegate to the non-public BaseAI.MoveTo, called with dt, the player position, the clearance
    /// as goal distance and the run flag.
    /// </summary>
    private static readonly Func<BaseAI,float,Vector3,float,bool,bool>Move=AccessTools.MethodDelegate<Func<BaseAI,float,Vector3,float,bool,bool>>(AccessTools.Method(typeof(BaseAI),"MoveTo"));
    /// <summary>
    /// Target is the followed object last seen, Stopped says whether the creature is holding
    /// position, and Stop is the clearance from the latest tick.
    /// </summary>
    private sealed class State{internal GameObject Target;internal bool Stopped;internal float Stop;}
    /// <summary>
    /// Measures how far the collider bounds reach from the body's pivot along a horizontal
    /// direction: the centre offset plus the x and z extents weighted by the direction's
    /// components, floored at 0. Example: dir (1,0,0), centre on the pivot, extents.x 0.8 gives
    /// 0.8. A missing or disabled capsule falls back to GetRadius.
    /// </summary>
    internal static float Support(Character body,Vector3 direction){
      CapsuleCollider collider=body.GetComponent<CapsuleCollider>();
      if(!collider||!collider.enabled)return body.GetRadius();
      Bounds b=collider.bounds;
      return Mathf.Max(0f,Vector3.Dot(b.center-body.transform.position,direction)+Mathf.Abs(direction.x)*b.extents.x+Mathf.Abs(direction.z)*b.extents.z);
    }
    /// <summary>
    /// Edge-to-edge gap: the bear's reach toward the player, plus the player's reach back, plus the
    /// configured gap (Lox uses its own setting), never below 3. Example: 0.8 + 0.3 + 1.5 = 2.6,
    /// which is raised to 3.
    /// </summary>
    internal static float Clearance(Character bear,Character player,Vector3 dir)=>
      Mathf.Max(3f,Support(bear,dir)+Support(player,-dir)+(Utils.GetPrefabName(bear.gameObject)=="Lox"?Plugin.LoxFollowGap.Value:Plugin.FollowGap.Value));
    /// <summary>
    /// Returning true lets the native Follow run for anything not handled here: non-players,
    /// unsupported or untamed creatures, config not ready, or an AI this client does not own.
    /// </summary>
    [HarmonyPrefix]static bool Prefix(BaseAI __instance,GameObject go,float dt){
      Character bear=__instance.GetComponent<Character>();
      Player player=go?go.GetComponent<Player>():null;
      if(!bear||!player||!MountCapabilities.CompanionSupported(bear)||!bear.IsTamed()||!Plugin.ConfigReady||!CreatureState.Owner(__instance,out _))return true;
      Tameable tame=bear.GetComponent<Tameable>();
      Sadle seat=tame?tame.m_saddle:null;
      // A ridden creature is steered by its rider, so it only stops and the native follow is
      // skipped.
      if(seat&&seat.HaveValidUser()){__instance.StopMoving();return false;}
      Vector3 delta=player.transform.position-bear.transform.position;delta.y=0;
      // When the player is exactly above or on the bear, the bear's forward vector stands in, so
      // dir is always a unit vector.
      Vector3 dir=delta.sqrMagnitude>0?delta.normalized:bear.transform.forward;
      float desired=Clearance(bear,player,dir);
      State remembered=States.GetValue(__instance,_=>new State());
      // A new target clears the stopped flag so the previous target's hold distance is not reused.
      if(remembered.Target!=go){remembered.Target=go;remembered.Stopped=false;}
      // Adds a lead proportional to the closing speed, for example 5 m/s toward the player adds
      // 1.75 m. While stopped the lead is 0 so the gap does not jitter.
      float speed=remembered.Stopped?0f:Mathf.Max(0f,Vector3.Dot(bear.GetVelocity(),dir))*0.35f;
      desired+=speed;
      // While holding, the gap never shrinks below the stored Stop value, so small approaches by
      // the player do not restart movement.
      if(remembered.Stopped) desired=Mathf.Max(desired,remembered.Stop);
      // The returned flag picks the branch below and is remembered for the next tick.
      remembered.Stopped=MovementMath.ShouldStop(remembered.Stopped,delta.magnitude,desired,Plugin.FollowResume.Value);
      if(remembered.Stopped){
        remembered.Stop=desired;
        __instance.StopMoving();
        bear.SetRun(false);
      }else{
        remembered.Stop=desired;
        // Runs only when far behind, for example desired 3 runs beyond 10 m and desired 8 runs
        // beyond 12 m.
        bool run=delta.magnitude>Mathf.Max(10f,desired+4f);
        Move(__instance,dt,player.transform.position,desired,run);
      }
      // Both branches replace the native Follow for this tick.
      return false;
    }
  }
  [HarmonyPatch(typeof(MonsterAI),nameof(MonsterAI.UpdateConsumeItem))]
  internal static class BearFood{
    /// <summary>
    /// Set only while a Bjorn's UpdateConsumeItem is running on this thread. BearMealAudit uses it
    /// to tell bear meals from other removals.
    /// </summary>
    [ThreadStatic]internal static MonsterAI Consumer;
    /// <summary>
    /// Non-fish items always qualify. A fish qualifies only when it was picked up and is out of
    /// water.
    /// </summary>
    internal static bool GroundFood(ItemDrop item)=>item&&item.m_itemData!=null&&item.m_itemData.m_shared!=null&&
      (!item.GetComponent<Fish>()||item.m_itemData.m_pickedUp&&item.GetComponent<Fish>().IsOutOfWater());
    [HarmonyPrefix][HarmonyPriority(Priority.Last)]
    static void Prefix(MonsterAI __instance,out MonsterAI __state){
      // The outer value is stored in __state so nested calls restore it correctly.
      __state=Consumer;
      Consumer=CreatureState.Is(__instance,"Bjorn")?__instance:null;
      if(!Consumer)return;
      Tameable tame=__instance.GetComponent<Tameable>();
      if(tame)Policy.RefreshBear(tame);
      var target=Traverse.Create(__instance).Field<ItemDrop>("m_consumeTarget");
      // Drops a remembered target that is no longer ground food, so the bear does not keep heading
      // for it.
      if(target.Value&&!GroundFood(target.Value))target.Value=null;
    }
    [HarmonyFinalizer]
    static void Finalizer(MonsterAI __state){Consumer=__state;}
  }
  [HarmonyPatch(typeof(MonsterAI),nameof(MonsterAI.FindClosestConsumableItem))]
  internal static class BearFishSelection{
    /// <summary>
    /// Item data found near the bear that CanConsume must reject during the native search. It is
    /// null outside such a search.
    /// </summary>
    [ThreadStatic]internal static HashSet<ItemDrop.ItemData> Excluded;
    [HarmonyPrefix]
    static void Prefix(MonsterAI __instance,float maxRange,out HashSet<ItemDrop.ItemData> __state){
      __state=Excluded;
      if(!CreatureState.Is(__instance,"Bjorn"))return;
      // A fresh set each call, filled from item-layer colliders within maxRange through their
      // attached rigidbody.
      Excluded=new HashSet<ItemDrop.ItemData>();
      foreach(Collider c in Physics.OverlapSphere(__instance.transform.position,maxRange,LayerMask.GetMask("item"))){
        ItemDrop item=c.attachedRigidbody?c.attachedRigidbody.GetComponent<ItemDrop>():null;
        if(item&&!BearFood.GroundFood(item))Excluded.Add(item.m_itemData);
      }
    }
    [HarmonyFinalizer]
    static void Finalizer(HashSet<ItemDrop.ItemData>__state){Excluded=__state;}
    [HarmonyPostfix][HarmonyPriority(Priority.Last)]
    static void Postfix(MonsterAI __instance,float maxRange,ref ItemDrop __result){
      if(!__instance||!CreatureState.Is(__instance,"Bjorn"))return;
      // The native result is discarded if it is not ground food, and then a closer ground fish may
      // replace it.
      if(__result&&!BearFood.GroundFood(__result))__result=null;
      __result=SelectGroundFish(__instance,maxRange,__result);
    }
    /// <summary>
    /// Field accessors used to confirm that the components found by GetComponent are the same
    /// objects the AI and items have cached.
    /// </summary>
    private static readonly AccessTools.FieldRef<BaseAI,Character> Body=AccessTools.FieldRefAccess<BaseAI,Character>("m_character");
    private static readonly AccessTools.FieldRef<BaseAI,ZNetView>View=AccessTools.FieldRefAccess<BaseAI,ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<Character,ZNetView>BodyView=AccessTools.FieldRefAccess<Character,ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<ItemDrop,ZNetView>ItemView=AccessTools.FieldRefAccess<ItemDrop,ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<Fish,ZNetView>FishView=AccessTools.FieldRefAccess<Fish,ZNetView>("m_nview");
    private static readonly Func<MonsterAI,ItemDrop.ItemData,bool>CanConsume=
      AccessTools.MethodDelegate<Func<MonsterAI,ItemDrop.ItemData,bool>>(AccessTools.Method(typeof(MonsterAI),"CanConsume"),null,true);
    private static readonly Func<BaseAI,Vector3,bool>HavePath=
      AccessTools.MethodDelegate<Func<BaseAI,Vector3,bool>>(AccessTools.Method(typeof(BaseAI),"HavePath",new[]{typeof(Vector3)}),null,true);
    /// <summary>
    /// Returns native unchanged unless the AI is a live, locally owned Bjorn with consistent
    /// network views and a consume list whose entries all hold data. Otherwise it scans active fish
    /// for one that is strictly closer, within maxRange, ground food, networked, consumable and
    /// reachable by path.
    /// </summary>
    internal static ItemDrop SelectGroundFish(MonsterAI ai,float maxRange,ItemDrop native){
      if(!ai||!CreatureState.Is(ai,"Bjorn")||PlacementLifecycle.Ending||!Plugin.ConfigReady ||
        !ZNet.instance||!ZNetScene.instance||!Pathfinding.instance||!(maxRange>0)||
        float.IsInfinity(maxRange))return native;
      ZNetView view=ai.GetComponent<ZNetView>();
      Character body=ai.GetComponent<Character>();
      if(!view||!body||View.Invoke(ai)!=view||Body.Invoke(ai)!=body||
        BodyView.Invoke(body)!=view||body.IsDead()||!view.IsValid()||
        !view.IsOwner()||ai.m_consumeItems==null||ai.m_consumeItems.Count==0)return native;
      foreach(ItemDrop c in ai.m_consumeItems)if(!c||c.m_itemData==null||c.m_itemData.m_shared==null)return native;
      ItemDrop picked=native;
      // With no native pick, any fish in range can win, because the starting distance is infinity.
      float best=picked?Vector3.Distance(ai.transform.position,picked.transform.position):float.PositiveInfinity;
      foreach(IMonoUpdater updater in Fish.Instances){
        Fish fish=updater as Fish;
        if(!fish||!fish.isActiveAndEnabled)continue;
        ItemDrop item=fish.GetComponent<ItemDrop>();
        if(!item||item.m_itemData==null||item.m_itemData.m_shared==null||item.m_itemData.m_stack<=0)continue;
        float distance=Vector3.Distance(ai.transform.position,item.transform.position);
        // Ties are rejected by >=, so an equally distant native pick or earlier fish stays chosen.
        if(distance>maxRange||distance>=best||!BearFood.GroundFood(item))continue;
        ZNetView itemView=item.GetComponent<ZNetView>();
        if(!itemView||ItemView.Invoke(item)!=itemView||FishView.Invoke(fish)!=itemView||
          !itemView.IsValid()||!CanConsume.Invoke(ai,item.m_itemData)||
          !HavePath.Invoke(ai,item.transform.position))continue;
        picked=item;best=distance;
      }
      return picked;
    }
  }
  [HarmonyPatch(typeof(MonsterAI),nameof(MonsterAI.CanConsume))]
  internal static class BearFishCandidate{
    [HarmonyPostfix]
    static void Postfix(MonsterAI __instance,ItemDrop.ItemData item,ref bool __result){
      // Only narrows an accepted result, and only while a Bjorn search has Excluded set.
      if (__result && CreatureState.Is(__instance,"Bjorn") &&
        (BearFishSelection.Excluded?.Contains(item)??false)) __result=false;
    }
  }
  [HarmonyPatch(typeof(ItemDrop),nameof(ItemDrop.RemoveOne))]
  internal static class BearMealAudit{
    [HarmonyPrefix]
    static bool Prefix(ItemDrop __instance,out int __state,ref bool __result){
      // >= 0 is both the state sentinel and the only removal that can pass.
      __state=BearFood.Consumer?__instance.m_itemData.m_stack:-1;
      // Removals outside a bear meal, and ground-food removals, run natively. Anything else
      // reports failure without touching the stack.
      if (__state<0||BearFood.GroundFood(__instance)) return true;
      __result=false;
      return false;
    }
    [HarmonyPostfix]
    static void Postfix(ItemDrop __instance,int __state,bool __result){
      if(__state<0||!__result)return;
      // When the last unit is eaten, the count after is taken as 0 rather than read back, so a
      // one-item stack logs removed=1.
      int after=__state==1?0:__instance.m_itemData.m_stack;
      string line=$"BJORN FOOD UNIT prefab={Utils.GetPrefabName(__instance.gameObject)} quality={__instance.m_itemData.m_quality} before={__state} after={after} removed={__state-after} nativeRemoveOne=true";
      // Any removal other than exactly one unit is logged as an error.
      if(__state-after!=1)Plugin.Error(line);
      else Plugin.Info(line);
    }
  }
  internal static class BearFoodDiagnostics{
    /// <summary>
    /// Only reads and prints state. It returns silently without a local player or network scene, or
    /// while placement is ending.
    /// </summary>
    internal static void Register()=>new Terminal.ConsoleCommand("zf_bear_food",Texts.T("État des repas et poissons proches des ours, en lecture seule.","Read-only bear meals and nearby fish status."),args=>{
      Player player=Player.m_localPlayer;
      if(!player||!ZNet.instance||!ZNetScene.instance||PlacementLifecycle.Ending)return;
      // At most the first three Bjorn creatures within 20 m of the player are reported.
      Character[] bears=Character.GetAllCharacters()
        .Where(c=>c&&CreatureState.Is(c,"Bjorn")&&Vector3.Distance(c.transform.position,player.transform.position)<=20)
        .Take(3).ToArray();
      foreach(var bear in bears){
        var view=bear.GetComponent<ZNetView>();var monster=bear.GetComponent<MonsterAI>();var tame=bear.GetComponent<Tameable>();
        // A bear whose Character holds a different ZNetView is skipped so its ZDO values are not
        // misattributed.
        if(!view||!view.IsValid()||AccessTools.Field(typeof(Character),"m_nview").GetValue(bear)!=view)continue;
        bool tameView=tame&&AccessTools.Field(typeof(Tameable),"m_nview").GetValue(tame)==view;
        var target=monster?monster.GetTargetCreature():null;
        var statik=monster?monster.GetStaticTarget():null;
        // foodGateBlocked is true when the monster is alerted and has a creature or static target.
        string line=string.Format("BEAR FOOD name={0} instance={1} zdo={2} owner={3} localOwner={4} hungry={5} alert={6} foodGateBlocked={7} range={8} foods={9} tameSpeed={10}",
          bear.GetHoverName(),bear.GetInstanceID(),view.GetZDO().m_uid,view.GetZDO().GetOwner(),view.IsOwner(),
          tameView?tame.IsHungry().ToString():"unavailable",monster?monster.IsAlerted().ToString():"unavailable",
          monster&&monster.IsAlerted()&&(target||statik),monster?(float?)monster.m_consumeSearchRange:null,
          Plugin.Meats.Value,Plugin.AddedTameSpeed.Value);
        args.Context.AddString(line);Plugin.Info(line);
        // Up to 12 active fish within 20 m of each bear are listed, with their ground eligibility
        // and the distinct layers of their colliders.
        foreach(Fish f in Fish.Instances.OfType<Fish>().Where(f=>f&&f.isActiveAndEnabled&&Vector3.Distance(f.transform.position,bear.transform.position)<=20).Take(12)){
          ItemDrop item=f.GetComponent<ItemDrop>();
          var fishView=f.GetComponent<ZNetView>();
          if(!item||item.m_itemData==null||item.m_itemData.m_shared==null)continue;
          var d=item.m_itemData;
          string colliders=string.Join(",",f.GetComponentsInChildren<Collider>().Select(c=>LayerMask.LayerToName(c.gameObject.layer)).Distinct());
          line=string.Format("BEAR FISH prefab={0} distance={1:F2} quality={2} stack={3} pickedUp={4} dry={5} groundEligible={6} networkValid={7} colliderLayers={8}",
            Utils.GetPrefabName(f.gameObject),Vector3.Distance(f.transform.position,bear.transform.position),
            d.m_quality,d.m_stack,d.m_pickedUp,f.IsOutOfWater(),BearFood.GroundFood(item),fishView&&fishView.IsValid(),colliders);
          args.Context.AddString(line);Plugin.Info(line);
        }
      }
      // A message is printed only when no bear was found at all.
      if(bears.Length==0)args.Context.AddString(Texts.T("Aucun Bjorn dans les 20 mètres.","No Bjorn within 20 metres."));
    });
  }
}
