/*
 * Each SaddleTarget is bound to a MountPlacement and kept in a static set. Refresh measures a
 * world box either from the styled pick surface or from the native renderers. Raycast tests a ray
 * first against that box, then against the saddle mesh, then against the animal's body. The
 * FindHoverObject postfix walks the set each frame and keeps the nearest hit that is unoccluded
 * and within the player's interact distance. It makes that hit the hover object and hover
 * creature, so Use reaches this component's Interact, which forwards to the animal's Sadle. Active
 * gates every hover and interaction path.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace RenteNo;

// Pick target for a placed saddle: measured from the styled or native saddle
// renderers, it forwards hover and interaction to the native Sadle.
internal sealed class SaddleTarget : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>
    /// Shared registry read by the hover postfix. Entries join in Bind or OnEnable and leave in
    /// OnDisable or Release, and the HashSet makes a repeated add harmless.
    /// </summary>
    internal static readonly HashSet<SaddleTarget> Targets = new();
    internal MountPlacement Placement;
    internal Bounds Box;
    private bool measured;
    private SaddlePickSurface custom;
    private LivePickSurface classic;
    private LivePickSurface body;
    internal Sadle Saddle => Placement && Placement.Animal
        ? Placement.Animal.GetComponent<Tameable>()?.m_saddle : null;
    /// <summary>
    /// Needs a tamed, living animal with an active saddle and a successful Refresh. Otherwise every
    /// hover and interaction member returns empty text or false.
    /// </summary>
    internal bool Active => Placement && Placement.Animal && Placement.Animal.IsTamed()
        && !Placement.Animal.IsDead() && Saddle && Saddle.isActiveAndEnabled && measured;

    internal void Bind(MountPlacement placement)
    {
        Placement = placement;
        Targets.Add(this);
    }

    internal void Refresh()
    {
        SaddleStyleRenderer renderer = Placement.Model.GetComponent<SaddleStyleRenderer>();
        custom = renderer ? renderer.PickSurface : null;
        if (custom)
        {
            // The pick mesh's local bounds are carried into world space with the surface's
            // localToWorld matrix.
            Box = SaddleGeometry.Transform(custom.Mesh.Bounds, custom.transform.localToWorldMatrix);
        }
        else
        {
            // Without a styled pick surface, only the classic and native styles fall back to
            // renderers. Any other style stays unmeasured and is never picked.
            if (Placement.Style != "classic" && Placement.Style != "native") { measured = false; return; }
            Renderer[] renderers = renderer ? renderer.NativeRenderers : System.Array.Empty<Renderer>();
            // When the style renderer lists no native renderers, every renderer under the model is
            // used, inactive ones included.
            if (renderers.Length == 0) renderers = Placement.Model.GetComponentsInChildren<Renderer>(true);
            // The classic surface is built once from the first renderer set and then reused on
            // later refreshes.
            if (classic == null) classic = new LivePickSurface(Placement.Visual, renderers, true);
            bool any = false;
            Box = default;
            // Only enabled renderers on active objects grow the box. The first one seeds it,
            // because encapsulating into the default box would pull the world origin into it.
            foreach (Renderer r in renderers)
                if (r && r.enabled && r.gameObject.activeSelf)
                {
                    if (any) Box.Encapsulate(r.bounds);
                    else { Box = r.bounds; any = true; }
                }
            if (!any) { measured = false; return; }
        }
        measured = SaddleGeometry.Usable(Box);
        if (measured) transform.position = Box.center;
    }

    // A saddle hit counts only when the animal's own body is not hit first.
    internal bool Raycast(Ray ray, out float distance)
    {
        // Distance defaults to the same 50-unit range passed to the surface casts.
        distance = 50f;
        // The cheap box test rejects rays that miss the saddle before any mesh cast is made.
        if (!measured || !Box.IntersectRay(ray)) return false;
        bool hit = custom ? custom.Raycast(ray, 50f, out distance)
            : classic != null && classic.Raycast(ray, 50f, out distance);
        if (!hit) return false;

        // Built on first use from the animal's own mesh renderers, with the saddle model left out.
        body ??= new LivePickSurface(Placement.Visual, Renderers(), false, true);
        // The body is only cast up to 0.08 short of the saddle hit, with a floor of 0.001. For a
        // saddle hit at 1.00 the body is checked to 0.92, so body surfaces touching the saddle
        // don't block it, while body surfaces in front do.
        bool animal = body.Raycast(ray, Mathf.Max(0.001f, distance - 0.08f), out _);
        return !animal;
    }

    internal void Release()
    {
        Targets.Remove(this);
        classic?.Dispose();
        body?.Dispose();
        // After Release the target is unmeasured and unbound, and it re-enters the set only if
        // Placement is set again.
        classic = body = null;
        custom = null;
        measured = false;
        Placement = null;
    }

    /// <summary>
    /// Re-enabling re-registers only a bound target, so a released one stays out of the set.
    /// </summary>
    private void OnEnable() { if (Placement) Targets.Add(this); }
    private void OnDisable() { Targets.Remove(this); }
    private void OnDestroy() => Release();

    /// <summary>
    /// Keeps mesh and skinned renderers of this animal only, excluding the saddle model and
    /// renderers belonging to another Character under the visual.
    /// </summary>
    private Renderer[] Renderers() => Placement.Visual.GetComponentsInChildren<Renderer>(true)
        .Where(r => !r.transform.IsChildOf(Placement.Model)
             && r.GetComponentInParent<Character>() == Placement.Animal
             && (r is MeshRenderer || r is SkinnedMeshRenderer))
        .ToArray();

    // Hover reads the saddle's own name and text.
    public string GetHoverName() => Active ? Saddle.GetHoverName() : "";
    /// <summary>
    /// Appends the rename prompt to the saddle's own hover text.
    /// </summary>
    public string GetHoverText() => Active
        ? Saddle.GetHoverText() + Texts.L("\n[<color=yellow>$KEY_AltPlace + $KEY_Use</color>] $hud_rename") : "";
    public float GetHoverOffset() => 0f;
    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        if (!Active) return false;
        // Rename gets the input first, and if it consumes it the saddle never sees the
        // interaction.
        if (MountInteractions.Rename(user, Placement.Animal, repeat, alt)) return true;
        SaddleTrace.Log("target", Saddle, $"repeat={repeat} nativeAlt={alt} configuredModifier={MountInteractions.RemovalModifierPressed} pick=seat-mesh box={Box}");
        return Saddle.Interact(user, repeat, alt);
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        => Active && Saddle.UseItem(user, item);
}

[HarmonyPatch(typeof(Player), "FindHoverObject")]
internal static class FollowVisibleSaddleTarget
{
    /// <summary>
    /// Running last lets this replace whatever hover earlier postfixes chose.
    /// </summary>
    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    private static void Postfix(Player __instance, ref GameObject hover,
        ref Character hoverCreature, int ___m_interactMask)
    {
        // Only the local player is retargeted, and only with a camera and while not operating a
        // doodad.
        if (__instance != Player.m_localPlayer || !GameCamera.instance
            || __instance.GetDoodadController() != null) return;

        Ray ray = new(GameCamera.instance.transform.position, GameCamera.instance.transform.forward);
        SaddleTarget best = null;
        float bestT = float.PositiveInfinity;
        foreach (SaddleTarget target in SaddleTarget.Targets)
        {
            if (!target || !target.Active) continue;
            float limit = __instance.m_maxInteractDistance;
            // Targets whose box lies beyond interact distance from the eye are skipped before any
            // mesh raycast.
            if (Vector3.Distance(__instance.GetEyePoint(),
                target.Box.ClosestPoint(__instance.GetEyePoint())) >= limit) continue;
            // Negative hits and hits no nearer than the current best are dropped, so the loop ends
            // with the nearest target.
            if (!target.Raycast(ray, out float t) || t < 0f || t >= bestT) continue;
            if (Vector3.Distance(__instance.GetEyePoint(), ray.GetPoint(t)) >= limit) continue;

            bool occluded = false;
            // Any interact-mask collider up to just past the saddle point occludes it, unless it
            // belongs to the player or this animal. For a saddle hit at t = 2, anything closer
            // than 2.001 blocks it.
            foreach (RaycastHit hit in Physics.RaycastAll(ray, t + 0.001f,
                ___m_interactMask, QueryTriggerInteraction.Ignore))
            {
                Character body = hit.collider.GetComponentInParent<Character>();
                if (body == __instance || body == target.Placement.Animal) continue;
                occluded = true;
                break;
            }
            if (!occluded) { best = target; bestT = t; }
        }
        if (best)
        {
            // Only a winning target replaces the hover; otherwise the native choice stands.
            hover = best.gameObject;
            hoverCreature = best.Placement.Animal;
        }

        // The rest only writes a trace line when Use is pressed on a supported animal, and it
        // leaves hover unchanged.
        bool native = ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyUse");
        Character animal = hoverCreature ? hoverCreature : hover ? hover.GetComponentInParent<Character>() : null;
        if (native && animal && MountCapabilities.Supported(animal))
            SaddleTrace.Log("hover", animal.GetComponent<Tameable>().m_saddle,
                $"nativeUse=True target={hover?.name} interactable={hover?.GetComponentInParent<Interactable>()?.GetType().Name} modifier={MountInteractions.RemovalModifierPressed} legacyModifier={Plugin.RemoveModifier.Value.IsPressed()} nativeAltPlace={ZInput.GetButton("AltPlace")} saddleTarget={best != null}");
    }
}
