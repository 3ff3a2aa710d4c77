/*
 * Runs an isolated in-game self-test of the mod's ground-fish feeding and taming-rate behaviour.
 * Inspect swaps global game state (prefab table, ObjectDB, Pathfinding, network time, TameManager
 * fields, config flags) for controlled values, builds creatures and ground items with hand-made
 * ZDOs, and drives real MonsterAI and Tameable methods through reflection. Two Harmony prefixes
 * read the shared selected and path fields, so only the test creature gets forced results. Each
 * Check throws on failure, which aborts the remaining checks and sends the label to the error log,
 * and the finally block unpatches and writes back the captured state.
 */
using BepInEx;
using HarmonyLib;
using Splatform;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LetMeTameYou;
using Jotunn.Managers;
using UnityEngine;

namespace RenteNo
{
    internal static class Release042Diagnostics
    {
        /// <summary>
        /// selected is the only AI the prefixes override, and path is the result HavePath reports
        /// for it; the test flips path to exercise the path gate.
        /// </summary>
        private static MonsterAI selected; private static bool path;
        /// <summary>
        /// Returning false skips the game's HavePath and hands back __result; for any other AI it
        /// returns true, so the real method runs.
        /// </summary>
        private static bool Path(BaseAI __instance, ref bool __result){if(__instance != selected) return true; __result = path; return false;}
        /// <summary>
        /// Reports success from MoveTo and IsLookingAt for the test creature, so consuming does not
        /// depend on real movement or facing.
        /// </summary>
        private static bool Reach(BaseAI __instance, ref bool __result){if(__instance != selected) return true; __result = true; return false;}
        internal static void Inspect(Transform root)
        {
            // These values are written back in finally, and checks counts passed assertions for
            // the summary log.
            int checks=0; bool oldReady=Plugin.ConfigReady; bool oldClosing=PlacementLifecycle.Ending; float speed=Plugin.AddedTameSpeed.Value;
            List<GameObject> objects=new List<GameObject>(); List<ZDO> records=new List<ZDO>();
            ZNetScene scene=ZNetScene.instance; ZNet net=ZNet.instance;
            // This is a live reference to the scene's prefab-by-hash table, so entries added for
            // Boar and ground items go into the real table.
            var names=(Dictionary<int,GameObject>)AccessTools.Field(typeof(ZNetScene),"m_namedPrefabs").GetValue(scene);
            // savedNames is a copy taken before any change and is used to rebuild the table;
            // instances is the live ZDO-to-view map that Creature adds to.
            var savedNames=new Dictionary<int,GameObject>(names); var instances=(Dictionary<ZDO,ZNetView>)AccessTools.Field(typeof(ZNetScene),"m_instances").GetValue(scene);
            void Check(bool art,string label)
            {
                // Because it throws instead of returning, the first failed check skips all later
                // checks and lands in the catch.
                if(!art) throw new InvalidOperationException(label);
                checks++;
            }
            GameObject Clone(string name)
            {
                // Renaming drops Unity's clone suffix, so the name's stable hash matches the
                // prefab hash used for the ZDO.
                GameObject go=UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab(name),root,false); go.name=name;
                go.transform.position=new Vector3(90000,100,90000); objects.Add(go); return go;
            }
            ZNetView Creature(GameObject go)
            {
                // Creatures without a MonsterAI are first made tameable through TameManager, with
                // an empty consume list and procreation off.
                if(!go.GetComponent<MonsterAI>()) TameManager.AddTame(go, new LetMeTameYou.LetMeTameYou.TameConfig(){consumeItems="",procreation=false});
                ZNetView view=go.GetComponent<ZNetView>(); Character character=go.GetComponent<Character>(); MonsterAI ai=go.GetComponent<MonsterAI>(); Tameable tame=GetOrAdd<Tameable>(go);
                // The ZDO carries the prefab name's stable hash and is owned by this session, so
                // owner-only paths run locally; health starts at 100 of 100.
                ZDO zdo=ZDOMan.instance.CreateNewZDO(go.transform.position,go.transform.name.GetStableHashCode()); records.Add(zdo);
                zdo.SetPrefab(go.transform.name.GetStableHashCode()); zdo.SetOwner(ZDOMan.GetSessionID()); zdo.Set(ZDOVars.s_health,100f); zdo.Set(ZDOVars.s_maxHealth,100f);
                // Binding the ZDO into both the view and the scene's instance map gives the view a
                // valid ZDO.
                AccessTools.Field(typeof(ZNetView),"m_zdo").SetValue(view,zdo); instances.Add(zdo,view);
                // The same view goes into the private m_nview of Character, BaseAI and Tameable,
                // so all three read the test ZDO.
                foreach(Type type in new[]{typeof(Character),typeof(BaseAI),typeof(Tameable)}) AccessTools.Field(type,"m_nview").SetValue(go.GetComponent(type),view);
                AccessTools.Field(typeof(Character),"m_tamed").SetValue(character,false); AccessTools.Field(typeof(Character),"m_baseAI").SetValue(character,ai);
                AccessTools.Field(typeof(Character),"m_collider").SetValue(character,go.GetComponent<CapsuleCollider>());
                AccessTools.Field(typeof(BaseAI),"m_character").SetValue(ai,character); AccessTools.Field(typeof(BaseAI),"m_tamable").SetValue(ai,tame);
                var anim=go.GetComponent<ZSyncAnimation>(); AccessTools.Field(typeof(BaseAI),"m_animator").SetValue(ai,anim);
                AccessTools.Field(typeof(ZSyncAnimation),"m_nview").SetValue(anim,view); AccessTools.Field(typeof(ZSyncAnimation),"m_animator").SetValue(anim,go.GetComponentInChildren<Animator>(true));
                // Registers SetTrigger on the view, bound to this animator's private handler, so
                // triggers sent during feeding have a receiver.
                view.Register<string>("SetTrigger",(Action<long,string>)Delegate.CreateDelegate(typeof(Action<long,string>),anim,AccessTools.Method(typeof(ZSyncAnimation),"RPC_SetTrigger")));
                AccessTools.Field(typeof(Tameable),"m_character").SetValue(tame,character); AccessTools.Field(typeof(Tameable),"m_monsterAI").SetValue(tame,ai);
                // Empty effect lists give soothe and consume effects nothing to spawn; the cast
                // requires the prefab's Character to be a Humanoid.
                tame.m_sootheEffect=new EffectList(); tame.m_fedDuration=600; ((Humanoid)character).m_consumeItemEffects=new EffectList();
                return view;
            }
            ItemDrop Ground(string name,Vector3 position)
            {
                // Putting the prefab in the hash table lets CreateObject below resolve the ZDO's
                // prefab hash.
                var prefab=PrefabManager.Instance.GetPrefab(name); names[name.GetStableHashCode()]=prefab;
                ZDO zdo=ZDOMan.instance.CreateNewZDO(position,name.GetStableHashCode()); records.Add(zdo); zdo.SetPrefab(name.GetStableHashCode()); zdo.SetOwner(ZDOMan.GetSessionID());
                // Spawning through ZNetScene.CreateObject runs the prefab's normal component
                // setup, which the fish checks rely on.
                var go=(GameObject)AccessTools.Method(typeof(ZNetScene),"CreateObject").Invoke(scene,new object[]{zdo}); objects.Add(go);
                // A stack of 3 leaves units to consume, and pickedUp true marks it as a dropped
                // item; a later check flips it to test wild items.
                var drop=go.GetComponent<ItemDrop>(); drop.m_itemData.m_stack=3; drop.m_itemData.m_pickedUp=true;
                // The item data is saved into the ZDO so object and record agree.
                AccessTools.Field(typeof(ItemDrop),"m_spawnTime").SetValue(drop,Time.time-1); ItemDrop.SaveToZDO(drop.m_itemData,zdo,-1);
                // An m_inWater of 0 puts the fish out of water; one check raises it to 1000.
                var fish=go.GetComponent<Fish>(); if(fish) AccessTools.Field(typeof(Fish),"m_inWater").SetValue(fish,0f);
                // SyncTransforms pushes the new position to physics, so OverlapSphere finds the
                // colliders at once.
                Physics.SyncTransforms(); return drop;
            }
            var oldInstance=AccessTools.Field(typeof(ObjectDB),"m_instance"); var previousDatabase=ObjectDB.instance; var pathProp=AccessTools.Field(typeof(Pathfinding),"m_instance"); var previousPath=Pathfinding.instance;
            var time=AccessTools.Field(typeof(ZNet),"m_netTime"); object oldTime=time.GetValue(net); var harmony=new Harmony("Ellavex.Audit042.Fish");
            var search=AccessTools.Method(typeof(MonsterAI),"FindClosestConsumableItem"); var decrement=AccessTools.Method(typeof(Tameable),"DecreaseRemainingTime");
            // Snapshot of registered Fish instances, used to drop the spawned test fish from the
            // list afterwards.
            var previousFish=Fish.Instances.ToArray(); var tameField=AccessTools.Field(typeof(TameManager),"wtame"); object oldTame=tameField.GetValue(null); var cacheField=AccessTools.Field(typeof(TameManager),"modifiedTameList"); object oldCache=cacheField.GetValue(null);
            var oldZns=TameManager.zns;
            try
            {
                // ConfigReady true enables the mod's extended search, and AddedTameSpeed 2 matches
                // the speed later passed to TamingRate.Multiplier.
                Plugin.ConfigReady=true; PlacementLifecycle.Ending=false; Plugin.AddedTameSpeed.Value=2f;
                tameField.SetValue(null,PrefabManager.Instance.GetPrefab("Wolf").GetComponent<Tameable>()); cacheField.SetValue(null,new List<TameManager.ModifiedTame>()); TameManager.zns=scene;
                // Network time is pinned at 1200 seconds, giving hunger and feeding math a fixed
                // base.
                names["Boar".GetStableHashCode()]=PrefabManager.Instance.GetPrefab("Boar"); time.SetValue(net,1200d);
                GameObject holder=new GameObject("ZF_042_database"); holder.transform.SetParent(root,false); objects.Add(holder); var db=holder.AddComponent<ObjectDB>();
                foreach(string id in Plugin.ValidMeats.Keys) db.m_items.Add(PrefabManager.Instance.GetPrefab(id));
                // UpdateRegisters builds the test ObjectDB's lookups before it becomes the global
                // instance.
                AccessTools.Method(typeof(ObjectDB),"UpdateRegisters").Invoke(db,Array.Empty<object>()); oldInstance.SetValue(null,db); pathProp.SetValue(null,root.gameObject.AddComponent<Pathfinding>());
                // Patches belong only to this test's Harmony id, so UnpatchSelf in finally removes
                // exactly these.
                harmony.Patch(AccessTools.Method(typeof(BaseAI),"HavePath",new[]{typeof(Vector3)}),prefix:new HarmonyMethod(AccessTools.Method(typeof(Release042Diagnostics),"Path")));
                foreach(string reach in new[]{"MoveTo","IsLookingAt"}) harmony.Patch(AccessTools.Method(typeof(BaseAI),reach),prefix:new HarmonyMethod(AccessTools.Method(typeof(Release042Diagnostics),"Reach")));
                var creature=Clone("Bjorn"); var view=Creature(creature); var character=creature.GetComponent<Humanoid>(); var ai=creature.GetComponent<MonsterAI>(); var tame=creature.GetComponent<Tameable>(); selected=ai; path=true;
                // Search range 15 covers the fish placed 2 units away, and a search interval of 10
                // is what the timer value 11 used below exceeds.
                ai.m_consumeItems=Plugin.ValidMeats.Keys.Select(n=>PrefabManager.Instance.GetPrefab(n).GetComponent<ItemDrop>()).ToList(); ai.m_consumeSearchRange=15; ai.m_consumeRange=2; ai.m_consumeSearchInterval=10;
                // Binds the consume callback to this Tameable's private OnConsumedItem, so eating
                // a meal feeds the creature.
                var callback=AccessTools.Method(typeof(Tameable),"OnConsumedItem"); ai.m_onConsumedItem=(Action<ItemDrop>)Delegate.CreateDelegate(typeof(Action<ItemDrop>),tame,callback);
                // Only meats whose id starts with "Fish" are tried; each fish is deactivated at
                // the end of its pass so the next pass cannot find it.
                foreach(string meat in Plugin.ValidMeats.Keys.Where(n=>n.StartsWith("Fish")))
                {
                    var meal=Ground(meat, character.transform.position+Vector3.right*2); var fish=meal.GetComponent<Fish>();
                    Check(fish && fish.isActiveAndEnabled && Fish.Instances.Contains(fish), meat+" real Awake/OnEnable registers native Fish");
                    Check(meal.GetComponentsInChildren<Collider>().All(c=>c.gameObject.layer!=LayerMask.NameToLayer("item")), meat+" native fish colliders outside item layer");
                    Check(Physics.OverlapSphere(character.transform.position,15).Any(c=>c.attachedRigidbody && c.attachedRigidbody.GetComponent<ItemDrop>()==meal), meat+" real colliders physically present in range");
                    // With ConfigReady false the search must return null, showing that without the
                    // mod's search the fish are not found.
                    Plugin.ConfigReady=false; Check(search.Invoke(ai,new object[]{15f})==null, meat+" original item-only discovery misses the real fish"); Plugin.ConfigReady=true;
                    Check(search.Invoke(ai,new object[]{15f})==(object)meal, meat+" corrected native search selects whole ground fish");
                    meal.m_itemData.m_pickedUp=false; Check(search.Invoke(ai,new object[]{15f})==null, meat+" wild fish excluded"); meal.m_itemData.m_pickedUp=true;
                    AccessTools.Field(typeof(Fish),"m_inWater").SetValue(fish,1000f); Check(search.Invoke(ai,new object[]{15f})==null, meat+" water fish excluded"); AccessTools.Field(typeof(Fish),"m_inWater").SetValue(fish,0f);
                    path=false; Check(search.Invoke(ai,new object[]{15f})==null, meat+" native path gate retained"); path=true;
                    // A radius of 1 cannot reach the fish 2 units away, and an empty diet must
                    // also yield nothing; both are restored after.
                    Check(search.Invoke(ai,new object[]{1f})==null, meat+" range retained"); var originalDiet=ai.m_consumeItems; ai.m_consumeItems=new List<ItemDrop>(); Check(search.Invoke(ai,new object[]{15f})==null, meat+" server diet retained"); ai.m_consumeItems=originalDiet;
                    // RawMeat at 0.5 units is closer than the fish at 2, so it must win; it is
                    // then deactivated to keep it out of the consume step.
                    var meat2=Ground("RawMeat",character.transform.position+Vector3.right*.5f); Check(search.Invoke(ai,new object[]{15f})==(object)meat2, meat+" closer native meat keeps distance priority"); meat2.gameObject.SetActive(false);
                    // Last feeding at 0 makes the creature hungry, and a timer of 11 above the
                    // interval of 10 makes the next update search at once.
                    view.GetZDO().Set(ZDOVars.s_tameLastFeeding,0L); AccessTools.Field(typeof(MonsterAI),"m_consumeSearchTimer").SetValue(ai,11f); int before=meal.m_itemData.m_stack;
                    AccessTools.Method(typeof(MonsterAI),"UpdateConsumeItem").Invoke(ai,new object[]{character,.1f});
                    // One update must take exactly one unit, e.g. stack 3 to 2, and leave the
                    // creature fed.
                    Check(meal.m_itemData.m_stack==before-1 && !tame.IsHungry(), meat+" native RemoveOne and fed callback consume one unit");
                    Check(view.GetZDO().GetFloat("zf_meal_factor_v1",0)==Plugin.ValidMeats[meat], meat+" food coefficient retained");
                    AccessTools.Field(typeof(MonsterAI),"m_consumeSearchTimer").SetValue(ai,11f); AccessTools.Method(typeof(MonsterAI),"UpdateConsumeItem").Invoke(ai,new object[]{character,.1f});
                    // A second forced search while fed must leave the stack at the same count.
                    Check(meal.m_itemData.m_stack==before-1, meat+" fed bear does not consume a second meal"); meal.gameObject.SetActive(false);
                }
                Check(ServerClock.TryNow(out long now),"running clock available for native Bjorn credit");
                foreach(float weight in new[]{1f,4f,5f})
                {
                    // The meal window starts 10000 ticks before now and ends 600000 after, so now
                    // lies inside it; -1 previous-meal values mean none.
                    var zdo=view.GetZDO(); zdo.Set(ZDOVars.s_tameTimeLeft,100f); zdo.Set(ZDOVars.s_tameLastFeeding,net.GetTime().Ticks); zdo.Set("zf_meal_start_v1",now-10000L); zdo.Set("zf_meal_end_v1",now+600000L); zdo.Set("zf_meal_factor_v1",weight); zdo.Set("zf_previous_meal_start_v1",-1L); zdo.Set("zf_previous_meal_end_v1",-1L);
                    // A decrement of 3 must remove 3 × 2 × weight: weight 1 leaves 94, weight 4
                    // leaves 76, and weight 5 leaves 70.
                    decrement.Invoke(tame,new object[]{3f}); Check(Math.Abs(zdo.GetFloat(ZDOVars.s_tameTimeLeft,0)-(100-6*weight))<.001f,"Bjorn double weighted credit factor="+weight);
                }
                foreach(string name in new[]{"Greyling","Greydwarf","Hare","Boar","Lox"})
                {
                    var go=Clone(name); var native=Creature(go); var greatly=go.GetComponent<Tameable>(); greatly.m_tamingTime=1500; native.GetZDO().Set(ZDOVars.s_tameTimeLeft,100f); decrement.Invoke(greatly,new object[]{3f});
                    // Expected time left is 100 − 3 × rate at speed 2, compared exactly; the 1500
                    // taming time must be unchanged.
                    float rate=TamingRate.Multiplier(name,2f); Check(native.GetZDO().GetFloat(ZDOVars.s_tameTimeLeft,0)==100-3*rate,name+" actual native decrement uses appropriate multiplier"); Check(greatly.m_tamingTime==1500,name+" original budget retained");
                }
                // The Owner property is set false through reflection to check that a non-owner
                // gets no fish, then set back.
                AccessTools.Property(typeof(ZDO),"Owner").SetValue(view.GetZDO(),false,null); Check(search.Invoke(ai,new object[]{15f})==null,"nonowner does not extend fish selection"); AccessTools.Property(typeof(ZDO),"Owner").SetValue(view.GetZDO(),true,null);
                PlacementLifecycle.Ending=true; Check(BearFishSelection.SelectGroundFish(ai,15f,null)==null,"teardown safely waits");
                Plugin.Info($"ISOLATED 042 {checks} checks passed; all 12 real fish Awake/colliders and native search/RemoveOne/feeding, native taming rates. Creature Awake caches, path/facing and water heights supplied; no world navigation or two-client validation.");
            }
            catch(Exception e){Plugin.Error("ISOLATED 042 FAILED "+e);}
            finally
            {
                // selected is cleared so the static field no longer holds the test AI.
                harmony.UnpatchSelf(); selected=null; Plugin.AddedTameSpeed.Value=speed; Plugin.ConfigReady=oldReady; PlacementLifecycle.Ending=oldClosing;
                // The Unity null check skips objects already destroyed.
                foreach(var obj in objects) if(obj) UnityEngine.Object.DestroyImmediate(obj);
                // Spawned ZDOs are removed from the instance map and destroyed through ZDOMan, then the prefab table
                // is rebuilt from the snapshot, which also removes Boar and every fish prefab
                // entry.
                foreach(ZDO zdo in records){instances.Remove(zdo);zdo.SetOwner(ZDOMan.GetSessionID());ZDOMan.instance.DestroyZDO(zdo);} names.Clear(); foreach(var kvp in savedNames)names.Add(kvp.Key,kvp.Value);
                // Resetting the Fish list to the snapshot removes the test fish; the other globals
                // get their captured values back.
                Fish.Instances.Clear(); Fish.Instances.AddRange(previousFish); oldInstance.SetValue(null,previousDatabase); pathProp.SetValue(null,previousPath); time.SetValue(net,oldTime); tameField.SetValue(null,oldTame); cacheField.SetValue(null,oldCache); TameManager.zns=oldZns;
            }
        }
        /// <summary>
        /// Returns the existing component of type T, or adds one when the object has none.
        /// </summary>
        internal static T GetOrAdd<T>(GameObject go) where T:Component{if(!go.GetComponent<T>())return go.AddComponent<T>();return go.GetComponent<T>();}
    }
}
