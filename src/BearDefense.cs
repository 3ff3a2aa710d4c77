/*
 * Turns tamed, supported companions into guards that defend their guard centre, their master and
 * themselves, using Harmony patches on the creature AI. When a creature is damaged, the peer that
 * owns the victim tells every qualifying companion within 60 m, either directly or by RPC to that
 * companion's owner. Each owner-side component then checks the report and writes a timed threat
 * lease onto the companion's ZDO. Before and after the native AI update, the patches restore that
 * leased target, drop targets the guard may not engage, switch off fleeing for that update, and
 * replace the native enemy search with this class's own selection.
 */
using HarmonyLib; using System; using System.Collections.Generic; using System.Linq; using System.Reflection; using UnityEngine;
namespace RenteNo {
  internal sealed class BearDefense : MonoBehaviour {
    /// <summary>
    /// The ZDO keys hold the leased attacker's ZDOID, the lease expiry, whether the lease came from
    /// a real hit, and whether the companion itself was the one hit. Because they live on the
    /// companion's ZDO, they move with the creature when its ownership changes.
    /// </summary>
    internal const string ThreatRpc = "ZF_BearThreat_v1"; private const string Threat="zf_guard_threat_v1", Until="zf_guard_until_v1", HitLease="zf_guard_hit_v1", SelfHit="zf_guard_self_hit_v1";
    /// <summary>
    /// These reflected fields are written directly. Remember uses them to force the target, clear
    /// any static target and zero the weapon timer.
    /// </summary>
    private static readonly FieldInfo Target=AccessTools.Field(typeof(MonsterAI),"m_targetCreature"), Static=AccessTools.Field(typeof(MonsterAI),"m_targetStatic"), WeaponTimer=AccessTools.Field(typeof(MonsterAI),"m_updateWeaponTimer");
    /// <summary>
    /// These accessors let Ready confirm that the AI, Character and animation components all cache
    /// the same Character and ZNetView before any of them is trusted.
    /// </summary>
    private static readonly AccessTools.FieldRef<BaseAI,Character> Body=AccessTools.FieldRefAccess<BaseAI,Character>("m_character");
    private static readonly AccessTools.FieldRef<BaseAI,ZNetView> View=AccessTools.FieldRefAccess<BaseAI,ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<Character,ZNetView> BodyView=AccessTools.FieldRefAccess<Character,ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<BaseAI,ZSyncAnimation> Animation=AccessTools.FieldRefAccess<BaseAI,ZSyncAnimation>("m_animator");
    private static readonly AccessTools.FieldRef<ZSyncAnimation,Animator> Animator=AccessTools.FieldRefAccess<ZSyncAnimation,Animator>("m_animator");
    private static readonly AccessTools.FieldRef<ZSyncAnimation,ZNetView> AnimationView=AccessTools.FieldRefAccess<ZSyncAnimation,ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<Sadle,ZNetView> SaddleView=AccessTools.FieldRefAccess<Sadle,ZNetView>("m_nview");
    /// <summary>
    /// Holds every component whose RPC handler is currently registered, so that End can release
    /// them all.
    /// </summary>
    private static readonly HashSet<BearDefense> Bound=new HashSet<BearDefense>();
    /// <summary>
    /// animal, ai and view are set together by Bind and cleared together by Release. The scan is
    /// throttled to every 0.5 s and tracing to every 2 s. reason keeps the latest decision text for
    /// Describe.
    /// </summary>
    private Character animal; private MonsterAI ai; private ZNetView view; private float nextScan,nextTrace; private string reason="initialisation",lastTrace="";
    /// <summary>
    /// Every condition must hold for Bind to succeed. If one fails, for example a dead creature or
    /// a stale cached ZNetView, Bind returns null and no patch acts on the creature.
    /// </summary>
    private static bool Ready(Character c){ZNetView v=c?c.GetComponent<ZNetView>():null; return !PlacementLifecycle.Ending&&Plugin.ConfigReady&&ZNet.instance&&ZNetScene.instance&&c&&c.IsTamed()&&MountCapabilities.CompanionSupported(c)&&v&&BodyView.Invoke(c)==v&&v.IsValid()&&!c.IsDead()&&c.GetComponent<MonsterAI>() is MonsterAI ai&&Body.Invoke(ai)==c&&View.Invoke(ai)==v&&Animation.Invoke(ai)&&Animator.Invoke(Animation.Invoke(ai))&&AnimationView.Invoke(Animation.Invoke(ai))==v;}
    /// <summary>
    /// This is a cheaper check than Ready. The patches use it to decide whether a creature is a
    /// companion at all before binding it.
    /// </summary>
    internal static bool Applies(Character c)=>c&&c.IsTamed()&&MountCapabilities.CompanionSupported(c);
    /// <summary>
    /// The same-group flag is true only when the companion has a non-empty group equal to the
    /// other's. This way, two creatures that both have an empty group are not counted as allies.
    /// </summary>
    internal static bool Enemy(Character bear,Character other){return bear&&Valid(other)&&other!=bear&&DefenseRules.Hostile(other.GetFaction().ToString(),bear.GetGroup().Length>0&&bear.GetGroup()==other.GetGroup(),other is Player,other.IsTamed(),other.IsDead(),other.m_aiSkipTarget,other.GetBaseAI()&&other.GetBaseAI().IsAggravated());}
    /// <summary>
    /// Ridden requires the saddle to share the companion's own ZNetView, so a saddle from another
    /// object cannot count.
    /// </summary>
    private bool Owned=>view&&Ready(animal)&&View.Invoke(ai)==view&&view.IsOwner(); private bool Ridden{get{Sadle s=animal?animal.GetComponent<Tameable>()?.m_saddle:null;return s&&s.isActiveAndEnabled&&SaddleView.Invoke(s)==view&&s.HaveValidUser();}}
    private Vector3 Centre()=>MountGuardOrders.Read(ai).Centre;
    /// <summary>
    /// DefenseRules.Within receives the candidate's distance from the guard centre, the companion's
    /// own distance from it, and the guard radius.
    /// </summary>
    private bool InGuard(Character c)=>DefenseRules.Within(Vector3.Distance(Centre(),c.transform.position),Vector3.Distance(Centre(),animal.transform.position),Plugin.GuardRadius.Value);
    /// <summary>
    /// leased means the companion was hit itself, or a real-hit lease for this exact attacker is
    /// still running. Self-hits, self-hit leases and alerted attackers aiming at the companion are
    /// engaged when they are within GuardRadius of the companion, whatever the centre. Example:
    /// with a radius of 20, an alerted wolf 15 m away that targets the companion returns true. If
    /// that fails, DefenseRules.CanEngage decides. The last fallback lets a leased attacker be
    /// answered when it is within attack range: the weapon's AI range, or the companion's radius if
    /// it has no weapon.
    /// </summary>
    internal bool Allowed(Character c,bool selfHit=false,bool actualHit=false){if(!Owned||!Enemy(animal,c))return false;bool leased=selfHit||(ServerClock.TryNow(out long now)&&view.GetZDO().GetBool(HitLease,false)&&view.GetZDO().GetLong(Until,0)>now&&view.GetZDO().GetZDOID(Threat)==c.GetZDOID());MonsterAI enemy=c.GetComponent<MonsterAI>();bool decisiveAggressor=enemy&&enemy.IsAlerted()&&!enemy.IsSleeping()&&enemy.GetTargetCreature()==animal;if((selfHit||leased&&view.GetZDO().GetBool(SelfHit,false)||decisiveAggressor)&&Vector3.Distance(animal.transform.position,c.transform.position)<=Plugin.GuardRadius.Value)return true;MountGuardOrders.Context g=MountGuardOrders.Read(ai);if(DefenseRules.CanEngage(g.Following||g.Offline,actualHit||leased,ActiveThreat(c),InGuard(c)))return true;float attack=(animal as Humanoid)?.GetCurrentWeapon()?.m_shared.m_aiAttackRange??animal.GetRadius();return leased&&DefenseRules.CloseRetaliation(Vector3.Distance(animal.transform.position,c.transform.position),attack,c.GetRadius());}
    /// <summary>
    /// The target test passes false for actualHit, so a player in ghost mode or debug flight does
    /// not make a creature an active threat.
    /// </summary>
    private bool ActiveThreat(Character c){MonsterAI enemy=c.GetComponent<MonsterAI>();return enemy&&enemy.IsAlerted()&&!enemy.IsSleeping()&&Protects(enemy.GetTargetCreature(),false);}
    /// <summary>
    /// The victim is either the companion itself or a player within GuardRadius of the centre.
    /// While the companion follows or guards offline, only its master counts. Without a real hit,
    /// ghost-mode and debug-flying players are also excluded.
    /// </summary>
    private bool Protects(Character victim,bool actualHit)=>Valid(victim)&&(victim==animal||victim is Player&&Vector3.Distance(victim.transform.position,Centre())<=Plugin.GuardRadius.Value&&MountGuardOrders.Read(ai) is MountGuardOrders.Context g&&(actualHit||!(victim as Player is {} p)||!p.InGhostMode()&&!p.IsDebugFlying())&&(!g.Following&&!g.Offline||g.Master==victim));
    /// <summary>
    /// The victim's ZNetView owner must equal the sender, so only the peer that owns the victim can
    /// report a hit. Guard orders are prepared first, so the Protects and Allowed checks read
    /// current orders.
    /// </summary>
    private void Receive(long sender,ZDOID victimId,ZDOID attackerId){if(!Owned||Ridden)return;GameObject victimObj=ZNetScene.instance.FindInstance(victimId),attackerObj=ZNetScene.instance.FindInstance(attackerId);Character victim=victimObj?victimObj.GetComponent<Character>():null,attacker=attackerObj?attackerObj.GetComponent<Character>():null;ZNetView victimView=victim?victim.GetComponent<ZNetView>():null;MountGuardOrders.Prepare(ai);if(!victimView||!victimView.IsValid()||victimView.GetZDO().GetOwner()!=sender||!Protects(victim,true)||!Allowed(attacker,victim==animal,true)){reason="notification refusée : autorité, allié ou rayon / notification rejected: authority, ally or radius";return;}Remember(attacker,"agression reçue du pair autoritaire de la victime / hit reported by victim authority",true,victim==animal);}
    /// <summary>
    /// Companions farther than 60 m from the victim are skipped. When this peer owns the companion,
    /// the local session ID stands in as the sender. Receive's owner check then passes only if this
    /// peer also owns the victim's ZDO. Otherwise the report goes by RPC to the companion's owner.
    /// </summary>
    internal static void Damage(Character victim,Character attacker){if(!Valid(victim)||!attacker||PlacementLifecycle.Ending||!Plugin.ConfigReady||!CreatureState.Owner(victim,out ZDO _)||!ZNetScene.instance)return;foreach(Character bear in Character.GetAllCharacters())if(Applies(bear)&&!(Vector3.Distance(bear.transform.position,victim.transform.position)>60f)&&Enemy(bear,attacker)){BearDefense d=Bind(bear);if(d&&d.view&&d.view.IsValid()){if(d.view.IsOwner())d.Receive(ZDOMan.GetSessionID(),victim.GetZDOID(),attacker.GetZDOID());else d.view.InvokeRPC(d.view.GetZDO().GetOwner(),ThreatRpc,victim.GetZDOID(),attacker.GetZDOID());}}}
    /// <summary>
    /// Calling this again for the same creature does nothing new. If the creature's ZNetView has
    /// changed, Release unregisters the old view first, and the RPC is registered on the new one.
    /// </summary>
    internal static BearDefense Bind(Character c){if(!Ready(c))return null;BearDefense n=c.GetComponent<BearDefense>();if(!n)n=c.gameObject.AddComponent<BearDefense>();ZNetView v=c.GetComponent<ZNetView>();if(n.view&&n.view!=v)n.Release();if(!n.view){n.animal=c;n.ai=c.GetComponent<MonsterAI>();n.view=v;n.view.Register<ZDOID,ZDOID>(ThreatRpc,n.Receive);Bound.Add(n);}return n;}
    /// <summary>
    /// A scan-found threat for the same attacker under a running hit lease only rewrites Threat.
    /// Example: a hit at time 1000 leases until 13000; a scan at 5000 keeps 13000 and HitLease
    /// true. A real hit or a new target renews the lease for 12000 more clock units. Without server
    /// time, nothing is remembered.
    /// </summary>
    private void Remember(Character target,string why,bool actualHit=false,bool selfDefense=false){if(!ServerClock.TryNow(out long now))return;ZDO z=view.GetZDO();bool refreshingHit=z.GetBool(HitLease,false)&&z.GetZDOID(Threat)==target.GetZDOID()&&z.GetLong(Until,0)>now;z.Set(Threat,target.GetZDOID());if(actualHit||!refreshingHit){z.Set(Until,now+12000L);z.Set(HitLease,actualHit);z.Set(SelfHit,selfDefense);}reason=why;Alert.Invoke(ai,true);Wake.Invoke(ai);Target.SetValue(ai,target);Static.SetValue(ai,null);WeaponTimer.SetValue(ai,0f);}
    /// <summary>
    /// This runs from the UpdateAI prefix on the owner. It drops a current target that is no longer
    /// allowed, always clears the static target, then restores the leased threat while the lease
    /// runs and the threat is still allowed.
    /// </summary>
    internal void Prepare(){if(!Owned||Ridden)return;MountGuardOrders.Prepare(ai);if(Target.GetValue(ai) is Character mine&&(!mine||!Allowed(mine))){Target.SetValue(ai,null);TargetInfo.Invoke(ai,ZDOID.None);Alert.Invoke(ai,false);} Static.SetValue(ai,null); if(ServerClock.TryNow(out long now)&&view.GetZDO().GetLong(Until,0)>now&&ZNetScene.instance.FindInstance(view.GetZDO().GetZDOID(Threat)) is GameObject o&&o.GetComponent<Character>() is Character stored&&Allowed(stored)){Target.SetValue(ai,stored);Alert.Invoke(ai,true);}
      // At most every 0.5 s, only the first hostile creature that is actively targeting a
      // protected victim gets remembered.
      if(Time.time>=nextScan){nextScan=Time.time+.5f;foreach(Character threat in Character.GetAllCharacters())if(Enemy(animal,threat)&&Allowed(threat)&&threat.GetComponent<MonsterAI>()?.GetTargetCreature() is Character active&&ActiveThreat(threat)){Remember(threat,"menace visant le joueur protégé ou la monture / threat targets protected player or mount");break;}}
      if(NeedsAwake)Wake.Invoke(ai);
    }
    /// <summary>
    /// The UpdateAI prefix reads this to set the fall-asleep distance to zero while an allowed
    /// target exists.
    /// </summary>
    internal bool NeedsAwake=>Owned&&!Ridden&&ai.GetTargetCreature() is Character c&&Allowed(c);
    /// <summary>
    /// Picks the nearest allowed creature that is awake and can be sensed. Returning null while
    /// ridden or not owned leaves the native FindEnemy with no enemy.
    /// </summary>
    internal Character Find(){if(!Owned||Ridden)return null;Character best=null;float bestDistance=float.MaxValue;foreach(Character c in Character.GetAllCharacters())if(Allowed(c)&&(!c.GetBaseAI()||!c.GetBaseAI().IsSleeping())&&ai.CanSenseTarget(c)){float d=Vector3.Distance(animal.transform.position,c.transform.position);if(d<bestDistance){best=c;bestDistance=d;}}return best;}
    /// <summary>
    /// Once view is null, Owned is false, so every guard method on this instance becomes a no-op
    /// until it is bound again.
    /// </summary>
    internal void Release(){if(view)view.Unregister(ThreatRpc);Bound.Remove(this);animal=null;ai=null;view=null;} private void OnDisable()=>Release(); private void OnDestroy()=>Release();
    /// <summary>
    /// Iterates over a copy, because Release removes each entry from Bound.
    /// </summary>
    internal static void End(){foreach(BearDefense d in Bound.ToArray())if(d)d.Release();Bound.Clear();}
    /// <summary>
    /// This is the UpdateTarget postfix. While ridden it clears both targets, leaving control to
    /// the rider.
    /// </summary>
    internal void AfterTarget(ref bool canHear,ref bool canSee){if(!Owned)return;if(Ridden){Target.SetValue(ai,null);Static.SetValue(ai,null);reason="cavalier : commandes conservées / rider controls";return;}
      // A running lease overrides whatever target the native update chose, provided that target is
      // still allowed.
      if(ServerClock.TryNow(out long now)&&view.GetZDO().GetLong(Until,0)>now&&ZNetScene.instance.FindInstance(view.GetZDO().GetZDOID(Threat)) is GameObject o&&o.GetComponent<Character>() is Character stored&&Allowed(stored))Target.SetValue(ai,stored);
      // A rejected target also forces both perception flags to false, so the rest of the native
      // update sees no target. An accepted target has the flags recomputed from that creature.
      Character target=ai.GetTargetCreature();if(target&&!Allowed(target)){Target.SetValue(ai,null);Static.SetValue(ai,null);canHear=canSee=false;Alert.Invoke(ai,false);reason="cible rejetée : allié, morte ou hors périmètre / ally, dead or outside guard radius";}
      else if(target){canHear=ai.CanHearTarget(target);canSee=ai.CanSeeTarget(target);if(canHear||canSee)Alert.Invoke(ai,true);if(view.GetZDO().GetZDOID(Threat)!=target.GetZDOID())reason="perception native d’une cible hostile / native hostile perception";}
      else reason="aucune menace perçue, retour Suivre/Rester / no sensed threat, follow/stay";
      // Tracing runs on every owner-side target update, once a branch has set reason.
      Trace();
    }
    /// <summary>
    /// Logs only when the description has changed, and at most every 2 s.
    /// </summary>
    private void Trace(){if(!Plugin.AiTrace.Value||Time.time<nextTrace)return;nextTrace=Time.time+2;string d=Describe(animal);if(d!=lastTrace){lastTrace=d;Plugin.Info("DEFENSE "+d);}}
    /// <summary>
    /// Works on any Character, even one without this component. state is the first matching reason,
    /// checked in order. Example: at 5 m from a target of radius 1 with a weapon range of 3, 4 is
    /// greater than 3, giving "approaching".
    /// </summary>
    internal static string Describe(Character c){BearDefense d=c.GetComponent<BearDefense>();MonsterAI m=c.GetComponent<MonsterAI>();ZNetView v=c.GetComponent<ZNetView>();Character target=m?m.GetTargetCreature():null;Humanoid h=c as Humanoid;ItemDrop.ItemData weapon=h?h.GetCurrentWeapon():null;string state=!v||!v.IsValid()?"ZDO invalide / invalid ZDO":!v.IsOwner()?"relevé non autoritaire / not authority":!Applies(c)?"hors périmètre / excluded":c.HaveRider()?"cavalier / rider":!target?"aucune cible / no target":weapon==null?"arme native absente / no native weapon":c.InAttack()?"attaque en cours / attacking":c.IsStaggering()?"étourdi / staggered":c.IsKnockedBack()?"projection / knocked back":m&&!m.CanSeeTarget(target)?"ligne de vue bloquée / no line of sight":Vector3.Distance(c.transform.position,target.transform.position)-target.GetRadius()>weapon.m_shared.m_aiAttackRange?"approche, hors portée / approaching":Time.time-weapon.m_lastAttackTime<=weapon.m_shared.m_aiAttackInterval?"recharge native / native cooldown":m&&!m.CanUseAttack(weapon)?"conditions de l’arme native / native weapon conditions":m&&!m.IsLookingAt(target.transform.position,weapon.m_shared.m_aiAttackMaxAngle,weapon.m_shared.m_aiInvertAngleCheck)?"angle natif / native facing angle":c.GetTimeSinceLastAttack()<(float)AccessTools.Field(typeof(MonsterAI),"m_minAttackInterval").GetValue(m)?"délai global natif / native global cooldown":"prêt, traitement natif / ready for native processing";var g=m?MountGuardOrders.Read(m):default;return string.Format("{0} ZDO={1} tame={2} faction={3} group={4} owner={5} localAuthority={6} follow={7} savedFollow={8} offlineGuard={9} protectedPlayer={10} guardCentre={11} sleeping={12} target={13} reason={14} attackGate={15} ai={16} cannotTarget={17} skip={18} fear={19}/{20}/{21} fire={22}/{23} nativeAlertRange={24} guard={25}m weapon={26} range={27} interval={28}",c.GetHoverName(),c.GetZDOID(),c.IsTamed(),c.GetFaction(),c.GetGroup(),v?.GetZDO()?.GetOwner(),v&&v.IsValid()&&v.IsOwner(),m?.GetFollowTarget()?.name,g.SavedName,g.Offline,g.Master?.GetZDOID(),g.Centre,m?.IsSleeping(),target?.GetZDOID(),d?.reason??"pas encore exécuté / not run yet",state,m?.GetType().Name,h?.m_aiCannotTargetOthers,c.m_aiSkipTarget,m?.m_fleeIfNotAlerted,m?.m_fleeIfLowHealth,m?.m_fleeIfHurtWhenTargetCantBeReached,m?.m_afraidOfFire,m?.m_avoidFire,m?.m_alertRange,Plugin.GuardRadius.Value,weapon?.m_shared.m_name,weapon?.m_shared.m_aiAttackRange,weapon?.m_shared.m_aiAttackInterval);}
    /// <summary>
    /// Delegates bound once to private native methods, so calls need no reflection each time.
    /// </summary>
    private static readonly Action<BaseAI,ZDOID> TargetInfo=AccessTools.MethodDelegate<Action<BaseAI,ZDOID>>(AccessTools.Method(typeof(BaseAI),"SetTargetInfo")); private static readonly Action<MonsterAI,bool> Alert=AccessTools.MethodDelegate<Action<MonsterAI,bool>>(AccessTools.Method(typeof(MonsterAI),"SetAlerted")); private static readonly Action<MonsterAI> Wake=AccessTools.MethodDelegate<Action<MonsterAI>>(AccessTools.Method(typeof(MonsterAI),"Wakeup"));
    /// <summary>
    /// Also requires the Character's cached ZNetView to be its actual component.
    /// </summary>
    private static bool Valid(Character c)=>c&&c.GetComponent<ZNetView>() is ZNetView v&&BodyView.Invoke(c)==v&&v.IsValid()&&!c.IsDead();}
  /// <summary>
  /// Runs last, so its result overrides the native IsEnemy whenever either side is a supported
  /// companion. If both are, the rule for a decides.
  /// </summary>
  [HarmonyPatch(typeof(BaseAI),nameof(BaseAI.IsEnemy),new[]{typeof(Character),typeof(Character)})]
  internal static class BearHostility {[HarmonyPostfix][HarmonyPriority(Priority.Last)]private static void Postfix(Character a,Character b,ref bool __result){if(BearDefense.Applies(a))__result=BearDefense.Enemy(a,b);else if(BearDefense.Applies(b))__result=BearDefense.Enemy(b,a);}}
  /// <summary>
  /// The prefix saves the native alert, flee and sleep settings in a Snapshot and the finalizer
  /// puts them back.
  /// </summary>
  [HarmonyPatch(typeof(MonsterAI),"UpdateAI")]
  internal static class BearGuardAI{internal sealed class Snapshot{internal float Range,Low,SleepDistance;internal bool NotAlerted,Unreachable;}
    /// <summary>
    /// Prepare runs even for a ridden companion. No snapshot is taken then, so nothing is changed
    /// or restored.
    /// </summary>
    [HarmonyPrefix][HarmonyPriority(Priority.First)]private static void Prefix(MonsterAI __instance,out Snapshot __state){__state=null;if(!__instance)return;Character c=__instance.GetComponent<Character>();if(!Plugin.ConfigReady||!BearDefense.Applies(c)||!CreatureState.Owner(c,out ZDO _))return;BearDefense d=BearDefense.Bind(c);if(!d)return;d.Prepare();if(c.HaveRider())return;__state=new Snapshot{Range=__instance.m_alertRange,Low=__instance.m_fleeIfLowHealth,SleepDistance=__instance.m_fallAsleepDistance,NotAlerted=__instance.m_fleeIfNotAlerted,Unreachable=__instance.m_fleeIfHurtWhenTargetCantBeReached};
      // keep the guard alert and suspend native fleeing for this update; the finalizer restores the values.
      __instance.m_alertRange=Plugin.GuardRadius.Value;__instance.m_fleeIfNotAlerted=false;__instance.m_fleeIfLowHealth=0f;__instance.m_fleeIfHurtWhenTargetCantBeReached=false;if(d.NeedsAwake)__instance.m_fallAsleepDistance=0f;}
    /// <summary>
    /// Finalizers run even when UpdateAI throws, so the saved values always come back. Returning
    /// the exception unchanged lets it propagate.
    /// </summary>
    [HarmonyFinalizer]private static Exception Finalizer(MonsterAI __instance,Snapshot __state,Exception __exception){if(__instance&&__state!=null){__instance.m_alertRange=__state.Range;__instance.m_fleeIfLowHealth=__state.Low;__instance.m_fallAsleepDistance=__state.SleepDistance;__instance.m_fleeIfNotAlerted=__state.NotAlerted;__instance.m_fleeIfHurtWhenTargetCantBeReached=__state.Unreachable;}return __exception;}}
  /// <summary>
  /// Bind returns null for creatures that are not companions. AfterTarget itself returns early on
  /// peers that do not own the companion.
  /// </summary>
  [HarmonyPatch(typeof(MonsterAI),"UpdateTarget")]
  internal static class BearGuardTarget{[HarmonyPostfix]private static void Postfix(MonsterAI __instance,ref bool canHearTarget,ref bool canSeeTarget){if(__instance&&BearDefense.Bind(__instance.GetComponent<Character>()) is BearDefense d)d.AfterTarget(ref canHearTarget,ref canSeeTarget);}}
  /// <summary>Refuse retargeting toward attackers the guard may not engage.</summary>
  [HarmonyPatch(typeof(MonsterAI),"SetTarget")]
  internal static class BearRejectFriendlyHit {[HarmonyPrefix]private static bool Prefix(MonsterAI __instance,Character attacker){if(!__instance)return true;BearDefense d=BearDefense.Bind(__instance.GetComponent<Character>());return !d||!__instance.GetComponent<ZNetView>().IsOwner()||d.Allowed(attacker);}}
  /// <summary>
  /// The prefix and postfix together report only hits that actually lowered health, and only on the
  /// victim's owner.
  /// </summary>
  [HarmonyPatch(typeof(Character),"RPC_Damage")]
  internal static class BearDamageNotification {
    /// <summary>
    /// NaN marks a call where no health was recorded, so the postfix skips it.
    /// </summary>
    [HarmonyPrefix]private static void Prefix(Character __instance,out float __state){__state=float.NaN;if(__instance&&!PlacementLifecycle.Ending&&CreatureState.Owner(__instance,out _))__state=__instance.GetHealth();}
    /// <summary>
    /// Example: health of 100 before and after the hit, as with a blocked or zero-damage hit, sends
    /// no notification.
    /// </summary>
    [HarmonyPostfix]private static void Postfix(Character __instance,HitData hit,float __state){if(__instance&&!float.IsNaN(__state)&&__instance.GetHealth()<__state&&CreatureState.Owner(__instance,out ZDO _))BearDefense.Damage(__instance,hit.GetAttacker());}
  }
  /// <summary>Replace the native enemy search of guarding companions with their own threat selection.</summary>
  [HarmonyPatch(typeof(BaseAI),"FindEnemy")]
  internal static class MountFindThreat {[HarmonyPrefix][HarmonyPriority(Priority.Last)]private static bool Prefix(BaseAI __instance,ref Character __result){if(!__instance)return true;BearDefense d=BearDefense.Bind(__instance.GetComponent<Character>());if(!d||!__instance.GetComponent<ZNetView>().IsOwner())return true;__result=d.Find();return false;}}
}
