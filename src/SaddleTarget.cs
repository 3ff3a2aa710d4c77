/*
 * Lets the local player hover and use a saddle through its visible geometry rather than the
 * animal's collider. Each SaddleTarget joins a static set. Refresh measures a world box from the
 * style's pick surface or from compact native renderers near the seat, plus a seat band. Raycast
 * tests the surface first, then the seat band, then an expanded local box, and rejects a hit when
 * the animal's own body lies in front of it. The FindHoverObject postfix picks the nearest
 * reachable, unoccluded target for the camera ray and stamps the frame. The InUseDistance postfix
 * accepts use of that saddle for one frame afterwards. The remaining classes log saddle events
 * when tracing is enabled and suppress a provider patch while the removal modifier is held.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RenteNo
{
    // A visible generated pad is not necessarily the Character collider. This
    // target lets Player.FindHoverObject choose between the pad and the animal.
    internal sealed class SaddleTarget : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Registry scanned on each hover pass. Bind and OnEnable add a target; OnDisable and
        /// Release remove it.
        /// </summary>
        internal static readonly HashSet<SaddleTarget> Targets = new HashSet<SaddleTarget>();
        internal MountPlacement Placement;
        internal Bounds Box;
        /// <summary>
        /// Set only by a successful Refresh; it gates both Active and Raycast.
        /// </summary>
        bool measured;
        SaddlePickSurface custom;
        /// <summary>
        /// classic is built once from renderers in Refresh; body is built lazily in Raycast.
        /// Release disposes both.
        /// </summary>
        LivePickSurface classic, body;
        Renderer[] classicRenderers;
        // Seat volume in the frame of the saddle seat.
        Bounds seatBounds;
        /// <summary>
        /// World pose of the seat at unit scale; seatBounds is expressed in this frame.
        /// </summary>
        Matrix4x4 seatFrame;
        /// <summary>
        /// False when a custom surface lies far from the seat, which turns off the seat-band
        /// fallback.
        /// </summary>
        bool seatReachable;

        internal Sadle Saddle
        {
            get
            {
                if (!Placement || !Placement.Animal) return null;
                return Placement.Animal.GetComponent<Tameable>()?.m_saddle;
            }
        }

        /// <summary>
        /// Because measured is required, a target is inactive until Refresh succeeds.
        /// </summary>
        internal bool Active => Placement && Placement.Animal && Placement.Animal.IsTamed() && !Placement.Animal.IsDead() &&
            Saddle && Saddle.isActiveAndEnabled && measured;

        internal void Bind(MountPlacement placement)
        {
            Placement = placement; Targets.Add(this);
        }

        internal void Refresh()
        {
            var style = Placement.Model.GetComponent<SaddleStyleRenderer>();
            custom = style ? style.PickSurface : null;
            var seat = Placement.Seat;
            seatFrame = Matrix4x4.TRS(seat.position, seat.rotation, Vector3.one);
            // Example: an animal scaled 2 gives r = 1.65, so the band measures about 1.29 by 0.99
            // by 1.73 m and is centred about 0.2 m below the seat.
            float r = Mathf.Clamp(Placement.Animal.transform.lossyScale.y, .65f, 1.65f);
            // A shallow target band around the seat, not the whole body collider.
            seatBounds = new Bounds(new Vector3(0f, -.12f, 0f) * r, new Vector3(.78f, .60f, 1.05f) * r);
            var fixedBounds = SaddleGeometry.Transform(seatBounds, seatFrame, false);
            seatReachable = true;
            if (custom)
            {
                Box = SaddleGeometry.Transform(custom.Mesh.Bounds, custom.transform.localToWorldMatrix, false);
                // Enclose the seat band when the custom surface lies near the seat.
                seatReachable = Box.SqrDistance(seat.position) < r * r;
                if (seatReachable) Box.Encapsulate(fixedBounds);
            }
            else
            {
                // Other styles without a pick surface leave the target unmeasured, and so
                // inactive.
                if (Placement.Style != "classic" && Placement.Style != "native") { measured = false; return; }
                var rs = style ? style.NativeRenderers : Array.Empty<Renderer>();
                // With no captured native renderers, every renderer under the model is used and
                // cached.
                if (rs.Length == 0) rs = classicRenderers ?? (classicRenderers = Placement.Model.GetComponentsInChildren<Renderer>(true));
                if (classic == null) classic = new LivePickSurface(Placement.Visual, rs, false, false);
                // Only compact renderers close to the seat widen the box.
                Box = fixedBounds;
                // A renderer counts only when enabled, within 2 m of the seat, and small, meaning
                // its extents vector is shorter than 5 m.
                foreach (var renderer in rs)
                    if (renderer && renderer.enabled && renderer.gameObject.activeSelf &&
                        renderer.bounds.SqrDistance(seat.position) < 4f && renderer.bounds.extents.sqrMagnitude < 25f)
                        Box.Encapsulate(renderer.bounds);
            }
            measured = SaddleGeometry.Usable(Box); if (!measured) return;
            // The box grows in size by 0.24 on each axis, and this object is moved to its centre
            // so hover logic sees it there.
            Box.Expand(.24f); transform.position = Box.center;
        }

        internal bool Raycast(Ray ray, out float distance)
        {
            // Cheap rejection: the ray must enter the box within 50 m.
            distance = 50f; if (!measured || !Box.IntersectRay(ray, out float enter) || enter > 50f) return false;
            bool hit = custom ? custom.Raycast(ray, 50f, out distance) : classic != null && classic.Raycast(ray, 50f, out distance);
            // Fallback through the seat band, tested in seat space; the hit point is mapped back
            // to world space for a world distance.
            if (!hit && seatReachable)
            {
                var inverse = seatFrame.inverse;
                var local = new Ray(inverse.MultiplyPoint3x4(ray.origin), inverse.MultiplyVector(ray.direction));
                if (seatBounds.IntersectRay(local, out float localEnter))
                {
                    distance = Vector3.Distance(ray.origin, seatFrame.MultiplyPoint3x4(local.GetPoint(localEnter)));
                    hit = true;
                }
            }
            // Last fallback is the surface's local bounds. Dividing 0.24 by each axis's absolute
            // scale keeps the world growth near 0.24: a scale of 2 gives 0.12 local. The 0.001
            // floor avoids division by zero.
            if (!hit)
            {
                if (custom)
                {
                    var transform = custom.transform; var local = custom.Mesh.Bounds;
                    var scale = transform.lossyScale;
                    local.Expand(new Vector3(.24f / Mathf.Max(.001f, Mathf.Abs(scale.x)), .24f / Mathf.Max(.001f, Mathf.Abs(scale.y)), .24f / Mathf.Max(.001f, Mathf.Abs(scale.z))));
                    var origin = transform.InverseTransformPoint(ray.origin);
                    var inverse = transform.worldToLocalMatrix;
                    var medial = new Ray(origin, inverse.MultiplyVector(ray.direction));
                    if (!local.IntersectRay(medial, out float medialEnter)) return false;
                    distance = Vector3.Distance(ray.origin, transform.TransformPoint(medial.GetPoint(medialEnter)));
                }
                else
                {
                    // A classic surface must exist and report usable bounds, or there is nothing
                    // to test.
                    if (classic == null) return false;
                    var local = classic.Bounds;
                    if (!SaddleGeometry.Usable(local)) return false;
                    var transform = Placement.Visual;
                    var scale = transform.lossyScale;
                    local.Expand(new Vector3(.24f / Mathf.Max(.001f, Mathf.Abs(scale.x)), .24f / Mathf.Max(.001f, Mathf.Abs(scale.y)), .24f / Mathf.Max(.001f, Mathf.Abs(scale.z))));
                    var origin = transform.InverseTransformPoint(ray.origin);
                    var inverse = transform.worldToLocalMatrix;
                    var medial = new Ray(origin, inverse.MultiplyVector(ray.direction));
                    if (!local.IntersectRay(medial, out float medialEnter)) return false;
                    distance = Vector3.Distance(ray.origin, transform.TransformPoint(medial.GetPoint(medialEnter)));
                }
            }
            // The saddle never wins over body geometry of its own animal
            // that lies in front of it along the ray.
            if (body == null) body = new LivePickSurface(Placement.Visual, Placement.Visual.GetComponentsInChildren<Renderer>(true).Where(r => !r.transform.IsChildOf(Placement.Model) &&
                r.GetComponentInParent<Character>() == Placement.Animal && (r is MeshRenderer || r is SkinnedMeshRenderer)).ToArray(), false, true);
            // Testing only up to 0.08 m short of the hit stops body skin right at the saddle from
            // rejecting it.
            return !body.Raycast(ray, Mathf.Max(.001f, distance - .08f), out _);
        }

        /// <summary>
        /// A point within interaction distance of the eye is reachable. Otherwise it is reachable
        /// only from above, within a horizontal reach widened by the collider's footprint, and only
        /// while the collider itself is within interaction distance.
        /// </summary>
        internal bool WithinReach(Player player, Vector3 point)
        {
            var eye = player.GetEyePoint();
            float max = player.m_maxInteractDistance;
            if ((point - eye).sqrMagnitude < max * max) return true;
            var collider = Placement.Animal.GetCollider();
            if (!collider || !collider.enabled) return false;
            Bounds bounds = collider.bounds;
            Vector3 delta = point - eye;
            // When the player is above the target, allow a horizontal reach
            // widened by the collider's footprint, as long as the collider
            // itself is within interaction distance.
            Vector3 toward = Vector3.ProjectOnPlane(eye - bounds.center, Vector3.up).normalized;
            float boundsFootprint = Mathf.Abs(toward.x) * bounds.extents.x + Mathf.Abs(toward.z) * bounds.extents.z;
            // The widening is clamped to 0..max. Example: max 3 and footprint 1.5 give a
            // horizontal reach of 3 + 1 = 4; the reach can never exceed twice max.
            float maxFootprint = max + Mathf.Clamp(boundsFootprint - .5f, 0f, max);
            if (delta.y > 0f && eye.y >= bounds.min.y - .25f && point.y <= bounds.max.y + max * .5f &&
                delta.x * delta.x + delta.z * delta.z < maxFootprint * maxFootprint)
                return (collider.ClosestPoint(eye) - eye).sqrMagnitude < max * max;
            return false;
        }

        void OnEnable() { if (Placement) Targets.Add(this); }
        void OnDisable() { Targets.Remove(this); }
        internal void Release()
        {
            // Disposes both pick surfaces and clears Placement, after which Active stays false.
            Targets.Remove(this); classic?.Dispose(); body?.Dispose(); classic = body = null; custom = null;
            measured = false; Placement = null;
        }
        void OnDestroy() { Release(); }
        public string GetHoverName() => Active ? Saddle.GetHoverName() : "";
        /// <summary>
        /// Inactive targets return empty text. Active ones add a rename hint to the saddle's own
        /// text.
        /// </summary>
        public string GetHoverText() => Active ? Saddle.GetHoverText() + Texts.L("\n[<color=yellow>$KEY_AltPlace + $KEY_Use</color>] $hud_rename") : "";
        public float GetHoverOffset() => 0f;

        public bool Interact(Humanoid user, bool repeat, bool alt)
        {
            if (!Active) return false;
            // A rename consumes the interaction before it reaches the saddle.
            if (MountInteractions.Rename(user, Placement.Animal, repeat, alt)) return true;
            SaddleTrace.Log("target", Saddle, $"repeat={repeat} nativeAlt={alt} configuredModifier={MountInteractions.RemovalModifierPressed} pick=seat-mesh box={Box}");
            return Saddle.Interact(user, repeat, alt);
        }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => Active && Saddle.UseItem(user, item);
    }

    [HarmonyLib.HarmonyPatch(typeof(Player), nameof(Player.FindHoverObject))]
    internal static class FollowVisibleSaddleTarget
    {
        /// <summary>
        /// Shared with Reachable: the last chosen target and the frame it was chosen in.
        /// </summary>
        static SaddleTarget hovered; static int frame;

        internal static bool Reachable(Sadle saddle, Humanoid user)
        {
            // True only for the local player, in the same frame as the hover pick or the next, and
            // while that target is active and bound to this saddle.
            return user == Player.m_localPlayer && hovered && Time.frameCount - frame <= 1 && hovered.Active && hovered.Saddle == saddle;
        }

        [HarmonyLib.HarmonyPostfix, HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
        static void Postfix(Player __instance, ref GameObject hover, ref Character hoverCreature, int ___m_interactMask)
        {
            // No pick while the player is using a doodad controller.
            if (__instance != Player.m_localPlayer || !GameCamera.instance || __instance.GetDoodadController() != null) return;
            Ray ray = new Ray(GameCamera.instance.transform.position, GameCamera.instance.transform.forward);
            SaddleTarget best = null; float bestDistance = float.PositiveInfinity;
            foreach (var target in SaddleTarget.Targets)
            {
                // Checks run from cheap to costly: reach to the box's nearest point, the ray test,
                // nearer than the best so far, then reach to the hit point itself.
                if (!target || !target.Active || !target.WithinReach(__instance, target.Box.ClosestPoint(__instance.GetEyePoint())) ||
                    !target.Raycast(ray, out float distance) || distance < 0f || distance >= bestDistance ||
                    !target.WithinReach(__instance, ray.GetPoint(distance))) continue;
                bool occluded = false;
                // Hits on the interact mask up to just past the saddle hit are checked; the player
                // and the target's animal are ignored.
                foreach (var hit in Physics.RaycastAll(ray, distance + .001f, ___m_interactMask))
                {
                    var hitCharacter = hit.collider.GetComponentInParent<Character>();
                    // Anything but the player and the target's own animal
                    // occludes the saddle.
                    if (hitCharacter != __instance && hitCharacter != target.Placement.Animal) { occluded = true; break; }
                }
                if (!occluded) { best = target; bestDistance = distance; }
            }
            hovered = best; frame = Time.frameCount;
            // Without a target the native hover result is left unchanged.
            if (best) { hover = best.gameObject; hoverCreature = best.Placement.Animal; }
            // Only logs a trace when the use button is pressed; it does not change hover or
            // interaction.
            if (ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyUse"))
            {
                var native = hoverCreature ? hoverCreature : hover ? hover.GetComponentInParent<Character>() : null;
                if (native && MountCapabilities.Supported(native))
                    SaddleTrace.Log("hover", native.GetComponent<Tameable>().m_saddle, $"nativeUse=True target={hover?.name} interactable={hover?.GetComponentInParent<Interactable>()?.GetType().Name} " +
                        $"modifier={MountInteractions.RemovalModifierPressed} legacyModifier={Plugin.RemoveModifier.Value.IsPressed()} nativeAltPlace={ZInput.GetButton("AltPlace")} saddleTarget={best != null}");
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Sadle), nameof(Sadle.InUseDistance))]
    internal static class VisibleSeatUseDistance
    {
        [HarmonyLib.HarmonyPostfix]
        static void Postfix(Sadle __instance, Humanoid human, ref bool __result)
        {
            // Can only turn a failed distance check into success, never the reverse.
            if (!__result && FollowVisibleSaddleTarget.Reachable(__instance, human)) __result = true;
        }
    }

    internal static class SaddleTrace
    {
        internal static void Log(string stage, Sadle saddle, string detail)
        {
            // Silent unless tracing is enabled and the saddle belongs to a supported mount.
            if (!Plugin.SaddleTrace.Value || !saddle || !MountInteractions.Supported(saddle)) return;
            var character = saddle.GetCharacter();
            var view = character.GetComponent<ZNetView>();
            Plugin.Info($"SADDLE TRACE stage={stage} species={Utils.GetPrefabName(character.gameObject)} id={character.GetZDOID()} " +
                $"owner={view?.GetZDO()?.GetOwner()} localOwner={view && view.IsValid() && view.IsOwner()} {detail}");
        }

        /// <summary>
        /// When tracing is enabled, logs the prefix and postfix patches present on four interaction
        /// methods.
        /// </summary>
        internal static void Patches()
        {
            if (!Plugin.SaddleTrace.Value) return;
            foreach (var (type, method) in new[] { (typeof(Player), nameof(Player.Interact)), (typeof(Player), nameof(Player.FindHoverObject)),
                (typeof(Sadle), nameof(Sadle.Interact)), (typeof(Sadle), nameof(Sadle.RPC_RemoveSaddle)) })
            {
                var patches = HarmonyLib.Harmony.GetPatchInfo(HarmonyLib.AccessTools.Method(type, method));
                Plugin.Info($"SADDLE PATCHES {type.Name}.{method} prefixes={string.Join(",", patches?.Prefixes.Select(p => $"{p.owner}:{p.PatchMethod.Name}:{p.priority}") ?? Enumerable.Empty<string>())} " +
                    $"postfixes={string.Join(",", patches?.Postfixes.Select(p => $"{p.owner}:{p.PatchMethod.Name}") ?? Enumerable.Empty<string>())}");
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Tameable), nameof(Tameable.DropSaddle))]
    internal static class TraceNativeRestitution
    {
        [HarmonyLib.HarmonyPostfix]
        static void Postfix(Tameable __instance, bool __result)
        {
            var character = __instance.GetComponent<Character>();
            if (!MountCapabilities.Supported(character)) return;
            // Logs the native drop result and the saddle flag now stored on the ZDO.
            SaddleTrace.Log("restitution", __instance.m_saddle, $"nativeDropResult={__result}; native single SpawnSaddle path; haveSaddleNow={character.GetComponent<ZNetView>()?.GetZDO()?.GetBool(ZDOVars.s_haveSaddleHash, false)}");
        }
    }

    // Skips the mount provider's saddle interaction patch on supported
    // saddles while the removal modifier is held; all other calls run it.
    [HarmonyLib.HarmonyPatch]
    internal static class GuardMurRemovalReposition
    {
        /// <summary>
        /// Resolves to null when the provider method is absent; Prepare then returns false and
        /// Harmony skips this patch.
        /// </summary>
        static readonly System.Reflection.MethodInfo Method = Providers.MountMethod("Sadle_Interact_Patch");
        [HarmonyLib.HarmonyPrepare] static bool Prepare() => Method != null;
        [HarmonyLib.HarmonyTargetMethod] static System.Reflection.MethodBase Target() => Method;
        [HarmonyLib.HarmonyPrefix]
        static bool Prefix(Sadle __0) => !MountInteractions.Supported(__0) || !MountInteractions.RemovalModifierPressed;
    }
}
