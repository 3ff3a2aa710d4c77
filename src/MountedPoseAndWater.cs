/*
 * Adjusts a mounted player and their mount through Harmony patches and per-object components, in
 * five parts. MountedAimPose samples a bow-aim clip on a hidden copy of the player's rig in
 * LateUpdate and copies the upper-body rotations onto the live bones. It then turns the spine
 * toward the look direction, and Restore undoes the change at the next Update. MountedAquatics and
 * two transpilers let a rider set a tamed serpent's swim depth and let the camera go underwater
 * with it. The camera collision replacements, together with MountedContactPairs, stop the player's
 * and mount's own colliders from blocking the camera or pushing each other.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace RenteNo
{
    /// <summary>
    /// The execution order of 11500 runs this LateUpdate after components with lower order values
    /// in the same frame.
    /// </summary>
    [DefaultExecutionOrder(11500)]
    internal sealed class MountedAimPose : MonoBehaviour
    {
        Player player;
        Animator animator;
        GameObject container, ghost;
        AnimationClip clip;
        Transform spine, leftHand, rightHand;
        /// <summary>
        /// live holds the real upper-body bones and sample holds the matching bones of the hidden
        /// copy, index for index. before holds each live bone's local rotation from just before the
        /// last override.
        /// </summary>
        Transform[] live = Array.Empty<Transform>(), sample = Array.Empty<Transform>();
        Quaternion[] before = Array.Empty<Quaternion>();
        string[] attachments = Array.Empty<string>();
        /// <summary>
        /// Set by Apply and cleared by Restore, so Restore writes back only rotations that were
        /// actually replaced.
        /// </summary>
        bool changed;
        internal string Diagnostic = "";

        /// <summary>
        /// Reuses an existing component and resets its cached rig only when the player or animator
        /// reference is missing. Release runs first, so an old hidden copy is destroyed before new
        /// references are taken.
        /// </summary>
        internal static MountedAimPose Bind(Player player)
        {
            var pose = player.GetComponent<MountedAimPose>();
            if (!pose) pose = player.gameObject.AddComponent<MountedAimPose>();
            if (!pose.player || !pose.animator)
            {
                pose.Release();
                pose.clip = null;
                pose.attachments = Array.Empty<string>();
                pose.player = player;
                pose.animator = player.GetComponentInChildren<Animator>(true);
                if (pose.animator && pose.animator.runtimeAnimatorController)
                {
                    pose.clip = pose.animator.runtimeAnimatorController.animationClips
                        .FirstOrDefault(c => c.name == "Bow Aim Idle 01");
                    // Collects the names of Bool parameters starting with "attach_". LateUpdate
                    // poses only while at least one of them is true.
                    pose.attachments = pose.animator.parameters
                        .Where(p => p.type == AnimatorControllerParameterType.Bool && p.name.StartsWith("attach_", StringComparison.Ordinal))
                        .Select(p => p.name).ToArray();
                }
            }
            return pose;
        }

        /// <summary>
        /// Returns true at once while every cached transform is still alive. Otherwise it destroys
        /// any partial rig and rebuilds it, and on each failure it leaves a reason in Diagnostic.
        /// </summary>
        bool Build()
        {
            if (ghost && spine && leftHand && rightHand && live.All(t => t) && sample.All(t => t)) return true;
            if (ghost) Release();
            if (!animator || !clip)
            {
                Diagnostic = "missing animator or Bow Aim Idle 01";
                return false;
            }
            spine = Utils.GetBoneTransform(animator, HumanBodyBones.Spine);
            var neck = Utils.GetBoneTransform(animator, HumanBodyBones.Neck);
            leftHand = Utils.GetBoneTransform(animator, HumanBodyBones.LeftHand);
            rightHand = Utils.GetBoneTransform(animator, HumanBodyBones.RightHand);
            if (!spine || !leftHand || !rightHand) { Diagnostic = "missing native spine/hands"; return false; }
            // Picks the skinned mesh that contains the spine and has the most bones. Its bones
            // under the spine, excluding the neck and everything below it, become the overridden
            // set, so head bones keep their own animation.
            var skin = animator.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .Where(r => r.bones.Contains(spine)).OrderByDescending(r => r.bones.Length).FirstOrDefault();
            live = skin ? skin.bones.Where(t => t && t.IsChildOf(spine) && (!neck || !t.IsChildOf(neck))).Distinct().ToArray() : Array.Empty<Transform>();
            // With fewer than 8 bones, for example a mesh whose spine chain maps only 5 bones, the
            // pose is refused rather than applied partially.
            if (live.Length < 8) { Diagnostic = "mapped upper-body bones=" + live.Length; return false; }
            // The container is inactive and every Behaviour on the copy is disabled, so the copy
            // only serves as a target for SampleAnimation.
            container = new GameObject("ZF_PrivateMountedAim"); container.SetActive(false);
            container.transform.SetParent(transform, false);
            ghost = UnityEngine.Object.Instantiate(animator.gameObject, container.transform, false);
            foreach (var behaviour in ghost.GetComponentsInChildren<Behaviour>(true)) behaviour.enabled = false;
            // Maps each live bone to the same relative path under the copy, so sample[i] lines up
            // with live[i].
            sample = live.Select(t => ghost.transform.Find(MountMorphology.Path(animator.transform, t))).ToArray();
            before = new Quaternion[live.Length];
            if (sample.Any(t => !t)) { Diagnostic = "missing private rig paths"; Release(); return false; }
            return true;
        }

        internal Vector3 AimDirection => leftHand && rightHand ? (leftHand.position - rightHand.position).normalized : Vector3.zero;

        internal bool Apply(float time) => Apply(time, transform.forward);

        internal bool Apply(float time, Vector3 direction)
        {
            // Restoring first means a second call in one frame starts from the animated rotations,
            // so the spine twist does not stack.
            Restore();
            if (!Build()) return false;
            // Mathf.Repeat loops time over the clip length, and the length floor of 0.001 avoids
            // dividing by zero on an empty clip.
            clip.SampleAnimation(ghost, Mathf.Repeat(time, Mathf.Max(0.001f, clip.length)));
            for (var i = 0; i < live.Length; i++)
                if (live[i] && sample[i]) { before[i] = live[i].localRotation; live[i].localRotation = sample[i].localRotation; }
            changed = true;
            var up = transform.up;
            var forward = Vector3.ProjectOnPlane(transform.forward, up).normalized;
            if (!SaddleGeometry.Finite(direction) || direction.sqrMagnitude < .0001f) direction = forward;
            var planar = Vector3.ProjectOnPlane(direction, up);
            if (planar.sqrMagnitude < .0001f) planar = forward;
            // Yaw relative to body forward is clamped to plus or minus 100 degrees. For example, a
            // look 150 degrees to the right is posed as 100 degrees right.
            planar = Quaternion.AngleAxis(Mathf.Clamp(Vector3.SignedAngle(forward, planar, up), -100, 100), up) * forward;
            // Elevation is the angle above the horizontal plane, clamped to plus or minus 65
            // degrees. A straight-up look (90) is posed at 65.
            var elevation = Mathf.Clamp(Mathf.Atan2(Vector3.Dot(direction, up), Vector3.ProjectOnPlane(direction, up).magnitude) * Mathf.Rad2Deg, -65, 65);
            var facing = (planar * Mathf.Cos(elevation * Mathf.Deg2Rad) + up * Mathf.Sin(elevation * Mathf.Deg2Rad)).normalized;
            var current = Vector3.ProjectOnPlane(AimDirection, up);
            // First yaws the spine about up, so the horizontal part of the hand-to-hand line lines
            // up with the clamped planar direction.
            if (current.sqrMagnitude > .0001f) spine.rotation = Quaternion.AngleAxis(Vector3.SignedAngle(current, planar, up), up) * spine.rotation;
            var side = Vector3.Cross(up, planar).normalized;
            current = Vector3.ProjectOnPlane(AimDirection, side);
            // Then pitches the spine about the sideways axis, so the hand line's projection
            // matches the clamped elevation. It uses the hand positions after the yaw, because
            // AimDirection is read again.
            if (current.sqrMagnitude > .0001f) spine.rotation = Quaternion.AngleAxis(Vector3.SignedAngle(current, facing, side), side) * spine.rotation;
            return true;
        }

        internal void Restore()
        {
            if (changed)
                for (var i = 0; i < live.Length; i++) if (live[i]) live[i].localRotation = before[i];
            changed = false;
        }

        /// <summary>
        /// Runs before this frame's LateUpdate, so the live bones hold their pre-override rotations
        /// outside the window between LateUpdate and the next Update.
        /// </summary>
        void Update() => Restore();

        void LateUpdate()
        {
            // Any disqualifying state tears down the hidden copy rather than just skipping the
            // frame.
            if (PlacementLifecycle.Ending || !Plugin.MountedRangedWeapons.Value || !player || !animator) { Release(); return; }
            var view = player.GetComponent<ZNetView>();
            if (!view || !view.IsValid() || player.IsDead()) { Release(); return; }
            // Poses only while aiming a bow, with statei equal to 3 and an attachment flag set.
            // Otherwise the bones are left as Update restored them.
            if (!animator.GetBool("bow_aim") || animator.GetInteger("statei") != 3 || !attachments.Any(animator.GetBool)) return;
            if (view.IsOwner() && !MountedRanged.Ready(player)) return;
            var look = player.m_eye ? player.GetLookDir() : transform.forward;
            if (!view.IsOwner())
            {
                // Non-owners have no local look input, so they aim at the look target synced
                // through the ZDO, measured from the eye point. A zero or non-finite target keeps
                // the fallback direction.
                var target = view.GetZDO().GetVec3(ZDOVars.s_lookTarget, Vector3.zero);
                if (target != Vector3.zero && SaddleGeometry.Finite(target))
                    look = target - (player.m_eye ? player.GetEyePoint() : transform.position);
            }
            Apply(Time.time, look);
        }

        /// <summary>
        /// Restores the bones before destroying the copy, so no overridden rotation outlives the
        /// rig.
        /// </summary>
        internal void Release()
        {
            Restore();
            if (container) UnityEngine.Object.Destroy(container);
            container = ghost = null;
            live = sample = Array.Empty<Transform>();
            before = Array.Empty<Quaternion>();
            spine = leftHand = rightHand = null;
        }
        void OnDisable() => Release();
        void OnDestroy() => Release();
    }

    [HarmonyPatch(typeof(Player), "Start")]
    internal static class BindMountedAimPose
    {
        /// <summary>
        /// Binding is skipped in batch mode, where no rendering takes place.
        /// </summary>
        [HarmonyPostfix]
        static void Postfix(Player __instance) { if (!Application.isBatchMode) MountedAimPose.Bind(__instance); }
    }

    internal sealed class MountedAquatics : MonoBehaviour
    {
        Character animal;
        Transform head;
        float depth;
        /// <summary>
        /// Rider ID whose depth is being tracked. 0 means nobody.
        /// </summary>
        long user;

        internal static bool Marine(Character c)
        {
            return c && (CreatureState.Is(c, "Serpent") || CreatureState.Is(c, "BonemawSerpent"));
        }

        internal static MountedAquatics Bind(Character c)
        {
            // The head transform is looked up under the child named "Visual" only when the bound
            // character changes. If no "Head" is found, Forward falls back to body forward.
            var state = c.GetComponent<MountedAquatics>();
            if (!state) state = c.gameObject.AddComponent<MountedAquatics>();
            if (state.animal != c)
            {
                state.animal = c;
                state.head = c.transform.Find("Visual")?.GetComponentsInChildren<Transform>(true)
                    .FirstOrDefault(t => t.name.Equals("Head", StringComparison.OrdinalIgnoreCase));
            }
            return state;
        }

        internal void Step(float vertical, float dt, long rider)
        {
            // A new or changed rider starts from the deeper of the native swim depth and the
            // current depth below the liquid surface.
            if (user != rider || user == 0) { user = rider; depth = Mathf.Max(animal.m_swimDepth, animal.GetLiquidLevel() - animal.transform.position.y); }
            // Positive vertical input reduces depth at 3 units per second, and dt is capped at
            // 0.1. For example, vertical 1 and dt 0.02 move it 0.06 shallower. The result stays
            // between m_swimDepth and max(m_swimDepth, 100).
            depth = Mathf.Clamp(depth - Mathf.Clamp(vertical, -1f, 1f) * 3f * Mathf.Clamp(dt, 0f, .1f), animal.m_swimDepth, Mathf.Max(animal.m_swimDepth, 100f));
        }

        internal void Clear() { user = 0; depth = 0; }
        void OnDisable() => Clear();

        /// <summary>
        /// Direction from the head's parent to the head, flattened to horizontal, which can differ
        /// from the body's forward.
        /// </summary>
        internal Vector3 Forward()
        {
            if (!head || !head.parent) return animal.transform.forward;
            var value = head.position - head.parent.position;
            value.y = 0;
            return value.sqrMagnitude < .0001f ? animal.transform.forward : value.normalized;
        }

        /// <summary>
        /// Rotates the desired vector by the negative of the head's offset from the body. If the
        /// head points 30 degrees right of body forward, desired is turned 30 degrees left.
        /// </summary>
        internal Vector3 Steering(Vector3 desired)
        {
            return Quaternion.AngleAxis(-Vector3.SignedAngle(animal.transform.forward, Forward(), Vector3.up), Vector3.up) * desired;
        }

        /// <summary>
        /// Replaces the native swim depth only for an owned, living, tamed marine mount whose
        /// saddle is active with a valid user. The tracked rider must also equal the user stored in
        /// the ZDO, so a stale depth from an earlier rider is never used.
        /// </summary>
        internal static float Depth(float native, Character c)
        {
            if (!Plugin.CommonControls.Value || !Marine(c) || !CreatureState.Owner(c, out _) || c.IsDead() || !c.IsTamed()) return native;
            var state = c.GetComponent<MountedAquatics>();
            var saddle = c.GetComponent<Tameable>()?.m_saddle;
            var view = c.GetComponent<ZNetView>();
            return state && state.user != 0 && saddle && MountRiding.Active(saddle) && saddle.HaveValidUser()
                && view && view.IsValid() && state.user == view.GetZDO().GetLong(ZDOVars.s_user, 0)
                ? state.depth : native;
        }

        internal static float CameraWater(Vector3 position, float waveFactor, LiquidType type)
        {
            // Returns a level far below any position once the mount's water surface is more than
            // 0.2 above the local player's eye. Otherwise it returns the native level.
            var native = Floating.GetLiquidLevel(position, waveFactor, type);
            var local = Player.m_localPlayer;
            var saddle = local ? MountedView.Current(local) : null;
            var animal = saddle ? saddle.GetCharacter() : null;
            return animal && Plugin.CommonControls.Value && Marine(animal) && animal.GetLiquidLevel() - local.GetEyePoint().y > .2f ? -100000 : native;
        }
    }

    [HarmonyPatch(typeof(Character), "UpdateSwimming")]
    internal static class MountedSwimmingDepth
    {
        [HarmonyTranspiler]
        internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source)
        {
            var depth = AccessTools.Field(typeof(Character), nameof(Character.m_swimDepth));
            var replaced = 0;
            foreach (var instruction in source)
            {
                // Each original instruction is kept. After the field load, `this` is pushed and
                // Depth(native, this) replaces the value on the stack with the adjusted depth.
                yield return instruction;
                if (instruction.LoadsField(depth))
                {
                    replaced++;
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return CodeInstruction.Call(typeof(MountedAquatics), nameof(MountedAquatics.Depth));
                }
            }
            // Exactly one load is expected. Any other count throws, so a changed method fails
            // loudly instead of being patched in the wrong place.
            if (replaced != 1) throw new InvalidOperationException("Native swimming depth layout changed; expected one buoyancy target.");
        }
    }

    [HarmonyPatch(typeof(GameCamera), "GetCameraPosition")]
    internal static class MountedUnderwaterCamera
    {
        [HarmonyTranspiler]
        internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source)
        {
            var native = AccessTools.Method(typeof(Floating), nameof(Floating.GetLiquidLevel), new[] { typeof(Vector3), typeof(float), typeof(LiquidType) });
            var replaced = 0;
            foreach (var instruction in source)
            {
                // CameraWater takes the same arguments as the native GetLiquidLevel overload, so
                // swapping the call target leaves the stack unchanged.
                if (instruction.Calls(native)) { instruction.operand = AccessTools.Method(typeof(MountedAquatics), nameof(MountedAquatics.CameraWater)); replaced++; }
                yield return instruction;
            }
            if (replaced != 1) throw new InvalidOperationException("Native camera water layout changed.");
        }
    }

    internal static class MountedCameraCollision
    {
        static readonly RaycastHit[] hits = new RaycastHit[64];
        static readonly Collider[] overlaps = new Collider[64];

        /// <summary>
        /// True only when stable mounted view is on and the local player is in a saddle that has a
        /// character. Callers fall back to plain Physics otherwise.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static bool Context(out Player player, out Character animal)
        {
            player = Player.m_localPlayer;
            animal = null;
            var saddle = player && MountedView.Stable.Value ? MountedView.Current(player) : null;
            if (!saddle) return false;
            animal = saddle.GetCharacter();
            return animal;
        }

        /// <summary>
        /// A collider with no Character parent also counts as an obstacle, because null differs
        /// from the non-null player and mount.
        /// </summary>
        internal static bool Obstacle(Collider collider, Player player, Character animal)
        {
            if (!collider) return false;
            var owner = collider.GetComponentInParent<Character>(true);
            return owner != animal && owner != player;
        }

        /// <summary>
        /// Keeps the closest hit that is an obstacle and ignores hits on the player or mount. The
        /// buffer is then cleared so the shared array holds no collider references.
        /// </summary>
        static bool Nearest(RaycastHit[] buffer, int count, Player player, Character animal, out RaycastHit hit)
        {
            hit = default;
            var distance = float.PositiveInfinity;
            var found = false;
            for (var i = 0; i < count; i++)
            {
                if (buffer[i].distance < distance && Obstacle(buffer[i].collider, player, animal)) { hit = buffer[i]; distance = hit.distance; found = true; }
            }
            System.Array.Clear(buffer, 0, count);
            return found;
        }

        internal static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hit, float distance, int mask)
        {
            if (!Context(out var player, out var animal)) return Physics.SphereCast(origin, radius, direction, out hit, distance, mask);
            var count = Physics.SphereCastNonAlloc(origin, radius, direction, hits, distance, mask, QueryTriggerInteraction.Ignore);
            // A full buffer may mean hits were cut off, so the query is repeated with the
            // allocating version to see every hit.
            if (count == hits.Length)
            {
                System.Array.Clear(hits, 0, hits.Length);
                var all = Physics.SphereCastAll(origin, radius, direction, distance, mask, QueryTriggerInteraction.Ignore);
                return Nearest(all, all.Length, player, animal, out hit);
            }
            return Nearest(hits, count, player, animal, out hit);
        }

        internal static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float distance, int mask)
        {
            if (!Context(out var player, out var animal)) return Physics.Raycast(origin, direction, out hit, distance, mask);
            var count = Physics.RaycastNonAlloc(origin, direction, hits, distance, mask, QueryTriggerInteraction.Ignore);
            if (count == hits.Length)
            {
                System.Array.Clear(hits, 0, hits.Length);
                var all = Physics.RaycastAll(origin, direction, distance, mask, QueryTriggerInteraction.Ignore);
                return Nearest(all, all.Length, player, animal, out hit);
            }
            return Nearest(hits, count, player, animal, out hit);
        }

        /// <summary>
        /// Returns true as soon as one overlapping collider is an obstacle. It uses the same
        /// full-buffer fallback as the casts.
        /// </summary>
        internal static bool CheckSphere(Vector3 position, float radius, int mask)
        {
            if (!Context(out var player, out var animal)) return Physics.CheckSphere(position, radius, mask);
            var count = Physics.OverlapSphereNonAlloc(position, radius, overlaps, mask, QueryTriggerInteraction.Ignore);
            var buffer = overlaps;
            if (count == overlaps.Length)
            {
                System.Array.Clear(overlaps, 0, overlaps.Length);
                buffer = Physics.OverlapSphere(position, radius, mask, QueryTriggerInteraction.Ignore);
                count = buffer.Length;
            }
            var found = false;
            for (var i = 0; i < count; i++) if (Obstacle(buffer[i], player, animal)) { found = true; break; }
            System.Array.Clear(buffer, 0, count);
            return found;
        }
    }

    [HarmonyPatch]
    internal static class MountedCameraObstructions
    {
        [HarmonyTargetMethods]
        static IEnumerable<MethodBase> Targets()
        {
            return typeof(GameCamera).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic)
                .Where(m => m.Name == "RayTestPoint" || m.Name == "RayTest" || m.Name == "UpdateNearClipping");
        }

        [HarmonyTranspiler]
        internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source)
        {
            foreach (var instruction in source)
            {
                if (instruction.operand is MethodInfo method && method.DeclaringType == typeof(Physics))
                {
                    if (method.Name == "SphereCast" || method.Name == "Raycast" || method.Name == "CheckSphere")
                    {
                        // Looks for a method here with the exact same parameter types. For
                        // example, Physics.Raycast(Vector3, Vector3, out RaycastHit, float, int)
                        // maps to Raycast above, and any overload without a match throws.
                        var replacement = AccessTools.Method(typeof(MountedCameraCollision), method.Name,
                            method.GetParameters().Select(p => p.ParameterType).ToArray());
                        if (replacement == null) throw new InvalidOperationException("Unsupported native camera collision signature: " + method);
                        instruction.operand = replacement;
                    }
                }
                yield return instruction;
            }
        }
    }

    // Finite mutual contact pairs: no persisted core field is rewritten.
    internal sealed class MountedContactPairs : MonoBehaviour
    {
        Player player;
        Character animal;
        /// <summary>
        /// Only pairs this component switched to ignored are stored. Pairs that were already
        /// ignored are left out, so Restore never re-enables collisions it did not disable.
        /// </summary>
        readonly List<(Collider Player, Collider Mount)> owned = new List<(Collider, Collider)>();
        float next;

        internal static MountedContactPairs Bind(Player p)
        {
            var state = p.GetComponent<MountedContactPairs>();
            if (!state) state = p.gameObject.AddComponent<MountedContactPairs>();
            state.player = p;
            return state;
        }

        /// <summary>
        /// Changing mount first restores the old pairs. Each enabled, non-trigger collider
        /// belonging to the player is then set to ignore each such collider of the mount, with
        /// duplicates avoided.
        /// </summary>
        internal void Refresh(Character mount)
        {
            if (animal != mount) { Restore(); animal = mount; }
            var playerColliders = player.GetComponentsInChildren<Collider>();
            foreach (var a in playerColliders)
            {
                if (!a.enabled || a.isTrigger || a.GetComponentInParent<Character>() != player) continue;
                var mountColliders = mount.GetComponentsInChildren<Collider>();
                foreach (var b in mountColliders)
                    if (b.enabled && !b.isTrigger && b.GetComponentInParent<Character>() == mount && a != b
                        && !Physics.GetIgnoreCollision(a, b))
                    { Physics.IgnoreCollision(a, b, true); if (!owned.Any(pair => pair.Player == a && pair.Mount == b)) owned.Add((a, b)); }
            }
            // Drops pairs whose colliders were destroyed, since there is nothing left to restore
            // for them.
            owned.RemoveAll(pair => !pair.Player || !pair.Mount);
        }

        internal void Restore()
        {
            foreach (var pair in owned) if (pair.Player && pair.Mount) Physics.IgnoreCollision(pair.Player, pair.Mount, false);
            owned.Clear();
            animal = null;
            next = 0;
        }

        void Update()
        {
            var saddle = player ? MountedView.Current(player) : null;
            // Leaving the saddle restores every stored pair at once, without waiting for the
            // throttle.
            if (!saddle) { if (animal || owned.Count > 0) Restore(); return; }
            if (Time.unscaledTime < next) return;
            // Refresh runs at most every 0.5 seconds of unscaled time, so colliders added later
            // are picked up even while the game is paused or slowed.
            next = Time.unscaledTime + .5f;
            Refresh(saddle.GetCharacter());
        }
        void OnDisable() => Restore();
        void OnDestroy() => Restore();
    }
}
