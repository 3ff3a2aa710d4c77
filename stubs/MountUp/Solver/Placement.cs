// Small working replacement of the MountUp (MountUpRestored) mod: where saddle and rider sit on a bone.
using System;
using UnityEngine;

namespace MountUp.Solver
{
    public static class Placement
    {
        static readonly string[] SpineNames = { "spine2", "spine1", "spine", "spine_02", "spine_01", "body", "hip" };

        /// <summary>The declared bone under Visual, else the first spine-like bone, else Visual.</summary>
        public static Transform Bone(Transform visual, string path)
        {
            path = (path ?? "").Trim().Replace('\\', '/');
            if (path.Length > 0)
            {
                Transform found = visual.Find(path);
                if (found) return found;
            }
            Transform[] bones = visual.GetComponentsInChildren<Transform>(true);
            foreach (string name in SpineNames)
                foreach (Transform bone in bones)
                    if (bone != visual && bone.name.Equals(name, StringComparison.OrdinalIgnoreCase)) return bone;
            return visual;
        }

        /// <summary>Puts rider point and saddle model on the bone as the declaration says.</summary>
        public static void Place(Transform bone, Transform point, Transform model, Mount mount, Vector3 rotationAdjust, Vector3 adjustment)
        {
            Quaternion rotation = Quaternion.Euler(mount.saddleRotation + rotationAdjust);
            point.SetParent(bone, false);
            point.localPosition = mount.mountPoint + adjustment;
            point.localRotation = rotation;
            if (!model) return;
            model.SetParent(bone, false);
            model.localPosition = mount.saddlePos;
            model.localRotation = rotation;
            model.localScale = mount.saddleScale;
        }
    }
}
