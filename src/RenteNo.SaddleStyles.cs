/*
 * Stores the rest pose of a saddle geometry transform next to a bone and poses it again as the
 * bone turns relative to a visual root. Apply rotates the geometry about the bone's captured
 * pivot. Motion gives the matrix that carries points from the rest pose to their current world
 * position.
 */
using UnityEngine;

namespace RenteNo;

/// <summary>One captured pose applied to the art copy and its matching game-skeleton bone.</summary>
internal sealed class SaddleAnimationFrame
{
    private readonly Transform visual;
    private readonly Vector3 position;
    private readonly Vector3 pivot;
    private readonly Quaternion rotation;
    private readonly Quaternion rest;
    private readonly bool limitTurn;
    internal SaddleAnimationFrame(Transform geometry, Transform bone, Transform visual, Matrix4x4 construction, bool limitTurn = false)
    {
        this.visual = visual;
        this.limitTurn = limitTurn;
        position = geometry.localPosition;
        rotation = geometry.localRotation;
        // The pivot is the bone's position in the construction matrix's local space.
        pivot = construction.inverse.MultiplyPoint3x4(bone.position);
        // rest holds the bone's rotation relative to the visual at capture, so an unchanged bone
        // later gives an identity pose.
        rest = Quaternion.Inverse(visual.rotation) * bone.rotation;
    }

    internal void Apply(Transform geometry, Transform bone, bool follow)
    {
        Quaternion pose = follow ? Quaternion.Inverse(visual.rotation) * bone.rotation * Quaternion.Inverse(rest) : Quaternion.identity;
        // A limited frame follows the bone's turn by at most 35 degrees, as the mount's model does.
        if (limitTurn) pose = Quaternion.RotateTowards(Quaternion.identity, pose, 35f);
        // The pose is expressed in the geometry's parent space so that the position can be rotated
        // about the pivot.
        Quaternion rotationDelta = rotation * pose * Quaternion.Inverse(rotation);
        geometry.localPosition = pivot + rotationDelta * (position - pivot);
        geometry.localRotation = rotation * pose;
    }

    internal Matrix4x4 Motion(Transform geometry, out Quaternion turn)
    {
        Transform parent = geometry.parent;
        Matrix4x4 restMatrix = Matrix4x4.TRS(position, rotation, geometry.localScale);
        turn = parent.rotation * geometry.localRotation * Quaternion.Inverse(rotation) * Quaternion.Inverse(parent.rotation);
        // The product maps a world point to parent space, then into the geometry's rest frame,
        // then to world space through the current pose.
        return geometry.localToWorldMatrix * restMatrix.inverse * parent.worldToLocalMatrix;
    }
}
