/*
 * Keeps the local rider's camera steady on a tamed mount and shields the rider from fall damage
 * around mounting. MountedView decides whether the player is riding their own mount (Current),
 * caches the rider's offset relative to the animal's root (Frame), and supplies the eye position,
 * head offset, look rotation and shake filtering that the GameCamera patches substitute. Its cache
 * is shared static state that Frame rebuilds when the saddle or seat preset changes and that Reset
 * clears. MountedLanding is a per-player component that AttachStart and AttachStop prefixes drive
 * and the Damage prefix consults to drop fall hits.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using static UnityEngine.Mathf;
using static UnityEngine.Time;

namespace RenteNo;

internal static class MountedView
{
    private static readonly AccessTools.FieldRef<Character, Quaternion> Yaw =
        AccessTools.FieldRefAccess<Character, Quaternion>("m_lookYaw");
    private static readonly AccessTools.FieldRef<Player, float> Pitch =
        AccessTools.FieldRefAccess<Player, float>("m_lookPitch");
    internal static ConfigEntry<bool> Stable = null!;
    /// <summary>
    /// Cached per ride: saddle identifies the ride, offset is the rider's position in the animal's
    /// local space, and head is captured lazily, with hasHead marking it valid.
    /// </summary>
    private static Sadle? saddle;
    private static Vector3 offset, head, seat, seatRotation;
    private static string anchor = "";
    private static bool hasHead;

    /// <summary>Optional rider-relative camera. Animation and controlled rider lean remain outside it.</summary>
    internal static void Configure(ConfigFile config)
    {
        Stable = config.Bind("Client", "Stable mounted camera", true,
            "Keep the mounted camera upright and relative to the creature's physical root, independently of rider lean and seat animation. Camera obstruction tests ignore the ridden animal but retain terrain, buildings and other creatures.");
    }

    /// <summary>
    /// Returns the saddle only for a living attached player with a valid network view, on a living,
    /// tamed animal whose network object records this player's user id under ZDOVars.s_user; any
    /// failed check yields null, including while placement is ending.
    /// </summary>
    internal static Sadle? Current(Player? player)
    {
        if (PlacementLifecycle.Ending || !player || player.IsDead() || !player.IsAttached()) return null;
        if (player.GetDoodadController() is not Sadle sadle || !sadle) return null;
        ZNetView local = player.GetComponent<ZNetView>();
        if (!local || !local.IsValid()) return null;
        Character animal = sadle.GetCharacter();
        ZNetView remote = animal ? animal.GetComponent<ZNetView>() : null;
        return animal && !animal.IsDead() && animal.IsTamed() && remote && remote.IsValid() &&
               remote.GetZDO().GetLong(ZDOVars.s_user, 0L) == player.GetZDOID().UserID ? sadle : null;
    }

    /// <summary>
    /// Returns false and drops the cache when the stable camera is off or the player is not riding.
    /// The offset is recaptured only when the saddle or anchor changes or the seat position or
    /// rotation moves more than 0.01; a seat shift from (0,1,0) to (0,1.005,0) keeps the old
    /// offset.
    /// </summary>
    internal static bool Frame(Player player, out Character? animal)
    {
        animal = null;
        Sadle? sadle = Stable.Value ? Current(player) : null;
        if (!sadle) { saddle = null; hasHead = false; return false; }
        animal = sadle.GetCharacter();
        MountPlacement placement = animal.GetComponent<MountPlacement>();
        PlacementPreset preset = placement ? placement.Effective : null;
        string currentAnchor = preset is { Enabled: true } ? preset.SeatAnchor : "";
        Vector3 currentSeat = preset is { Enabled: true } ? preset.Seat : Vector3.zero;
        Vector3 currentSeatRotation = preset is { Enabled: true } ? preset.SeatRotation : Vector3.zero;
        // A disabled or missing preset counts as empty anchor and zero seat, so toggling a preset
        // also triggers a recapture.
        if (saddle != sadle || anchor != currentAnchor || Vector3.Distance(currentSeat, seat) > 0.01f ||
            Vector3.Distance(currentSeatRotation, seatRotation) > 0.01f)
        {
            saddle = sadle;
            offset = animal.transform.InverseTransformPoint(player.transform.position);
            seat = currentSeat;
            seatRotation = currentSeatRotation;
            anchor = currentAnchor;
            hasHead = false;
        }
        return true;
    }

    internal static Vector3 Eye(Player player, Vector3 native)
    {
        // Shifts the native eye by the gap between where the rider was recorded on the animal and
        // where the rider is now: recorded at root plus 2 up and now bobbed to 2.1, the eye moves
        // 0.1 down.
        return Frame(player, out Character? animal) ? native + animal!.transform.TransformPoint(offset) - player.transform.position : native;
    }

    internal static Vector3 Head(Player player, Vector3 native)
    {
        if (!Frame(player, out Character? animal)) return native;
        // The head offset is stored once per cache in the rider's local frame around a pivot 0.3
        // up, then re-rotated by the animal each call, so rider turns and lean no longer move it.
        if (!hasHead)
        {
            head = Quaternion.Inverse(player.transform.rotation) * (native - Vector3.up * .3f);
            hasHead = true;
        }
        return animal!.transform.rotation * head + Vector3.up * .3f;
    }

    /// <summary>
    /// Normalizes in double precision and returns identity for NaN, infinite or near-zero
    /// quaternions; (0,0,0,2) has magnitude 4, scale 0.5, giving (0,0,0,1).
    /// </summary>
    internal static Quaternion Unit(Quaternion q)
    {
        double magnitude = q.x * (double)q.x + q.y * (double)q.y + q.z * (double)q.z + q.w * (double)q.w;
        if (double.IsNaN(magnitude) || double.IsInfinity(magnitude) || magnitude < 1e-12) return Quaternion.identity;
        float scale = (float)(1 / System.Math.Sqrt(magnitude));
        return new(q.x * scale, q.y * scale, q.z * scale, q.w * scale);
    }

    internal static Quaternion Look(Player player)
    {
        Quaternion horizontal = Unit(Yaw(player));
        float vertical = Pitch(player);
        // A non-finite pitch is treated as level, and the clamp to ±89 degrees keeps the look
        // short of straight up or down.
        if (!MovementMath.Finite(vertical)) vertical = 0f;
        return Unit(horizontal * Quaternion.Euler(Clamp(vertical, -89f, 89f), 0f, 0f));
    }

    internal static Vector3 Heading(Player player, Vector3 fallback)
    {
        Vector3 heading = player ? Look(player) * Vector3.forward : fallback;
        heading.y = 0f;
        // The look direction is flattened to the horizontal plane; a player that is missing uses
        // the fallback, and a near-zero flat vector becomes world forward.
        return heading.sqrMagnitude > .0001f ? heading.normalized : Vector3.forward;
    }

    /// <summary>Gameplay forces are still shared, but the attached mount does not turn
    /// the local player's own rider camera into a violent proxy-mount preview. Other
    /// players and unrelated entities keep native remote and standalone effects.</summary>
    internal static bool OwnShake(Vector3 point)
    {
        Player player = Player.m_localPlayer;
        if (!player || !Stable.Value) return false;
        Sadle? sadle = Current(player);
        if (!sadle) return false;
        Character character = sadle.GetCharacter();
        // Shake is suppressed for points within the larger of 3 units or the mount's height plus
        // radius of its position; height 2 and radius 0.5 give 2.5, so 3 applies.
        return Vector3.Distance(point, character.transform.position) < Max(3f, character.GetHeight() + character.GetRadius());
    }

    internal static void Reset() { saddle = null; hasHead = false; }
}

[HarmonyPatch(typeof(GameCamera), nameof(GameCamera.GetCameraBaseOffset))]
internal static class StableMountedHead
{
    [HarmonyPostfix]
    private static void Postfix(Player player, ref Vector3 __result)
    {
        // Only the local player's camera offset is replaced; other players pass through unchanged.
        if (player == Player.m_localPlayer) __result = MountedView.Head(player, __result);
    }
}

[HarmonyPatch(typeof(GameCamera), nameof(GameCamera.GetOffsetedEyePos))]
internal static class StableMountedEye
{
    [HarmonyPostfix]
    private static void Postfix(ref Vector3 __result)
    {
        Player player = Player.m_localPlayer;
        if (player) __result = MountedView.Eye(player, __result);
    }
}

[HarmonyPatch(typeof(GameCamera), nameof(GameCamera.AddShake))]
internal static class MountedOwnShake
{
    [HarmonyPrefix]
    private static bool Prefix(Vector3 point) => !MountedView.OwnShake(point);
}

[HarmonyPatch(typeof(GameCamera), nameof(GameCamera.GetCameraPosition))]
internal static class MountedCameraLook
{
    [HarmonyPrefix]
    internal static void Prefix(out EyeState? __state)
    {
        __state = null;
        Player player = Player.m_localPlayer;
        // The prefix acts only when the stable camera is on, the player rides and an eye transform
        // exists; otherwise the null state leaves the finalizer nothing to undo.
        if (!player || !MountedView.Stable.Value || !MountedView.Current(player) || !player.m_eye) return;
        // The eye's local rotation is saved before its world rotation is overwritten with the
        // clamped look, so the native camera position uses the stable view.
        __state = new() { Eye = player.m_eye, Local = player.m_eye.localRotation };
        player.m_eye.rotation = MountedView.Look(player);
    }

    [HarmonyFinalizer]
    internal static Exception Finalizer(Exception __exception, EyeState? __state)
    {
        if (__state != null && __state.Eye) __state.Eye.localRotation = __state.Local;
        return __exception;
    }

    internal sealed class EyeState { internal Transform Eye = null!; internal Quaternion Local; }
}

[HarmonyPatch(typeof(GameCamera), nameof(GameCamera.ApplyCameraTilt))]
internal static class MountedCameraUpright
{
    [HarmonyPrefix]
    internal static bool Prefix(Player player, ref Quaternion rot)
    {
        // While riding with the stable camera, the native tilt is skipped and the rotation is
        // replaced by the upright look.
        if (!MountedView.Stable.Value || !MountedView.Current(player)) return true;
        rot = MountedView.Look(player);
        return false;
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.UpdateDebugFly))]
internal static class AttachedDebugFlight
{
    /// <summary>
    /// Debug flight is skipped for a player riding their own mount and runs for every other
    /// character.
    /// </summary>
    [HarmonyPrefix]
    internal static bool Prefix(Character __instance) => __instance is not Player player || !MountedView.Current(player);
}

/// <summary>
/// Fall protection state for one player: landing marks the post-dismount window, detached is when
/// it began and until is its 60 second limit.
/// </summary>
internal sealed class MountedLanding : MonoBehaviour
{
    private static readonly AccessTools.FieldRef<Character, float> Altitude =
        AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");
    private static readonly AccessTools.FieldRef<Character, bool> Contact =
        AccessTools.FieldRefAccess<Character, bool>("m_groundContact");
    private Player player = null!;
    private bool landing;
    private float until, detached;

    /// <summary>
    /// True only when the point belongs to another character whose Tameable has a saddle using
    /// exactly this attach point.
    /// </summary>
    internal static bool SaddlePoint(Player p, Transform point)
    {
        Character character = point ? point.GetComponentInParent<Character>() : null;
        Tameable tameable = character ? character.GetComponent<Tameable>() : null;
        return character && character != p && tameable && tameable.m_saddle &&
               tameable.m_saddle.m_attachPoint == point;
    }
    internal static MountedLanding Bind(Player p)
    {
        MountedLanding? landing = p.GetComponent<MountedLanding>();
        if (!landing) landing = p.gameObject.AddComponent<MountedLanding>();
        landing.player = p;
        return landing;
    }
    /// <summary>
    /// Both transitions reset the player's m_maxAirAltitude to the current height, so the recorded
    /// peak starts at the seat, not higher ground crossed earlier.
    /// </summary>
    internal void Attaching() { landing = false; Altitude(player) = player.transform.position.y; }
    internal void Detaching() { landing = true; detached = time; until = time + 60f; Altitude(player) = player.transform.position.y; }
    internal bool ProtectFall()
    {
        if (!player || player.IsDead()) return false;
        bool attached = MountedView.Current(player);
        // Protection holds while riding or inside the landing window. Once detached, the first
        // protected fall hit also ends the window, so later falls take damage.
        bool protect = attached || landing && time <= until;
        if (!protect) return false;
        Altitude(player) = player.transform.position.y;
        if (!attached) landing = false;
        return true;
    }
    private void Update()
    {
        if (!player || PlacementLifecycle.Ending || player.IsDead()) { landing = false; return; }
        if (MountedView.Current(player)) { Altitude(player) = player.transform.position.y; return; }
        // After detaching, the window ends at 60 seconds or on ground contact more than 0.2
        // seconds after dismount, which ignores contact in the first moments after leaving the
        // saddle.
        if (landing && (time > until || time - detached > .2f && Contact(player)))
        {
            Altitude(player) = player.transform.position.y;
            landing = false;
        }
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.AttachStart))]
internal static class BeginMountedLanding
{
    [HarmonyPrefix]
    private static void Prefix(Player __instance, Transform attachPoint)
    {
        if (MountedLanding.SaddlePoint(__instance, attachPoint)) MountedLanding.Bind(__instance).Attaching();
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.AttachStop))]
internal static class EndMountedLanding
{
    [HarmonyPrefix] private static void Prefix(Player __instance)
    { if (MountedView.Current(__instance) || MountedLanding.SaddlePoint(__instance, __instance.GetAttachPoint())) MountedLanding.Bind(__instance).Detaching(); }
}

/// <summary>Fall damage to the rider is suppressed while attached and once within 60s after dismounting.</summary>
[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
internal static class NoSaddleFallDamage
{
    [HarmonyPrefix]
    private static bool Prefix(Character __instance, HitData hit)
    {
        // Damage is skipped only for fall hits on a player whose MountedLanding grants protection;
        // the short-circuit keeps ProtectFall and its side effects from running for any other hit.
        return hit is not { m_hitType: HitData.HitType.Fall } || __instance is not Player player ||
               player.GetComponent<MountedLanding>() is not { } landing || !landing.ProtectFall();
    }
}
