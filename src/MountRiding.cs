/*
 * Replaces native saddle control for tamed humanoid mounts with two RPCs sent from the rider's
 * client to the mount's owner. On the rider's side, Harmony prefixes on Player.SetControls and
 * Sadle.ApplyControlls pack the buttons and axes and pass them to SendActions and Send; the native
 * attack and jump flags are cleared, and ApplyControlls is skipped. On the owner, ReceiveControls
 * and ReceiveAction accept data only from the user stored in the ZDO, and Ride replaces
 * Sadle.UpdateRiding, turning the stored axes into move direction, speed, run and stamina use each
 * frame. Crouch reporting, an input-trace console command and small rule helpers support this
 * path.
 */
using System;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.Serialization;
using Jotunn.Utils;
using Jotunn.Managers;
using TMPro;

namespace RenteNo;

[DefaultExecutionOrder(10000)]
internal sealed class MountRiding : MonoBehaviour
{
    /// <summary>
    /// Initialize registers both names and Send/SendActions invoke them, so sender and owner must
    /// use identical strings for the calls to match.
    /// </summary>
    private const string ControlsRpc = "Ellavex_MountControls_v6", ActionRpc = "Ellavex_MountActions_v2";
    private ZNetView view;
    private Humanoid animal;
    /// <summary>
    /// input holds clamped axes in the range -1..1, look is a flattened unit heading, and aimTarget
    /// is a world point.
    /// </summary>
    private Vector3 input, look, aimTarget;
    /// <summary>
    /// Starting at -10 makes input count as stale until the first RPC arrives, and lets the first
    /// Send pass the 0.05 s throttle.
    /// </summary>
    private float received = -10f, lastSend = -10f, aimUntil;
    private bool run, auto, lastAuto;
    /// <summary>
    /// rider is the user whose input was last accepted on the owner, actionRider is the user whose
    /// action sequence is tracked, and sentRider is the user last seen by Send on the rider's
    /// client.
    /// </summary>
    private long rider, actionRider, sentRider;
    private int sendSequence, receiveSequence;
    /// <summary>
    /// Non-public Sadle members are resolved once by reflection and shared by every instance.
    /// </summary>
    private static readonly Action<Sadle, float> UseStamina = AccessTools.MethodDelegate<Action<Sadle, float>>(AccessTools.Method(typeof(Sadle), "UseStamina"));
    /// <summary>
    /// m_speed has an enum type, so values are written through Enum.ToObject on the field's own
    /// type.
    /// </summary>
    private static readonly System.Reflection.FieldInfo Speed = AccessTools.Field(typeof(Sadle), "m_speed");
    private static readonly System.Reflection.FieldInfo ControlDir = AccessTools.Field(typeof(Sadle), "m_controlDir");
    private static readonly System.Reflection.FieldInfo RiderSkill = AccessTools.Field(typeof(Sadle), "m_rideSkill");
    internal string LastState = "no rider input";
    /// <summary>
    /// Passed by ref to BrakeBeforeReverse while backing and reset to 0 otherwise.
    /// </summary>
    private double reverseSettled;
    private Animator animator;
    private ZSyncAnimation animationSync;
    private string crouchParameter;
    internal bool Crouched;

