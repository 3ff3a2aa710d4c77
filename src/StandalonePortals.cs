/*
 * Carries a ridden mount through portals when no mount provider is loaded. When the mount's
 * collider enters a portal, that portal teleports the local rider. The Teleport prefix may block
 * the trip by setting or pack contents. Once teleporting has begun, the postfix records the mount
 * and its starting poses in static state. Each UpdateTeleport calls Update, which places the mount
 * at the target once, or returns it home if the rider ended nearer the start.
 */
using HarmonyLib;
using UnityEngine;

namespace RenteNo;

internal static class StandalonePortals
{
    /// <summary>
    /// The mount being carried, with its pose and the rider's position at departure; moved marks
    /// that the mount has been placed once.
    /// </summary>
    private static Sadle? travelling;
    private static Vector3 departure, riderDeparture;
    private static Quaternion orientation;
    private static bool moved;

    /// <summary>
    /// Returns the local player's saddle only when this client owns the mount's ZDO and the mount's
    /// user value equals the rider's id; otherwise it returns null.
    /// </summary>
    internal static Sadle? Controlled(Player rider)
    {
        if (Providers.Mounts != null || !rider || rider != Player.m_localPlayer) return null;
        var saddle = rider.GetDoodadController() as Sadle;
        var body = saddle ? saddle.GetCharacter() : null;
        var view = body ? body.GetComponent<ZNetView>() : null;
        if (!view || !view.IsValid() || !view.IsOwner() ||
            view.GetZDO().GetLong(ZDOVars.s_user, 0) != rider.GetZDOID().UserID) return null;
        return saddle;
    }

    internal static void Begin(Player rider, Sadle saddle)
    {
        travelling = saddle;
        var body = saddle.GetCharacter();
        departure = body.transform.position;
        orientation = body.transform.rotation;
        riderDeparture = rider.transform.position;
        moved = false;
        body.GetComponent<MountRiding>()?.Clear();
    }

    internal static void Update(Player rider, Vector3 target, Quaternion rotation, float timer)
    {
        if (!travelling || rider != Player.m_localPlayer) return;
        // Dismounting or losing ownership mid-trip cancels the carry.
        if (Controlled(rider) != travelling)
        {
            travelling = null;
            return;
        }
        var body = travelling.GetCharacter();
        bool active = rider.IsTeleporting();
        // While teleporting, nothing moves until the timer passes two seconds.
        if (active && timer <= 2f) return;
        // After the teleport ends, a rider nearer the start than the target counts as a failed
        // trip. For example, being 3 m from departure and 500 m from the target rolls back.
        bool rolledBack = !active &&
            (rider.transform.position - riderDeparture).sqrMagnitude <
            (rider.transform.position - target).sqrMagnitude;
        // The move to the target happens once, but a later rollback can still reposition the
        // mount.
        if (rolledBack || !moved)
        {
            var pos = rolledBack ? departure : target;
            var rot = rolledBack ? orientation : rotation;
            var rigid = body.GetComponent<Rigidbody>();
            if (rigid)
            {
                rigid.position = pos;
                rigid.rotation = rot;
                rigid.linearVelocity = Vector3.zero;
                rigid.angularVelocity = Vector3.zero;
            }
            body.transform.SetPositionAndRotation(pos, rot);
            // Writing the ZDO position keeps the network state in step with the moved body.
            body.GetComponent<ZNetView>().GetZDO().SetPosition(pos);
            moved = true;
        }
        // The state is kept until the rider's teleport ends.
        if (!active) travelling = null;
    }
}

[HarmonyPatch(typeof(TeleportWorldTrigger), "OnTriggerEnter")]
internal static class StandaloneMountPortalTrigger
{
    private static readonly AccessTools.FieldRef<TeleportWorldTrigger, TeleportWorld> Portal =
        AccessTools.FieldRefAccess<TeleportWorldTrigger, TeleportWorld>("m_teleportWorld");

    [HarmonyPostfix]
    private static void Postfix(TeleportWorldTrigger __instance, Collider colliderIn)
    {
        // Player colliders are ignored; only the ridden mount's collider triggers the portal for
        // its rider.
        if (Providers.Mounts != null || !colliderIn || colliderIn.GetComponent<Player>()) return;
        var rider = Player.m_localPlayer;
        var saddle = StandalonePortals.Controlled(rider);
        if (saddle && !rider.IsTeleporting() &&
            colliderIn.GetComponentInParent<Character>() == saddle.GetCharacter() &&
            Portal(__instance)) Portal(__instance).Teleport(rider);
    }
}

[HarmonyPatch(typeof(TeleportWorld), "Teleport")]
internal static class StandaloneMountedPortal
{
    [HarmonyPrefix]
    private static bool Prefix(TeleportWorld __instance, Player player, out Sadle? __state)
    {
        __state = StandalonePortals.Controlled(player);
        // Riders who aren't mounted, or are already teleporting, go through the normal path.
        if (!__state || player.IsTeleporting()) { __state = null; return true; }
        if (!StandaloneSettings.Flag("Teleport Mounts", true))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_blocked");
            __state = null;
            return false;
        }
        var storage = __state.GetCharacter().GetComponent<MountPackStorage>();
        // The mount's pack storage decides, given the portal's allow-all-items flag.
        if (storage && !storage.PortalAllowed(__instance.m_allowAllItems))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_noteleport");
            __state = null;
            return false;
        }
        return true;
    }

    [HarmonyPostfix]
    private static void Postfix(Player player, Sadle? __state)
    {
        // Begins only if the original Teleport actually started teleporting.
        if (__state && player.IsTeleporting()) StandalonePortals.Begin(player, __state);
    }
}

[HarmonyPatch(typeof(Player), "UpdateTeleport")]
internal static class StandalonePortalArrival
{
    [HarmonyPostfix]
    private static void Postfix(Player __instance, Vector3 ___m_teleportTargetPos,
        Quaternion ___m_teleportTargetRot, float ___m_teleportTimer)
    {
        // Passes the private target pose and timer on each teleport update.
        StandalonePortals.Update(__instance, ___m_teleportTargetPos, ___m_teleportTargetRot, ___m_teleportTimer);
    }
}
