/*
 * Logs, per creature, how far each foot moves relative to the torso and how far the torso-to-neck
 * heading swings across walk, turn, canter and run clips. The prefab's Visual child is cloned
 * under an inactive root, each clip is sampled at 25 even times, the rest pose is restored between
 * clips, and finally destroys the root. Exceptions are logged, not thrown.
 */
using System;
using System.Linq;
using UnityEngine;

namespace RenteNo
{
    internal static class ClipInspection
    {
        // Diagnostic only: never used for placement, pitch or speed decisions.
        internal static void Inspect(string species, GameObject prefab)
        {
            var visual = prefab.transform.Find("Visual");
            // A prefab without a Visual child is skipped with nothing logged.
            if (!visual) return;
            var root = new GameObject("Ellavex_DisabledRigInspection");
            // Deactivating the root first means the clone is created inactive in the hierarchy.
            root.SetActive(false);
            try
            {
                var clone = UnityEngine.Object.Instantiate(visual.gameObject, root.transform, false);
                var animator = clone.GetComponentInChildren<Animator>(true);
                // This return still runs finally, so the root is destroyed.
                if (!animator || !animator.runtimeAnimatorController) return;
                var transforms = clone.GetComponentsInChildren<Transform>(true);
                // Rest values are held in arrays parallel to transforms and written back before
                // each clip, so one clip's pose never carries into the next.
                var locals = transforms.Select(t => t.localPosition).ToArray();
                var rotations = transforms.Select(t => t.localRotation).ToArray();
                var scales = transforms.Select(t => t.localScale).ToArray();
                // Feet are bones whose names contain "foot" plus "front" or "back",
                // case-insensitively.
                var feet = transforms.Where(t =>
                (t.name.IndexOf("front", StringComparison.OrdinalIgnoreCase) >= 0 ||
                t.name.IndexOf("back", StringComparison.OrdinalIgnoreCase) >= 0) &&
                t.name.IndexOf("foot", StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
                var torso = transforms.FirstOrDefault(t =>
                t.name.Equals("Spine_02", StringComparison.OrdinalIgnoreCase) ||
                t.name.Equals("Spine2", StringComparison.OrdinalIgnoreCase));
                var neck = transforms.FirstOrDefault(t =>
                t.name.Equals("Neck", StringComparison.OrdinalIgnoreCase));
                foreach (var clip in animator.runtimeAnimatorController.animationClips
                .Where(c => c && (c.name.StartsWith("Walk", StringComparison.OrdinalIgnoreCase) ||
                c.name.StartsWith("Turn", StringComparison.OrdinalIgnoreCase) ||
                c.name == "Canter" || c.name.StartsWith("Run", StringComparison.OrdinalIgnoreCase)))
                .Distinct())
                {
                    for (int i = 0; i < transforms.Length; ++i)
                    {
                        transforms[i].localPosition = locals[i];
                        transforms[i].localRotation = rotations[i];
                        transforms[i].localScale = scales[i];
                    }
                    var min = Enumerable.Repeat(new Vector3(Mathf.Infinity,Mathf.Infinity,Mathf.Infinity), feet.Length).ToArray();
                    var max = Enumerable.Repeat(new Vector3(Mathf.NegativeInfinity,Mathf.NegativeInfinity,Mathf.NegativeInfinity), feet.Length).ToArray();
                    float minHeading = Mathf.Infinity, maxHeading = Mathf.NegativeInfinity, baseline = 0;
                    // Samples 0 to 24 inclusive read both the first frame and the full clip
                    // length.
                    for (int sample = 0; sample <= 24; ++sample)
                    {
                        clip.SampleAnimation(animator.gameObject, clip.length * sample / 24f);
                        var reference = torso ? torso.position : clone.transform.position;
                        for (int i = 0; i < feet.Length; ++i)
                        {
                            // Offsets are taken from the torso, or from the clone root if no torso
                            // matched, and expressed through the root's transform.
                            var local = root.transform.InverseTransformVector(feet[i].position - reference);
                            min[i] = Vector3.Min(min[i], local);
                            max[i] = Vector3.Max(max[i], local);
                        }
                        // Without both torso and neck the heading bounds stay infinite and the
                        // logged range is negative infinity.
                        if (torso && neck)
                        {
                            var delta = root.transform.InverseTransformVector(neck.position - torso.position);
                            // Yaw of the torso-to-neck vector; DeltaAngle against the first sample
                            // wraps, so 170 then -170 counts as a 20 degree swing.
                            float heading = Mathf.Atan2(delta.x, delta.z) * Mathf.Rad2Deg;
                            if (sample == 0) baseline = heading;
                            float signed = Mathf.DeltaAngle(baseline, heading);
                            minHeading = Mathf.Min(minHeading, signed);
                            maxHeading = Mathf.Max(maxHeading, signed);
                        }
                    }
                    var range = feet.Select((f,i) => f.name + ":" + (max[i] - min[i]).ToString("F4"));
                    Plugin.Info(string.Format(
                    "CLIP CONTENT {0} {1} length={2:F3} feetRangeXYZ=[{3}] torsoHeadingRange={4:F3}; 25 isolated pose samples, not rendered/ground-contact validation.",
                    species, clip.name, clip.length, string.Join(";", range), maxHeading - minHeading));
                }
            }
            catch (Exception ex) { Plugin.Error("Clip content inspection: " + ex); }
            finally { UnityEngine.Object.Destroy(root); }
        }
    }
}