    /// <summary>
    /// Returns null unless riding is live and a Humanoid is present; an existing component is
    /// reused instead of adding a second one.
    /// </summary>
    internal static MountRiding Bind(Character character)
    { if (!PlacementLifecycle.RidingLive(character) || !character.GetComponent<Humanoid>()) return null; var h=character.GetComponent<MountRiding>(); if (!h) h=character.gameObject.AddComponent<MountRiding>(); h.Initialize(); return h;}
    /// <summary>
    /// Returns early when already bound to the same view and animal, so the per-frame call from
    /// Update does not register the RPCs again. A change of view or animal first releases the old
    /// registrations.
    /// </summary>
    private void Initialize()
    { var a=GetComponent<Humanoid>(); var v=GetComponent<ZNetView>(); if(PlacementLifecycle.Ending||!a||a.IsDead()||!v||!v.IsValid()){Release();return;} if(view==v&&animal==a)return; Release(); animal=a; view=v; if(CreatureState.Is(animal,"Bjorn")) { BjornMountSetup.Repair(animal.GetComponent<Tameable>()); } animator=GetComponentInChildren<Animator>(true); animationSync=GetComponent<ZSyncAnimation>(); crouchParameter=MountCapabilities.CrouchParameter(animator); MountLocomotion.Bind(animal); MountPlacement.Bind(animal);
      // Registration comes after Release, so each name is registered once on the current view.
      view.Register<Vector3,Vector3,Vector3,bool,float>(ControlsRpc,ReceiveControls);view.Register<int,Vector3,int>(ActionRpc,ReceiveAction);}
    private void OnEnable(){ if(PlacementLifecycle.RidingLive(GetComponent<Character>())) Initialize(); }
    /// <summary>
    /// Any frame where riding is no longer live releases the bindings; otherwise Initialize is
    /// normally a no-op.
    /// </summary>
    private void Update(){ if(!PlacementLifecycle.RidingLive(GetComponent<Character>())){Release();return;} Initialize(); }
    /// <summary>
    /// Clear runs before view is nulled, because it needs the view and saddle to zero the saddle's
    /// speed on the owner.
    /// </summary>
    internal void Release(){Clear(); if(view){view.Unregister(ControlsRpc);view.Unregister(ActionRpc);} view=null;animal=null;animator=null;animationSync=null;crouchParameter=null;sendSequence=receiveSequence=0;}
    private void OnDisable()=>Release();private void OnDestroy()=>Release();

    private Sadle Saddle => animal ? animal.GetComponent<Tameable>()?.m_saddle : null;
    /// <summary>
    /// True only while the authorized current rider's input is fresh and the mount is not
    /// attacking.
    /// </summary>
    internal bool VerticalControl => animal && Authorize(rider) && MovementMath.Fresh(rider, view.GetZDO().GetLong(ZDOVars.s_user), Time.time, received) && !animal.InAttack();
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static bool Active(Sadle saddle) => saddle && saddle.isActiveAndEnabled;
    /// <summary>
    /// Input is accepted only on the view's owner, only while the saddle has a user, and only from
    /// that exact user id; a sender of 0 is rejected.
    /// </summary>
    private bool Authorize(long sender)
    { var saddle=Saddle; return Plugin.CommonControls.Value && Plugin.ConfigReady && view && view.IsValid() && view.IsOwner() && animal.IsTamed() && !animal.IsDead() && saddle && Active(saddle) && saddle.HaveValidUser() && sender!=0 && sender==(view.GetZDO().GetLong(ZDOVars.s_user)); }
    /// <summary>
    /// Rejects vectors with a NaN or infinite component.
    /// </summary>
    private static bool Valid(Vector3 v) => MovementMath.Finite(v.x)&& MovementMath.Finite(v.y)&& MovementMath.Finite(v.z);
    /// <summary>
    /// A different sender first drops crouch and clears aquatic state before becoming the rider.
    /// </summary>
    private void ChangeRider(long sender){if(rider==sender)return; SetCrouch(false); GetComponent<MountedAquatics>()?.Clear(); rider=sender;}

    /// <summary>
    /// facing must have a squared length between 0.0001 and 4, and target must lie within 1000 m of
    /// the mount (1e6 squared). Receive sets look from the target, then the flattened facing
    /// overrides it; a straight-up facing (0,1,0) passes the check but flattens to zero, so look
    /// falls back to the mount's forward.
    /// </summary>
    private void ReceiveControls(long sender, Vector3 move, Vector3 facing, Vector3 target, bool running, float skill)
    { if(!Valid(facing)||facing.sqrMagnitude<.0001f||facing.sqrMagnitude>4||!Authorize(sender)||!Valid(move)||!Valid(target)||!MovementMath.Finite(skill)||(target-animal.transform.position).sqrMagnitude>1e6f)return; Receive(sender,move,target,running,skill); facing.y=0; look=facing.sqrMagnitude>.0001f?facing.normalized:animal.transform.forward; }
    /// <summary>
    /// Skill is clamped to 0..1 and written into the saddle's rider skill. The vertical axis is
    /// kept only when flying or in water, and the aim target stays usable for 0.8 s.
    /// </summary>
    private void Receive(long sender, Vector3 move, Vector3 direction, bool running, float skill)
    { if(!Authorize(sender)||!Valid(move)||!Valid(direction)||!MovementMath.Finite(skill)||(direction-animal.transform.position).sqrMagnitude>1e6f)return; ChangeRider(sender); received=Time.time; RiderSkill.SetValue(Saddle,Mathf.Clamp01(skill));
        input=new Vector3(Mathf.Clamp(move.x,-1,1),animal.IsFlying()||MountedAquatics.Marine(animal)?Mathf.Clamp(move.y,-1,1):0,Mathf.Clamp(move.z,-1,1)); aimTarget=direction;aimUntil=Time.time+.8f;
        look=direction-animal.transform.position;look.y=0;if(look.sqrMagnitude>0)look.Normalize();else look=animal.transform.forward;run=running;}

