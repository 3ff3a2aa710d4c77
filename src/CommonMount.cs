/*
 * Replaces the game's saddle steering for supported tamed mounts with an input relay between the
 * local rider and the mount's network owner. On the rider side, patches on Player.SetControls and
 * Sadle.ApplyControlls pack attacks, jump and crouch into a bitmask and send throttled movement,
 * facing and aim RPCs; the native flags are then cleared so the player does not act on them. On
 * the owner side, the MountRiding component accepts RPCs only from the saddle's current ZDO user
 * and stores the input. The UpdateRiding patch then turns the stored input into move, look, run,
 * gait and stamina drain, and stops the mount when input goes stale. Each frame the component
 * rebinds or releases itself according to the placement lifecycle. A console command opens a timed
 * window in which raw saddle input is logged.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Reflection; using System.Runtime.CompilerServices; using HarmonyLib; using UnityEngine;
namespace RenteNo { internal static class MountRulesMath { internal static bool Backing(double rawZ,double headingDot)=>rawZ<-0.001 || headingDot<-0.001; internal static bool Sprint(bool wanted,bool backing,double axisSquared,double stamina)=>wanted && !backing && axisSquared>0.01 && stamina>0.0; internal static double Phase(double phase,double elapsed,double speed,double walkSpeed,double length,bool reverse) { if(length<=0.0 || elapsed<0.0 || !MovementMath.Finite(speed)) return 0.0; double ratio=Math.Max(0.05,Math.Min(2.0,speed/Math.Max(0.1,walkSpeed))); return (((phase+(reverse?-1.0:1.0)*elapsed*ratio)%length)+length)%length; } internal static bool Dirty(bool enabled,bool savedEnabled,bool sameData)=>enabled!=savedEnabled || (enabled && !sameData); internal static bool Ack(int pending,int incoming)=>pending>0 && incoming==pending; }
/// <summary>
/// The component holds two kinds of state: owner-side state (the last accepted input, look, aim
/// target and receive time) and rider-side state (the auto-run toggle, the send throttle and the
/// action sequence). Both start at -10 or zero, so input counts as stale until the first RPC
/// arrives.
/// </summary>
[DefaultExecutionOrder(10_000)]
internal sealed class MountRiding:MonoBehaviour { private const string ControlsRpc="Ellavex_MountControls_v6"; private const string ActionRpc="Ellavex_MountActions_v2"; internal static readonly Action<Sadle,float> UseStamina=AccessTools.MethodDelegate<Action<Sadle,float>>(AccessTools.Method(typeof(Sadle),"UseStamina")); private static readonly FieldInfo Speed=AccessTools.Field(typeof(Sadle),"m_speed"),ControlDir=AccessTools.Field(typeof(Sadle),"m_controlDir"),RiderSkill=AccessTools.Field(typeof(Sadle),"m_rideSkill"); private ZNetView view; private Character animal; private MountedSeal seal; private Vector3 input,look,aimTarget; private float aimUntil,received=-10f,lastSend=-10f; private bool run,auto,lastAuto; private long rider,actionRider,sentRider; private int sendSequence,receiveSequence; internal bool IsVolture{get;private set;} internal bool Sprinting{get;private set;} internal string LastState="no rider input"; private double reverseSettled; private Animator animator; private ZSyncAnimation animationSync; private string crouchParameter; internal bool Crouched;
 /// <summary>
 /// Returns null while riding is not live; otherwise it adds the component if missing and
 /// initializes it. Calling it again on a bound component is cheap, because Initialize returns
 /// early.
 /// </summary>
 internal static MountRiding Bind(Character character){ if(!PlacementLifecycle.RidingLive(character)) return null; var riding=character.GetComponent<MountRiding>(); if(!riding) riding=character.gameObject.AddComponent<MountRiding>(); riding.Initialize(); return riding; }
 /// <summary>
 /// The early return for an unchanged view and character keeps the RPC handlers from being
 /// registered twice. When either one changes, Release first unregisters the old handlers before
 /// the helpers are bound and the two RPCs are registered on the new view.
 /// </summary>
 private void Initialize(){ var a=GetComponent<Character>(); var v=GetComponent<ZNetView>(); if(PlacementLifecycle.Ending || !a || a.IsDead() || !v || !v.IsValid()){Release();return;} if(view==v && animal==a)return; Release(); animal=a; view=v; IsVolture=CreatureState.Is(animal,"Volture"); if(MountedSeal.IsAdult(animal))seal=MountedSeal.Bind(animal); if(CreatureState.Is(animal,"Bjorn"))BjornMountSetup.Repair(animal.GetComponent<Tameable>()); animator=GetComponentInChildren<Animator>(true); animationSync=GetComponent<ZSyncAnimation>(); crouchParameter=MountCapabilities.CrouchParameter(animator); MountLocomotion.Bind(animal); MountPlacement.Bind(animal); view.Register<Vector3,Vector3,Vector3,bool,float>(ControlsRpc,ReceiveControls); view.Register<int,Vector3,int>(ActionRpc,ReceiveAction); }
 /// <summary>
 /// OnDisable released everything, so re-enabling must bind again.
 /// </summary>
 private void OnEnable(){ if(PlacementLifecycle.RidingLive(GetComponent<Character>())) Initialize(); }
 /// <summary>
 /// Runs every frame and either tears the component down or revalidates it; for an already bound
 /// mount this costs one lifecycle check and one early return.
 /// </summary>
 private void Update(){if(!PlacementLifecycle.RidingLive(GetComponent<Character>()))Release();else Initialize();}
 /// <summary>
 /// Clear runs before view is nulled, because its reset of saddle speed and direction only happens
 /// while the view is valid and owned. Both sequence counters return to zero, so a later binding
 /// starts counting afresh.
 /// </summary>
 internal void Release(){ Clear(); if(view){view.Unregister(ControlsRpc);view.Unregister(ActionRpc);} view=null;animal=null;seal=null;animator=null;animationSync=null;crouchParameter=null;IsVolture=false;sendSequence=receiveSequence=0;}
 private void OnDisable()=>Release();
 private void OnDestroy()=>Release();
 /// <summary>
 /// Null when the character is gone or has no Tameable.
 /// </summary>
 private Sadle Saddle=>animal?animal.GetComponent<Tameable>()?.m_saddle:null;
 /// <summary>
 /// True only while the stored rider still passes Authorize, is still the ZDO user and has sent
 /// input recently enough for MovementMath.Fresh, and the mount is not mid-attack.
 /// </summary>
 internal bool VerticalControl=>animal && Authorize(rider) && MovementMath.Fresh(rider,view.GetZDO().GetLong(ZDOVars.s_user,0),Time.time,received) && !animal.InAttack();
 /// <summary>
 /// input.y is only non-zero for flying or marine mounts, because Receive zeroes it otherwise.
 /// </summary>
 internal bool ChangingDepth=>Mathf.Abs(input.y)>0.01f && VerticalControl;
 [MethodImpl(MethodImplOptions.NoInlining)] internal static bool Active(Sadle saddle)=>saddle && saddle.isActiveAndEnabled;
 /// <summary>
 /// Every RPC handler goes through this gate: only the owner of the mount's view accepts input, and
 /// only from a non-zero sender equal to the saddle's ZDO user, on a tamed, living mount with an
 /// enabled saddle.
 /// </summary>
 private bool Authorize(long sender){var saddle=Saddle;return Plugin.CommonControls.Value && Plugin.ConfigReady && view && view.IsValid() && view.IsOwner() && animal.IsTamed() && !animal.IsDead() && saddle && Active(saddle) && saddle.HaveValidUser() && sender!=0 && sender==view.GetZDO().GetLong(ZDOVars.s_user,0);}
 /// <summary>
 /// Rejects NaN or infinite components before they reach movement or look code.
 /// </summary>
 private static bool Valid(Vector3 v)=>MovementMath.Finite(v.x) && MovementMath.Finite(v.y) && MovementMath.Finite(v.z);
 /// <summary>
 /// When a different rider takes over, the crouch, aquatic state and seal action left by the
 /// previous rider are dropped.
 /// </summary>
 private void ChangeRider(long sender){if(rider==sender)return;SetCrouch(false);GetComponent<MountedAquatics>()?.Clear();seal?.Cancel();rider=sender;}
 /// <summary>
 /// Facing must be finite, with a length between 0.01 and 2 (squared 0.0001 to 4), and the target
 /// must lie within 1000 units. Receive derives look from the target, and the flattened facing then
 /// overrides it; for example, facing (0,0.5,1) becomes (0,0,1).
 /// </summary>
 private void ReceiveControls(long sender,Vector3 move,Vector3 facing,Vector3 target,bool running,float skill){if(!Valid(facing)||facing.sqrMagnitude<0.0001f||facing.sqrMagnitude>4f||!Authorize(sender)||!Valid(move)||!Valid(target)||!MovementMath.Finite(skill)||(target-animal.transform.position).sqrMagnitude>1000f*1000f)return;Receive(sender,move,target,running,skill);facing.y=0;look=facing.sqrMagnitude>0.0001f?facing.normalized:animal.transform.forward;}
 /// <summary>
 /// Axes are clamped to -1..1, and vertical input survives only when flying or marine. The aim
 /// target stays usable for 0.8 s, and received stamps freshness for Ride. The rider skill is
 /// clamped to 0..1 before it is written into the saddle by reflection.
 /// </summary>
 private void Receive(long sender,Vector3 move,Vector3 direction,bool running,float skill){if(!Authorize(sender)||!Valid(move)||!Valid(direction)||!MovementMath.Finite(skill)||(direction-animal.transform.position).sqrMagnitude>1000f*1000f)return;ChangeRider(sender);received=Time.time;RiderSkill.SetValue(Saddle,Mathf.Clamp01(skill));input=new Vector3(Mathf.Clamp(move.x,-1f,1f),(animal.IsFlying()||MountedAquatics.Marine(animal))?Mathf.Clamp(move.y,-1f,1f):0f,Mathf.Clamp(move.z,-1f,1f));aimTarget=direction;aimUntil=Time.time+.8f;look=direction-animal.transform.position;look.y=0;look=look.sqrMagnitude>0?look.normalized:animal.transform.forward;run=running;}
 /// <summary>
 /// Actions are dropped while a charge is active. The accepted sequence is tracked per sender and
 /// resets when a different sender starts acting. MountInputMath.ValidAction judges the incoming
 /// sequence against the last accepted one, and only accepted sequences are stored.
 /// </summary>
 private void ReceiveAction(long sender,int actions,Vector3 direction,int sequence){ if(!Authorize(sender)||!Valid(direction)||(direction-animal.transform.position).sqrMagnitude>1000f*1000f)return; var charge=GetComponent<MountCharge>(); if(charge && charge.Active)return; ChangeRider(sender); if(actionRider!=sender){receiveSequence=0;actionRider=sender;} if(!MountInputMath.ValidAction(actions,sequence,receiveSequence))return; receiveSequence=sequence; aimTarget=direction;aimUntil=Time.time+.8f;direction-=animal.GetEyePoint(); if(direction.sqrMagnitude>0)animal.SetLookDir(direction.normalized);
  // Bit 8 makes a seal on dry ground jump, or makes a grounded flyer take off. Bit 16 toggles
  // crouch only off the air and water, re-reading the animator parameter first. Attack bits map
  // with the lowest taking priority: 1 gives slot 1, 2 gives slot 2 and 4 gives slot 3, so
  // actions=6 selects slot 2.
  if((actions&8)!=0&&seal&&!animal.IsSwimming()&&animal.IsOnGround())animal.Jump(false); else if((actions&8)!=0&&!animal.IsFlying()&&(IsVolture||MountUpSetup.CanFly(animal)))animal.TakeOff(); if((actions&16)!=0&&!animal.IsFlying()&&!MountedAquatics.Marine(animal)){crouchParameter=MountCapabilities.CrouchParameter(animator);if(crouchParameter!=null&&animationSync)SetCrouch(!Crouched);else Plugin.Info("MOUNT "+Utils.GetPrefabName(gameObject)+": crouch unavailable; input ignored.");} int slot=(actions&1)!=0?1:(actions&2)!=0?2:(actions&4)!=0?3:0; if(slot>0&&(Providers.Mounts!=null||StandaloneSettings.Flag("Can Attack Mounted",true)))TryAttack(slot);}
 /// <summary>
 /// Nothing is sent for an empty mask. The pre-increment makes the first sequence 1, above the
 /// receiver's initial 0.
 /// </summary>
 internal void SendActions(int actions,Vector3 direction){ if(actions==0||!view||!view.IsValid())return; view.InvokeRPC(ActionRpc,actions,MountedAim.Target(Player.m_localPlayer,Saddle,direction),++sendSequence); }
 /// <summary>
 /// Auto-run resets when the ZDO user changes and toggles on the rising edge of autoRun. Moving
 /// backward cancels it, and while it is on, forward is forced to at least 1. These edge checks run
 /// before the 0.05 s throttle, so a toggle is not lost on a skipped send. Vertical input is Jump
 /// minus Crouch, so holding both gives 0.
 /// </summary>
 internal void Send(Vector3 move,Vector3 direction,bool running,bool autoRun){if(!view||!view.IsValid())return;long current=view.GetZDO().GetLong(ZDOVars.s_user,0);if(sentRider!=current){auto=lastAuto=false;sentRider=current;}if(!MountedAim.TakingInput){auto=lastAuto=false;autoRun=false;move=Vector3.zero;running=false;}if(autoRun&&!lastAuto)auto=!auto;lastAuto=autoRun;if(move.z<-0.001f)auto=false;if(auto&&move.z>=-0.001f)move.z=Mathf.Max(move.z,1f);if(Time.time-lastSend<0.05f)return;lastSend=Time.time;float comfort=Player.m_localPlayer?Player.m_localPlayer.GetSkills().GetSkillFactor(Skills.SkillType.Ride):0;if(animal.IsFlying()||MountedAquatics.Marine(animal))move.y=MountedAim.TakingInput?(ZInput.GetButton("Jump")||ZInput.GetButton("JoyJump")?1:0)-(ZInput.GetButton("Crouch")||ZInput.GetButton("JoyCrouch")?1:0):0;view.InvokeRPC(ControlsRpc,move,MountedView.Heading(Player.m_localPlayer,direction),MountedAim.Target(Player.m_localPlayer,Saddle,direction),running,comfort);}
 /// <summary>
 /// Resets the rider-side and owner-side state together. The saddle's speed field is an enum, so
 /// value 0 is boxed to that enum type; only the owner writes the saddle and the move direction.
 /// </summary>
 internal void Clear(){input=Vector3.zero;rider=actionRider=sentRider=0;auto=lastAuto=false;received=lastSend=-10f;Sprinting=false;reverseSettled=0;aimUntil=0;aimTarget=Vector3.zero;GetComponent<MountedAquatics>()?.Clear();seal?.Cancel();SetCrouch(false);var saddle=Saddle;if(saddle && view && view.IsValid() && view.IsOwner()){Speed.SetValue(saddle,Enum.ToObject(Speed.FieldType,0));ControlDir.SetValue(saddle,Vector3.zero);animal.SetMoveDir(Vector3.zero);}}
 /// <summary>
 /// Crouched stays false when the animator has no crouch parameter. Only the owner pushes the bool
 /// through ZSyncAnimation.
 /// </summary>
 private void SetCrouch(bool value){Crouched=value&&crouchParameter!=null;if(view&&view.IsValid()&&view.IsOwner()&&animationSync&&crouchParameter!=null)animationSync.SetBool(crouchParameter,Crouched);}
 /// <summary>
 /// Entries are numbered like the attack slots. A seal gets fixed text, and another non-humanoid
 /// gets an empty string.
 /// </summary>
 internal string AttackDescription(){var humanoid=animal as Humanoid;if(humanoid==null)return seal?"1:charge; 2:tail sweep":"";var attacks=MountedAim.Attacks(humanoid);return string.Join("; ",attacks.Select((a,i)=>$"{i+1}:{a.Weapon.m_shared.m_name}/{a.Animation}"));}
 /// <summary>
 /// Without an active charge, the attack is refused while attacking, staggering or knocked back;
 /// with an active charge it is always refused. A Volture pays the attack's stamina, or 8 when that
 /// is zero, and fails if the saddle holds less.
 /// </summary>
 private bool TryAttack(int slot){ if(GetComponent<MountCharge>()?.Active!=true?animal.InAttack()||animal.IsStaggering()||animal.IsKnockedBack():true)return false; if(seal) return seal.TryAttack(slot,Saddle,aimTarget); var humanoid=animal as Humanoid; if(humanoid==null)return false; var attacks=MountedAim.Attacks(humanoid); if(slot<1||slot>attacks.Count){MountRegistry.Diagnostic("attack-slot-"+Utils.GetPrefabName(gameObject)+"-"+slot,$"Attack {slot} unavailable (native count={attacks.Count}).");return false;} var selected=attacks[slot-1]; var saddle=Saddle; float cost=0f; if(IsVolture){var attack=selected.Secondary?selected.Weapon.m_shared.m_secondaryAttack:selected.Weapon.m_shared.m_attack;cost=attack.m_attackStamina>0?attack.m_attackStamina:8f;if(!saddle||saddle.GetStamina()<cost)return false;}
  // Crouch is dropped before the attack animation starts.
  SetCrouch(false);
  // The unarmed weapon is selected by unequipping the current item, and any other weapon is
  // equipped directly. The attack aborts unless the selected weapon is now current, and stamina is
  // spent only if the attack actually started.
  if(humanoid.m_unarmedWeapon&&selected.Weapon==humanoid.m_unarmedWeapon.m_itemData){var old=humanoid.GetCurrentWeapon();if(old!=null&&old!=selected.Weapon)humanoid.UnequipItem(old,false);}else humanoid.EquipItem(selected.Weapon,false); if(humanoid.GetCurrentWeapon()!=selected.Weapon)return false; bool started=humanoid.StartAttack(null,selected.Secondary); if(started&&cost>0)UseStamina(saddle,cost); Plugin.Info($"MOUNT ATTACK EXEC {Utils.GetPrefabName(gameObject)} slot={slot} animation={selected.Animation} started={started}"); return started; }
 /// <summary>
 /// With stale input, config not ready or an attack in progress, the mount is halted: no move, no
 /// run, gait 0.
 /// </summary>
 internal void Ride(Sadle saddle,float dt){long current=view.GetZDO().GetLong(ZDOVars.s_user,0); if(!MovementMath.Fresh(rider,current,Time.time,received)||!Plugin.ConfigReady||animal.InAttack()){seal?.Cancel();Sprinting=false;GetComponent<MountedAquatics>()?.Clear();animal.SetMoveDir(Vector3.zero);animal.SetRun(false);Speed.SetValue(saddle,Enum.ToObject(Speed.FieldType,0));LastState="stopped: stale input, attack or synchronization";return;}
  // Axes are turned into a world direction relative to look and clamped to length 1. Backing is
  // true when z is below -0.001 or the direction opposes the flattened forward. While backing,
  // BrakeBeforeReverse returning 0 stops the mount; otherwise movement is scaled by ReverseLimit,
  // and a flyer keeps its vertical part. reverseSettled resets once the mount is no longer
  // backing.
  MountInputMath.PlayerMove(input.x,input.z,look.x,look.z,out double playerX,out double playerZ);Vector3 controlled=Vector3.ClampMagnitude(new Vector3((float)playerX,animal.IsFlying()?input.y:0,(float)playerZ),1);var aquatics=MountedAquatics.Marine(animal)?MountedAquatics.Bind(animal):null;if(!aquatics && seal)GetComponent<MountedAquatics>()?.Clear();Vector3 forward=aquatics?aquatics.Forward():animal.transform.forward;forward.y=0;if(forward.sqrMagnitude<0.0001f)forward=look;forward.Normalize();bool backward=MountRulesMath.Backing(input.z,controlled.x*forward.x+controlled.z*forward.z);bool sprint=MountRulesMath.Sprint(run,backward,input.sqrMagnitude,saddle.GetStamina()); if(sprint||animal.IsSwimming())SetCrouch(false);if(backward){double brakingSeconds=MovementMath.BrakeBeforeReverse(-1,Vector3.Dot(animal.GetVelocity(),forward),dt,ref reverseSettled);float height=controlled.y;controlled*=brakingSeconds==0?0f:Plugin.ReverseLimit.Value;if(animal.IsFlying())controlled.y=height;}else reverseSettled=0;Vector3 controlledLook=look;if(aquatics){aquatics.Step(input.y,dt,current);controlledLook=aquatics.Steering(look);} if(seal)seal.Step(ref controlled,ref controlledLook,ref sprint);
  // Gait is 0 when the direction's squared length is at most 0.01, 1 for walking and 2 for
  // sprinting.
  Sprinting=sprint;animal.SetLookDir(controlledLook);animal.SetMoveDir(controlled);animal.SetRun(sprint);GetComponent<MonsterAI>().ResetRandomMovement();int gait_=controlled.sqrMagnitude>0.01f?(sprint?2:1):0;Speed.SetValue(saddle,Enum.ToObject(Speed.FieldType,gait_));ControlDir.SetValue(saddle,look);
  // Swimming mounts other than the Volture use the swim drain; otherwise the run drain applies
  // only while sprinting. Rider skill scales the drain from 1 to 0.5; for example, a drain of 10
  // at skill 0.5 over dt 0.02 costs 0.15.
  if(seal?.Charging!=true&&(controlled.sqrMagnitude>0.01f||(aquatics&&Mathf.Abs(input.y)>0.01f))){float drain=animal.IsSwimming()&&!IsVolture?saddle.m_swimStaminaDrain:(sprint?saddle.m_runStaminaDrain:0);if(drain>0)UseStamina(saddle,drain*Mathf.Lerp(1,.5f,saddle.GetRiderSkill())*dt);}
  // This diagnostic string is read by RidingDiagnostics.Capture.
  LastState=$"axes=({input.x:F2},{input.z:F2}) world={controlled} run={sprint} crouch={Crouched} owner={view.IsOwner()}";}
 /// <summary>
 /// Only the owner answers, within 0.8 s of the last aim target, while the stored rider is still
 /// the ZDO user. The direction must be finite and longer than about 0.03.
 /// </summary>
 internal bool Aim(Vector3 from,out Vector3 direction){direction=Vector3.zero;if(!animal||!view||!view.IsValid()||!view.IsOwner()||!Plugin.CommonControls.Value||Time.time>aimUntil||!Saddle||!Saddle.HaveValidUser()||rider!=view.GetZDO().GetLong(ZDOVars.s_user,0))return false;direction=aimTarget-from;return Valid(direction)&&direction.sqrMagnitude>0.001f;} }
/// <summary>
/// Each saddle binds its creature as soon as the saddle wakes.
/// </summary>
[HarmonyPatch(typeof(Sadle),"Awake")] internal static class BindCommonMount { [HarmonyPostfix] private static void Postfix(Sadle __instance)=>MountRiding.Bind(__instance.GetCharacter()); }
/// <summary>
/// This applies only to the local player riding a saddle. Block maps to bit 2 only when a mounts
/// provider exists or the setting allows it, and crouch is masked out while flying or marine. All
/// native action flags are cleared even when the panel blocks sending.
/// </summary>
[HarmonyPatch(typeof(Player),nameof(Player.SetControls))] internal static class CommonMountActions { [HarmonyPrefix][HarmonyPriority(800)] private static void Prefix(Player __instance,Vector3 ___m_lookDir,ref bool attack,ref bool attackHold,ref bool secondaryAttack,ref bool secondaryAttackHold,ref bool block,ref bool blockHold,ref bool jump,ref bool crouch){if(!Plugin.CommonControls.Value|| __instance!=Player.m_localPlayer || !(__instance.GetDoodadController() is Sadle saddle))return; var riding=CommonMountInput.Controller(saddle);if(!riding)return; bool flying=saddle.GetCharacter().IsFlying()||MountedAquatics.Marine(saddle.GetCharacter());int actions=(attack?1:0)|((block&&(Providers.Mounts!=null||StandaloneSettings.Flag("Use Block Key to Perform Secondary",true)))?2:0)|(secondaryAttack?4:0)|(jump?8:0)|((crouch&&!flying)?16:0);if(!MountPanel.Blocked)riding.SendActions(actions,___m_lookDir);attack=attackHold=secondaryAttack=secondaryAttackHold=block=blockHold=jump=crouch=false;} }
/// <summary>
/// Null for unsupported or untamed creatures; Bind also returns null while riding is not live.
/// </summary>
[HarmonyPatch(typeof(Sadle),nameof(Sadle.ApplyControlls))] internal static class CommonMountInput { internal static MountRiding Controller(Sadle saddle){ var character=saddle.GetCharacter(); if(!MountCapabilities.RidingSupported(character)||!character.IsTamed())return null; return MountRiding.Bind(character); }
  /// <summary>
  /// Returning false skips the native ApplyControlls. A blocked panel still sends a zeroed input,
  /// so the owner keeps getting fresh, motionless controls.
  /// </summary>
  [HarmonyPrefix][HarmonyPriority(0)] private static bool Prefix(Sadle __instance,Vector3 moveDir,Vector3 lookDir,bool run,bool autoRun){ if(!Plugin.CommonControls.Value)return true; var riding=Controller(__instance); if(!riding)return true; if(MountPanel.Blocked){moveDir=Vector3.zero;run=autoRun=false;}
   riding.Send(moveDir,lookDir,run,autoRun); return false;} }
/// <summary>
/// The native routine runs when common controls are off or the saddle has no valid user.
/// </summary>
[HarmonyPatch(typeof(Sadle),"UpdateRiding")] internal static class CommonMountMotion { [HarmonyPrefix][HarmonyPriority(800)] private static bool Prefix(Sadle __instance,float dt,ref bool __result){ if(!Plugin.CommonControls.Value||!__instance.isActiveAndEnabled||!__instance.HaveValidUser())return true;
  // Only the network owner runs Ride; __result=true with false skips the native routine.
  var riding=CommonMountInput.Controller(__instance); if(!riding||!CreatureState.Owner(riding,out ZDO _))return true; riding.Ride(__instance,dt); __result=true; return false;} }
/// <summary>
/// Can only turn the result to true for a ridden, tamed, supported mount whose Crouched flag is
/// set, and never clears a native crouch.
/// </summary>
[HarmonyPatch(typeof(Character),nameof(Character.IsCrouching))] internal static class NativeMountCrouch { [HarmonyPostfix] private static void Postfix(Character __instance,ref bool __result){ if(!Plugin.CommonControls.Value||!MountCapabilities.RidingSupported(__instance)||!__instance.IsTamed()||!__instance.HaveRider())return; var riding=__instance.GetComponent<MountRiding>(); if(riding&&riding.Crouched)__result=true;} }
/// <summary>
/// Dismounting drops all stored input and saddle motion for this mount.
/// </summary>
[HarmonyPatch(typeof(Sadle),nameof(Sadle.OnUseStop))] internal static class ClearCommonInput { [HarmonyPostfix] private static void Postfix(Sadle __instance){var riding=CommonMountInput.Controller(__instance); riding?.Clear();} }
internal static class RidingDiagnostics {
 /// <summary>
 /// until ends the trace window; next is the earliest time of the next log line.
 /// </summary>
 private static float until,next;
 /// <summary>
 /// Defaults to 20 s. An unparsable value or one outside 1..120 prints a notice and leaves the
 /// window unchanged. Before the window opens, the current bindings are printed and logged.
 /// </summary>
 internal static void RegisterCommands()=>new Terminal.ConsoleCommand("zf_input",Texts.T("zf_input [secondes] : traces des commandes Bjorn/Lox/Asksvin/Moose, 20 s par défaut.","zf_input [seconds]: Bjorn/Lox/Asksvin/Moose input trace, default 20s."),args=>{float seconds=20;if(args.Args.Length>1&&(!float.TryParse(args.Args[1],System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out seconds)||seconds<1||seconds>120)){args.Context.AddString(Texts.T("Durée : de 1 à 120 secondes.","Duration: 1..120 seconds."));return;}until=Time.time+seconds;next=0;foreach(string name in new[]{"Forward","Backward","Left","Right","Run","AutoRun","Crouch","Jump","Attack","Block","SecondaryAttack"}){string describe=$"{name} = {(ZInput.instance==null?"unavailable":ZInput.instance.GetBoundKeyString(name,false))}";Plugin.Info("INPUT BIND "+describe);args.Context.AddString(describe);}
 if(Player.m_localPlayer&&Player.m_localPlayer.GetDoodadController() is Sadle saddle){var riding=CommonMountInput.Controller(saddle);if(riding)args.Context.AddString(Texts.T("Attaques natives : ","Native attacks: ")+riding.AttackDescription());}
 args.Context.AddString(Texts.T("Fermer la console, effectuer les commandes ; traces dans BepInEx/LogOutput.log. Répéter sur Bjorn, Lox, Asksvin et Moose.","Close console, perform inputs; trace in BepInEx/LogOutput.log. Repeat on Bjorn, Lox, Asksvin and Moose."));},isSecret:false);
 /// <summary>
 /// Throttled to one line per 0.25 s; a 20 s window started at time 100 logs until 120, about 80
 /// lines at most.
 /// </summary>
 internal static void Capture(Sadle saddle,Vector3 move,Vector3 look,bool run,bool autoRun){ if(Time.time>until||Time.time<next)return;next=Time.time+.25f;var character=saddle.GetCharacter();if(!character)return;var riding=CommonMountInput.Controller(saddle);Plugin.Info($"INPUT {Utils.GetPrefabName(character.gameObject)} raw=({move.x:F3},{move.z:F3}) look={look} run={run} auto={autoRun} common={riding&&Plugin.CommonControls.Value} state={riding?.LastState??"native"}");} }
/// <summary>
/// The higher priority places this prefix ahead of CommonMountInput's, so raw saddle input is
/// logged before common controls handle it.
/// </summary>
[HarmonyPatch(typeof(Sadle),nameof(Sadle.ApplyControlls))] internal static class TraceRidingInput { [HarmonyPrefix][HarmonyPriority(800)] private static void Prefix(Sadle __instance,Vector3 moveDir,Vector3 lookDir,bool run,bool autoRun)=>RidingDiagnostics.Capture(__instance,moveDir,lookDir,run,autoRun); }
}
