/*
 * Gives a ridden seal a stamina-paid charge or tail sweep, and changes how controlled mounts move.
 * MountedSeal starts an attack in TryAttack and overrides steering and applies damage from Step.
 * It writes the sweep's start time to the creature's ZDO so that LateUpdate can pose the tail on
 * every client. RiddenSealTerrain puts faster, snow-free movement values in place around each
 * UpdateMotion call and then restores them. Three transpilers send vertical swimming, flight and
 * an external thrust call through MountedVerticalMotion, and each one throws if it does not find
 * its expected number of calls.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace RenteNo;

/// <summary>Executes the ridden seal's one-shot attack. Its tail pose is visual only.</summary>
internal sealed class MountedSeal:MonoBehaviour {
  /// <summary>
  /// ZDO key holding the server-clock time in milliseconds before which no new attack may start;
  /// both attack kinds share it.
  /// </summary>
  const string Ready="zf_seal_attack_ready";
  /// <summary>
  /// ZDO key holding the sweep start time multiplied by the side (+1 or -1), so one long carries
  /// both the timing and the direction; 0 means no sweep is shown.
  /// </summary>
  const string SweepStart="zf_seal_tail_start";
  const float ChargeDuration=.65f,SweepDuration=.5f;
  static readonly int Obstacles=LayerMask.GetMask("Default","static_solid","piece","terrain","vehicle");
  Character animal; ZNetView view; Transform tail; Quaternion nativeTail;
  /// <summary>
  /// attack is 0 when idle, 1 during a charge and 2 during a sweep; side is +1 for the seal's right
  /// and -1 for its left.
  /// </summary>
  bool posed,struck; int attack,side; float started; Vector3 forward;
  /// <summary>
  /// hit holds every character already damaged by the current attack, so a charge, which strikes on
  /// each Step, damages each victim once; nearby is a reused scratch list.
  /// </summary>
  readonly HashSet<Character> hit=new(); readonly List<Character> nearby=new();

  internal static bool IsAdult(Character c)=>c&&CreatureState.Is(c,"Seal")&&!c.GetComponent<Growup>();
  /// <summary>
  /// Returns the existing component or adds one, so repeated calls do not stack duplicates.
  /// </summary>
  internal static MountedSeal Bind(Character c)=>c.TryGetComponent(out MountedSeal existing)?existing:c.gameObject.AddComponent<MountedSeal>();
  /// <summary>
  /// The tail bone may not be found; LateUpdate then skips posing.
  /// </summary>
  void Awake() {animal=GetComponent<Character>();view=GetComponent<ZNetView>();tail=transform.Find("Visual/Armature/Chest/Spine_01/Spine_02");}

  /// <summary>
  /// Attacks run only on the client that owns the creature's ZDO, and only while the creature is
  /// tamed, alive, ridden and registered for controls.
  /// </summary>
  internal bool UnderControl { get { return Plugin.ConfigReady && Plugin.CommonControls.Value && animal && animal.IsTamed() && !animal.IsDead() && view && view.IsValid() && view.IsOwner() && animal.HaveRider() && MountRegistry.Controls("Seal"); } }
  internal bool Charging { get { return attack==1; } }
  internal bool Striking { get { return attack!=0; } }

  internal bool TryAttack(int slot,Sadle saddle,Vector3 target) {
    // Only slot 1 (charge) and slot 2 (sweep) are accepted, and not while an attack is running or
    // while the seal is neither swimming nor grounded; a failed server clock lease also rejects
    // the attempt.
    if(slot!=1&&slot!=2||attack!=0||!UnderControl||!animal.CanMove()||(!animal.IsSwimming()&&!animal.IsOnGround())||!ServerClock.TryLeaseNow(out long now))return false;
    ZDO values=view.GetZDO(); float cost=slot==1?Plugin.DashCost.Value:8f;
    if(now<values.GetLong(Ready,0L)||saddle.GetStamina()<cost||(slot==1&&!Plugin.ChargeEnabled.Value))return false;
    // A normalized zero vector is zero, so a forward axis pointing straight up or down fails the
    // 0.9 check and no attack starts.
    forward=Vector3.ProjectOnPlane(transform.forward,Vector3.up).normalized; if(forward.sqrMagnitude<.9f)return false;
    // The sweep goes left only when the target lies more than 0.1 units to the seal's left along
    // its right axis; otherwise it goes right.
    attack=slot;side=Vector3.Dot(target-animal.GetCenterPoint(),transform.right)<-.1f?-1:1;started=Time.time;struck=false;hit.Clear();
    MountRiding.UseStamina.Invoke(saddle,cost);
    // The cooldown is stored in milliseconds: a sweep started at now=5000 sets Ready to 6200,
    // while a charge uses the configured dash cooldown in seconds.
    values.Set(Ready,now+(long)(1000*(slot==1?Plugin.DashCooldown.Value:1.2f)));
    // A left sweep at now=5000 stores -5000, which LateUpdate decodes with Math.Abs and
    // Mathf.Sign.
    if(slot==2)values.Set(SweepStart,side*now);
    return true;
  }

  /// <summary>
  /// Overrides the rider's inputs while an attack runs: a charge drives straight along the locked
  /// forward at sprint, and a sweep stands still facing that direction.
  /// </summary>
  internal void Step(ref Vector3 movement,ref Vector3 steering,ref bool sprint) {
    if(attack==0)return;
    float elapsed=Time.time-started;
    if(elapsed>=(Charging?ChargeDuration:SweepDuration)||animal.IsStaggering()||animal.IsKnockedBack()) {Cancel();return;}
    steering=forward;
    movement=Charging?forward:Vector3.zero;
    sprint=Charging;
    // A charge strikes on every Step and relies on hit to damage each victim once; a sweep strikes
    // a single time, 0.2 s after it starts.
    if(Charging||(!struck&&elapsed>=.2f)) {Strike(Charging);struck=true;}
  }

  void Strike(bool charge) {
    Vector3 center=animal.GetCenterPoint(),lateral=side*transform.right;
    float radius=Mathf.Max(.3f,animal.GetRadius());
    // The strike lane is a segment. A charge lane starts at the front of the body and runs forward
    // 1.5*max(1,radius). A sweep lane starts one radius behind the center and runs sideways,
    // tilted back by 0.35 of forward, for 1.9*max(1,radius). With radius 0.8 a charge lane runs
    // from 0.8 to 2.3 units ahead of the center.
    Vector3 start=center+forward*(charge?radius:-radius),direction=charge?forward:(lateral-.35f*forward).normalized;
    Vector3 end=start+direction*(charge?1.5f:1.9f)*Mathf.Max(1f,radius);
    float searchRadius=Mathf.Max(.55f,radius*.8f);
    nearby.Clear();
    // The query radius covers the whole lane plus a margin, so candidates are gathered broadly and
    // filtered precisely below.
    Character.GetCharactersInRange(start,(end-start).magnitude+searchRadius+3f,nearby);
    foreach(Character victim in nearby) {
      // Players, tamed creatures, non-enemies and characters already hit are skipped; only capsule
      // colliders are tested.
      if(!victim||victim==animal||victim.IsDead()||victim.IsPlayer()||victim.IsTamed()||hit.Contains(victim)||!BaseAI.IsEnemy(animal,victim)||victim.GetCollider() is not CapsuleCollider collider||!collider)continue;
      Vector3 offset=victim.GetCenterPoint()-center;
      // A charge ignores victims behind the seal's center; a sweep ignores those not on the chosen
      // side.
      if(charge?Vector3.Dot(offset,forward)<0:side*Vector3.Dot(offset,transform.right)<=0)continue;
      // Projects the victim's center onto the lane, clamped to the lane's ends, and takes the
      // collider's closest point to that lane point.
      float along=Mathf.Clamp(Vector3.Dot(victim.GetCenterPoint()-start,direction),0,(end-start).magnitude);
      Vector3 lane=start+direction*along,point=collider.ClosestPoint(lane);
      // A hit needs that point within searchRadius of the lane and a line from the seal's center
      // that no Obstacles layer blocks.
      if((point-lane).sqrMagnitude>searchRadius*searchRadius||Physics.Linecast(center,point,Obstacles,QueryTriggerInteraction.Ignore))continue;
      HitData damage=new HitData { m_point=point,m_dir=direction,m_pushForce=charge?22:14,m_blockable=true,m_dodgeable=true,m_hitCollider=collider,m_hitType=HitData.HitType.EnemyHit };
      // Damage grows by half per level above 1: a level 3 seal's charge deals 20*(1+0.5*2)=40 and
      // its sweep 28.
      damage.m_damage.m_blunt=(charge?20:14)*(1+.5f*(animal.GetLevel()-1));
      damage.SetAttacker(animal); hit.Add(victim); victim.Damage(damage);
    }
  }

  internal void Cancel() {
    // Only the owner writes the ZDO; zeroing SweepStart ends the tail pose on every client.
    if(attack==2&&view&&view.IsValid()&&view.IsOwner())view.GetZDO().Set(SweepStart,0L);
    attack=0;hit.Clear();
  }
  /// <summary>
  /// Undoes the previous frame's tail offset before LateUpdate applies a fresh one, so the rotation
  /// does not build up across frames.
  /// </summary>
  void Update()=>RestoreTail();
  void LateUpdate() {
    if(!tail||!view||!view.IsValid()||!animal.HaveRider())return;
    long start=view.GetZDO().GetLong(SweepStart,0L);
    if(start==0||!ServerClock.TryLeaseNow(out long now))return;
    // Progress runs from 0 to 1 over the 0.5 s sweep in server milliseconds: start -10000 and now
    // 10250 give (10250-10000)/1000*2=0.5.
    float progress=(now-Math.Abs(start))/1000f*2;
    if(progress<=0||progress>=1)return;
    nativeTail=tail.localRotation;
    // Yaw follows a half sine that peaks at 55 degrees and takes its direction from the sign of
    // start; progress 0.5 with a negative start gives +55.
    float yaw=-Mathf.Sign(start)*55*Mathf.Sin(progress*Mathf.PI);
    // Rotates around world up, expressed in the bone parent's space, on top of the rotation saved
    // in nativeTail.
    tail.localRotation=Quaternion.AngleAxis(yaw,tail.parent.InverseTransformDirection(Vector3.up))*nativeTail;posed=true;
  }
  void RestoreTail() { if(posed&&tail)tail.localRotation=nativeTail; posed=false; }
  void OnDisable() { RestoreTail(); Cancel(); }
}

/// <summary>
/// For a controlled ridden seal, raises the speed floors, sets m_iceShoes, removes the deep snow
/// slowdown and normalizes the tilt; the finalizer puts back every saved value.
/// </summary>
[HarmonyPatch(typeof(Character),nameof(Character.UpdateMotion))]
internal static class RiddenSealTerrain {
  [HarmonyPrefix]static void Prefix(Character __instance,ref bool ___m_iceShoes,ref Vector3 ___m_groundTiltNormal,out State __state){
    // A default State has Changed false, so the finalizer leaves all other characters untouched.
    __state=default;
    if(!__instance.TryGetComponent(out MountedSeal seal)||!seal.UnderControl)return;
    __state=new State { Changed=true,Ice=___m_iceShoes,Snow=__instance.m_deepSnowSlowMax,Walk=__instance.m_walkSpeed,Jog=__instance.m_speed,Run=__instance.m_runSpeed,Swim=__instance.m_swimSpeed,SwimAcceleration=__instance.m_swimAcceleration,Tilt=___m_groundTiltNormal };
    if(___m_groundTiltNormal.sqrMagnitude>1e-6f)___m_groundTiltNormal.Normalize();
    ___m_iceShoes=true;__instance.m_deepSnowSlowMax=0;
    // Speeds are only raised: a base run speed of 8 becomes 12, while 14 stays 14.
    __instance.m_walkSpeed=Mathf.Max(9,__instance.m_walkSpeed);__instance.m_speed=Mathf.Max(9,__instance.m_speed);__instance.m_runSpeed=Mathf.Max(12,__instance.m_runSpeed);
    if(__instance.IsSwimming()) { bool sprint=__instance.GetComponent<MountRiding>()?.Sprinting??false;__instance.m_swimSpeed=Mathf.Max(sprint?16:12,__instance.m_swimSpeed);__instance.m_swimAcceleration=Mathf.Max(.6f,__instance.m_swimAcceleration); }
    // During a charge, run and swim speed both become the larger of run speed times the dash
    // multiplier and swim speed, e.g. 12*1.5=18.
    if(seal.Charging) { float run=Mathf.Max(__instance.m_runSpeed*Plugin.DashSpeed.Value,__instance.m_swimSpeed);__instance.m_runSpeed=run;__instance.m_swimSpeed=run; }
  }
  /// <summary>
  /// A Harmony finalizer runs even if UpdateMotion throws, so the temporary values are always
  /// restored.
  /// </summary>
  [HarmonyFinalizer]static void Finalizer(Character __instance,ref bool ___m_iceShoes,ref Vector3 ___m_groundTiltNormal,State __state){
    if(!__state.Changed)return;
    ___m_iceShoes=__state.Ice;___m_groundTiltNormal=__state.Tilt;__instance.m_deepSnowSlowMax=__state.Snow;
    __instance.m_walkSpeed=__state.Walk;__instance.m_speed=__state.Jog;__instance.m_runSpeed=__state.Run;__instance.m_swimSpeed=__state.Swim;__instance.m_swimAcceleration=__state.SwimAcceleration;
  }
  internal struct State { internal bool Changed;internal bool Ice;internal float Snow,Walk,Jog,Run,Swim,SwimAcceleration;internal Vector3 Tilt; }
}

/// <summary>
/// Replacement targets for the transpilers: each takes the original call's arguments, then the
/// character and the patched method's first argument.
/// </summary>
internal static class MountedVerticalMotion {
  static readonly Func<Character,float> AttackSpeed=AccessTools.MethodDelegate<Func<Character,float>>(AccessTools.Method(typeof(Character),"GetAttackSpeedFactorMovement"));
  static readonly AccessTools.FieldRef<Character,bool> Run=AccessTools.FieldRefAccess<Character,bool>("m_run");
  static readonly AccessTools.FieldRef<Character,Rigidbody> Body=AccessTools.FieldRefAccess<Character,Rigidbody>("m_body");
  internal static bool Owned(Character c)=>c&&(c.GetComponent<MountRiding>()?.VerticalControl ?? false)&&!c.IsKnockedBack()&&!c.IsStaggering()&&c.CanMove();
  internal static float SwimApproach(float current,float target,float maxDelta,Character c,float dt) {
    // Non-marine or uncontrolled swimmers get the original MoveTowards result.
    if(!MountedAquatics.Marine(c)||!Owned(c))return Mathf.MoveTowards(current,target,maxDelta);
    // above is the height of the target swim level, the liquid surface minus the depth, over the
    // character's position.
    float depth=MountedAquatics.Depth(c.m_swimDepth,c),above=c.GetLiquidLevel()-depth-c.transform.position.y;
    return (float)VerticalMotionMath.SwimVelocity(current,above,3,dt,Physics.gravity.y);
  }
  internal static void FlightForce(Rigidbody body,Vector3 force,ForceMode mode,Character c,float dt) {
    if(c.IsFlying()&&Owned(c)) {
      // Speed follows the m_run flag scaled by the attack movement factor, and only force.y is
      // replaced; the horizontal force passes through unchanged.
      float speed=(Run(c)?c.m_flyFastSpeed:c.m_flySlowSpeed)*AttackSpeed(c);
      force.y=(float)VerticalMotionMath.FlightForce(body.linearVelocity.y,c.GetMoveDir().y,speed,c.m_acceleration,dt);
    }
    body.AddForce(force,mode);
  }
  internal static void DependencyThrust(Rigidbody body,Vector3 force) {
    Player player=Player.m_localPlayer;
    Sadle saddle=player?MountedView.Current(player):null;
    // Drops the force only when it targets the local player's current mount body and common
    // controls are on.
    if(Plugin.CommonControls.Value&&saddle&&Body(saddle.GetCharacter())==body)return;
    body.AddForce(force);
  }
}

[HarmonyPatch(typeof(Character),nameof(Character.UpdateSwimming))]
internal static class BalancedMountedSwimming {
  [HarmonyTranspiler]internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source) {
    MethodInfo native=AccessTools.Method(typeof(Mathf),nameof(Mathf.MoveTowards),new[]{typeof(float),typeof(float),typeof(float)});
    int replaced=0;
    List<CodeInstruction> codes=source.ToList();
    for(int i=0;i<codes.Count;i++) {
      CodeInstruction code=codes[i];
      // Only MoveTowards calls with a multiply just before them and a 50 or 30 constant three
      // instructions back match. The two loads go right before the call, after its three float
      // operands, and the call's labels move to the first load so that branches still reach it.
      if(code.Calls(native)&&i>=3&&codes[i-1].opcode==OpCodes.Mul&&codes[i-3].opcode==OpCodes.Ldc_R4&&(Equals(codes[i-3].operand,50f)||Equals(codes[i-3].operand,30f))) {
        yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(code);
        yield return new CodeInstruction(OpCodes.Ldarg_1);
        code.operand=AccessTools.Method(typeof(MountedVerticalMotion),nameof(MountedVerticalMotion.SwimApproach));
        replaced++;
      }
      yield return code;
    }
    // Any count other than two aborts the patch rather than rerouting the wrong calls.
    if(replaced!=2)throw new InvalidOperationException("Native swimming vertical response layout changed: "+replaced);
  }
}

[HarmonyPatch(typeof(Character),"UpdateFlying")]
internal static class BalancedMountedFlying {
  [HarmonyTranspiler]internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source) {
    MethodInfo native=AccessTools.Method(typeof(Rigidbody),nameof(Rigidbody.AddForce),new[] { typeof(Vector3),typeof(ForceMode) });
    int replaced=0;
    foreach(CodeInstruction code in source) {
      if(code.Calls(native)) {
        yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(code);
        yield return new CodeInstruction(OpCodes.Ldarg_1);
        // Switching from the instance call to a static call leaves the body on the stack as
        // FlightForce's first argument, followed by force, mode, the character and the first
        // argument.
        code.opcode=OpCodes.Call;
        code.operand=AccessTools.Method(typeof(MountedVerticalMotion),nameof(MountedVerticalMotion.FlightForce));replaced++;
      }
      yield return code;
    }
    if(replaced!=1)throw new InvalidOperationException("Native flying force layout changed: "+replaced);
  }
}

[HarmonyPatch]
internal static class NoDuplicateMountedThrust {
  /// <summary>
  /// Patches only when the mount provider is present.
  /// </summary>
  [HarmonyPrepare]static bool Prepare()=>Providers.Mounts!=null;
  [HarmonyTargetMethod]static MethodBase Target()=>Providers.MountMethod("PrefixSetControls");
  [HarmonyTranspiler]internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source) {
    MethodInfo native=AccessTools.Method(typeof(Rigidbody),nameof(Rigidbody.AddForce),new[] { typeof(Vector3) });
    int replaced=0;
    foreach(CodeInstruction code in source) {
      if(code.Calls(native)) {
        // The rigidbody and force already on the stack become DependencyThrust's arguments.
        code.opcode=OpCodes.Call;
        code.operand=AccessTools.Method(typeof(MountedVerticalMotion),nameof(MountedVerticalMotion.DependencyThrust));replaced++;
      }
      yield return code;
    }
    if(replaced!=2)throw new InvalidOperationException("MountUpRestored thrust layout changed: "+replaced);
  }
}