    private void ReceiveAction(long sender,int actions,Vector3 direction,int sequence)
    {
        // The same 1000 m limit applies to the action target.
        if (!Authorize(sender) || !Valid(direction) || (direction - animal.transform.position).sqrMagnitude > 1e6f) return;
        // Actions are dropped while a charge is running.
        var charge = GetComponent<MountCharge>(); if (charge && charge.Active) return;
        ChangeRider(sender);
        // A new action sender restarts the sequence from 0, so that sender's first sequence number
        // can pass the check.
        if (actionRider != sender) { receiveSequence = 0; actionRider = sender; }
        // MountInputMath.ValidAction weighs the flags, the incoming sequence and the last accepted
        // one; receiveSequence advances only when it passes.
        if (!MountInputMath.ValidAction(actions, sequence, receiveSequence)) return;
        receiveSequence = sequence; aimTarget = direction; aimUntil = Time.time + .8f;
        // The world target becomes a vector from the eye point before it is used as the look
        // direction.
        direction -= animal.GetEyePoint();
        if (direction.sqrMagnitude > 0f) animal.SetLookDir(direction.normalized);
        // Bit 8 (jump) makes the mount take off only when it is on the ground and its Mountable
        // marks it as able to fly.
        if ((actions & 8) != 0 && !animal.IsFlying() && (GetComponent<MountUp.Mountable>()?.canfly ?? false)) animal.TakeOff();
        if ((actions & 16) != 0 && !animal.IsFlying() && !MountedAquatics.Marine(animal))
        {
            // The crouch parameter is resolved again before each toggle rather than relying on the
            // value cached in Initialize.
            crouchParameter = MountCapabilities.CrouchParameter(animator);
            if (crouchParameter != null && animationSync) SetCrouch(!Crouched);
            else Plugin.Info("MOUNT " + Utils.GetPrefabName(gameObject) + ": crouch unavailable; input ignored.");
        }
        // Bits 1, 2 and 4 map to attack slots 1, 2 and 3, and the lowest bit wins. For example,
        // actions=6 gives slot 2.
        int slot = (actions & 1) != 0 ? 1 : (actions & 2) != 0 ? 2 : (actions & 4) != 0 ? 3 : 0;
        if (slot > 0) TryAttack(slot);
    }

