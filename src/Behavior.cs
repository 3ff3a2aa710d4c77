/*
 * Harmony patches that change how tamed creatures follow a player and what some of them eat. The
 * Follow prefix replaces the game's following for qualifying creatures: it computes a stand-off
 * distance from collider extents plus a configured gap, and stops or resumes with hysteresis.
 * FollowerContact switches off collisions between a level 3+ follower and its player, and records
 * each pair so it can switch them back on when the master changes or the rider mounts. The food
 * patches put a Bjorn AI into thread-static fields that the CanConsume and RemoveOne patches read,
 * and finalizers restore the previous values.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
namespace RenteNo;
[HarmonyPatch(typeof(BaseAI), "Follow")]
static class BearFollow
{
 /// <summary>
 /// Keyed weakly by AI, so an entry can be dropped once its AI object is no longer reachable.
 /// </summary>
 static readonly ConditionalWeakTable<BaseAI,State>States=new();
 /// <summary>
 /// Caches every child collider once per character, including inactive ones. The enabled and active
 /// checks are therefore made on each use, not at caching.
 /// </summary>
 static readonly ConditionalWeakTable<Character,Collider[]>Bodies=new();
 /// <summary>
 /// Target is the last followed object, Stopped is the hysteresis flag, and Stop is the last
 /// clearance, which serves as a floor while stopped.
 /// </summary>
 sealed class State{public GameObject Target;public bool Stopped;public float Stop;}
 /// <summary>
 /// Open delegate to BaseAI.MoveTo. Its bool result is ignored by the caller.
 /// </summary>
 static readonly System.Func<BaseAI,float,Vector3,float,bool,bool>Move=AccessTools.MethodDelegate<System.Func<BaseAI,float,Vector3,float,bool,bool>>(AccessTools.Method(typeof(BaseAI),"MoveTo"));
 internal static Collider[]BodyColliders(Character body)=>Bodies.GetValue(body,c=>c.GetComponentsInChildren<Collider>(true));
 /// <summary>
 /// Farthest reach of the body's solid colliders along a horizontal direction, measured from the
 /// body's position and never below GetRadius. Example: a bounds centre 1 m ahead with x extent 0.5
 /// and direction (1,0,0) gives 1.5, which beats a radius of 0.8.
 /// </summary>
 internal static float Support(Character body,Vector3 direction)
 {
  float reach=body.GetRadius();
  var root=body.GetComponent<Rigidbody>();
  // Only colliders on the body's own rigidbody count, so those on other rigidbodies are skipped.
  foreach(var collider in BodyColliders(body))
   if(collider&&collider.enabled&&collider.gameObject.activeInHierarchy&&!collider.isTrigger
    &&collider.attachedRigidbody==root)
   {
    var b=collider.bounds;
    reach=Mathf.Max(reach,Vector3.Dot(b.center-body.transform.position,direction)
     +Mathf.Abs(direction.x)*b.extents.x+Mathf.Abs(direction.z)*b.extents.z);
   }
  return reach;
 }
 /// <summary>
 /// Centre distance at which the two bodies' facing surfaces are a gap apart, floored at 3.
 /// Example: 1.5 + 0.4 + gap 1 = 2.9, which is raised to 3.
 /// </summary>
 internal static float Clearance(Character bear,Character player,Vector3 dir)
 =>Mathf.Max(3f,Support(bear,dir)+Support(player,-dir)
  +(Utils.GetPrefabName(bear.gameObject)=="Lox"?Plugin.LoxFollowGap.Value:Plugin.FollowGap.Value));
 /// <summary>
 /// Returns true, letting the original Follow run, unless the target is a player and the creature
 /// is tamed, is level 3+ or companion-supported, config is ready and CreatureState.Owner succeeds.
 /// </summary>
 static bool Prefix(BaseAI __instance,GameObject go,float dt)
 {
  var bear=__instance.GetComponent<Character>();
  var player=go?go.GetComponent<Player>():null;
  if(!bear||!player||!bear.IsTamed()||bear.GetLevel()<3
   &&!MountCapabilities.CompanionSupported(bear)
   ||!Plugin.ConfigReady||!CreatureState.Owner(__instance,out var zdo))return true;
  var controller=bear.GetComponent<Tameable>()?.m_saddle;
  // A ridden creature is halted and skips Follow.
  if(controller&&controller.HaveValidUser()){__instance.StopMoving();return false;}
  Vector3 line=player.transform.position-bear.transform.position;line.y=0;
  // A zero horizontal offset falls back to the bear's forward vector, so the direction is never
  // zero.
  Vector3 direction=line.sqrMagnitude>0f?line.normalized:bear.transform.forward;
  float clearance=Clearance(bear,player,direction);
  var state=States.GetValue(__instance,_=>new State());
  // A new target clears the stopped state so hysteresis starts fresh.
  if(state.Target!=go){state.Target=go;state.Stopped=false;}
  // While moving, 35% of the speed toward the player is added as braking room. Example: 4 m/s
  // toward the player adds 1.4 m.
  float speed=state.Stopped?0f:.35f*Mathf.Max(0f,Vector3.Dot(bear.GetVelocity(),direction));
  clearance+=speed;
  // While stopped, the threshold cannot drop below the previously stored clearance.
  if(state.Stopped)clearance=Mathf.Max(clearance,state.Stop);
  state.Stopped=MovementMath.ShouldStop(state.Stopped,line.magnitude,clearance,Plugin.FollowResume.Value);
  if(state.Stopped){state.Stop=clearance;__instance.StopMoving();bear.SetRun(false);}
  else
  {
   // Runs only beyond max(10, clearance + 4). Example: clearance 3 runs past 10 m, and clearance
   // 7.5 runs past 11.5 m.
   state.Stop=clearance;bool run=line.magnitude>Mathf.Max(10f,clearance+4f);
   // Aims at a point short of the player by the clearance, on the line back toward the bear, not
   // at the player.
   Vector3 lead=player.transform.position-direction*clearance;
   Move(__instance,dt,lead,.3f,run);
  }
  // Once the preconditions pass, the original Follow never runs.
  return false;
 }
}
/// <summary>
/// Component on a follower that turns off physics collisions between its solid colliders and its
/// master's.
/// </summary>
sealed class FollowerContact:MonoBehaviour
{
 /// <summary>
 /// next is the unscaled time of the next check.
 /// </summary>
 Character animal;MonsterAI ai;ZNetView view;Player master;float next;
 /// <summary>
 /// Holds only pairs this component switched off. Pairs already ignored elsewhere are never
 /// recorded, so Restore leaves them alone.
 /// </summary>
 readonly List<(Collider,Collider)>owned=new();
 /// <summary>
 /// Adds or reuses the component and sets next to 0 so the next Update checks at once.
 /// </summary>
 internal static void Observe(MonsterAI ai,Character animal,ZNetView view)
 {
  if(!ai||!animal||animal.GetLevel()<3||!animal.IsTamed()||!view||!view.IsValid())return;
  var contact=ai.GetComponent<FollowerContact>();
  if(!contact)contact=ai.gameObject.AddComponent<FollowerContact>();
  contact.ai=ai;contact.animal=animal;contact.view=view;contact.next=0;
 }
 void Update()
 {
  // Checks every 0.35 s of unscaled time, so time scale does not change the rate.
  if(Time.unscaledTime<next)return;
  next=Time.unscaledTime+.35f;
  Player desired=null;
  if(animal&&ai&&view&&view.IsValid()&&animal.IsTamed()&&!animal.IsDead()&&animal.GetLevel()>=3)
  {
   var target=ai.GetFollowTarget();
   desired=target?target.GetComponent<Player>():null;
   var player=Player.m_localPlayer;
   // On a client that does not own the creature, the local player is taken as master when the ZDO
   // follow name equals their name.
   if(!desired&&!view.IsOwner()&&player&&view.GetZDO().GetString(ZDOVars.s_follow,"")==player.GetPlayerName())
    desired=player;
  }
  if(desired)
  {
   // Master is dropped if attached, dead or more than 20 m away (400 = 20²).
   if(desired.IsAttached()||desired.IsDead()||(desired.transform.position-animal.transform.position).sqrMagnitude>400f)
    desired=null;
  }
  // Re-enables the old master's pairs before switching.
  if(master!=desired){Restore();master=desired;}
  if(!desired)return;
  var animalBody=animal.GetComponent<Rigidbody>();
  var masterBody=desired.GetComponent<Rigidbody>();
  // Rescans every pass, so colliders enabled later are picked up. The Contains check keeps the
  // list free of duplicates.
  foreach(var a in BearFollow.BodyColliders(animal))foreach(var b in BearFollow.BodyColliders(desired))
   if(a&&b&&!a.isTrigger&&!b.isTrigger&&a.enabled&&b.enabled
    &&a.gameObject.activeInHierarchy&&b.gameObject.activeInHierarchy
    &&a.attachedRigidbody==animalBody&&b.attachedRigidbody==masterBody
    &&!Physics.GetIgnoreCollision(a,b))
   {Physics.IgnoreCollision(a,b,true);if(!owned.Contains((a,b)))owned.Add((a,b));}
 }
 /// <summary>
 /// Re-enables only recorded pairs whose colliders still exist, then forgets the list and the
 /// master.
 /// </summary>
 internal void Restore()
 {
  foreach(var pair in owned)if(pair.Item1&&pair.Item2)Physics.IgnoreCollision(pair.Item1,pair.Item2,false);
  owned.Clear();master=null;
 }
 /// <summary>
 /// Keeps ignored collisions from outliving the component.
 /// </summary>
 void OnDisable()=>Restore();
 void OnDestroy()=>Restore();
}
/// <summary>
/// A null target restores collisions, a player target starts observing, and other targets change
/// nothing.
/// </summary>
[HarmonyPatch(typeof(MonsterAI),nameof(MonsterAI.SetFollowTarget))]
static class ObserveLargeFollowOrder
{
 static void Postfix(MonsterAI __instance,GameObject go)
 {
  if(!go){__instance.GetComponent<FollowerContact>()?.Restore();return;}
  if(go.GetComponent<Player>())FollowerContact.Observe(__instance,__instance.GetComponent<Character>(),
   __instance.GetComponent<ZNetView>());
 }
}
/// <summary>
/// Covers clients that do not own the creature but whose name is stored as its follow target.
/// </summary>
[HarmonyPatch(typeof(Tameable),"TamingUpdate")]
static class ObserveReplicatedLargeFollower
{
 static void Postfix(Tameable __instance,Character ___m_character,MonsterAI ___m_monsterAI,ZNetView ___m_nview)
 {
  if(!___m_character||___m_character.GetLevel()<3||!___m_nview||!___m_nview.IsValid()||___m_nview.IsOwner()
   ||!Player.m_localPlayer)return;
  if(___m_nview.GetZDO().GetString(ZDOVars.s_follow,"")==Player.m_localPlayer.GetPlayerName())
   FollowerContact.Observe(___m_monsterAI,___m_character,___m_nview);
 }
}
[HarmonyPatch(typeof(Player),"AttachStart")]
static class ReleaseFollowContactBeforeMount
{
 /// <summary>
 /// Collisions are restored before the player attaches to a creature.
 /// </summary>
 static void Prefix(Transform attachPoint){if(attachPoint)attachPoint.GetComponentInParent<FollowerContact>()?.Restore();}
}
[HarmonyPatch(typeof(MonsterAI),"UpdateConsumeItem")]
static class BearFood
{
 /// <summary>
 /// Set only during a Bjorn's UpdateConsumeItem. Otherwise it holds the value from the enclosing
 /// call, usually null.
 /// </summary>
 [System.ThreadStatic]internal static MonsterAI Consumer;
 /// <summary>
 /// Non-fish items always qualify. A fish qualifies only when it was picked up and is out of water.
 /// Missing item data gives false.
 /// </summary>
 internal static bool GroundFood(ItemDrop item)
 {
  if(!item||item.m_itemData==null||item.m_itemData.m_shared==null)return false;
  var fish=item.GetComponent<Fish>();
  return !fish||(item.m_itemData.m_pickedUp&&fish.IsOutOfWater());
 }
 /// <summary>
 /// Runs after other prefixes.
 /// </summary>
 [HarmonyPriority(Priority.Last)]
 static void Prefix(MonsterAI __instance,out MonsterAI __state)
 {
  // The previous value goes to __state, and the finalizer restores it even if the method throws.
  __state=Consumer;Consumer=CreatureState.Is(__instance,"Bjorn")?__instance:null;
  if(!Consumer)return;
  var tame=__instance.GetComponent<Tameable>();
  if(tame)Policy.RefreshBear(tame);
  var target=Traverse.Create(__instance).Field<ItemDrop>("m_consumeTarget");
  // Drops a current consume target that is not ground food.
  if(target.Value&&!GroundFood(target.Value))target.Value=null;
 }
 [HarmonyFinalizer]
 static void Finalizer(MonsterAI __state)=>Consumer=__state;
}
[HarmonyPatch(typeof(MonsterAI),"FindClosestConsumableItem")]
static class BearFishSelection
{
 /// <summary>
 /// Item data in range that is not ground food. The CanConsume postfix rejects these while the
 /// search runs.
 /// </summary>
 [System.ThreadStatic]internal static HashSet<ItemDrop.ItemData>Excluded;
 /// <summary>
 /// These field refs check that the AI's cached components are the same ones found on its object.
 /// </summary>
 static readonly AccessTools.FieldRef<BaseAI,Character>Body
  =AccessTools.FieldRefAccess<BaseAI,Character>("m_character");
 static readonly AccessTools.FieldRef<BaseAI,ZNetView>View
  =AccessTools.FieldRefAccess<BaseAI,ZNetView>("m_nview");
 static readonly AccessTools.FieldRef<Character,ZNetView>BodyView
  =AccessTools.FieldRefAccess<Character,ZNetView>("m_nview");
 static readonly AccessTools.FieldRef<ItemDrop,ZNetView>ItemView
  =AccessTools.FieldRefAccess<ItemDrop,ZNetView>("m_nview");
 static readonly AccessTools.FieldRef<Fish,ZNetView>FishView
  =AccessTools.FieldRefAccess<Fish,ZNetView>("m_nview");
 static readonly System.Func<MonsterAI,ItemDrop.ItemData,bool>CanConsume
  =AccessTools.MethodDelegate<System.Func<MonsterAI,ItemDrop.ItemData,bool>>(
   AccessTools.Method(typeof(MonsterAI),"CanConsume"));
 static readonly System.Func<BaseAI,Vector3,bool>HavePath
  =AccessTools.MethodDelegate<System.Func<BaseAI,Vector3,bool>>(AccessTools.Method(typeof(BaseAI),
   "HavePath",new[]{typeof(Vector3)}));
 static void Prefix(MonsterAI __instance,float maxRange,out HashSet<ItemDrop.ItemData>__state)
 {
  __state=Excluded;
  if(!CreatureState.Is(__instance,"Bjorn"))return;
  Excluded=new();
  foreach(var collider in Physics.OverlapSphere(__instance.transform.position,maxRange,LayerMask.GetMask("item")))
  {
   var item=collider.attachedRigidbody?collider.attachedRigidbody.GetComponent<ItemDrop>():null;
   if(item&&!BearFood.GroundFood(item))Excluded.Add(item.m_itemData);
  }
 }
 [HarmonyFinalizer]
 static void Finalizer(HashSet<ItemDrop.ItemData>__state)=>Excluded=__state;
 /// <summary>
 /// Runs after the original search. It discards a non-ground result, then offers nearer ground
 /// fish.
 /// </summary>
 [HarmonyPostfix,HarmonyPriority(Priority.Last)]
 static void Postfix(MonsterAI __instance,float maxRange,ref ItemDrop __result)
 {
  if(!__instance||!CreatureState.Is(__instance,"Bjorn"))return;
  if(__result&&!BearFood.GroundFood(__result))__result=null;
  __result=SelectGroundFish(__instance,maxRange,__result);
 }
 /// <summary>
 /// Returns native whenever a guard fails. Otherwise it returns the nearest eligible fish closer
 /// than native. Example: native at 6 m and a valid fish at 4 m returns the fish, while a fish at 7
 /// m is skipped.
 /// </summary>
 internal static ItemDrop SelectGroundFish(MonsterAI ai,float maxRange,ItemDrop native)
 {
  if(!ai||!CreatureState.Is(ai,"Bjorn")||PlacementLifecycle.Ending||!Plugin.ConfigReady
   ||!ZNet.instance||!ZNetScene.instance||!Pathfinding.instance||!(maxRange>0f)||float.IsInfinity(maxRange))
   return native;
  var view=ai.GetComponent<ZNetView>();var body=ai.GetComponent<Character>();
  if(!view||!body||View.Invoke(ai)!=view||Body.Invoke(ai)!=body||BodyView.Invoke(body)!=view
   ||body.IsDead()||!view.IsValid()||!view.IsOwner()||ai.m_consumeItems==null||ai.m_consumeItems.Count==0)
   return native;
  // Any broken entry in the consume list leaves the result untouched.
  foreach(var food in ai.m_consumeItems)if(!food||food.m_itemData==null||food.m_itemData.m_shared==null)return native;

  var best=native;var bestDistance=best?Vector3.Distance(ai.transform.position,best.transform.position):float.PositiveInfinity;
  foreach(IMonoUpdater updater in Fish.Instances)
  {
   var fish=updater as Fish;
   if(!fish||!fish.isActiveAndEnabled)continue;
   var item=fish.GetComponent<ItemDrop>();
   if(!item||item.m_itemData==null||item.m_itemData.m_shared==null||item.m_itemData.m_stack<=0)continue;
   float distance=Vector3.Distance(ai.transform.position,item.transform.position);
   // Cheap distance and eligibility checks come before CanConsume and path tests. A tie with the
   // best distance keeps the earlier choice.
   if(distance>maxRange||distance>=bestDistance||!BearFood.GroundFood(item))continue;
   var itemView=item.GetComponent<ZNetView>();
   if(!itemView||ItemView.Invoke(item)!=itemView||FishView.Invoke(fish)!=itemView||!itemView.IsValid()
    ||!CanConsume.Invoke(ai,item.m_itemData)||!HavePath.Invoke(ai,item.transform.position))continue;
   best=item;bestDistance=distance;
  }
  return best;
 }
}
[HarmonyPatch(typeof(MonsterAI),"CanConsume")]
static class BearFishCandidate
{
 static void Postfix(MonsterAI __instance,ItemDrop.ItemData item,ref bool __result)
 {if(__result&&CreatureState.Is(__instance,"Bjorn")&&(BearFishSelection.Excluded?.Contains(item)?? false))__result=false;}
}
[HarmonyPatch(typeof(ItemDrop),nameof(ItemDrop.RemoveOne))]
static class BearMealAudit
{
 /// <summary>
 /// __state is -1 when no Bjorn is consuming. While one is, removal from non-ground items is
 /// refused with a false result.
 /// </summary>
 static bool Prefix(ItemDrop __instance,out int __state,ref bool __result)
 {
  __state=BearFood.Consumer?__instance.m_itemData.m_stack:-1;
  if(__state<0||BearFood.GroundFood(__instance))return true;
  __result=false;return false;
 }
 static void Postfix(ItemDrop __instance,int __state,bool __result)
 {
  // A stack of 1 counts as 0 afterwards. Example: 3 before and 2 after logs info, and any removal
  // other than 1 logs an error.
  if(__state<0||!__result)return;int after=__state==1?0:__instance.m_itemData.m_stack;
  string text="BJORN FOOD UNIT prefab="+Utils.GetPrefabName(__instance.gameObject)+
   " quality="+__instance.m_itemData.m_quality+" before="+__state+" after="+after+
   " removed="+(__state-after)+" nativeRemoveOne=true";
  if(__state-after!=1)Plugin.Error(text);else Plugin.Info(text);
 }
}
static class BearFoodDiagnostics
{
 /// <summary>
 /// Console command that only reads state and prints it.
 /// </summary>
 internal static void Register()=>new Terminal.ConsoleCommand("zf_bear_food",Texts.T(
  "État des repas et poissons proches des ours, en lecture seule.","Read-only bear meals and nearby fish status."),
  args=>{var player=Player.m_localPlayer;
   if(!player||!ZNet.instance||!ZNetScene.instance||PlacementLifecycle.Ending)return;
   // At most 3 Bjorn within 20 m of the local player.
   var bears=Character.GetAllCharacters().Where(c=>c&&CreatureState.Is(c,"Bjorn")
    &&Vector3.Distance(c.transform.position,player.transform.position)<=20).Take(3).ToArray();
   foreach(var bear in bears){
    var view=bear.GetComponent<ZNetView>();if(!view||!view.IsValid()||
     AccessTools.Field(typeof(Character),"m_nview").GetValue(bear)!=(object)view)continue;
    var ai=bear.GetComponent<MonsterAI>();var tame=bear.GetComponent<Tameable>();
    bool tameView=tame&&AccessTools.Field(typeof(Tameable),"m_nview").GetValue(tame)==(object)view;
    var targetCreature=ai?ai.GetTargetCreature():null;var staticTarget=ai?ai.GetStaticTarget():null;
    // foodGateBlocked is true when the AI is alerted and has either a target creature or a static
    // target.
    string text=$"BEAR FOOD name={bear.GetHoverName()} instance={bear.GetInstanceID()} zdo={view.GetZDO().m_uid} owner={view.GetZDO().GetOwner()} localOwner={view.IsOwner()} hungry={(tameView?tame.IsHungry().ToString():"unavailable")} alert={(ai?ai.IsAlerted().ToString():"unavailable")} foodGateBlocked={(ai&&ai.IsAlerted()&&(targetCreature||staticTarget))} range={ai?.m_consumeSearchRange} foods={Plugin.Meats.Value} tameSpeed={Plugin.AddedTameSpeed.Value}";
    args.Context.AddString(text);Plugin.Info(text);
    // Lists up to 12 active fish within 20 m of each bear.
    foreach(var fish in Fish.Instances.OfType<Fish>().Where(f=>f&&f.isActiveAndEnabled
     &&Vector3.Distance(f.transform.position,bear.transform.position)<=20).Take(12)){
     var item=fish.GetComponent<ItemDrop>();var itemView=fish.GetComponent<ZNetView>();
     if(!item||item.m_itemData==null||item.m_itemData.m_shared==null)continue;var data=item.m_itemData;
     string layers=string.Join(",",fish.GetComponentsInChildren<Collider>().Select(c=>LayerMask.LayerToName(c.gameObject.layer)).Distinct());
     text=$"BEAR FISH prefab={Utils.GetPrefabName(fish.gameObject)} distance={Vector3.Distance(fish.transform.position,bear.transform.position):F2} quality={data.m_quality} stack={data.m_stack} pickedUp={data.m_pickedUp} dry={fish.IsOutOfWater()} groundEligible={BearFood.GroundFood(item)} networkValid={itemView&&itemView.IsValid()} colliderLayers={layers}";
     args.Context.AddString(text);Plugin.Info(text);
    }
   }
   if(bears.Length==0)args.Context.AddString(Texts.T("Aucun Bjorn dans les 20 mètres.","No Bjorn within 20 metres."));});
}
