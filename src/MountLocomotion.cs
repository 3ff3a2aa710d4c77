/*
 * Bends the legs of a ridden, tamed creature toward foot positions sampled from its own walk (and
 * run) clip, but only while it moves sideways or backwards. MountLocomotion finds leg chains with
 * LegGait.Find and, on first use, builds a hidden inactive copy of the animator. Each LateUpdate
 * it samples the clip into that copy, rotates the per-leg foot offsets by a smoothed heading, and
 * solves each leg with two-bone IK. Update then restores the rotations captured just before the
 * solve, so IK never stacks across frames. A Harmony postfix on Character.UpdateMotion publishes a
 * gait-safe ZDO flag for non-owner clients and drives the "forward_speed" animator float.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace RenteNo
{
    /// <summary>
    /// Minimal lateral leg IK plus private low-amplitude gait sampling. The
    /// native taming controller moves the character; shoulders, pelvis and torso
    /// remain authored and native attack/event clips are never blended.
    /// </summary>
    internal static class LegGait
    {
        /// <summary>
        /// One upper/lower/foot chain, the local rotations saved just before IK, and Neutral, the
        /// walk-averaged foot offset measured on the sampled copy.
        /// </summary>
        internal sealed class Leg
        {
            internal Transform Upper, Lower, Foot;
            internal Quaternion UpperRotation, LowerRotation, FootRotation;
            internal Vector3 Neutral;

            /// <summary>
            /// Must run before Solve in the same frame so Restore can undo exactly that frame's IK.
            /// </summary>
            internal void Capture()
            {
                UpperRotation = Upper.localRotation;
                LowerRotation = Lower.localRotation;
                FootRotation = Foot.localRotation;
            }

            internal void Restore()
            {
                // Destroyed transforms compare as false in Unity, so a leg whose bones are gone is
                // left alone.
                if (Upper && Lower && Foot)
                {
                    Upper.localRotation = UpperRotation;
                    Lower.localRotation = LowerRotation;
                    Foot.localRotation = FootRotation;
                }
            }
        }

        /// <summary>
        /// Two searches feed one list. The first takes every bone whose name contains "upperleg"
        /// and pairs it with descendants containing "lowerleg" and "foot", keeping only strict
        /// parent chains. The second adds named front and hind rig bones for each side, requiring
        /// only ancestry.
        /// </summary>
        internal static Leg[] Find(Transform root)
        {
            var all = root.GetComponentsInChildren<Transform>(true);
            var validated = all.Where(t => t.name.IndexOf("upperleg",
                    StringComparison.OrdinalIgnoreCase) >= 0)
                .Select(t => new Leg
                {
                    Upper = t,
                    Lower = t.GetComponentsInChildren<Transform>(true)
                        .FirstOrDefault(c => c.name.IndexOf("lowerleg",
                            StringComparison.OrdinalIgnoreCase) >= 0),
                    Foot = t.GetComponentsInChildren<Transform>(true)
                        .FirstOrDefault(c => c.name.IndexOf("foot",
                            StringComparison.OrdinalIgnoreCase) >= 0)
                })
                .Where(l => l.Lower && l.Foot
                    && l.Lower.parent == l.Upper && l.Foot.parent == l.Lower)
                .ToList();
            // Up to four chains come from this path: front and hind on each of L and R.
            foreach (string side in new[] { "L", "R" })
                foreach (string[] rig in new[] {
                    new[] { "DEF-upper_arm.", "DEF-forearm.", "DEF-forefoot." },
                    new[] { "DEF-thigh.", "DEF-lower_leg.", "DEF-hind_foot." } })
                {
                    var upper = all.FirstOrDefault(t => t.name == rig[0] + side);
                    var lower = all.FirstOrDefault(t => t.name == rig[1] + side);
                    var foot = all.FirstOrDefault(t => t.name == rig[2] + side);
                    if (upper && lower && foot
                        && lower.IsChildOf(upper) && foot.IsChildOf(lower))
                        validated.Add(new Leg { Upper = upper, Lower = lower, Foot = foot });
                }
            return validated.ToArray();
        }

        /// <summary>
        /// Two-bone IK. The hip-to-target distance is limited by GaitMath.Reach, the knee is placed
        /// off the hip-target line toward the current bend, and the foot's world rotation is kept.
        /// </summary>
        internal static void Solve(Leg leg, Vector3 target)
        {
            Vector3 a = leg.Upper.position, b = leg.Lower.position, c = leg.Foot.position;
            float l1 = Vector3.Distance(a, b), l2 = Vector3.Distance(b, c);
            // Near-zero bone lengths, or a target on the hip, leave the leg unchanged instead of
            // normalizing a zero vector.
            if (l1 < 0.0001f || l2 < 0.0001f
                || (target - a).sqrMagnitude < 1e-8f) return;
            Vector3 dir = (target - a).normalized;
            float reach = (float)GaitMath.Reach(l1, l2, Vector3.Distance(a, target));
            target = a + dir * reach;
            // The bend plane comes from the current knee offset perpendicular to the reach line;
            // the upper bone's forward and then world right are fallbacks when the knee lies on
            // that line.
            Vector3 lateral = Vector3.ProjectOnPlane(b - a, dir);
            if (lateral.sqrMagnitude < 1e-8f)
                lateral = Vector3.ProjectOnPlane(leg.Upper.forward, dir);
            if (lateral.sqrMagnitude < 1e-8f)
                lateral = Vector3.Cross(dir, Vector3.right);
            float along = (float)GaitMath.KneeProjection(l1, l2, reach);
            Vector3 knee = a + dir * along + lateral.normalized * (float)GaitMath.Lift(l1, along);
            Quaternion foot = leg.Foot.rotation;
            // Upper is rotated first so the lower bone's new position is used when aiming the
            // lower bone at the target.
            leg.Upper.rotation = Quaternion.FromToRotation(b - a, knee - a) * leg.Upper.rotation;
            leg.Lower.rotation = Quaternion.FromToRotation(
                leg.Foot.position - leg.Lower.position, target - leg.Lower.position)
                * leg.Lower.rotation;
            // Reapplying the saved world rotation stops the foot inheriting the chain's new tilt.
            leg.Foot.rotation = foot;
        }

        /// <summary>Foot offset from the upper bone in the root's local frame.</summary>
        internal static Vector3 Offset(Transform root, Leg l)
            => root.InverseTransformVector(l.Foot.position - l.Upper.position);

        /// <summary>
        /// Neutral is the mean of 24 evenly spaced samples at times i·length/24; a 1.2 s clip is
        /// sampled every 0.05 s from 0 to 1.15 s.
        /// </summary>
        internal static void Reference(GameObject ghost, Leg[] legs, AnimationClip walk)
        {
            foreach (Leg l in legs) l.Neutral = Vector3.zero;
            for (int i = 0; i < 24; i++)
            {
                walk.SampleAnimation(ghost, walk.length * i / 24f);
                foreach (Leg l in legs) l.Neutral += Offset(ghost.transform, l) / 24f;
            }
        }
    }

    /// <summary>
    /// A high execution order makes this LateUpdate run after scripts with lower order, so IK acts
    /// on the pose already written this frame.
    /// </summary>
    [DefaultExecutionOrder(9000)]
    internal sealed class MountLocomotion : MonoBehaviour
    {
        Character animal;
        Animator animator;
        /// <summary>
        /// sampled is index-aligned with legs: sampled[i] is the copy's chain for live legs[i].
        /// </summary>
        LegGait.Leg[] legs = Array.Empty<LegGait.Leg>(), sampled = Array.Empty<LegGait.Leg>();
        GameObject container, ghost;
        AnimationClip walk, run;
        /// <summary>
        /// Previous position, used to derive velocity when the character's own velocity is not
        /// read.
        /// </summary>
        Vector3 last;
        /// <summary>
        /// phase is seconds into the walk clip, speed is smoothed horizontal speed, weight is the
        /// IK blend in 0..1, and heading is in degrees.
        /// </summary>
        float phase, speed, weight, heading;
        /// <summary>
        /// Set only after bones were changed, so Restore writes nothing on frames without IK.
        /// </summary>
        bool modified;

        /// <summary>
        /// Repeated calls reuse the component and reinitialize only for a different character or a
        /// lost animator.
        /// </summary>
        internal static void Bind(Character c)
        {
            if (!MountCapabilities.CompanionSupported(c)) return;
            var loco = c.GetComponent<MountLocomotion>();
            if (!loco) loco = c.gameObject.AddComponent<MountLocomotion>();
            if (loco.animal != c || !loco.animator) loco.Initialize(c);
        }

        /// <summary>
        /// Without a walk clip, legs stays empty and LateUpdate exits early.
        /// </summary>
        void Initialize(Character c)
        {
            animal = c;
            animator = GetComponentInChildren<Animator>(true);
            last = transform.position;
            if (!animator || !animator.runtimeAnimatorController) return;
            walk = animator.runtimeAnimatorController.animationClips
                .FirstOrDefault(a => a.name.Equals("Walk", StringComparison.OrdinalIgnoreCase));
            run = animator.runtimeAnimatorController.animationClips.FirstOrDefault(a =>
                a.name.Equals("Run", StringComparison.OrdinalIgnoreCase)
                || a.name.Equals("Canter", StringComparison.OrdinalIgnoreCase));
            // Moose and Asksvin replace the run choice with an exact-name match, which may leave
            // run null.
            if (CreatureState.Is(c, "Moose"))
                run = animator.runtimeAnimatorController.animationClips
                    .FirstOrDefault(a => a.name == "Gallop");
            if (CreatureState.Is(c, "Asksvin"))
                run = animator.runtimeAnimatorController.animationClips
                    .FirstOrDefault(a => a.name == "Run");
            if (!walk) return;
            legs = LegGait.Find(animator.transform);
        }

        /// <summary>
        /// The container is inactive so the clone stays hidden. Each live leg is paired with the
        /// clone's leg whose upper bone has the same name.
        /// </summary>
        void CreateSampler()
        {
            container = new GameObject("Ellavex_PrivateGaitSampler");
            container.SetActive(false);
            container.transform.SetParent(transform, false);
            ghost = Instantiate(animator.gameObject, container.transform, false);
            var candidates = LegGait.Find(ghost.transform);
            sampled = legs.Select(l => candidates.First(s => s.Upper.name == l.Upper.name)).ToArray();
            LegGait.Reference(ghost, sampled, walk);
            Plugin.Info($"LOCOMOTION {Utils.GetPrefabName(gameObject)} legs={legs.Length}; lateral foot trajectories with two-bone IK, private pose sampler; shoulders/pelvis/trunk untouched, no cumulative rotation, native attacks preserved.");
        }

        /// <summary>
        /// Undoes last frame's IK at the start of the frame.
        /// </summary>
        void Update() => Restore();

        void Restore()
        {
            if (modified) foreach (LegGait.Leg l in legs) l.Restore();
            modified = false;
        }

        void LateUpdate()
        {
            float delta = Time.deltaTime;
            // Frames shorter than 1 ms give zero velocity rather than a spike from dividing by a
            // tiny delta.
            Vector3 direct = delta > 0.001f
                ? (transform.position - last) / delta : Vector3.zero;
            // Updated before any early return, so the next difference always spans one frame.
            last = transform.position;
            if (!animal || !animator || !walk || legs.Length == 0 || delta <= 0f) return;
            var view = GetComponent<ZNetView>();
            // The owner reads the simulated velocity; other clients keep the position-derived
            // estimate.
            if (view && view.IsValid() && view.IsOwner())
                direct = animal.GetVelocity();
            direct.y = 0;
            float forward = Vector3.Dot(direct, transform.forward);
            float lateral = Vector3.Dot(direct, transform.right);
            // Capped at 20 and moved at 12 per second; at delta 0.02 speed changes by at most
            // 0.24.
            speed = Mathf.MoveTowards(speed, Mathf.Min(direct.magnitude, 20f), delta * 12f);
            bool safe = !animal.InAttack() && !animal.IsStaggering()
                && !animal.IsKnockedBack() && !animal.IsSwimming();
            // Non-owners trust the flag the owner publishes in LocomotionSpeed; the owner
            // evaluates safety locally and also requires ground contact.
            bool ready = view && view.IsValid() && !view.IsOwner()
                ? view.GetZDO().GetBool("zf_gait_safe_v2") : safe && animal.IsOnGround();
            if (!(Plugin.CommonControls.Value && animal.IsTamed()
                && animal.HaveRider() && !animal.IsDead() && safe && ready))
            {
                weight = 0;
                return;
            }
            if (!ghost) CreateSampler();
            bool reverse = forward < -0.08f;
            // Target weight is 1 when speed exceeds 0.08 and the mount either backs up or has
            // lateral speed above 0.7 times forward. Forward 1 with lateral 0.8 qualifies. At 5
            // per second, full weight takes 0.2 s.
            weight = Mathf.MoveTowards(weight,
                speed > 0.08f && (reverse || Mathf.Abs(lateral) > Mathf.Abs(forward) * 0.7f)
                    ? 1 : 0, delta * 5f);
            if (weight <= 0f) return;

            phase = (float)MountRulesMath.Phase(phase, delta, speed,
                animal.m_speed, walk.length, reverse);
            walk.SampleAnimation(ghost, phase);
            var samples = sampled.Select(l => LegGait.Offset(ghost.transform, l)).ToArray();
            // Run blend is 0 at m_speed and 1 at m_runSpeed, but never below m_speed+0.1 apart.
            // With m_speed 2, m_runSpeed 6 and speed 4 it is 0.5. Reversing never blends.
            float good = !reverse && run ? Mathf.InverseLerp(
                    animal.m_speed, Mathf.Max(animal.m_speed + 0.1f, animal.m_runSpeed), speed) : 0f;
            if (good > 0f && run)
            {
                // The same fraction of the cycle is sampled in the run clip so both gaits stay in
                // step.
                run.SampleAnimation(ghost, phase / walk.length * run.length);
                for (int i = 0; i < samples.Length; i++)
                    samples[i] = Vector3.Lerp(samples[i],
                        LegGait.Offset(ghost.transform, sampled[i]), good);
            }
            // Motion angle relative to facing, negated when reversing so straight back reads 0°. A
            // pure right strafe gives atan2(1,0) = 90°. The result is clamped to ±90° and
            // approached at 240° per second.
            float target = Mathf.Atan2(reverse ? -lateral : lateral,
                reverse ? -forward : forward) * Mathf.Rad2Deg;
            heading = Mathf.MoveTowardsAngle(heading,
                Mathf.Clamp(target, -90f, 90f), delta * 240f);
            Quaternion sway = Quaternion.AngleAxis(heading, Vector3.up);
            for (int i = 0; i < legs.Length; i++)
            {
                LegGait.Leg leg = legs[i];
                leg.Capture();
                // Only the deviation from Neutral is rotated by the sway, so a standing pose maps
                // to itself before conversion to world space.
                Vector3 pose = sampled[i].Neutral
                    + sway * (samples[i] - sampled[i].Neutral);
                Vector3 foot = leg.Upper.position + animator.transform.TransformVector(pose);
                // Blends from the animated foot position by weight, so at weight 0.5 the foot goes
                // halfway.
                LegGait.Solve(leg, Vector3.Lerp(leg.Foot.position, foot, weight));
            }
            modified = true;
        }

        void OnDisable() => Restore();

        /// <summary>
        /// The hidden sampler is a child object and is destroyed with this component.
        /// </summary>
        void OnDestroy()
        {
            Restore();
            if (container) Destroy(container);
        }

    }

    [HarmonyPatch(typeof(Character), "UpdateMotion")]
    static class LocomotionSpeed
    {
        [HarmonyPostfix]
        static void Postfix(Character __instance)
        {
            // Written by the owner on every motion update so non-owners read the same gate in
            // LateUpdate.
            if (MountCapabilities.RidingSupported(__instance)
                && CreatureState.Owner(__instance, out ZDO zdo))
                zdo.Set("zf_gait_safe_v2", __instance.IsTamed() && __instance.HaveRider()
                    && __instance.IsOnGround() && !__instance.IsSwimming()
                    && !__instance.InAttack() && !__instance.IsStaggering()
                    && !__instance.IsKnockedBack());
            // The speed override applies only on the owner, with a rider on the ground and outside
            // attacks or staggers.
            if (!Plugin.CommonControls.Value
                || !MountCapabilities.RidingSupported(__instance)
                || !__instance.IsTamed() || !__instance.HaveRider()
                || !CreatureState.Owner(__instance, out _)
                || !__instance.IsOnGround() || __instance.IsSwimming()
                || __instance.InAttack() || __instance.IsStaggering())
                return;
            Vector3 velocity = __instance.GetVelocity();
            velocity.y = 0;
            // Horizontal speeds below 0.08 are sent as 0.
            __instance.GetComponent<ZSyncAnimation>()?.SetFloat("forward_speed",
                velocity.magnitude < 0.08f ? 0f : velocity.magnitude);
        }
    }
}