    internal void SendActions(int actions, Vector3 direction)
    {
        // Empty action sets are not sent. The pre-increment makes the first sequence number 1.
        if (actions == 0 || !view || !view.IsValid()) return;
        view.InvokeRPC(ActionRpc, actions, MountedAim.Target(Player.m_localPlayer, Saddle, direction), ++sendSequence);
    }
    /// <summary>
    /// Runs on the rider's client. The auto-run toggle and the backward cancel are evaluated every
    /// frame, before the throttle, so a one-frame autoRun press is not lost.
    /// </summary>
    internal void Send(Vector3 move, Vector3 direction, bool running, bool autoRun)
    {
        if (!view || !view.IsValid()) return;
        var sender = view.GetZDO().GetLong(ZDOVars.s_user);
        // A change of saddle user turns auto-run off.
        if (sentRider != sender) { auto = lastAuto = false; sentRider = sender; }
        // When input is not being taken, zero movement is still sent so the owner stops the mount.
        if (!MountedAim.TakingInput) { auto = lastAuto = false; autoRun = false; move = Vector3.zero; running = false; }
        // Toggles only on the rising edge: autoRun held for several frames flips auto once.
        if (autoRun && !lastAuto) auto = !auto;
        lastAuto = autoRun;
        if (move.z < -.001f) auto = false;
        // Auto-run forces forward input to at least 1 unless the rider pulls back.
        if (auto && move.z >= -.001f) move.z = Mathf.Max(move.z, 1);
        // Throttles sends to at most one per 0.05 s, about 20 per second.
        if (Time.time - lastSend < .05f) return; lastSend = Time.time;
        float skill=Player.m_localPlayer?Player.m_localPlayer.GetSkills().GetSkillFactor(Skills.SkillType.Ride):0;
        // In air or water, the vertical axis is +1 for jump, -1 for crouch, and 0 for both or
        // neither.
        if(animal.IsFlying()||MountedAquatics.Marine(animal))move.y=MountedAim.TakingInput?(ZInput.GetButton("Jump")||ZInput.GetButton("JoyJump")?1:0)-(ZInput.GetButton("Crouch")||ZInput.GetButton("JoyCrouch")?1:0):0;
        view.InvokeRPC(ControlsRpc,move,MountedView.Heading(Player.m_localPlayer,direction),MountedAim.Target(Player.m_localPlayer,Saddle,direction),running,skill);
    }
    /// <summary>
    /// Resets all input and rider state. On the owner it also zeroes the saddle's speed and control
    /// direction and the mount's move direction.
    /// </summary>
    internal void Clear() { input=Vector3.zero; rider=actionRider=sentRider=0; auto=lastAuto=false; received=lastSend=-10f; reverseSettled=0;aimUntil=0;aimTarget=Vector3.zero; GetComponent<MountedAquatics>()?.Clear(); SetCrouch(false);
        var saddle=Saddle; if(saddle && view && view.IsValid() && view.IsOwner()){Speed.SetValue(saddle,Enum.ToObject(Speed.FieldType,0));ControlDir.SetValue(saddle,Vector3.zero);animal.SetMoveDir(Vector3.zero);} }
    /// <summary>
    /// Crouched can be true only when a crouch parameter exists. Only the owner writes the
    /// animation bool.
    /// </summary>
    private void SetCrouch(bool value)
    { Crouched = value && crouchParameter != null; if (view && view.IsValid() && view.IsOwner() && animationSync && crouchParameter != null) animationSync.SetBool(crouchParameter, Crouched); }
    /// <summary>
    /// Lists the attacks as "1:weapon/animation; 2:…", using the same 1-based numbering as
    /// TryAttack's slots.
    /// </summary>
    internal string AttackDescription() => string.Join("; ", MountedAim.Attacks(animal).Select((a,i)=>$"{i+1}:{a.Weapon.m_shared.m_name}/{a.Animation}"));
    private bool TryAttack(int slot)
    {
        // Returns false without acting during a charge, an attack, a stagger or a knockback.
        if (GetComponent<MountCharge>()?.Active == true || animal.InAttack() || animal.IsStaggering() || animal.IsKnockedBack()) return false;
        var attacks = MountedAim.Attacks(animal);
        if (slot < 1 || slot > attacks.Count) { MountRegistry.Diagnostic("attack-slot-" + Utils.GetPrefabName(gameObject) + "-" + slot, $"Attack {slot} unavailable (native count={attacks.Count})."); return false; }
        var attack = attacks[slot - 1]; SetCrouch(false);
        // The unarmed weapon is used by unequipping any other weapon instead of equipping it. Any
        // other attack weapon is equipped directly.
        if (animal.m_unarmedWeapon && ReferenceEquals(attack.Weapon, animal.m_unarmedWeapon.m_itemData))
        {
            var equipped = animal.GetCurrentWeapon(); if (equipped != null && !ReferenceEquals(equipped, attack.Weapon)) animal.UnequipItem(equipped, false);
        }
        else { animal.EquipItem(attack.Weapon, false); }
        // The attack starts only if the intended weapon actually ended up current.
        if (!ReferenceEquals(animal.GetCurrentWeapon(), attack.Weapon)) return false;
        var started = animal.StartAttack(null, attack.Secondary);
        Plugin.Info($"MOUNT ATTACK EXEC {Utils.GetPrefabName(gameObject)} slot={slot} animation={attack.Animation} started={started}");
        return started;
    }
    internal void Ride(Sadle saddle, float dt)
    {
        // Stale input, a missing config or a running attack stops the mount and sets the saddle
        // speed to 0.
        var sender=view.GetZDO().GetLong(ZDOVars.s_user);if(!MovementMath.Fresh(rider,sender,Time.time,received)||!Plugin.ConfigReady||animal.InAttack()){animal.SetMoveDir(Vector3.zero);animal.SetRun(false);Speed.SetValue(saddle,Enum.ToObject(Speed.FieldType,0));LastState="stopped: stale input, attack or synchronization";return;}
        // PlayerMove turns the rider's axes, relative to look, into world x and z. The result is
        // clamped to length 1, and only flying keeps a vertical part.
        MountInputMath.PlayerMove(input.x,input.z,look.x,look.z,out var x,out var z); var move=Vector3.ClampMagnitude(new Vector3((float)x,animal.IsFlying()?input.y:0,(float)z),1);
        // A flattened forward is used; if it has no horizontal part, look stands in for it.
        var submersible=MountedAquatics.Marine(animal)?MountedAquatics.Bind(animal):null; var mountForward=submersible?submersible.Forward():animal.transform.forward; mountForward.y=0; if(mountForward.sqrMagnitude<.0001f)mountForward=look; mountForward.Normalize();
        // Backing means a backward raw axis or motion against the mount's forward. Sprint needs
        // run, no backing, an axis length above 0.1 (squared 0.01) and stamina above 0.
        var backing=MountRulesMath.Backing(input.z,move.x*mountForward.x+move.z*mountForward.z);var sprint=MountRulesMath.Sprint(run,backing,input.sqrMagnitude,saddle.GetStamina());
        if(sprint||animal.IsSwimming())SetCrouch(false);
        if (backing) {
            // While BrakeBeforeReverse returns 0, movement is zeroed; after that it is scaled by
            // ReverseLimit, and a flying mount keeps its climb value.
            double d=MovementMath.BrakeBeforeReverse(-1,Vector3.Dot(animal.GetVelocity(),mountForward),dt,ref reverseSettled);float climb=move.y;move*=d==0?0:Plugin.ReverseLimit.Value;if(animal.IsFlying())move.y=climb;
        } else reverseSettled=0;
        var steering=look;if (submersible) { submersible.Step(input.y,dt,sender);steering=submersible.Steering(look); }
        animal.SetLookDir(steering);animal.SetMoveDir(move);animal.SetRun(sprint);animal.GetComponent<MonsterAI>().ResetRandomMovement();
        // Saddle speed is 0 when idle, 1 when moving and 2 when sprinting.
        int speed=move.sqrMagnitude>.01f?sprint?2:1:0;Speed.SetValue(saddle,Enum.ToObject(Speed.FieldType,speed));ControlDir.SetValue(saddle,look);
        // Only swimming or sprinting drains stamina, and rider skill scales the drain from 1x down
        // to 0.5x. For example, skill 0.5 gives 0.75 times the drain per second.
        if(move.sqrMagnitude>.01f||MountedAquatics.Marine(animal)&&Mathf.Abs(input.y)>.01f){float drain=animal.IsSwimming()?saddle.m_swimStaminaDrain:sprint?saddle.m_runStaminaDrain:0;UseStamina(saddle,drain*Mathf.Lerp(1,.5f,saddle.GetRiderSkill())*dt);}
        LastState=$"axes=({input.x:F2},{input.z:F2}) world={move} run={sprint} crouch={Crouched} owner={view.IsOwner()}";
    }
    /// <summary>
    /// Returns an aim direction only on the owner, within 0.8 s of the last input, and while the
    /// stored rider is still the saddle's user.
    /// </summary>
    internal bool Aim(Vector3 from, out Vector3 direction)
    { direction=Vector3.zero;if(!animal||!view||!view.IsValid()||!view.IsOwner()||!Plugin.CommonControls.Value||Time.time>aimUntil||!Saddle||!Saddle.HaveValidUser()||rider!=view.GetZDO().GetLong(ZDOVars.s_user))return false;direction=aimTarget-from;return Valid(direction)&&direction.sqrMagnitude>.001f;}
}
/// <summary>
/// Attaches riding support when a saddle wakes, if its character qualifies.
/// </summary>
[HarmonyPatch(typeof(Sadle), "Awake")]
internal static class BindCommonMount
{ [HarmonyPostfix] static void Postfix(Sadle __instance) { MountRiding.Bind(__instance.GetCharacter()); } }
[HarmonyPatch(typeof(Player), "SetControls")][HarmonyPriority(Priority.First)]
internal static class CommonMountActions
{
    /// <summary>
    /// Runs first among SetControls prefixes. It packs attack=1, block=2, secondary=4, jump=8 and
    /// crouch=16 into one RPC, then clears every flag so the player does not act on them.
    /// </summary>
    [HarmonyPrefix] static void Prefix(Player __instance, Vector3 ___m_lookDir, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold,ref bool jump,ref bool crouch) {
        if(!Plugin.CommonControls.Value||__instance!=Player.m_localPlayer||__instance.GetDoodadController() is not Sadle saddle)return;var controller=CommonMountInput.Controller(saddle);if(!controller)return;
        bool flying=saddle.GetCharacter().IsFlying()||MountedAquatics.Marine(saddle.GetCharacter());
        // Crouch is left out in air or water, where Send uses it as the down axis.
        int actions=(attack?1:0)|(block?2:0)|(secondaryAttack?4:0)|(jump?8:0)|((crouch&&!flying)?16:0);
        // While the panel blocks input nothing is sent, but the flags are still cleared.
        if(!MountPanel.Blocked)controller.SendActions(actions,___m_lookDir);
        attack=attackHold=secondaryAttack=secondaryAttackHold=block=blockHold=jump=crouch=false;
    }
}
[HarmonyPatch(typeof(Sadle), "ApplyControlls")]
internal static class CommonMountInput
{
    /// <summary>
    /// Returns null for unsupported or untamed characters; otherwise it binds or reuses the
    /// component.
    /// </summary>
    internal static MountRiding Controller(Sadle saddle)
    { var character=saddle.GetCharacter();if(!MountCapabilities.RidingSupported(character)||!character.IsTamed())return null;return MountRiding.Bind(character); }
    [HarmonyPrefix][HarmonyPriority(Priority.Last)]
    static bool Prefix(Sadle __instance,Vector3 moveDir,Vector3 lookDir,bool run,bool autoRun)
    { if(!Plugin.CommonControls.Value)return true;var c=Controller(__instance);if(!c)return true;if(MountPanel.Blocked){moveDir=Vector3.zero;run=autoRun=false;}c.Send(moveDir,lookDir,run,autoRun);return false; }
}
[HarmonyPatch(typeof(Sadle), "UpdateRiding")][HarmonyPriority(Priority.First)]
internal static class CommonMountMotion
{ [HarmonyPrefix] static bool Prefix(Sadle __instance,float dt,ref bool __result)
  { if(!Plugin.CommonControls.Value||!__instance.isActiveAndEnabled||!__instance.HaveValidUser())return true;var c=CommonMountInput.Controller(__instance);if(!c||!CreatureState.Owner(c,out _))return true;c.Ride(__instance,dt);__result=true;return false; } }
