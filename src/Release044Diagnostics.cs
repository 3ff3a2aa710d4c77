/*
 * Runs an isolated check of the offline-guard behaviour for tamed mounts. It builds throwaway
 * players, a hostile and several tamed species under a given root, then asserts guard, follow,
 * patrol and threat outcomes through BearDefense, MountGuardOrders and the game's own AI and
 * Tameable methods. Harmony prefixes defined here take over sensing, attack choice, movement and
 * attack execution for the one MonsterAI held in `selected`, so native UpdateAI can run without a
 * loaded world. Inspect snapshots the global character, player and roster lists, the zone system
 * instance and two plugin flags, changes them for the run, and restores them in its finally block.
 * Each passing check increments a counter; the first failing check throws and ends the run with an
 * error log.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;

namespace RenteNo;

internal static class Release044Diagnostics
{
    /// <summary>
    /// The only AI the prefixes act on; any other instance falls through to the original method. It
    /// is set per species and cleared to null at the end of each pass and in finally.
    /// </summary>
    private static MonsterAI selected;

    /// <summary>
    /// Cloned from the species' first default item and handed back by Select as the chosen attack.
    /// Its last attack time is set 100 seconds in the past so no recent use is recorded.
    /// </summary>
    private static ItemDrop.ItemData weapon;

    /// <summary>
    /// Counts intercepted MoveTo calls. This and attacks are zeroed before the UpdateAI check,
    /// which needs their sum above zero.
    /// </summary>
    private static int moves;

    private static int attacks;

    /// <summary>
    /// Last point passed to the intercepted MoveTo, compared with the attacker's position to show
    /// movement heads for the attacker.
    /// </summary>
    private static Vector3 destination;

    /// <summary>
    /// Prefix for CanSenseTarget, CanHearTarget and CanSeeTarget. For the selected AI it forces a
    /// true result and returns false, so Harmony skips the original; for any other AI it returns
    /// true and the original runs.
    /// </summary>
    private static bool Sense(BaseAI __instance, ref bool __result)
    {
        if (__instance != selected) return true;
        __result = true;
        return false;
    }

    /// <summary>
    /// Same pattern as Sense, but it substitutes the prepared weapon as the best attack.
    /// </summary>
    private static bool Select(MonsterAI __instance, ref ItemDrop.ItemData __result)
    {
        if (__instance != selected) return true;
        __result = weapon;
        return false;
    }

    /// <summary>
    /// Records the call and target point, then reports false (not arrived) and skips real movement,
    /// so the creature's position stays where the test put it.
    /// </summary>
    private static bool Move(BaseAI __instance, Vector3 point, ref bool __result)
    {
        if (__instance != selected) return true;
        moves++;
        destination = point;
        __result = false;
        return false;
    }

    /// <summary>
    /// Counts the attack and skips the native DoAttack, so no animation or damage runs.
    /// </summary>
    private static bool Attack(MonsterAI __instance)
    {
        if (__instance != selected) return true;
        attacks++;
        return false;
    }

    /// <summary>
    /// All created objects are parented to root. The whole scenario is repeated for each species,
    /// sharing the same master, ally, unrelated player and hostile.
    /// </summary>
    internal static void Inspect(Transform root)
    {
        // Exercise the exact native RPC registration path with an encoded ally
        // victim/attacker report. Gameplay code still decides after type,
        // owner, native faction/hit-area and state validation.
        static void Notify(BearDefense up, Character victim, Character attacker, long sender)
        {
            // The report carries the victim ZDOID first and the attacker second.
            ZPackage report=new();report.Write(victim.GetZDOID());report.Write(attacker.GetZDOID());
            // Delivered straight into the view's routed-RPC dispatch with a chosen sender peer ID,
            // so tests can send from the victim's real owner or from a mismatched peer.
            up.GetComponent<ZNetView>().HandleRoutedRPC(new ZRoutedRpc.RoutedRPCData{m_senderPeerID=sender,m_methodHash=StringExtensionMethods.GetStableHashCode("ZF_BearThreat_v1"),m_parameters=new(report.GetArray())});
        }
        // checks counts passed Ok calls; config and end keep the flags' prior values for
        // restoration in finally.
        int checks=0;bool config=Plugin.ConfigReady,end=PlacementLifecycle.Ending;
        List<GameObject>objects=new();List<ZDO>records=new();
        // The arrays snapshot current contents. The lists themselves are cleared and edited during
        // the run and refilled from these arrays in finally.
        List<Character>chars=global::Character.GetAllCharacters();Character[]charState=chars.ToArray();
        List<Player>players=Player.GetAllPlayers();Player[]playerState=players.ToArray();
        List<ZNet.PlayerInfo>roster=ZNet.instance.GetPlayerList();ZNet.PlayerInfo[]rosterState=roster.ToArray();
        // The scene's private ZDO-to-view map, read by reflection. Create registers views here,
        // and later steps remove and re-add entries to make objects look unloaded or rebound.
        ZNetScene scene=ZNetScene.instance;var instances=(Dictionary<ZDO,ZNetView>)AccessTools.Field(typeof(ZNetScene),"m_instances").GetValue(scene);
        // The static ZoneSystem instance is replaced by one on a throwaway object for the run and
        // set back to the saved instance in finally.
        var zoneInstance=AccessTools.Field(typeof(ZoneSystem),"s_instance");var zone=ZoneSystem.instance;
        // Every patch goes through this Harmony instance, so UnpatchSelf in finally removes just
        // these prefixes.
        var guardHarmony=new Harmony("Ellavex.Audit044.OfflineGuard");
        // moveField is MonsterAI's target-creature field. It sets whom the hostile is targeting
        // and clears the tamed AI's target between checks. alert is BaseAI's alerted flag.
        var moveField=AccessTools.Field(typeof(MonsterAI),"m_targetCreature");var alert=AccessTools.Field(typeof(BaseAI),"m_alerted");
        try
        {
            // ConfigReady true and Ending false let Prepare act. Emptying the lists leaves only
            // the actors this run adds visible to game code.
            Plugin.ConfigReady=true;PlacementLifecycle.Ending=false;chars.Clear();players.Clear();roster.Clear();
            var zoneObject=new GameObject("ZF_044_zone");zoneObject.transform.SetParent(root,false);objects.Add(zoneObject);zoneInstance.SetValue(null,zoneObject.AddComponent<ZoneSystem>());
            // The Sense prefix is attached to each of the three overloads that take a Character.
            foreach(var name in new[]{"CanSenseTarget","CanHearTarget","CanSeeTarget"})
                guardHarmony.Patch(AccessTools.Method(typeof(BaseAI),name,new[]{typeof(Character)}),prefix:new HarmonyMethod(AccessTools.Method(typeof(Release044Diagnostics),nameof(Sense))));
            guardHarmony.Patch(AccessTools.Method(typeof(MonsterAI),nameof(MonsterAI.SelectBestAttack)),prefix:new HarmonyMethod(AccessTools.Method(typeof(Release044Diagnostics),nameof(Select))));
            guardHarmony.Patch(AccessTools.Method(typeof(BaseAI),nameof(BaseAI.MoveTo)),prefix:new HarmonyMethod(AccessTools.Method(typeof(Release044Diagnostics),nameof(Move))));
            guardHarmony.Patch(AccessTools.Method(typeof(MonsterAI),"DoAttack"),prefix:new HarmonyMethod(AccessTools.Method(typeof(Release044Diagnostics),nameof(Attack))));
            // Base point for every tamed animal. The master is 3 m east, the ally 2 m, the
            // unrelated player 5 m and the hostile 8 m, so the ally is the nearest player.
            var position=new Vector3(1000f,100f,1000f);
            Player master=(Player)Create("Player",false,position+Vector3.right*3,null);
            master.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_playerName,"Torvin");
            Player ally=(Player)Create("Player",false,position+Vector3.right*2,null);
            ally.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_playerName,"Sigrun");
            // The hostile whose current target and alert state the later checks change.
            Character attacker=Create("Neck",false,position+Vector3.right*8,null);MonsterAI threatAI=attacker.GetComponent<MonsterAI>();
            var masterInfo=new ZNet.PlayerInfo{m_name="Torvin",m_characterID=master.GetZDOID()};
            var allyInfo=new ZNet.PlayerInfo{m_name="Sigrun",m_characterID=ally.GetZDOID()};
            // With the master and ally in the roster, the master counts as connected until its
            // entry is removed.
            roster.Add(masterInfo);roster.Add(allyInfo);
            // A far unrelated player is also online. The ally is closest, so it
            // chooses the nearest player independently rather than a lucky index.
            Player other=(Player)Create("Player",false,position+Vector3.right*5,null);
            other.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_playerName,"Other");
            var otherInfo=new ZNet.PlayerInfo{m_name="Other",m_characterID=other.GetZDOID()};roster.Add(otherInfo);
            // Each species runs every check below on a freshly created tamed actor at the base
            // point.
            foreach(var species in new[]{"Bjorn","Lox","Asksvin","Moose"}) {
Character bear=Create(species,true,position,null);MonsterAI ai=bear.GetComponent<MonsterAI>();ZNetView view=bear.GetComponent<ZNetView>();ZDO zdo=view.GetZDO();var tameable=bear.GetComponent<Tameable>();
// Pointing selected at this AI arms the prefixes for it.
selected=ai;MountCapabilities.EnableCommands(bear);Ok(tameable.m_commandable,species+" native follow/stay commands enabled");
var ownedGuard=BearDefense.Bind(bear);Ok((bool)ownedGuard,species+" owned defender binds");
weapon=PrefabManager.Instance.GetPrefab(species).GetComponent<Humanoid>().m_defaultItems[0].GetComponent<ItemDrop>().m_itemData.Clone();weapon.m_lastAttackTime=Time.time-100;
// Normal owner-bound Follow. The native roster maps owner ID to the master's
// name, and ZDOVars.s_follow stores that name rather than a cached GameObject.
ai.SetFollowTarget(((Component)master).gameObject);zdo.Set(ZDOVars.s_follow,"Torvin");
// A saved home at the origin, so the check after Prepare can show the guard centre comes from the
// current position instead.
zdo.Set("zf_guard_home_v1",Vector3.zero);zdo.Set("zf_guard_home_v1_set",true);
Ok(MountGuardOrders.Read(ai).Following&&!MountGuardOrders.Read(ai).Offline,species+" native roster identifies connected follow handler");
// The hostile now targets the ally and is alerted.
moveField.SetValue(threatAI,ally);alert.SetValue(threatAI,true);
Ok(!ownedGuard.Allowed(attacker,false,false),species+" connected Follow does not switch protection to unrelated ally");
// Dropping the master's roster entry simulates a disconnect while the follow name stays saved in
// the ZDO.
roster.Remove(masterInfo);
// The actor now has a saved Follow order for the master, but the player is absent.
// The gameplay RPC path rebuilds retained roster entries before Tameable
// stale-follow cleanup; this isolates substitution from saved spawn home.
MountGuardOrders.Prepare(ai);var offline=MountGuardOrders.Read(ai);
// The bear spawned at position, so Centre must match it within a millimetre, not the saved home at
// the origin.
Ok(offline.Offline&&!offline.Following&&Vector3.Distance(offline.Centre,position)<.001f,species+" disconnected handler anchors guard at current base, not old spawn home");
Ok(!ai.GetFollowTarget()&&zdo.GetString(ZDOVars.s_follow,"")=="Torvin"&&zdo.GetBool(ZDOVars.s_patrol,false),species+" stale live follow cleared but saved order retained with native local patrol");
// The master's avatar is visible in the player list but absent from the roster. Invoking
// Tameable's saved-follow update must not reattach the follow target.
players.Add(master);AccessTools.Method(typeof(Tameable),"UpdateSavedFollowTarget").Invoke(tameable,null);
Ok(!ai.GetFollowTarget()&&zdo.GetString(ZDOVars.s_follow,"")=="Torvin"&&zdo.GetBool("zf_offline_guard_active_v1",false),species+" native saved-Follow update cannot reacquire retained avatar absent from connected roster");
players.Clear();
// With the master offline, a hostile targeting the ally is allowed, and Find returns that hostile.
Ok(ownedGuard.Allowed(attacker,false,false)&&ownedGuard.Find()==attacker,species+" ally being targeted is protected with master offline");
// Of the connected players, the ally at 2 m is closer than the one at 5 m, so it is chosen as
// Master.
Ok(offline.Master==ally,species+" closest connected player is selected without changing master");
// Keep master Follow/Stay unrelated while the selected protector remains far.
moveField.SetValue(threatAI,other);Ok(!ownedGuard.Allowed(attacker,false,false),species+" offline Follow does not engage for a farther unrelated player");
((Component)other).transform.position=position+Vector3.forward;Ok(MountGuardOrders.Read(ai).Master==other&&ownedGuard.Allowed(attacker,false,false),species+" nearest protected player is refreshed as players move");((Component)other).transform.position=position+Vector3.right*5;
// Zero health marks that player dead before Master is read again; health is reset to 100 after the
// check.
moveField.SetValue(threatAI,ally);var otherData=((Component)other).GetComponent<ZNetView>().GetZDO();otherData.Set(ZDOVars.s_health,0f);
Ok(MountGuardOrders.Read(ai).Master==ally,species+" dead player cannot be substituted");otherData.Set(ZDOVars.s_health,100f);
((Component)ally).transform.position=position+Vector3.right*100;((Component)other).transform.position=position+Vector3.right*100;
// With both players 100 m out, no protector is chosen and the hostile is not allowed.
Ok(!MountGuardOrders.Read(ai).Master&&!ownedGuard.Allowed(attacker,false,false),species+" no offline protector outside the configured guard radius");
((Component)ally).transform.position=position+Vector3.right*2;((Component)other).transform.position=position+Vector3.right*5;
// The number of RPC handlers registered on the bear's view, compared after each of 20 repeated
// Prepare calls to show no handler is added again.
int ownedFunctions=((System.Collections.IDictionary)AccessTools.Field(typeof(ZNetView),"m_functions").GetValue(view)).Count;
for(int refresh=0;refresh<20;refresh++){MountGuardOrders.Prepare(ai);Ok(zdo.GetVec3("zf_offline_guard_point_v1",Vector3.zero)==position&&((System.Collections.IDictionary)AccessTools.Field(typeof(ZNetView),"m_functions").GetValue(view)).Count==ownedFunctions,species+" guard remains stable without callback duplication");}
// Idle states are deliberately uninterrupted by an ordinary nearby hostile.
moveField.SetValue(threatAI,null);alert.SetValue(threatAI,false);moveField.SetValue(ai,null);
Ok(!ownedGuard.Allowed(attacker,false,false)&&ownedGuard.Find()==null,species+" offline Follow ignores an idle nearby hostile until self/ally is threatened or hit");
// The ally's ZDO owner is the only valid sender. The first report uses that ID plus 123, so it
// must be rejected and leave the bear without a target.
long aggressor=((Component)ally).GetComponent<ZNetView>().GetZDO().GetOwner();Notify(ownedGuard,ally,attacker,aggressor+123);Ok(!((BaseAI)ai).GetTargetCreature(),species+" forged ally damage report rejected");
Notify(ownedGuard,ally,attacker,aggressor);Ok(((BaseAI)ai).GetTargetCreature()==attacker,species+" native threat RPC accepts actual ally-authority damage report while master offline");
// The guard timer and target are cleared first. The self-hit report then comes from the bear's own
// owner while the hostile stands 8 m away.
zdo.Set("zf_guard_until_v1",0L);moveField.SetValue(ai,null);Notify(ownedGuard,bear,attacker,zdo.GetOwner());Ok(((BaseAI)ai).GetTargetCreature()==attacker&&ownedGuard.Allowed(attacker,false,false),species+" ranged self hit eight metres away authorizes defense");
// Negative control using the object's native Sleep branch. No synthetic
// target is introduced; the guard's threat memory alone wakes and retains it.
ai.m_fallAsleepDistance=15;ai.m_wakeupRange=0;
// UpdateSleep is called directly with a 0.05 s step, outside UpdateAI.
AccessTools.Method(typeof(MonsterAI),"UpdateSleep").Invoke(ai,new object[]{.05f});
Ok(((BaseAI)ai).IsSleeping()&&!((BaseAI)ai).GetTargetCreature(),species+" native negative control Sleep erases retaliation without awake protection");
// Let the actual implementation object choose between Sleep and this native
// retaliation update: MonsterAI.UpdateAI first reaches `if(!UpdateSleep(dt))`.
// It must raise the synchronized awake value before the normal update.
moves=0;attacks=0;AccessTools.Field(typeof(MonsterAI),"m_updateTargetTimer").SetValue(ai,0f);
Ok(((BaseAI)ai).UpdateAI(.05f)&&!((BaseAI)ai).IsSleeping()&&((BaseAI)ai).GetTargetCreature()==attacker&&(moves+attacks)>0,species+" actual patched UpdateAI restores remembered self threat and reaches native movement/attack branch");
// The check expects the sleep distance to read 15 again once UpdateAI returns.
Ok(ai.m_fallAsleepDistance==15,species+" sleep-distance setting restored after native update");
// If the tick took the attack path instead of moving, moves stays zero and the check passes.
Ok(moves==0||Vector3.Distance(destination,attacker.transform.position)<.001f,species+" native movement approaches attacker, not disconnected master");
Ok(zdo.GetString(ZDOVars.s_follow,"")=="Torvin",species+" native defense leaves original follow order intact");
// Anchor recorded before the bear is moved 4 m, used to show Prepare does not follow the creature.
var anchor=zdo.GetVec3("zf_offline_guard_point_v1",Vector3.zero);
// Chase movement changes the creature position, not its recorded anchor.
((Component)bear).transform.position+=Vector3.forward*4;MountGuardOrders.Prepare(ai);
Ok(zdo.GetVec3("zf_offline_guard_point_v1",Vector3.zero)==anchor,species+" pursuit does not drag guard anchor across map");
((Component)bear).transform.position=position;attacker.transform.position=position+Vector3.right*80;
Ok(!ownedGuard.Allowed(attacker,false,false),species+" offline defense remains bounded");
attacker.transform.position=position+Vector3.right*8;
// Rebinding changes protection but must not change desired Follow/Stay.
ownedGuard.Release();instances.Remove(zdo);view.ResetZDO();
// Passing the existing ZDO keeps it out of records, so finally does not destroy the shared record.
Character recreated=Create(species,true,position,zdo);MonsterAI recreatedAI=recreated.GetComponent<MonsterAI>();
var rebound=BearDefense.Bind(recreated);
Ok((bool)rebound&&MountGuardOrders.Prepare(recreatedAI).Offline&&zdo.GetString(ZDOVars.s_follow,"")=="Torvin",species+" saved offline guard survives recreated actor/authority binding");
rebound.Release();instances.Remove(zdo);recreated.GetComponent<ZNetView>().ResetZDO();
// The recreated actor is detached, then the original view is re-pointed at the ZDO and
// re-registered in the scene map.
AccessTools.Field(typeof(ZNetView),"m_zdo").SetValue(view,zdo);instances[zdo]=view;
// Re-adding the master's roster entry simulates a reconnect before Prepare runs.
ownedGuard=BearDefense.Bind(bear);roster.Add(masterInfo);MountGuardOrders.Prepare(ai);
Ok(ai.GetFollowTarget()==((Component)master).gameObject&&!zdo.GetBool("zf_offline_guard_active_v1",false)&&!zdo.GetBool(ZDOVars.s_patrol,false),species+" reconnection restores Follow and removes only temporary patrol");
moveField.SetValue(threatAI,ally);alert.SetValue(threatAI,true);zdo.Set("zf_guard_until_v1",0L);
Ok(!ownedGuard.Allowed(attacker,false,false),species+" reconnect narrows protection back to actual handler");
// Removing the master's view from the scene map makes the master look unloaded while still in the
// roster, and the live follow target is cleared.
instances.Remove(((Component)master).GetComponent<ZNetView>().GetZDO());ai.SetFollowTarget(null);MountGuardOrders.Prepare(ai);
Ok(MountGuardOrders.Read(ai).Following&&!MountGuardOrders.Read(ai).Offline&&!ownedGuard.Allowed(attacker,false,false),species+" connected master outside loaded area is not mistaken for offline");
instances[((Component)master).GetComponent<ZNetView>().GetZDO()]=((Component)master).GetComponent<ZNetView>();
((Component)master).transform.position=position+Vector3.right*250;MountGuardOrders.Prepare(ai);
moveField.SetValue(threatAI,null);alert.SetValue(threatAI,false);Notify(ownedGuard,bear,attacker,zdo.GetOwner());
Ok(ownedGuard.Allowed(attacker,false,false),species+" self defense independent from remote followed player's position");
((Component)master).transform.position=position+Vector3.right*3;
// DataRevision is kept and the ZDO is marked not owned locally. The later check expects no target
// and an unchanged revision, meaning neither the report nor Prepare wrote to the ZDO.
roster.Remove(masterInfo);MountGuardOrders.Prepare(ai);var owner=zdo.DataRevision;AccessTools.Property(typeof(ZDO),"Owner").SetValue(zdo,false);moveField.SetValue(ai,null);Notify(ownedGuard,ally,attacker,aggressor);MountGuardOrders.Prepare(ai);
Ok(!((BaseAI)ai).GetTargetCreature()&&zdo.DataRevision==owner,species+" nonowner cannot mutate guard/threat state");
AccessTools.Property(typeof(ZDO),"Owner").SetValue(zdo,true);
// Exercise the native host-RPC guards instead of only calculating guard state.
var command=AccessTools.Method(typeof(Tameable),"RPC_Command");
command.Invoke(tameable,new object[]{ZDOMan.GetSessionID(),((Character)ally).GetZDOID(),false});
Ok(zdo.GetString(ZDOVars.s_follow,"")==""&&!ai.GetFollowTarget()&&!zdo.GetBool("zf_offline_guard_active_v1",false)&&zdo.GetBool(ZDOVars.s_patrol,false),species+" explicit Stay overrides offline fallback through native command branch");
zdo.Set("zf_guard_until_v1",0L);moveField.SetValue(threatAI,null);alert.SetValue(threatAI,false);
Ok(ownedGuard.Allowed(attacker,false,false),species+" explicit Stay guards the area against native hostile factions");
command.Invoke(tameable,new object[]{ZDOMan.GetSessionID(),((Character)ally).GetZDOID(),false});
Ok(zdo.GetString(ZDOVars.s_follow,"")=="Sigrun"&&ai.GetFollowTarget()==((Component)ally).gameObject,species+" explicit Follow assigns new handler normally");
roster.Add(masterInfo);MountGuardOrders.Prepare(ai);
Ok(ai.GetFollowTarget()==((Component)ally).gameObject,species+" former master's reconnect cannot override a new explicit order");
// A patrol point 12 m ahead stands in as patrol state set before the offline fallback.
var ownedPatrol=position+Vector3.forward*12;AccessTools.Method(typeof(BaseAI),"SetPatrolPoint",new[]{typeof(Vector3)}).Invoke(ai,new object[]{ownedPatrol});
// Removing the ally's entry makes the new handler offline, so the fallback must save the 12 m
// point and patrol at the base instead.
roster.Remove(allyInfo);MountGuardOrders.Prepare(ai);
Ok(zdo.GetBool("zf_offline_guard_active_v1",false)&&zdo.GetVec3(ZDOVars.s_patrolPoint,Vector3.zero)==position,species+" offline fallback snapshots pre-existing patrol before replacing it locally");
// When the ally reconnects, the saved point must come back and the follow identity stay with the
// ally.
roster.Add(allyInfo);MountGuardOrders.Prepare(ai);
Ok(!zdo.GetBool("zf_offline_guard_active_v1",false)&&zdo.GetBool(ZDOVars.s_patrol,false)&&zdo.GetVec3(ZDOVars.s_patrolPoint,Vector3.zero)==ownedPatrol,species+" reconnect restores pre-existing patrol rather than deleting foreign state");
Ok(ai.GetFollowTarget()==((Component)ally).gameObject&&zdo.GetString(ZDOVars.s_follow,"")=="Sigrun",species+" patrol restoration preserves explicit Follow identity");
// Remove the offline timer after both branch checks; this test should not
// linger as a visible guard in any world that later opens.
((Component)bear).gameObject.GetComponent<ZNetView>().GetZDO().Set("zf_guard_until_v1",0L);moveField.SetValue(ai,null);moveField.SetValue(threatAI,null);alert.SetValue(threatAI,false);ai.m_fallAsleepDistance=0;
Ok(!ownedGuard.NeedsAwake,species+" no forced awake state without a threat");
// Preparation before config readiness must keep prior data.
Plugin.ConfigReady=false;owner=zdo.DataRevision;MountGuardOrders.Prepare(ai);
Ok(zdo.DataRevision==owner,species+" unavailable rules preserve data");
Plugin.ConfigReady=true;PlacementLifecycle.Ending=true;owner=zdo.DataRevision;MountGuardOrders.Prepare(ai);
Ok(zdo.DataRevision==owner,species+" ending session does not mutate guard data");
// Restores the ending flag and releases this species' guard before the next species.
PlacementLifecycle.Ending=false;ownedGuard.Release();selected=null;}
// The count is reported only when every check passed, since a failed check throws before this
// line.
Plugin.Info($"ISOLATED 044 {checks} checks passed; offline follow/stale avatar, allied protection, ranged self defense, actual native Sleep negative control and UpdateAI movement/attack dispatch, rebind/reconnect, command override and ownership/lifecycle. Roster/actor initialization, sensing, weapon selection and movement/attack execution supplied; no loaded-world raid or two-client qualification.");
}
catch(Exception error){Plugin.Error("ISOLATED 044 FAILED "+error);}
finally{guardHarmony.UnpatchSelf();selected=null;weapon=null;BearDefense.End();foreach(var o in objects)if(o)UnityEngine.Object.DestroyImmediate(o);foreach(var r in records){instances.Remove(r);ZDOMan.instance.DestroyZDO(r);}chars.Clear();chars.AddRange(charState);players.Clear();players.AddRange(playerState);roster.Clear();roster.AddRange(rosterState);zoneInstance.SetValue(null,zone);Plugin.ConfigReady=config;PlacementLifecycle.Ending=end;}

        // Throws with the check's description on failure, which the outer catch logs. Otherwise it
        // counts one more passed check.
        void Ok(bool ok,string why){if(!ok)throw new InvalidOperationException(why);checks++;}

        // Builds a working actor without normal scene startup by filling private references
        // through reflection. It is owned by the local session with 100 of 100 health and the
        // given tamed flag.
        Character Create(string species,bool tamed,Vector3 position,ZDO existing=null)
        {
            GameObject obj=UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab(species),root,false);obj.name=species;obj.transform.position=position;objects.Add(obj);
            var c=obj.GetComponent<Character>();var view=obj.GetComponent<ZNetView>();var ai=obj.GetComponent<MonsterAI>();var body=obj.GetComponent<Rigidbody>();
            // New ZDOs go into records for destruction in finally; a passed-in ZDO stays the
            // caller's responsibility.
            var zdo=existing??ZDOMan.instance.CreateNewZDO(position,species.GetStableHashCode());if(existing==null)records.Add(zdo);
            zdo.SetOwner(ZDOMan.GetSessionID());zdo.SetPrefab(species.GetStableHashCode());zdo.Set(ZDOVars.s_health,100f);zdo.Set(ZDOVars.s_maxHealth,100f);zdo.Set(ZDOVars.s_tamed,tamed);AccessTools.Field(typeof(ZNetView),"m_zdo").SetValue(view,zdo);instances[zdo]=view;
            AccessTools.Field(typeof(Character),"m_nview").SetValue(c,view);AccessTools.Field(typeof(Character),"m_tamed").SetValue(c,tamed);AccessTools.Field(typeof(Character),"m_baseAI").SetValue(c,ai);AccessTools.Field(typeof(Character),"m_body").SetValue(c,body);
AccessTools.Field(typeof(Character),"m_animator").SetValue(c,obj.GetComponentInChildren<Animator>(true));AccessTools.Field(typeof(Character),"m_collider").SetValue(c,obj.GetComponent<CapsuleCollider>());
            if(ai){AccessTools.Field(typeof(BaseAI),"m_nview").SetValue(ai,view);AccessTools.Field(typeof(BaseAI),"m_character").SetValue(ai,c);AccessTools.Field(typeof(BaseAI),"m_body").SetValue(ai,body);var animation=obj.GetComponent<ZSyncAnimation>();
AccessTools.Field(typeof(BaseAI),"m_animator").SetValue(ai,animation);AccessTools.Field(typeof(ZSyncAnimation),"m_nview").SetValue(animation,view);AccessTools.Field(typeof(ZSyncAnimation),"m_animator").SetValue(animation,obj.GetComponentInChildren<Animator>(true));
// Starts the AI awake and unalerted, with empty effect lists, no fire or lava avoidance and zero
// sleep distances, so it only sleeps when a test raises those values.
AccessTools.Field(typeof(MonsterAI),"m_sleeping").SetValue(ai,false);alert.SetValue(ai,false);AccessTools.Field(typeof(BaseAI),"m_regenTimer").SetValue(ai,-100f);ai.m_alertedEffects=ai.m_wakeupEffects=ai.m_sleepEffects=new EffectList();ai.m_fallAsleepDistance=0;ai.m_wakeupRange=0;ai.m_afraidOfFire=ai.m_avoidFire=ai.m_fleeInLava=false;ai.m_circleTargetInterval=0;
                // Register the natural creature's own host RPCs so the audit shares
                // the same valid execution context as Wakeup/Sleep assignment.
                view.Register("RPC_Wakeup",(Action<long>)Delegate.CreateDelegate(typeof(Action<long>),ai,AccessTools.Method(typeof(MonsterAI),"RPC_Wakeup")));
                // The wake-up and sleep RPCs are bound to this AI instance so native sleep changes
                // run through the view's handlers.
                view.Register("RPC_Sleep",(Action<long>)Delegate.CreateDelegate(typeof(Action<long>),ai,AccessTools.Method(typeof(MonsterAI),"RPC_Sleep")));
                // A Tameable is added when the prefab has none, then wired to the same view,
                // character and AI.
                if(tamed){var t=obj.GetComponent<Tameable>();if(!t)t=obj.AddComponent<Tameable>();
AccessTools.Field(typeof(Tameable),"m_nview").SetValue(t,view);AccessTools.Field(typeof(Tameable),"m_character").SetValue(t,c);AccessTools.Field(typeof(Tameable),"m_monsterAI").SetValue(t,ai);AccessTools.Field(typeof(BaseAI),"m_tamable").SetValue(ai,t);}}
            // Adding the actor to the emptied character list makes it visible to game code that
            // scans all characters.
            chars.Add(c);return c;
        }
    }
}
