using UnityEngine;

namespace RenteNo;

/// <summary>One captured pose applied to the art copy and its matching game-skeleton bone.</summary>
internal sealed class SaddleAnimationFrame
{
    /// <summary>
    /// The art copy's rest pose and the bone's rest offset are captured once when built.
    /// </summary>
    private readonly Transform visual;
    private readonly Vector3 position;
    private readonly Vector3 pivot;
    private readonly Quaternion rotation;
    private readonly Quaternion rest;
    internal SaddleAnimationFrame(Transform geometry, Transform bone, Transform visual, Matrix4x4 construction)
    {
        this.visual = visual;
        position = geometry.localPosition;
        rotation = geometry.localRotation;
        // The pivot is the bone position in construction-local space, so rotations turn about the
        // joint.
        pivot = construction.inverse.MultiplyPoint3x4(bone.position);
        rest = Quaternion.Inverse(visual.rotation) * bone.rotation;
    }

    internal void Apply(Transform geometry, Transform bone, bool follow)
    {
        // Pose is how far the bone has turned from rest relative to the visual; with follow off
        // the frame returns to rest.
        Quaternion pose = follow ? Quaternion.Inverse(visual.rotation) * bone.rotation * Quaternion.Inverse(rest) : Quaternion.identity;
        // Converts the pose into the geometry's parent space so the offset from the pivot can be
        // rotated.
        Quaternion rotationDelta = rotation * pose * Quaternion.Inverse(rotation);
        geometry.localPosition = pivot + rotationDelta * (position - pivot);
        geometry.localRotation = rotation * pose;
    }

    /// <summary>
    /// Returns the world transform that maps the rest pose onto the current pose, and the matching
    /// world rotation through turn.
    /// </summary>
    internal Matrix4x4 Motion(Transform geometry, out Quaternion turn)
    {
        Transform parent = geometry.parent;
        Matrix4x4 restMatrix = Matrix4x4.TRS(position, rotation, geometry.localScale);
        turn = parent.rotation * geometry.localRotation * Quaternion.Inverse(rotation) * Quaternion.Inverse(parent.rotation);
        return geometry.localToWorldMatrix * restMatrix.inverse * parent.worldToLocalMatrix;
    }
}
