/*
 * Lets the rider of a tamed ground mount turn jump presses into a forward charge, which the
 * machine owning the animal simulates. On the rider's client, the SetControls prefix takes over
 * jump and sends it as numbered taps over a per-animal RPC. Update sends a zero value every
 * quarter second as a lease. On the owner, Receive checks the sender against the saddle's user and
 * feeds taps to the gesture, and StartCharge records direction, speed and attack timing.
 * FixedUpdate then drives velocity until Finish runs. While a charge is active, the UpdateRiding
 * prefix swaps normal steering for Hold, and ZDO flags let the rider's client mute attack and
 * block input.
 */
using HarmonyLib;
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace RenteNo
{
    /// <summary>
    /// An order this high makes Update and FixedUpdate run after scripts with lower order values,
    /// so the velocity set in FixedUpdate is applied after theirs.
    /// </summary>
    [DefaultExecutionOrder(20000)]
    internal sealed class MountCharge:MonoBehaviour
    {
        /// <summary>
        /// rider is the user whose taps are accepted, owner is the last seen ZDO owner, sequence is
        /// the highest tap accepted, and sent is this client's outgoing tap counter.
        /// </summary>
        private Humanoid animal;ZNetView view;Rigidbody body;Sadle saddle;long rider,owner;float nextLease;int sequence,sent;float started;const string Rpc="Ellavex_ChargeTap_v2";
        /// <summary>
        /// lease starts at -10 so FixedUpdate clears at once until the first heartbeat arrives.
        /// </summary>
        readonly MountInputMath.JumpGesture gesture=new MountInputMath.JumpGesture();float lease=-10;
        /// <summary>
        /// Reuses an existing component. It rebinds, after Release unregisters the old RPC, only
        /// when the view or saddle changed, so repeated calls register the handler once.
        /// </summary>
        internal static MountCharge Bind(Sadle s){
            if(PlacementLifecycle.Ending||!s)return null;
            Character c=s.GetCharacter();
            if(!c||!c.GetComponent<Humanoid>()||!c.GetComponent<Rigidbody>()||c.GetComponent<Growup>())return null;
            ZNetView z=c.GetComponent<ZNetView>();
            if(!z||!z.IsValid())return null;
            MountCharge m=c.GetComponent<MountCharge>();if(!m)m=c.gameObject.AddComponent<MountCharge>();
            if(m.view!=z||m.saddle!=s){m.Release();m.animal=c.GetComponent<Humanoid>();m.body=c.GetComponent<Rigidbody>();
                m.view=z;m.saddle=s;m.view.Register<int>(Rpc,m.Receive);}
            return m;
        }
        /// <summary>
        /// Runs each frame in place of the saddle's riding logic. It zeroes move input and the
        /// saddle's private speed, and points control along the charge, so normal riding does not
        /// fight the charge velocity.
        /// </summary>
        internal void Hold(){
            animal.SetMoveDir(Vector3.zero);animal.SetRun(false);animal.SetLookDir(direction,0);
            Speed.SetValue(saddle,Enum.ToObject(Speed.FieldType,0));
            Control.SetValue(saddle,direction);
        }
        /// <summary>
        /// Each press gets a higher number. The owner drops numbers not above the last accepted
        /// one, so duplicated or late packets are ignored.
        /// </summary>
        internal void Tap(){if(view&&view.IsValid())view.InvokeRPC(Rpc,++sent);}
        internal void Cancel(){if(view&&view.IsValid())view.InvokeRPC(Rpc,-1);}
        bool Valid(long sender){
            return Plugin.ChargeEnabled.Value&&Plugin.ConfigReady&&view.IsValid()&&view.IsOwner()
                &&animal.IsTamed()&&!animal.IsDead()&&saddle.isActiveAndEnabled
                &&MountInteractions.Occupied(saddle)&&sender!=0
                &&sender==view.GetZDO().GetLong(ZDOVars.s_user,0);
        }
        /// <summary>
        /// -1 cancels, 0 is a heartbeat that only renews the lease, and positive values are taps.
        /// The lease is renewed before the sequence check, so even stale taps keep it alive.
        /// Example: after taps 1 and 2, a delayed 1 is dropped because 1 &lt;= 2.
        /// </summary>
        void Receive(long sender,int incoming){
            if(!Valid(sender))return;
            long currentOwner=view.GetZDO().GetOwner();
            if(owner!=currentOwner){owner=currentOwner;Clear();}
            if(incoming==-1){Clear();return;}
            if(rider!=sender){Clear();rider=sender;}
            lease=Time.realtimeSinceStartup;
            if(incoming==0||incoming<=sequence||incoming<=0)return;
            sequence=incoming;
            // Taps during a charge still advance sequence but never reach the gesture.
            if(Active)return;
            bool jumpNow;
            bool charge=gesture.Tap(Time.time,Plugin.DoubleTapWindow.Value,out jumpNow);
            if(jumpNow)animal.Jump(false);
            if(charge)StartCharge();
        }
        internal bool Active;MountCapabilities.WeaponAttack attack;Vector3 direction,previous,origin;
        float speed,travel,path,stalled,peak,windup,reach;bool attacking,attackStarted;
        /// <summary>
        /// Example: "Attack Horns" and "attack_horns" both become "attackhorns".
        /// </summary>
        static string Key(string s){return new string(s.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();}
        /// <summary>
        /// Resets state when control is lost. An active charge ends with braking, and sequence
        /// returns to 0, so the rider's still-growing sent counter is accepted again.
        /// </summary>
        internal void Clear(){
            if(Active)Finish("rider/control lost",true);
            if(view&&view.IsValid()&&view.IsOwner()){view.GetZDO().Set("zf_charge_active",false);view.GetZDO().Set("zf_charge_user",0L);}
            gesture.Clear();rider=0;sequence=0;}
        /// <summary>
        /// Clears view, so the next Bind registers the RPC afresh.
        /// </summary>
        internal void Release(){
            Clear();
            if(view)view.Unregister(Rpc);
            view=null;animal=null;body=null;saddle=null;
            owner=0;sent=0;
        }
        void OnDisable(){Release();}
        void OnDestroy(){Release();}
        /// <summary>
        /// Only the client whose local player sits in this saddle sends heartbeats. While
        /// MountPanel.Blocked holds, none are sent, and the owner's lease runs out.
        /// </summary>
        void Update(){
            if(MountPanel.Blocked)return;
            if(Player.m_localPlayer&&Player.m_localPlayer.GetDoodadController()==(object)saddle
                &&view&&view.IsValid()&&Time.realtimeSinceStartup>=nextLease){
                nextLease=Time.realtimeSinceStartup+.25f;view.InvokeRPC(Rpc,0);}
        }
        /// <summary>
        /// Braking cancels only horizontal velocity, and only on the owner with an active
        /// non-kinematic body. The log compares the forward travel counted by FixedUpdate with real
        /// planar displacement.
        /// </summary>
        void Finish(string reason,bool brake){
            Active=false;
            if(view&&view.IsValid()&&view.IsOwner()){view.GetZDO().Set("zf_charge_active",false);view.GetZDO().Set("zf_charge_user",0L);}
            if(brake&&body&&body.gameObject.activeInHierarchy&&!body.isKinematic&&view&&view.IsValid()&&view.IsOwner()){
                Vector3 lateral=body.linearVelocity;lateral.y=0;body.AddForce(-lateral,ForceMode.VelocityChange);
            }
            Vector3 displacement=(body?body.position:previous)-origin;displacement.y=0;
            Plugin.Info(string.Format("CHARGE RESULT {0} reason={1} target={2:F3} projectedMetres={3:F3} planarDisplacement={4:F3} pathMetres={5:F3} elapsed={6:F3} attackRequests={7} attackStarted={8}; actual owner Rigidbody positions, NOT inferred speed×duration.",Utils.GetPrefabName(gameObject),reason,Plugin.ChargeDistance.Value,travel,displacement.magnitude,path,Time.time-started,attacking?1:0,attackStarted));
        }
        void FixedUpdate()
        {
            if(!view||!view.IsValid()||!view.IsOwner())return;
            long currentOwner=view.GetZDO().GetOwner();if(owner!=currentOwner){owner=currentOwner;Clear();}
            if(!Valid(view.GetZDO().GetLong(ZDOVars.s_user,0))||rider!=view.GetZDO().GetLong(ZDOVars.s_user,0)){Clear();return;}
            // Heartbeats come every 0.25 s, so 0.8 s lets about three go missing before the charge
            // is cleared.
            if(Time.realtimeSinceStartup-lease>.8f){Clear();return;}
            if(gesture.SingleDue(Time.time))animal.Jump(false);
            if(!Active)return;
            Vector3 motion=body.position-previous;motion.y=0;previous=body.position;
            // travel counts only forward progress, while path counts all planar motion. Example:
            // motion (0.3,0,0.4) with direction (0,0,1) gives advanced 0.4 and path 0.5.
            float advanced=Mathf.Max(0,Vector3.Dot(motion,direction));travel+=advanced;path+=motion.magnitude;
            float remaining=Plugin.ChargeDistance.Value-travel;
            if(remaining<=.03f){Finish("distance",true);return;}
            // Example: a distance of 10 and a peak of 10 allow 10/10*4+2 = 6 seconds.
            if(animal.IsSwimming()||animal.IsStaggering()||animal.IsKnockedBack()||Time.time-started>Plugin.ChargeDistance.Value/peak*4+2){Finish("state/timeout",true);return;}
            // After a 0.2 s grace period, time with under 5 mm of progress per step adds up, and
            // over 0.22 s ends the charge.
            if(Time.time-started>.2f){stalled=advanced<.005f?stalled+Time.fixedDeltaTime:0;if(stalled>.22f){Finish("blocked/stalled",true);return;}}
            speed=(float)ChargeMath.Speed(speed,peak,remaining,Time.fixedDeltaTime);
            RaycastHit hit;
            // Sweeps at least 0.08 m ahead. The rider's own player collider is ignored, and only
            // surfaces facing into the charge (dot below -0.45) stop it.
            if(body.SweepTest(direction,out hit,Mathf.Max(.08f,speed*Time.fixedDeltaTime),QueryTriggerInteraction.Ignore)){
                Player player=hit.collider.GetComponentInParent<Player>();
                if((!player||player.GetDoodadController()!=(object)saddle)&&Vector3.Dot(hit.normal,direction)<-.45f){Finish("obstacle",true);return;}
            }
            // attacking is set before the equip check, so at most one attack request is made per
            // charge, even if equipping fails.
            if(!attacking&&ChargeMath.Offensive(remaining,speed,reach,windup)){
                attacking=true;animal.EquipItem(attack.Weapon,false);
                if(animal.GetCurrentWeapon()==attack.Weapon)attackStarted=animal.StartAttack(null,attack.Secondary);
                Plugin.Info(string.Format("CHARGE OFFENSIVE {0} actualTravel={1:F3} remaining={2:F3} started={3}; one native attack request.",Utils.GetPrefabName(gameObject),travel,remaining,attackStarted));
            }
            animal.SetLookDir(direction,0);
            Vector3 current=body.linearVelocity;current.y=0;
            // VelocityChange sets horizontal velocity to direction*speed and leaves vertical
            // velocity alone, so gravity still acts.
            body.AddForce(direction*speed-current,ForceMode.VelocityChange);
        }
        void OnCollisionStay(Collision collision){
            if(!Active||!view||!view.IsOwner())return;
            // Uses a stricter facing threshold than the sweep, -0.6 against -0.45.
            if(collision.contacts.Any(c=>Vector3.Dot(c.normal,direction)<-.6f))Finish("contact obstacle",true);
        }
        /// <summary>
        /// Read from ZDO flags, so it also works on a rider's client that does not own the animal.
        /// </summary>
        internal bool ActiveForRider=>view&&view.IsValid()&&view.GetZDO().GetBool("zf_charge_active",false)
            &&view.GetZDO().GetLong("zf_charge_user",0)==view.GetZDO().GetLong(ZDOVars.s_user,0)&&saddle.HaveValidUser();
        static readonly FieldInfo Speed=AccessTools.Field(typeof(Sadle),"m_speed");
        static readonly FieldInfo Control=AccessTools.Field(typeof(Sadle),"m_controlDir");
        /// <summary>
        /// Requires a server-clock time. The cooldown is stored in the ZDO in milliseconds.
        /// Example: measured 50000 with a 3 s cooldown stores 53000.
        /// </summary>
        void StartCharge(){
            long measured;if(!ServerClock.TryLeaseNow(out measured))return;
            if(animal.IsSwimming()||!animal.IsOnGround()||animal.InAttack()||animal.IsStaggering()||animal.IsKnockedBack()
                ||!MountInputMath.DashReady(measured/1000.0,view.GetZDO().GetLong("zf_charge_ready_ms_v2",0)/1000.0,
                    saddle.GetStamina(),Plugin.DashCost.Value))return;
            attack=MountCapabilities.Attacks(animal.GetInventory().GetAllItems()).FirstOrDefault();
            if(attack==null){Plugin.Info("CHARGE refused: no native primary attack on "+Utils.GetPrefabName(gameObject));return;}
            Attack data=attack.Secondary?attack.Weapon.m_shared.m_secondaryAttack:attack.Weapon.m_shared.m_attack;
            reach=Mathf.Max(.5f,data.m_attackRange);windup=Plugin.ChargeLead.Value;
            Animator anim=animal.GetComponentInChildren<Animator>(true);
            string prefab=Utils.GetPrefabName(gameObject);
            // Maps attack names for two prefabs to their clip names, and otherwise uses the attack
            // name unchanged.
            string clipName=prefab=="Lox"&&attack.Animation=="attack_bite"?"Attack"
                :prefab=="Lox"&&attack.Animation=="attack_stomp"?"Stomp"
                :prefab=="Moose"&&attack.Animation=="attack_horn"?"Attack Horns"
                :attack.Animation;
            AnimationClip clip=anim?.runtimeAnimatorController?.animationClips.FirstOrDefault(c=>Key(c.name)==Key(clipName));
            AnimationEvent hit=clip?.events.Where(e=>e.functionName=="Hit"||e.functionName.IndexOf("AttackTrigger",StringComparison.OrdinalIgnoreCase)>=0)
                .OrderBy(e=>e.time).FirstOrDefault();
            // Windup uses the first hit event time if it lies strictly between 0 and 2 seconds,
            // and ChargeLead otherwise.
            if(hit!=null&&hit.time>0&&hit.time<2)windup=hit.time;
            UseStamina.Invoke(saddle,Plugin.DashCost.Value);
            view.GetZDO().Set("zf_charge_ready_ms_v2",measured+(long)(Plugin.DashCooldown.Value*1000));
            direction=animal.transform.forward;direction.y=0;direction.Normalize();
            origin=previous=body.position;
            // peak is at least 2, which also keeps the timeout division finite.
            peak=Mathf.Max(2,animal.m_runSpeed*Plugin.DashSpeed.Value);
            // Starting from the current forward velocity avoids a jump in speed.
            speed=Mathf.Max(0,Vector3.Dot(body.linearVelocity,direction));travel=path=stalled=0;started=Time.time;Active=true;attacking=attackStarted=false;
            view.GetZDO().Set("zf_charge_active",true);
            view.GetZDO().Set("zf_charge_user",rider);
            Plugin.Info(string.Format("CHARGE START {0} targetMetres={1} peak={2} attack={3} nativeReach={4} windup={5}; physical travel measured, collisions/gravity retained.",Utils.GetPrefabName(gameObject),Plugin.ChargeDistance.Value,peak,attack.Animation,reach,windup));
        }
        static readonly Action<Sadle,float> UseStamina=AccessTools.MethodDelegate<Action<Sadle,float>>(AccessTools.Method(typeof(Sadle),"UseStamina"));
    }
    [HarmonyPatch(typeof(Sadle),"Awake")]
    internal static class BindCharge
    {
        [HarmonyPostfix]static void Postfix(Sadle __instance){MountCharge.Bind(__instance);}
    }
    [HarmonyPatch(typeof(Sadle),"OnUseStop")]
    internal static class ClearCharge
    {
        /// <summary>
        /// Stopping use of the saddle clears any charge and the rider's state.
        /// </summary>
        [HarmonyPostfix]static void Postfix(Sadle __instance){MountCharge.Bind(__instance)?.Clear();}
    }
    [HarmonyPatch(typeof(Sadle),"UpdateRiding")]
    internal static class ChargeMotion
    {
        /// <summary>
        /// While a charge is active, it skips the original and reports true, but only when
        /// CreatureState.Owner succeeds. A destroyed saddle or missing character skips the original
        /// with false.
        /// </summary>
        [HarmonyPrefix,HarmonyPriority(802)]
        static bool Prefix(Sadle __instance,ref bool __result)
        {
            if(!__instance){__result=false;return false;}
            if(!__instance.isActiveAndEnabled)return true;
            Character animal=__instance.GetCharacter();if(!animal){__result=false;return false;}
            MountCharge charge=animal.GetComponent<MountCharge>();ZDO owner;
            if(!charge||!charge.Active||!CreatureState.Owner(charge,out owner))return true;
            charge.Hold();__result=true;return false;
        }
    }
    [HarmonyPatch(typeof(Player),"SetControls")]
    internal static class AllMountChargeInput
    {
        [HarmonyPrefix,HarmonyPriority(803)]
        static void Prefix(Player __instance,ref bool jump,ref bool attack,ref bool attackHold,
            ref bool block,ref bool blockHold,ref bool secondaryAttack,ref bool secondaryAttackHold)
        {
            // Only the local player riding a saddle is affected.
            if(!Plugin.ChargeEnabled.Value||__instance!=Player.m_localPlayer||!(__instance.GetDoodadController() is Sadle saddle))return;
            Character animal=saddle.GetCharacter();if(!animal||!animal.IsTamed())return;
            // Flying, marine and can-fly mounts keep their normal jump.
            if(animal.IsFlying()||MountedAquatics.Marine(animal)||animal.GetComponent<MountUp.Mountable>()?.canfly==true)return;
            MountCharge charge=MountCharge.Bind(saddle);if(!charge)return;
            if(jump&&!MountPanel.Blocked)charge.Tap();
            // Once a charge component is bound, jump is always consumed, so the mount never jumps
            // from this input directly; the owner's gesture decides.
            jump=false;
            if(charge.ActiveForRider)attack=attackHold=block=blockHold=secondaryAttack=secondaryAttackHold=false;
        }
    }
}
