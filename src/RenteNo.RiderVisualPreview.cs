/*
 * Shows a placement preview by moving the local player's "Visual" child from the mount's real seat
 * to the seat the preview describes. The saved pose and the mount that owns it are kept in static
 * fields, so only one preview exists at a time. Restore puts the saved local pose back.
 */
using UnityEngine;

namespace RenteNo;

internal static class RiderVisualPreview
{
    private static MountPlacement source;
    private static Transform visual;
    private static Vector3 position;
    private static Quaternion rotation;

    internal static void Apply(MountPlacement mount, PlacementPreset preview)
    {
        // This undoes an earlier preview from this same mount, so the offset below is measured
        // from the rider's unmoved pose.
        Restore(mount);
        Player player = Player.m_localPlayer;
        Sadle sadle = mount.Animal ? mount.Animal.GetComponent<Tameable>()?.m_saddle : null;
        if (preview == null || !preview.Enabled || !player || !sadle || player.GetDoodadController() != sadle)
        {
            return;
        }
        Transform anchor = mount.Resolve(preview.SeatAnchor);
        Transform character = player.transform.Find("Visual");
        if (!anchor || !character || !character.parent)
        {
            return;
        }
        // A preview left by another mount is undone before the rider's pose is kept.
        Restore();
        source = mount;
        visual = character;
        position = character.localPosition;
        rotation = character.localRotation;
        // The preview seat sits at the anchor plus the preset offset, scaled and rotated by the
        // mount's visual transform.
        Vector3 targetPosition = anchor.position + mount.Visual.TransformVector(preview.Seat);
        Quaternion targetRotation = mount.Visual.rotation * Quaternion.Euler(preview.SeatRotation);
        mount.PreviewSeatPose(ref targetPosition, ref targetRotation);
        // The world gap between the preview seat and the real seat is converted into the parent's
        // local space and added to the saved local position.
        character.localPosition = position + character.parent.InverseTransformVector(targetPosition - mount.Seat.position);
        // The turn from the real seat's rotation to the preview rotation is applied on top of the
        // character's current world rotation.
        character.rotation = targetRotation * Quaternion.Inverse(mount.Seat.rotation) * character.rotation;
    }

    internal static void Restore(MountPlacement mount = null)
    {
        // A call naming a different mount leaves the active preview in place; a call with no mount
        // always restores.
        if (mount && source && !ReferenceEquals(mount, source))
        {
            return;
        }
        if (visual)
        {
            visual.localPosition = position;
            visual.localRotation = rotation;
        }
        source = null;
        visual = null;
    }
}
