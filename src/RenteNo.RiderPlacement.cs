/*
 * Keeps a mount's saddle placement in step with the local rider and reads back which placement is
 * active on that mount. Update applies the placement only while the local player sits in this
 * mount's saddle and the mount's ZDO names that player's user ID as its user. It sends one request
 * per saddle style and lets the callback clear the pending flag. Applied parses the placement
 * record stored on the mount's ZDO and caches it until that raw string changes. Release wipes all
 * cached state and the component references, which Context fetches again on next use.
 */
using UnityEngine;

namespace RenteNo;

[DefaultExecutionOrder(10500)]
internal sealed class RiderPlacement : MonoBehaviour
{
    private MountPlacement placement;
    private ZNetView view;
    private bool mounted;
    private bool waiting;
    private PlacementPreset current;
    private string sentStyle = "";
    private string cached = "";

    /// <summary>
    /// Only mounts that carry a ZNetView get the component; an existing RiderPlacement is reused,
    /// so repeated calls never stack copies.
    /// </summary>
    internal static void Bind(MountPlacement p)
    {
        if (!p || !p.GetComponent<ZNetView>())
        {
            return;
        }
        RiderPlacement r = p.GetComponent<RiderPlacement>();
        if (!r)
        {
            r = p.gameObject.AddComponent<RiderPlacement>();
        }
        r.placement = p;
        r.view = p.GetComponent<ZNetView>();
    }

    private bool Context()
    {
        if (!placement)
        {
            placement = GetComponent<MountPlacement>();
        }
        if (!view)
        {
            view = GetComponent<ZNetView>();
        }
        // The references are fetched again here because Release nulls them; the result is false
        // while the lifecycle is ending, the animal is missing or dead, or the view is not valid.
        return !PlacementLifecycle.Ending && placement && placement.Animal && !placement.Animal.IsDead() && view && view.IsValid();
    }

    private void Update()
    {
        if (!Context())
        {
            Release();
            return;
        }
        Tameable tame = placement.Animal.GetComponent<Tameable>();
        Sadle current = tame?.m_saddle;
        if (!current || !Player.m_localPlayer || Player.m_localPlayer.GetDoodadController() != current)
        {
            mounted = waiting = false;
            sentStyle = "";
            return;
        }
        // A request is skipped while one is pending, and also when one was already sent for the
        // current style; a new style clears that match and sends again.
        if (waiting || mounted && sentStyle == placement.Style || !MountRegistry.Ready || PresetLibrary.Server == null)
        {
            return;
        }
        // Only the client whose user ID matches the ZDO's user value sends a request, so two
        // clients near the same mount cannot both apply it.
        if (view.GetZDO().GetLong(ZDOVars.s_user, 0L) != Player.m_localPlayer.GetZDOID().UserID || !placement.Ready())
        {
            return;
        }
        // The flags are set before the call so that a callback run during Apply can already clear
        // waiting.
        mounted = waiting = true;
        sentStyle = placement.Style;
        if (!PlacementAuthority.Apply(placement, PlacementAuthority.Resolve(placement), PlacementAuthority.Source(placement), delegate(bool okay, string text)
        {
            waiting = false;
            if (!okay) MountRegistry.Diagnostic("rider-apply", text);
        }))
        {
            // A refused request clears both flags, so the next frame tries again.
            waiting = false;
            mounted = false;
        }
    }

    internal PlacementPreset Applied()
    {
        if (!Context())
        {
            return null;
        }
        string text = view.GetZDO().GetString("zf_active_placement_v1", "");
        // The ZDO string is parsed again only when it differs from the last value read; an empty
        // string stays cached as empty.
        if (text != cached)
        {
            cached = text;
            current = null;
            ActivePlacementRecord active = PlacementAuthority.Read(view.GetZDO());
            // The record counts only if its scope, species and style all match this mount's
            // current values.
            if (active != null && active.scope == MountRegistry.Scope && active.species == placement.Species && active.style == placement.Style)
            {
                current = PresetLibrary.Placement(active.placement, placement.ReferenceScale);
            }
        }
        // Style is checked again on return because the mount's style can change while the stored
        // string stays the same.
        return current?.Style == placement.Style ? current : null;
    }

    internal void Release()
    {
        cached = sentStyle = "";
        current = null;
        mounted = waiting = false;
        placement = null;
        view = null;
    }

    private void OnDisable()
    {
        Release();
    }

    private void OnDestroy()
    {
        Release();
    }
}
