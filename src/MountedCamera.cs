/*
 * Steadies the local rider's mounted camera when the Stable option is on. MountedView recognizes a
 * valid mount through Current, and Frame caches the rider's seat offset in the creature's root
 * space. The GameCamera patches use that cache to place the eye and head, build an upright look
 * from the rider's yaw and pitch, and drop shakes that start at the mount. MountedLanding keeps
 * m_maxAirAltitude at the current height while mounted, and after detaching until the rider lands
 * or time runs out.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using UnityEngine;

namespace RenteNo;

internal static class MountedView {
  static readonly AccessTools.FieldRef<Character,Quaternion> Yaw=AccessTools.FieldRefAccess<Character,Quaternion>("m_lookYaw");
  static readonly AccessTools.FieldRef<Player,float> Pitch=AccessTools.FieldRefAccess<Player,float>("m_lookPitch");
  /// <summary>
  /// Static cache for the single local rider; Frame rebuilds it whenever the saddle or the seat
  /// preset changes.
  /// </summary>
  static Sadle saddle; static Vector3 offset,head,seat,seatRotation; static string anchor=""; static bool hasHead;
  internal static ConfigEntry<bool> Stable=null;
  internal static void Configure(ConfigFile config)=>Stable=config.Bind("Client","Stable mounted camera",true,"Keep the mounted camera upright and relative to the creature's physical root, independently of rider lean and seat animation. Camera obstruction tests ignore the ridden animal but retain terrain, buildings and other creatures.");

  internal static Sadle Current(Player player) {
    if(PlacementLifecycle.Ending||!player||player.IsDead()||!player.IsAttached()||player.GetDoodadController() is not Sadle sadle||!sadle)return null;
    ZNetView playerView=player.GetComponent<ZNetView>();
    if(!playerView||!playerView.IsValid())return null;
    Character animal=sadle.GetCharacter();
    ZNetView view=animal?animal.GetComponent<ZNetView>():null;
    // The saddle counts only when the creature's ZDO user equals the player's user ID, so a saddle
    // someone else controls returns null.
    return animal&&!animal.IsDead()&&animal.IsTamed()&&view&&view.IsValid()&&view.GetZDO().GetLong(ZDOVars.s_user,0L)==player.GetZDOID().UserID?sadle:null;
  }
  internal static bool Frame(Player player,out Character animal) {
    animal=null;
    Sadle current=Stable.Value?Current(player):null;
    if(!current) { saddle=null;hasHead=false;return false; }
    animal=current.GetCharacter();
    MountPlacement placement=animal.GetComponent<MountPlacement>();
    PlacementPreset preset=placement?placement.Effective:null;
    string nextAnchor=preset?.Enabled==true?preset.SeatAnchor:"";
    Vector3 nextSeat=preset?.Enabled==true?preset.Seat:Vector3.zero,nextRotation=preset?.Enabled==true?preset.SeatRotation:Vector3.zero;
    // A saddle switch, a new anchor, or a seat change over 0.01 units captures the offset again,
    // so the camera follows the new seat.
    if(!ReferenceEquals(saddle,current)||anchor!=nextAnchor||Vector3.Distance(nextSeat,seat)>.01f||Vector3.Distance(nextRotation,seatRotation)>.01f) {
      saddle=current;offset=animal.transform.InverseTransformPoint(player.transform.position);seat=nextSeat;seatRotation=nextRotation;anchor=nextAnchor;hasHead=false;
    }
    return true;
  }
  /// <summary>
  /// Moves the native eye by the gap between the cached seat point and the rider's current
  /// position, so rider lean and seat animation do not move the camera.
  /// </summary>
  internal static Vector3 Eye(Player player,Vector3 native)=>Frame(player,out Character animal)?native+animal.transform.TransformPoint(offset)-player.transform.position:native;
  internal static Vector3 Head(Player player,Vector3 native) {
    if(!Frame(player,out Character animal))return native;
    // Captures the head offset once in the rider's rotation frame, without 0.3 of height, then
    // applies it again in the creature's rotation on each call.
    if(!hasHead) { head=Quaternion.Inverse(player.transform.rotation)*(native-Vector3.up*.3f);hasHead=true; }
    return animal.transform.rotation*head+Vector3.up*.3f;
  }
  internal static Quaternion Unit(Quaternion q) {
    double length=(double)q.x*q.x+(double)q.y*q.y+(double)q.z*q.z+(double)q.w*q.w;
    // Degenerate or non-finite quaternions become identity instead of passing NaN into the camera.
    if(double.IsNaN(length)||double.IsInfinity(length)||length<1e-12)return Quaternion.identity;
    float inverse=(float)(1/Math.Sqrt(length));return new Quaternion(q.x*inverse,q.y*inverse,q.z*inverse,q.w*inverse);
  }
  internal static Quaternion Look(Player player) {
    Quaternion yaw=Unit(Yaw(player));
    float pitch=Pitch(player);
    if(!MovementMath.Finite(pitch))pitch=0;
    // Clamps pitch to ±89 degrees so the look never reaches straight up or down.
    return Unit(yaw*Quaternion.Euler(Mathf.Clamp(pitch,-89,89),0,0));
  }
  internal static Vector3 Heading(Player player,Vector3 fallback) {
    // Returns the flattened look direction, or world forward when the look is nearly vertical.
    Vector3 direction=player?Look(player)*Vector3.forward:fallback;direction.y=0;return direction.sqrMagnitude>1e-4f?direction.normalized:Vector3.forward;
  }
  internal static bool OwnShake(Vector3 point) {
    Player player=Player.m_localPlayer;if(!player||!Stable.Value)return false;Sadle s=Current(player);if(!s)return false;
    // Shakes within max(3, height+radius) of the mount's root count as the mount's own and are
    // suppressed.
    Character animal=s.GetCharacter();return Vector3.Distance(point,animal.transform.position)<Mathf.Max(3,animal.GetHeight()+animal.GetRadius());
  }
  internal static void Reset() { saddle=null;hasHead=false; }
}

[HarmonyPatch(typeof(GameCamera),nameof(GameCamera.GetCameraBaseOffset))]
internal static class StableMountedHead {
  [HarmonyPostfix]static void Postfix(Player player,ref Vector3 __result) { if(ReferenceEquals(player,Player.m_localPlayer))__result=MountedView.Head(player,__result); }
}

[HarmonyPatch(typeof(GameCamera),nameof(GameCamera.GetOffsetedEyePos))]
internal static class StableMountedEye {
  [HarmonyPostfix]static void Postfix(ref Vector3 __result) { if(Player.m_localPlayer is Player player&&player)__result=MountedView.Eye(player,__result); }
}

[HarmonyPatch(typeof(GameCamera),nameof(GameCamera.AddShake))]
internal static class MountedOwnShake {
  [HarmonyPrefix]static bool Prefix(Vector3 point)=>!MountedView.OwnShake(point);
}

[HarmonyPatch(typeof(GameCamera),nameof(GameCamera.GetCameraPosition))]
internal static class MountedCameraLook {
  /// <summary>
  /// Sets the eye's world rotation to the upright look only while GetCameraPosition runs.
  /// </summary>
  [HarmonyPrefix]internal static void Prefix(out EyeState __state) {
    __state=null;
    Player player=Player.m_localPlayer;
    if(!player||!MountedView.Stable.Value||!MountedView.Current(player)||!player.m_eye)return;
    __state=new EyeState { Eye=player.m_eye,Local=player.m_eye.localRotation };
    player.m_eye.rotation=MountedView.Look(player);
  }
  /// <summary>
  /// Restores the eye's local rotation even when the original throws, and passes the exception on
  /// by returning it.
  /// </summary>
  [HarmonyFinalizer]internal static Exception Finalizer(Exception __exception,EyeState __state) { if(__state!=null&&__state.Eye)__state.Eye.localRotation=__state.Local;return __exception; }
  internal sealed class EyeState { internal Transform Eye; internal Quaternion Local; }
}

[HarmonyPatch(typeof(GameCamera),nameof(GameCamera.ApplyCameraTilt))]
internal static class MountedCameraUpright {
  [HarmonyPrefix]internal static bool Prefix(Player player,ref Quaternion rot) {
    if(!MountedView.Stable.Value||!MountedView.Current(player))return true;
    // Skips the native tilt and uses the upright look.
    rot=MountedView.Look(player);return false;
  }
}

[HarmonyPatch(typeof(Character),nameof(Character.UpdateDebugFly))]
internal static class AttachedDebugFlight {
  /// <summary>
  /// Skips debug flight for a player attached to a valid saddle.
  /// </summary>
  [HarmonyPrefix]internal static bool Prefix(Character __instance)=>__instance is not Player player||!MountedView.Current(player);
}

internal sealed class MountedLanding:MonoBehaviour {
  static readonly AccessTools.FieldRef<Character,float> Altitude=AccessTools.FieldRefAccess<Character,float>("m_maxAirAltitude");
  static readonly AccessTools.FieldRef<Character,bool> Contact=AccessTools.FieldRefAccess<Character,bool>("m_groundContact");
  Player player; bool landing; float until,detached;
  /// <summary>
  /// True only for a saddle's own attach point on a creature other than the player.
  /// </summary>
  internal static bool SaddlePoint(Player p,Transform point) { Character mount=point?point.GetComponentInParent<Character>():null;Tameable tame=mount?mount.GetComponent<Tameable>():null;return mount&&mount!=p&&tame&&tame.m_saddle&&ReferenceEquals(tame.m_saddle.m_attachPoint,point); }
  internal static MountedLanding Bind(Player p) { MountedLanding landing=p.GetComponent<MountedLanding>();if(!landing)landing=p.gameObject.AddComponent<MountedLanding>();landing.player=p;return landing; }
  internal void Attaching() { landing=false;Altitude(player)=player.transform.position.y; }
  /// <summary>
  /// Opens a landing window of at most 60 s.
  /// </summary>
  internal void Detaching() { landing=true;detached=Time.time;until=Time.time+60;Altitude(player)=player.transform.position.y; }
  internal bool ProtectFall() {
    if(!player||player.IsDead())return false;
    bool mounted=MountedView.Current(player)!=null;
    bool protect=mounted||(landing&&Time.time<=until);
    // Outside the saddle, a single protected check closes the window.
    if(protect) { Altitude(player)=player.transform.position.y;if(!mounted)landing=false; }
    return protect;
  }
  void Update() {
    if(!player||PlacementLifecycle.Ending||player.IsDead()) { landing=false;return; }
    if(MountedView.Current(player)) { Altitude(player)=player.transform.position.y;return; }
    // The window ends at timeout, or at ground contact more than 0.2 s after detaching.
    if(landing&&(Time.time>until||(Time.time-detached>.2f&&Contact(player)))) { Altitude(player)=player.transform.position.y;landing=false; }
  }
}

[HarmonyPatch(typeof(Player),nameof(Player.AttachStart))]
internal static class BeginMountedLanding {
  [HarmonyPrefix]static void Prefix(Player __instance,Transform attachPoint) { if(MountedLanding.SaddlePoint(__instance,attachPoint))MountedLanding.Bind(__instance).Attaching(); }
}