[HarmonyPatch(typeof(Character), nameof(Character.IsCrouching))]
internal static class NativeMountCrouch
{
    /// <summary>
    /// Reports a ridden, tamed, supported mount as crouching while its riding component holds
    /// Crouched.
    /// </summary>
    [HarmonyPostfix] static void Postfix(Character __instance, ref bool __result)
    {
        if (!Plugin.CommonControls.Value || !MountCapabilities.RidingSupported(__instance) || !__instance.IsTamed() || !__instance.HaveRider()) return;
        var riding = __instance.GetComponent<MountRiding>();
        if (riding && riding.Crouched) __result = true;
    }
}
[HarmonyPatch(typeof(Sadle), "OnUseStop")]
internal static class ClearCommonInput { [HarmonyPostfix] static void Postfix(Sadle __instance)=>CommonMountInput.Controller(__instance)?.Clear(); }
internal static class RidingDiagnostics
{
    private static float until, next;
    internal static void RegisterCommands()
    {
        new Terminal.ConsoleCommand("zf_input", Texts.T("zf_input [secondes] : traces des commandes Bjorn/Lox/Asksvin/Moose, 20 s par défaut.","zf_input [seconds]: Bjorn/Lox/Asksvin/Moose input trace, default 20s."), args =>
        {
            // The optional duration defaults to 20 s. An unparsable value or one outside 1..120
            // prints a message and starts no trace.
            float duration = 20; if (args.Args.Length > 1 && (!float.TryParse(args.Args[1],NumberStyles.Float,CultureInfo.InvariantCulture,out duration) || duration<1 || duration>120)) { args.Context.AddString(Texts.T("Durée : de 1 à 120 secondes.","Duration: 1..120 seconds.")); return; }
            // next=0 lets the first captured input log at once.
            until = Time.time + duration; next = 0;
            foreach (var name in new[] {"Forward","Backward","Left","Right","Run","AutoRun","Crouch","Jump","Attack","Block","SecondaryAttack"})
            { var line=name+" = "+(ZInput.instance!=null?ZInput.instance.GetBoundKeyString(name,false):"unavailable"); Plugin.Info("INPUT BIND "+line); args.Context.AddString(line); }
            if (Player.m_localPlayer && Player.m_localPlayer.GetDoodadController() is Sadle saddle)
            { var r=CommonMountInput.Controller(saddle); if (r) args.Context.AddString(Texts.T("Attaques natives : ","Native attacks: ")+r.AttackDescription()); }
            args.Context.AddString(Texts.T("Fermer la console, effectuer les commandes ; traces dans BepInEx/LogOutput.log. Répéter sur Bjorn, Lox, Asksvin et Moose.","Close console, perform inputs; trace in BepInEx/LogOutput.log. Repeat on Bjorn, Lox, Asksvin and Moose."));
        });
    }
    internal static void Capture(Sadle saddle, Vector3 move, Vector3 look, bool run, bool autoRun)
    {
        // Logs at most once per 0.25 s, and only inside the traced window.
        if (Time.time > until || Time.time < next) return; next=Time.time+.25f;
        var character=saddle.GetCharacter();if(!character)return;var r=CommonMountInput.Controller(saddle);
        Plugin.Info($"INPUT {Utils.GetPrefabName(character.gameObject)} raw=({move.x:F3},{move.z:F3}) look={look} run={run} auto={autoRun} common={r&&Plugin.CommonControls.Value} state={r?.LastState??"native"}");
    }
}
/// <summary>
/// Runs first as a void prefix, so the raw input is traced before CommonMountInput skips the native
/// method.
/// </summary>
[HarmonyPatch(typeof(Sadle), "ApplyControlls")][HarmonyPriority(Priority.First)]
internal static class TraceRidingInput
{ [HarmonyPrefix] static void Prefix(Sadle __instance,Vector3 moveDir,Vector3 lookDir,bool run,bool autoRun)=>RidingDiagnostics.Capture(__instance,moveDir,lookDir,run,autoRun); }
internal static class MountRulesMath
{
    /// <summary>
    /// Either a backward axis or a negative heading dot beyond 0.001 counts as backing.
    /// </summary>
    internal static bool Backing(double rawZ,double headingDot)=>rawZ<-.001||headingDot<-.001;
    internal static bool Sprint(bool wanted,bool backing,double axisSquared,double stamina)=>wanted&&!backing&&axisSquared>.01&&stamina>0;
    /// <summary>
    /// rate is speed over walkSpeed (floored at 0.1), clamped to 0.05..2. The double modulo keeps
    /// the result in [0,length); for example, phase 0.1, elapsed 1, rate 0.5, reverse and length 1
    /// gives -0.4, which wraps to 0.6.
    /// </summary>
    internal static double Phase(double phase,double elapsed,double speed,double walkSpeed,double length,bool reverse)
    { if(length<=0||elapsed<0||!MovementMath.Finite(speed))return 0;double rate=Math.Max(.05,Math.Min(2,speed/Math.Max(.1,walkSpeed)));return((phase+(reverse?-1:1)*elapsed*rate)%length+length)%length; }
    /// <summary>
    /// Dirty when the enabled flag changed, or when enabled and the data differs.
    /// </summary>
    internal static bool Dirty(bool enabled,bool savedEnabled,bool sameData)=>enabled!=savedEnabled||enabled&&!sameData;
    /// <summary>
    /// Acknowledged only when a positive pending id is echoed back exactly.
    /// </summary>
    internal static bool Ack(int pending,int incoming)=>pending>0&&incoming==pending;
}
