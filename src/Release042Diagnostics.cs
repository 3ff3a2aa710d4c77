/*
 * Exercises the game's own fish feeding and taming-time code inside one method and raises on the
 * first expectation that fails. It saves global state first: config flags, ObjectDB, Pathfinding,
 * the network clock, the tame provider's fields, the prefab table and the Fish registry. It then
 * installs a small ObjectDB of meat prefabs and a fixed clock, and patches BaseAI path and facing
 * calls through Harmony so that only the selected creature's answers are forced. Local helpers
 * build creatures with hand-made ZDOs and wired private fields, and spawn ground items through
 * ZNetScene. The catch logs the failure, and the finally block restores everything.
 */
using HarmonyLib;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace RenteNo
{
    internal static class Release042Diagnostics
    {
        /// <summary>
        /// The Harmony prefixes read these fields: selected is the creature whose answers are
        /// forced, and path is what HavePath returns for it.
        /// </summary>
        private static MonsterAI selected; private static bool path;
        /// <summary>
        /// Prefix for HavePath. Returning true runs the original method for every other AI; for the
        /// selected one it writes path into the result and skips the original.
        /// </summary>
        private static bool Path(BaseAI __instance,ref bool __result){if(__instance!=selected)return true;__result=path;return false;}
        /// <summary>
        /// Prefix for MoveTo and IsLookingAt. It reports true for the selected creature without
        /// running the original.
        /// </summary>
        private static bool Reach(BaseAI __instance,ref bool __result){if(__instance!=selected)return true;__result=true;return false;}
        internal static void Inspect(Transform root)
        {
            // checks counts passed expectations for the final log. The old values are kept so the
            // finally block can put them back.
            int checks=0; bool oldReady=Plugin.ConfigReady;bool oldEnding=PlacementLifecycle.Ending;float oldSpeed=Plugin.AddedTameSpeed.Value;
            List<GameObject>objects=new List<GameObject>();List<ZDO>records=new List<ZDO>();
            ZNetScene scene=ZNetScene.instance;ZNet net=ZNet.instance;
            // names is the scene's live prefab dictionary, taken by reference, so Ground and the
            // Boar entry change it directly. originalNames is the copy used to rebuild it.
            var names=(Dictionary<int,GameObject>)AccessTools.Field(typeof(ZNetScene),"m_namedPrefabs").GetValue(scene);
            Dictionary<int,GameObject>originalNames=new Dictionary<int,GameObject>(names);
            // This is the live map from ZDO to view. Creature adds to it, and the finally block
            // removes every recorded ZDO from it.
            var instances=(Dictionary<ZDO,ZNetView>)AccessTools.Field(typeof(ZNetScene),"m_instances").GetValue(scene);
            // Any false result throws with its label, which skips all later steps and reaches the
            // catch.
            void Check(bool ok,string label){if(!ok)throw new InvalidOperationException(label);checks++;}
            // The name is reset to the bare prefab name so its stable hash matches the prefab. The
            // object sits far out at 90000,100,90000.
            GameObject Clone(string name)
            {var o=UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab(name),root,false);o.name=name;o.transform.position=new Vector3(90000,100,90000);objects.Add(o);return o;}
            ZNetView Creature(GameObject o)
            {
                // A prefab with no MonsterAI is first passed to ProviderProbe.AddTame with an
                // empty consumeItems and procreation off.
                if(o.GetComponent<MonsterAI>()==null)ProviderProbe.AddTame(o,new TameRule{consumeItems="",procreation=false});
                var nv=o.GetComponent<ZNetView>();var ch=o.GetComponent<Character>();var ai=o.GetComponent<MonsterAI>();var tm=GetOrAddComponent<Tameable>(o);
                // Every hand-made ZDO is recorded so the finally block can remove and destroy it.
                ZDO z=ZDOMan.instance.CreateNewZDO(o.transform.position,StringExtensionMethods.GetStableHashCode(o.name));records.Add(z);
                // The owner is set to the local session so ownership checks on this ZDO pass.
                // Health and max health both start at 100.
                z.SetPrefab(StringExtensionMethods.GetStableHashCode(o.name));z.SetOwner(ZDOMan.GetSessionID());z.Set(ZDOVars.s_health,100f);z.Set(ZDOVars.s_maxHealth,100f);
                // The view gets its ZDO by reflection and is registered, so the scene can find the
                // view from its ZDO.
                AccessTools.Field(typeof(ZNetView),"m_zdo").SetValue(nv,z);instances.Add(z,nv);
                // Character, BaseAI and Tameable each get the same view in their m_nview field.
                foreach(Type t in new[]{typeof(Character),typeof(BaseAI),typeof(Tameable)})AccessTools.Field(t,"m_nview").SetValue(o.GetComponent(t),nv);
                AccessTools.Field(typeof(Character),"m_tamed").SetValue(ch,false);AccessTools.Field(typeof(Character),"m_baseAI").SetValue(ch,ai);
                AccessTools.Field(typeof(Character),"m_collider").SetValue(ch,o.GetComponent<CapsuleCollider>());
                AccessTools.Field(typeof(BaseAI),"m_character").SetValue(ai,ch);AccessTools.Field(typeof(BaseAI),"m_tamable").SetValue(ai,tm);
                var anim=o.GetComponent<ZSyncAnimation>();AccessTools.Field(typeof(BaseAI),"m_animator").SetValue(ai,anim);AccessTools.Field(typeof(ZSyncAnimation),"m_nview").SetValue(anim,nv);AccessTools.Field(typeof(ZSyncAnimation),"m_animator").SetValue(anim,o.GetComponentInChildren<Animator>(true));
                // Binds the view's SetTrigger RPC to the animator's RPC_SetTrigger, so trigger
                // calls sent through this view reach it.
                nv.Register<string>("SetTrigger",(Action<long,string>)Delegate.CreateDelegate(typeof(Action<long,string>),anim,AccessTools.Method(typeof(ZSyncAnimation),"RPC_SetTrigger")));
                AccessTools.Field(typeof(Tameable),"m_character").SetValue(tm,ch);AccessTools.Field(typeof(Tameable),"m_monsterAI").SetValue(tm,ai);
                // Empty effect lists give soothing and eating no effects to create. Fed duration
                // is 600.
                tm.m_sootheEffect=new EffectList();tm.m_fedDuration=600;((Humanoid)ch).m_consumeItemEffects=new EffectList();return nv;
            }
            // Ground registers the prefab hash first, because CreateObject resolves the prefab
            // from names. The item then goes through the scene's own creation path with a stack of
            // 3, marked as picked up, and a spawn time one second back. Fish are marked out of
            // water, and SyncTransforms lets overlap queries see the new colliders at once.
            ItemDrop Ground(string name,Vector3 point)
            {
                GameObject prefab=PrefabManager.Instance.GetPrefab(name);names[StringExtensionMethods.GetStableHashCode(name)]=prefab;
                ZDO z=ZDOMan.instance.CreateNewZDO(point,StringExtensionMethods.GetStableHashCode(name));records.Add(z);
                z.SetPrefab(StringExtensionMethods.GetStableHashCode(name));z.SetOwner(ZDOMan.GetSessionID());
                GameObject o=(GameObject)AccessTools.Method(typeof(ZNetScene),"CreateObject").Invoke(scene,new object[]{z});objects.Add(o);
                ItemDrop d=o.GetComponent<ItemDrop>();d.m_itemData.m_stack=3;d.m_itemData.m_pickedUp=true;
                AccessTools.Field(typeof(ItemDrop),"m_spawnTime").SetValue(d,Time.time-1);ItemDrop.SaveToZDO(d.m_itemData,z,-1);
                Fish f=o.GetComponent<Fish>();if(f!=null)AccessTools.Field(typeof(Fish),"m_inWater").SetValue(f,0f);
                Physics.SyncTransforms();return d;
            }
            var obdb=AccessTools.Field(typeof(ObjectDB),"m_instance");ObjectDB oldDb=ObjectDB.instance;
            var pathField=AccessTools.Field(typeof(Pathfinding),"m_instance");Pathfinding oldPath=Pathfinding.instance;
            var clockField=AccessTools.Field(typeof(ZNet),"m_netTime");object oldClock=clockField.GetValue(net);
            // UnpatchSelf in the finally block removes only the patches registered under this id.
            Harmony h=new Harmony("Ellavex.Audit042.Fish");
            var ffci=AccessTools.Method(typeof(MonsterAI),"FindClosestConsumableItem");
            var dec=AccessTools.Method(typeof(Tameable),"DecreaseRemainingTime");
            // Snapshot of the registered fish. Fish spawned here add themselves to the list, so
            // the finally block restores it from this array.
            var fish=Fish.Instances.ToArray();
            var wtame=AccessTools.Field(Providers.TameManager,"wtame");object oldWild=wtame.GetValue(null);
            var modified=AccessTools.Field(Providers.TameManager,"modifiedTameList");object oldList=modified.GetValue(null);
            ZNetScene oldSafeScene=ProviderProbe.zns;
            try
            {
                // AddedTameSpeed 2 is the same speed later passed to TamingRate.Multiplier.
                Plugin.ConfigReady=true;PlacementLifecycle.Ending=false;Plugin.AddedTameSpeed.Value=2f;
                wtame.SetValue(null,PrefabManager.Instance.GetPrefab("Wolf").GetComponent<Tameable>());
                // The modified tame list becomes a fresh, empty instance of its own field type.
                modified.SetValue(null,Activator.CreateInstance(AccessTools.Field(Providers.TameManager,"modifiedTameList").FieldType));
                ProviderProbe.zns=scene;names[StringExtensionMethods.GetStableHashCode("Boar")]=PrefabManager.Instance.GetPrefab("Boar");
                // The network time is fixed at 1200 seconds, so net.GetTime() stays constant for
                // the feeding timestamps.
                clockField.SetValue(net,1200d);
                GameObject dbGo=new GameObject("ZF_042_database");dbGo.transform.SetParent(root,false);objects.Add(dbGo);
                ObjectDB db=dbGo.AddComponent<ObjectDB>();
                // The database holds only the ValidMeats prefabs. UpdateRegisters builds its
                // lookups before it is installed as the instance.
                foreach(string name in Plugin.ValidMeats.Keys)db.m_items.Add(PrefabManager.Instance.GetPrefab(name));
                AccessTools.Method(typeof(ObjectDB),"UpdateRegisters").Invoke(db,Array.Empty<object>());
                obdb.SetValue(null,db);pathField.SetValue(null,root.gameObject.AddComponent<Pathfinding>());
                // The Vector3 overload of HavePath is the one patched.
                h.Patch(AccessTools.Method(typeof(BaseAI),"HavePath",new[]{typeof(Vector3)}),new HarmonyMethod(AccessTools.Method(typeof(Release042Diagnostics),"Path")));
                foreach(string name in new[]{"MoveTo","IsLookingAt"})h.Patch(AccessTools.Method(typeof(BaseAI),name),new HarmonyMethod(AccessTools.Method(typeof(Release042Diagnostics),"Reach")));
                GameObject bGo=Clone("Bjorn");ZNetView bv=Creature(bGo);Humanoid bh=bGo.GetComponent<Humanoid>();MonsterAI ba=bGo.GetComponent<MonsterAI>();Tameable bt=bGo.GetComponent<Tameable>();
                selected=ba;path=true;ba.m_consumeItems=Plugin.ValidMeats.Keys.Select(n=>PrefabManager.Instance.GetPrefab(n).GetComponent<ItemDrop>()).ToList();
                // Search range 15, eat range 2, search interval 10. The search timer is set to 11
                // before each UpdateConsumeItem call, which is above this interval.
                ba.m_consumeSearchRange=15;ba.m_consumeRange=2;ba.m_consumeSearchInterval=10;
                // Eating is routed to Tameable.OnConsumedItem, so a consumed item feeds the tame
                // component.
                var consume=AccessTools.Method(typeof(Tameable),"OnConsumedItem");ba.m_onConsumedItem=(Action<ItemDrop>)Delegate.CreateDelegate(typeof(Action<ItemDrop>),bt,consume);
                foreach(string fishName in Plugin.ValidMeats.Keys.Where(n=>n.StartsWith("Fish")))
                {
                    // The fish lies 2 units from the bear, inside both the search range and the
                    // eat range.
                    ItemDrop meal=Ground(fishName,bh.transform.position+Vector3.right*2);
                    Fish part=meal.GetComponent<Fish>();
                    Check(part!=null&&part.isActiveAndEnabled&&Fish.Instances.Contains(part),fishName+" real Awake/OnEnable registers native Fish");
                    Check(meal.GetComponentsInChildren<Collider>().All(c=>c.gameObject.layer!=LayerMask.NameToLayer("item")),fishName+" native fish colliders outside item layer");
                    Check(Physics.OverlapSphere(bh.transform.position,15).Any(c=>c.attachedRigidbody&&c.attachedRigidbody.GetComponent<ItemDrop>()==meal),fishName+" real colliders physically present in range");
                    // With ConfigReady off the search must miss the fish; with it on, the same
                    // call must return it.
                    Plugin.ConfigReady=false;
                    Check(ffci.Invoke(ba,new object[]{15f})==null,fishName+" original item-only discovery misses the real fish");
                    Plugin.ConfigReady=true;
                    Check(ffci.Invoke(ba,new object[]{15f})==meal,fishName+" corrected native search selects whole ground fish");
                    meal.m_itemData.m_pickedUp=false;Check(ffci.Invoke(ba,new object[]{15f})==null,fishName+" wild fish excluded");
                    meal.m_itemData.m_pickedUp=true;
                    // m_inWater 1000 marks the fish as in water, and it must be skipped. Resetting
                    // it to 0 restores eligibility.
                    AccessTools.Field(typeof(Fish),"m_inWater").SetValue(part,1000f);Check(ffci.Invoke(ba,new object[]{15f})==null,fishName+" water fish excluded");
                    AccessTools.Field(typeof(Fish),"m_inWater").SetValue(part,0f);path=false;
                    Check(ffci.Invoke(ba,new object[]{15f})==null,fishName+" native path gate retained");
                    // A range of 1 leaves the fish at distance 2 out of reach.
                    path=true;Check(ffci.Invoke(ba,new object[]{1f})==null,fishName+" range retained");
                    var oldItems=ba.m_consumeItems;ba.m_consumeItems=new List<ItemDrop>();
                    Check(ffci.Invoke(ba,new object[]{15f})==null,fishName+" server diet retained");
                    ba.m_consumeItems=oldItems;
                    // Raw meat at 0.5 is nearer than the fish at 2, so it must win. It is then
                    // deactivated so later searches see only the fish.
                    ItemDrop closerMeat=Ground("RawMeat",bh.transform.position+Vector3.right*.5f);
                    Check(ffci.Invoke(ba,new object[]{15f})==closerMeat,fishName+" closer native meat keeps distance priority");closerMeat.gameObject.SetActive(false);
                    // A last-feeding time of 0 makes the bear hungry before the eating step.
                    bv.GetZDO().Set(ZDOVars.s_tameLastFeeding,0L);
                    AccessTools.Field(typeof(MonsterAI),"m_consumeSearchTimer").SetValue(ba,11f);
                    int before=meal.m_itemData.m_stack;
                    AccessTools.Method(typeof(MonsterAI),"UpdateConsumeItem").Invoke(ba,new object[]{bh,.1f});
                    // Each meal starts at 3, so one eat leaves 2 and the bear must no longer be
                    // hungry.
                    Check(meal.m_itemData.m_stack==before-1&&!bt.IsHungry(),fishName+" native RemoveOne and fed callback consume one unit");
                    // The stored meal factor must equal the ValidMeats entry exactly.
                    Check(bv.GetZDO().GetFloat("zf_meal_factor_v1",0)==Plugin.ValidMeats[fishName],fishName+" food coefficient retained");
                    AccessTools.Field(typeof(MonsterAI),"m_consumeSearchTimer").SetValue(ba,11f);
                    AccessTools.Method(typeof(MonsterAI),"UpdateConsumeItem").Invoke(ba,new object[]{bh,.1f});
                    // The bear is now fed, so a second eating step must leave the stack at
                    // before-1.
                    Check(meal.m_itemData.m_stack==before-1,fishName+" fed bear does not consume a second meal");
                    meal.gameObject.SetActive(false);
                }
                Check(ServerClock.TryNow(out long serverNow),"running clock available for native Bjorn credit");
                foreach(float factor in new[]{1f,4f,5f})
                {
                    // Each factor gets a meal window around the server time, no previous meal, and
                    // 100 tame time left.
                    ZDO z=bv.GetZDO();z.Set(ZDOVars.s_tameTimeLeft,100f);z.Set(ZDOVars.s_tameLastFeeding,net.GetTime().Ticks);
                    z.Set("zf_meal_start_v1",serverNow-10000);z.Set("zf_meal_end_v1",serverNow+600000);z.Set("zf_meal_factor_v1",factor);
                    z.Set("zf_previous_meal_start_v1",-1L);z.Set("zf_previous_meal_end_v1",-1L);
                    dec.Invoke(bt,new object[]{3f});
                    // After DecreaseRemainingTime(3) the remaining time must be 100-6*factor. For
                    // example, factor 4 leaves 76 and factor 5 leaves 70, within 0.001.
                    Check(Math.Abs(z.GetFloat(ZDOVars.s_tameTimeLeft,0)-(100-6*factor))<.001f,"Bjorn double weighted credit factor="+factor);
                }
                foreach(string wild in new[]{"Greyling","Greydwarf","Hare","Boar","Lox"})
                {
                    // These creatures have no meal record, so only the speed multiplier applies.
                    GameObject go=Clone(wild);ZNetView nv=Creature(go);Tameable tame=go.GetComponent<Tameable>();
                    tame.m_tamingTime=1500;nv.GetZDO().Set(ZDOVars.s_tameTimeLeft,100f);
                    dec.Invoke(tame,new object[]{3f});
                    float expected=TamingRate.Multiplier(wild,2);
                    // The comparison is exact. A multiplier of 1.5 would need 100-4.5, which is
                    // 95.5.
                    Check(nv.GetZDO().GetFloat(ZDOVars.s_tameTimeLeft,0)==100-3*expected,wild+" actual native decrement uses appropriate multiplier");
                    // The prefab budget of 1500 must come through the decrement unchanged.
                    Check(tame.m_tamingTime==1500,wild+" original budget retained");
                }
                // Ownership of the bear's ZDO is cleared for one search, then set back.
                AccessTools.Property(typeof(ZDO),"Owner").SetValue(bv.GetZDO(),false,null);
                Check(ffci.Invoke(ba,new object[]{15f})==null,"nonowner does not extend fish selection");
                AccessTools.Property(typeof(ZDO),"Owner").SetValue(bv.GetZDO(),true,null);
                // With Ending set, SelectGroundFish must return null even when passed null.
                PlacementLifecycle.Ending=true;
                Check(BearFishSelection.SelectGroundFish(ba,15,null)==null,"teardown safely waits");
                Plugin.Info(string.Format("ISOLATED 042 {0} checks passed; all 12 real fish Awake/colliders and native search/RemoveOne/feeding, native taming rates. Creature Awake caches, path/facing and water heights supplied; no world navigation or two-client validation.",checks));
            }
            catch(Exception failure){Plugin.Error("ISOLATED 042 FAILED "+failure);}
            finally
            {
                // Unpatching comes first and selected is cleared, so the prefixes stop forcing
                // results before state is restored.
                h.UnpatchSelf();selected=null;Plugin.AddedTameSpeed.Value=oldSpeed;Plugin.ConfigReady=oldReady;PlacementLifecycle.Ending=oldEnding;
                // Every created object is destroyed, including the database object and the spawned
                // items.
                foreach(GameObject o in objects)if(o!=null)UnityEngine.Object.DestroyImmediate(o);
                // Each recorded ZDO is removed from the scene map and then destroyed.
                foreach(ZDO z in records){instances.Remove(z);ZDOMan.instance.DestroyZDO(z);}
                // The dictionary is refilled in place, not replaced, so the scene keeps its own
                // object and loses the entries added here.
                names.Clear();foreach(var pair in originalNames)names.Add(pair.Key,pair.Value);
                Fish.Instances.Clear();Fish.Instances.AddRange(fish);obdb.SetValue(null,oldDb);pathField.SetValue(null,oldPath);
                clockField.SetValue(net,oldClock);wtame.SetValue(null,oldWild);modified.SetValue(null,oldList);ProviderProbe.zns=oldSafeScene;
            }
        }
        /// <summary>
        /// Returns the existing component of type T, or adds one when none is present.
        /// </summary>
        internal static T GetOrAddComponent<T>(GameObject go)where T:Component=>go.GetComponent<T>()!=null?go.GetComponent<T>():go.AddComponent<T>();
    }
}
