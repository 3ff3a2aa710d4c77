/*
 * Moves a tamed mount's saddle model and rider seat every frame according to a placement preset,
 * and falls back to the saddle's native local transforms when needed. Ready binds to the saddle,
 * snapshots the native model and seat transforms, and builds a table of candidate anchor
 * transforms keyed by their path under the visual root. Release undoes all of that and runs
 * whenever readiness fails. LateUpdate calls Apply, which chooses a preview, saved or automatic
 * preset, places the model relative to its anchor, then places the seat and adds any motion the
 * style renderer reports. Capture and CaptureNative turn the current or native pose back into
 * anchor-relative presets, and Reanchor, TryFit and RiderSafe edit or check presets before they
 * are used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace RenteNo;

/// <summary>
/// LateUpdate here runs after components with a lower execution order, so its transform writes come
/// after theirs within a frame.
/// </summary>
[DefaultExecutionOrder(11000)]
internal sealed class MountPlacement : MonoBehaviour
{
    /// <summary>
    /// Harmony delegate to Player's non-public UpdateAttach, resolved once when the class
    /// initializes; RefreshLocalRider calls it to re-seat the local player after the seat has
    /// moved.
    /// </summary>
    private static readonly Action<Player> UpdateAttachment = AccessTools.MethodDelegate<Action<Player>>(
        AccessTools.Method(typeof(Player), "UpdateAttach"));

    /// <summary>
    /// Presets being previewed, keyed by a MountPlacement's GetInstanceID. The table is static and
    /// shared by every mount; Apply prefers an entry here over the saved preset, and Release
    /// removes this instance's entry.
    /// </summary>
    internal static readonly Dictionary<int, PlacementPreset> Previews = new();
    private readonly Dictionary<string, Transform> anchors = new();
    /// <summary>
    /// Each anchor's rotation relative to Visual at bind time, so the rest orientation can be taken
    /// out of the anchor's live rotation.
    /// </summary>
    private readonly Dictionary<string, Quaternion> anchorRest = new();
    internal bool PacksFollowBone => customized || !Model.IsChildOf(Bone);

    internal Character Animal;
    internal Transform Model;
    internal Transform Seat;
    internal Transform Visual;
    internal Transform Bone;
    internal Transform NativeBone;
    /// <summary>
    /// Native local transforms captured by Ready before any customization; RestoreTransforms and
    /// the disabled-preset paths write them back.
    /// </summary>
    private Vector3 modelPos;
    private Vector3 modelScale;
    private Vector3 seatPos;
    private Vector3 seatScale;
    private Quaternion modelRot;
    private Quaternion seatRot;
    private bool initialized;
    private bool customized;
    /// <summary>
    /// Set when Apply moves the seat out from under the model; separatedSeatScale is the seat's
    /// local scale under its new parent.
    /// </summary>
    private bool detachedSeat;
    private Transform seatParent;
    private Vector3 separatedSeatScale;
    private SaddleTarget target;
    private SaddleSkin skin;
    /// <summary>
    /// Extra motion composed onto the seat (seat*) and model (model*) after placement; Capture
    /// inverts them so captured offsets exclude it. furniture* holds the motion computed for the
    /// carrier, which PreviewSeatPose applies.
    /// </summary>
    private Matrix4x4 seatMotion = Matrix4x4.identity;
    private Quaternion seatTurn = Quaternion.identity;
    private Matrix4x4 modelMotion = Matrix4x4.identity;
    private Matrix4x4 furnitureMotion = Matrix4x4.identity;
    private Quaternion modelTurn = Quaternion.identity;
    private Quaternion furnitureTurn = Quaternion.identity;
    internal string Style => SaddleStyles.Style(Animal);
    internal string Species => Utils.GetPrefabName(gameObject);
    internal PlacementPreset Effective { get; private set; }
    internal Vector3 ReferenceScale => modelScale;
    /// <summary>
    /// Computes the model's world matrix and the world seat point without moving anything. A server
    /// geometry reference for this species, converted at native scale, is used when present;
    /// otherwise the native pose. Returns false with identity and zero outputs when not ready.
    /// </summary>
    internal bool ConstructionFrame(out Matrix4x4 model, out Vector3 seat)
    {
        model = Matrix4x4.identity;
        seat = Vector3.zero;
        if (!Ready()) return false;
        PlacementPreset p;
        p = PresetLibrary.Server != null && PresetLibrary.Server.geometryReferences.TryGetValue(Species, out PresetRecord resource)
            ? PresetLibrary.Placement(resource, modelScale) : CaptureNative();
        if (p.Enabled)
        {
            // Preset scale is relative to the native one: parent lossy (2,2,2) × native local
            // (0.5,0.5,0.5) × p.Scale (1.2,1,1) gives world (1.2,1,1).
            var parentScale = Vector3.Scale(Model.parent.lossyScale, modelScale);
            // Anchor names that do not resolve fall back to the native bone.
            var anchor = Resolve(p.Anchor) ?? NativeBone;
            var seatAnchor = Resolve(p.SeatAnchor) ?? NativeBone;
            model = Matrix4x4.TRS(anchor.position + Visual.TransformVector(p.Position),
                Visual.rotation * Quaternion.Euler(p.Rotation), Vector3.Scale(parentScale, p.Scale));
            seat = seatAnchor.position + Visual.TransformVector(p.Seat);
        }
        else
        {
            // Built from the snapshot rather than from Model, because Apply may already have moved
            // the model.
            model = Model.parent.localToWorldMatrix * Matrix4x4.TRS(modelPos, modelRot, modelScale);
            // When the seat's parent sits inside the model, its live matrix carries the model's
            // current pose; multiplying by the live model inverse and then the native model matrix
            // replays it as if the model were at rest.
            var toSeat = seatParent.IsChildOf(Model)
                ? model * Model.worldToLocalMatrix * seatParent.localToWorldMatrix
                : seatParent.localToWorldMatrix;
            seat = toSeat.MultiplyPoint3x4(seatPos);
        }
        return true;
    }
    /// <summary>
    /// Scans every MountPlacement in the scene for one of this species that has an entry in
    /// Previews.
    /// </summary>
    internal static bool HasPreview(string species) => FindObjectsByType<MountPlacement>(FindObjectsSortMode.None)
        .Any(p => p.Species == species && Previews.ContainsKey(p.GetInstanceID()));

    /// <summary>
    /// Returns null for unsupported characters. Otherwise it reuses or adds the component and tries
    /// Ready; the result of Ready is ignored, so the component exists even before the saddle loads.
    /// </summary>
    internal static MountPlacement Bind(Character c)
    {
        if (!MountCapabilities.Supported(c)) return null;
        var placement = c.GetComponent<MountPlacement>();
        if (!placement) placement = c.gameObject.AddComponent<MountPlacement>();
        placement.Animal = c;
        placement.Ready();
        RiderPlacement.Bind(placement);
        return placement;
    }

    /// <summary>
    /// Returns true at once when the same model and seat are still bound and every cached transform
    /// is alive. Otherwise it releases and snapshots again. Any missing requirement releases and
    /// returns false, so calling it every frame is expected.
    /// </summary>
    internal bool Ready()
    {
        if (PlacementLifecycle.Ending) { Release(); return false; }
        if (!Animal) Animal = GetComponent<Character>();
        Tameable tameable = Animal ? Animal.GetComponent<Tameable>() : null;
        if (!MountCapabilities.Supported(Animal) || Animal.IsDead() || !tameable || !tameable.m_saddle || !tameable.m_saddle.m_attachPoint)
        { Release(); return false; }

        // A Mountable component's saddle and mount point take precedence over the tameable's; a
        // Mountable lacking either makes the mount not ready.
        MountUp.Mountable mountable = GetComponent<MountUp.Mountable>();
        if (mountable) { if (!mountable.mountPoint || !mountable.getSaddle()) { Release(); return false; } }

        Transform newModel = mountable ? mountable.getSaddle().transform : tameable.m_saddle.transform;
        Transform newSeat = mountable ? mountable.mountPoint.transform : tameable.m_saddle.m_attachPoint;
        if (initialized && Model == newModel && Seat == newSeat && Model.parent && Seat
            && seatParent && Visual && Bone)
        {
            RiderPlacement.Bind(this);
            return true;
        }
        // The bound pair changed or a cached transform died. Restore the old customization first,
        // or the new snapshot would record moved transforms.
        if (initialized) Release();

        Model = newModel;
        Seat = newSeat;
        if (!Model.parent || !Seat.parent) return false;
        Visual = transform.Find("Visual");
        if (!Visual) Visual = transform;
        // The default anchor bone is a fixed spine path for "Bjorn" when MountRegistry.OwnMount is
        // set, and the seat's parent otherwise; for "Lox" it is the first descendant named Spine2
        // or Spine_02 in any case, again falling back to the seat's parent.
        Bone = Species == "Bjorn" && MountRegistry.OwnMount
            ? Visual.Find("Armature/Root/CoG/Hip/Spine_01/Spine_02")
            : Seat.parent;
        if (Species == "Lox") Bone = Visual.GetComponentsInChildren<Transform>(true)
            .FirstOrDefault(t => t.name.Equals("Spine2", StringComparison.OrdinalIgnoreCase)
                || t.name.Equals("Spine_02", StringComparison.OrdinalIgnoreCase)) ?? Seat.parent;
        // Covers a failed Find on the fixed path.
        if (!Bone) return false;
        // A bone inside the saddle model would move with the model, so Visual is used instead.
        if (Bone.IsChildOf(Model)) Bone = Visual;
        NativeBone = Bone;
        anchors.Clear(); anchorRest.Clear(); anchors[""] = NativeBone; anchors["@visual"] = Visual;
        // The saddle subtree, the seat and objects whose names begin with ZF_ or Ellavex_ are left
        // out. An anchor must never be something this component moves, or placements would feed
        // back on themselves.
        foreach (Transform t in Visual.GetComponentsInChildren<Transform>(true))
            if (t != Visual && !t.IsChildOf(Model) && t != Seat && !OwnedVisual(t))
                anchors[MountMorphology.Path(Visual, t)] = t;
        // Because rest is stored in Visual's frame, anchor.rotation * Inverse(rest) equals
        // Visual.rotation while the anchor is at rest and tilts with it once it animates.
        foreach (var e in anchors) anchorRest[e.Key] = Quaternion.Inverse(Visual.rotation) * e.Value.rotation;
        modelPos = Model.localPosition;
        modelRot = Model.localRotation;
        modelScale = Model.localScale;
        seatPos = Seat.localPosition;
        seatRot = Seat.localRotation;
        seatScale = Seat.localScale;
        seatParent = Seat.parent;
        skin = new SaddleSkin(Model, Bone);
        initialized = true;
        // Registered here; Release removes it.
        PlacementLifecycle.Bound.Add(this);
        RiderPlacement.Bind(this);
        if (Species == "Bjorn") tameable.m_saddle.m_hoverText = "$zf_bear_saddle";
        Plugin.Info("PLACEMENT " + Species + " origin=" + Bone.name + " model=" + Model.name
            + " parent=" + Model.parent.name + " nativeLocalScale=" + modelScale.ToString("G9")
            + " parentWorldScale=" + Model.parent.lossyScale.ToString("G9")
            + " modelWorldScale=" + Model.lossyScale.ToString("G9")
            + " seatParent=" + Seat.parent.name + " seatWorldScale=" + Seat.lossyScale.ToString("G9")
            + "; stable reference captured before customization.");
        GeometryDiagnostics.Describe(Species, Model);
        return true;
    }

    /// <summary>
    /// LateUpdate runs after animation has posed the bones, so placement is reapplied on top of the
    /// current pose every frame.
    /// </summary>
    private void LateUpdate()
    {
        if (!PlacementLifecycle.Live(GetComponent<Character>()) || !ZNet.instance || !ZNetScene.instance) { Release(); return; }
        Apply();
    }

    /// <summary>
    /// Expresses the current model and seat world poses as offsets in Visual's frame from their
    /// anchors. The last Apply's motion is inverted first, so the values match what Apply would
    /// take as input. The rotation reference matches Apply: Visual.rotation for authored geometry,
    /// otherwise the anchor's rotation with its rest removed. Throws when not ready.
    /// </summary>
    internal PlacementPreset Capture()
    {
        if (!Ready()) throw new InvalidOperationException("Saddle/seat not loaded");
        var model = Visual.InverseTransformVector(modelMotion.inverse.MultiplyPoint3x4(Model.position) - Bone.position);
        var modelReference = Model.GetComponent<SaddleStyleRenderer>() is SaddleStyleRenderer renderer && renderer && renderer.AuthoredGeometry
            ? Visual.rotation : Bone.rotation * Quaternion.Inverse(AnchorRest(Effective?.Anchor ?? ""));
        var modelRotation = (Quaternion.Inverse(modelReference) * (Quaternion.Inverse(modelTurn) * Model.rotation)).eulerAngles;
        var seat = Visual.InverseTransformVector(seatMotion.inverse.MultiplyPoint3x4(Seat.position) -
            (Resolve(Effective?.SeatAnchor ?? "") ?? NativeBone).position);
        var seatRotation = (Quaternion.Inverse(Visual.rotation) * (Quaternion.Inverse(seatTurn) * Seat.rotation)).eulerAngles;
        // Scale is local over native per axis, so local (0.6,0.5,0.5) over native (0.5,0.5,0.5)
        // gives (1.2,1,1); packs are copied so the preset does not share them with Effective.
        return new PlacementPreset
        {
            Style = Style,
            Enabled = true,
            Position = model,
            Rotation = modelRotation,
            Scale = Ratio(Model.localScale, modelScale),
            Seat = seat,
            SeatRotation = seatRotation,
            Anchor = Effective?.Anchor ?? "",
            SeatAnchor = Effective?.SeatAnchor ?? "",
            Reference = MountMorphology.Reference(Species),
            Packs = Effective?.Packs.Copy() ?? new PackPlacement(),
        }.Normalize();
    }

    /// <summary>
    /// Describes the native pose as a disabled preset relative to NativeBone. It uses the snapshot,
    /// so it stays correct while the model is customized; the seat matrix is rebuilt as in
    /// ConstructionFrame.
    /// </summary>
    internal PlacementPreset CaptureNative()
    {
        if (!Ready()) throw new InvalidOperationException("Native saddle reference unavailable");
        var sourceModel = Model.parent.localToWorldMatrix * Matrix4x4.TRS(modelPos, modelRot, modelScale);
        var toSeat = seatParent.IsChildOf(Model)
            ? sourceModel * Model.worldToLocalMatrix * seatParent.localToWorldMatrix
            : seatParent.localToWorldMatrix;
        var sourceSeat = toSeat * Matrix4x4.TRS(seatPos, seatRot, seatScale);
        return new PlacementPreset
        {
            Style = Style,
            Enabled = false,
            Position = Visual.InverseTransformVector(sourceModel.MultiplyPoint3x4(Vector3.zero) - NativeBone.position),
            Rotation = (Quaternion.Inverse(Visual.rotation) * sourceModel.rotation).eulerAngles,
            Scale = Vector3.one,
            Seat = Visual.InverseTransformVector(sourceSeat.MultiplyPoint3x4(Vector3.zero) - NativeBone.position),
            SeatRotation = (Quaternion.Inverse(Visual.rotation) * sourceSeat.rotation).eulerAngles,
            Reference = MountMorphology.Reference(Species),
        }.Normalize();
    }

    /// <summary>
    /// Ordinal sort gives a stable, culture-independent list.
    /// </summary>
    internal string[] Anchors => anchors.Keys.OrderBy(p => p, StringComparer.Ordinal).ToArray();
    /// <summary>
    /// Null for unknown paths and for transforms Unity has destroyed.
    /// </summary>
    internal Transform Resolve(string path)
    { return anchors.TryGetValue(path, out Transform t) && t ? t : null; }
    /// <summary>
    /// Unknown paths count as already aligned with Visual.
    /// </summary>
    internal Quaternion AnchorRest(string path)
    { return anchorRest.TryGetValue(path, out Quaternion q) ? q : Quaternion.identity; }
    /// <summary>
    /// Walks from t up to Visual, not including it; true if t or any ancestor below Visual has one
    /// of the prefixes.
    /// </summary>
    internal bool OwnedVisual(Transform t)
    { for (Transform p = t; p && p != Visual; p = p.parent)
        if (p.name.StartsWith("ZF_", StringComparison.Ordinal) || p.name.StartsWith("Ellavex_", StringComparison.Ordinal)) return true; return false; }

    /// <summary>
    /// Moves one part of a preset (0 model, 1 seat, otherwise packs) to another anchor. With
    /// preserveLayout the offset is rewritten so the world point stays put: old anchor (0,1,0), new
    /// (0,1.5,0), offset (0,0.2,0), unrotated unit-scale Visual gives (0,-0.3,0). On false the
    /// preset is unchanged.
    /// </summary>
    internal bool Reanchor(PlacementPreset p, int part, string next, bool preserveLayout = true)
    {
        if (!Ready() || !PresetRules.Anchor(next)) return false;
        // The current anchor must also resolve, because the world point is derived from it.
        string current = part == 0 ? p.Anchor : part == 1 ? p.SeatAnchor : p.Packs.anchor;
        Transform oldT = Resolve(current), newT = Resolve(next);
        if (!oldT || !newT) return false;
        if (!preserveLayout)
        {
            // Only the name changes, so the same offset now applies to the new anchor; model and
            // seat changes enable the preset, pack changes do not.
            if (part == 0) { p.Anchor = next; p.Enabled = true; }
            else if (part == 1) { p.SeatAnchor = next; p.Enabled = true; }
            else p.Packs.anchor = next;
            return true;
        }
        var value = part == 0 ? p.Position
            : part == 1 ? p.Seat : new Vector3(p.Packs.position[0], p.Packs.position[1], p.Packs.position[2]);
        var local = value + Visual.InverseTransformVector(oldT.position - newT.position);
        // Rejects non-finite results and any axis beyond 20 units.
        if (!SaddleGeometry.Finite(local) || Mathf.Abs(local.x) > 20 || Mathf.Abs(local.y) > 20 || Mathf.Abs(local.z) > 20) return false;
        if (part == 0) { p.Anchor = next; p.Position = local; p.Enabled = true; }
        else if (part == 1) { p.SeatAnchor = next; p.Seat = local; p.Enabled = true; }
        else
        {
            // Pack rotation is relative to the anchor with its rest removed. Rebuild the world
            // rotation from the old anchor, express it against the new one, and wrap each Euler
            // angle into -180..180.
            var oldRotation = oldT.rotation * Quaternion.Inverse(AnchorRest(current)) *
                Quaternion.Euler(p.Packs.rotation[0], p.Packs.rotation[1], p.Packs.rotation[2]);
            var nextRotation = (Quaternion.Inverse(newT.rotation * Quaternion.Inverse(AnchorRest(next))) * oldRotation).eulerAngles;
            p.Packs.rotation = new[] { Mathf.DeltaAngle(0, nextRotation.x), Mathf.DeltaAngle(0, nextRotation.y), Mathf.DeltaAngle(0, nextRotation.z) };
            p.Packs.anchor = next; p.Packs.position = new[] { local.x, local.y, local.z };
        }
        return true;
    }

    /// <summary>
    /// Same model matrix as ConstructionFrame for an explicit preset; disabled presets give the
    /// native snapshot frame. It does not call Ready, so a bound snapshot is required.
    /// </summary>
    internal Matrix4x4 ModelFrame(PlacementPreset p)
    {
        if (!p.Enabled) return Model.parent.localToWorldMatrix * Matrix4x4.TRS(modelPos, modelRot, modelScale);
        var parent = Vector3.Scale(Model.parent.lossyScale, modelScale);
        var anchor = Resolve(p.Anchor) ?? NativeBone;
        return Matrix4x4.TRS(anchor.position + Visual.TransformVector(p.Position),
            Visual.rotation * Quaternion.Euler(p.Rotation), Vector3.Scale(parent, p.Scale));
    }

    internal bool AnchorsValid(PresetRecord r)
    {
        // The pack anchor is checked only when packs are enabled.
        return Ready() && Resolve(r.anchor) && Resolve(r.seatAnchor) && (!r.packs.enabled || Resolve(r.packs.anchor));
    }

    /// <summary>
    /// Classic style on Lox, or on Bjorn with OwnMount, uses the configured preset at native scale;
    /// everything else uses the native capture. Style and Reference are overwritten in both cases.
    /// </summary>
    internal PlacementPreset Automatic()
    {
        var fallback = Style == "classic" && (Species == "Bjorn" && MountRegistry.OwnMount || Species == "Lox")
            ? PlacementPreset.Config(Species, modelScale)
            : CaptureNative();
        fallback.Style = Style;
        fallback.Reference = MountMorphology.Reference(Species);
        return fallback;
    }

    /// <summary>
    /// Per-frame order: migrations and equip binding, native restore for unsaddled mounts, preset
    /// choice with anchor fallback, renderer update, model placement, seat placement from the saved
    /// frame, motion composition, then target and rider refresh.
    /// </summary>
    internal void Apply()
    {
        if (!Ready()) return;
        ConfigMigrations.ScaleReference(this);
        PresetLibrary.MigrateReference(this);
        StyledSaddleEquip.Bind(Animal.GetComponent<Tameable>());
        Sadle saddle = Animal.GetComponent<Tameable>().m_saddle;
        var netView = Animal.GetComponent<ZNetView>();
        // A mount whose ZDO saddle flag is false and that has no preview keeps its native
        // transforms.
        if (netView && netView.IsValid() && !netView.GetZDO().GetBool(ZDOVars.s_haveSaddleHash, false)
            && !Previews.ContainsKey(GetInstanceID()))
        {
            RestoreTransforms();
            return;
        }
        // A preview is dropped while anyone other than the local player, through this saddle, is
        // using it.
        if (saddle.HaveValidUser())
        {
            if (!Player.m_localPlayer || Player.m_localPlayer.GetDoodadController() != saddle)
                Previews.Remove(GetInstanceID());
        }
        PlacementPreset saved = GetComponent<RiderPlacement>()?.Applied() ?? Automatic();
        // preview stays null when there is no entry; later steps use that to tell whether a
        // preview is active.
        PlacementPreset p = Previews.TryGetValue(GetInstanceID(), out var preview) ? preview : saved;
        // A preset for another style falls back to the native pose.
        if (p.Style != Style) p = CaptureNative();
        Transform anchor = Resolve(p.Anchor), seatAnchor = Resolve(p.SeatAnchor);
        if (!anchor || !seatAnchor || (p.Packs.enabled && !Resolve(p.Packs.anchor)))
        {
            MountRegistry.Diagnostic("anchor-" + Species + "/" + Style, "Placement attachment missing; record retained, native frame used.");
            p = Automatic();
            anchor = seatAnchor = NativeBone;
        }
        // Bone follows the model anchor every frame; NativeBone keeps the original.
        Bone = anchor;
        Effective = p;
        var style = Model.GetComponent<SaddleStyleRenderer>();
        if (!style) style = Model.gameObject.AddComponent<SaddleStyleRenderer>();
        style.Show(Species, Style, Model, Bone);
        style.ConstructionFrame(this);
        // While previewing, the real seat follows the saved preset; the preview itself goes to
        // RiderVisualPreview.
        var frame = preview != null ? saved : p;
        seatAnchor = Resolve(frame.SeatAnchor) ?? NativeBone;
        if (!p.Enabled && !frame.Enabled)
        {
            RestoreTransforms();
            style.AnimateNative(Bone, !Model.IsChildOf(Bone));
            UpdateTarget();
            RefreshLocalRider(saddle);
            RiderVisualPreview.Apply(this, preview);
            return;
        }
        // Leaves transforms as they were when the preset is invalid, or when config is not ready
        // and nothing is previewed.
        if (!p.Valid() || (!Plugin.ConfigReady && preview == null)) return;
        // On first customization the seat leaves the model with its world pose kept, so moving the
        // model no longer carries it.
        if (!customized && Seat.IsChildOf(Model))
        { Seat.SetParent(Model.parent, true); separatedSeatScale = Seat.localScale; detachedSeat = true; }
        customized = true;
        modelMotion = Matrix4x4.identity; modelTurn = Quaternion.identity;
        if (p.Enabled)
        {
            // For a rigid carrier, modelTurn is the anchor's rotation away from rest and
            // modelMotion rotates about the bone's position by it; the placed point is then passed
            // through that motion.
            if (style.RigidCarrier) { modelTurn = MountedView.Unit(Bone.rotation * Quaternion.Inverse(Visual.rotation * AnchorRest(p.Anchor))); modelMotion = Matrix4x4.TRS(Bone.position, modelTurn, Vector3.one) * Matrix4x4.Translate(-Bone.position); }
            Model.position = modelMotion.MultiplyPoint3x4(Bone.position + Visual.TransformVector(p.Position));
            Model.rotation = modelTurn * (style.AuthoredGeometry ? Visual.rotation : Bone.rotation * Quaternion.Inverse(AnchorRest(p.Anchor)))
                * Quaternion.Euler(p.Rotation);
            Model.localScale = Vector3.Scale(modelScale, p.Scale);
        }
        else { Model.localPosition = modelPos; Model.localRotation = modelRot; Model.localScale = modelScale; }
        // A disabled saved frame means native seat offsets.
        if (!frame.Enabled) frame = CaptureNative();
        Seat.position = seatAnchor.position + Visual.TransformVector(frame.Seat);
        Seat.rotation = Visual.rotation * Quaternion.Euler(frame.SeatRotation);
        Seat.localScale = detachedSeat ? separatedSeatScale : seatScale;
        skin?.Apply();
        style.AnimateNative(Bone, !style.RigidCarrier);
        if (style.RigidCarrier)
        {
            furnitureTurn = p.Enabled ? modelTurn : MountedView.Unit(Bone.rotation * Quaternion.Inverse(Visual.rotation * AnchorRest(p.Anchor)));
            furnitureMotion = Matrix4x4.TRS(Bone.position, furnitureTurn, Vector3.one) * Matrix4x4.Translate(-Bone.position);
        }
        else if (!style.SeatMotion(out furnitureMotion, out furnitureTurn))
        { furnitureMotion = Matrix4x4.identity; furnitureTurn = Quaternion.identity; }
        // Previewing composes no motion onto the seat.
        seatMotion = preview != null ? Matrix4x4.identity : furnitureMotion;
        seatTurn = preview != null ? Quaternion.identity : furnitureTurn;
        Vector3 displayedSeat = seatMotion.MultiplyPoint3x4(Seat.position);
        Quaternion displayedSeatRotation = seatTurn * Seat.rotation;
        Seat.SetPositionAndRotation(displayedSeat, displayedSeatRotation);
        UpdateTarget();
        RefreshLocalRider(saddle);
        RiderVisualPreview.Apply(this, preview);
    }

    /// <summary>
    /// Applies the last carrier motion to a pose in place, whether or not a preview is active.
    /// </summary>
    internal void PreviewSeatPose(ref Vector3 position, ref Quaternion rotation)
    {
        position = furnitureMotion.MultiplyPoint3x4(position);
        rotation = furnitureTurn * rotation;
    }

    /// <summary>
    /// Per-axis division.
    /// </summary>
    internal static Vector3 Ratio(Vector3 a, Vector3 b)
    { return new Vector3(a.x / b.x, a.y / b.y, a.z / b.z); }

    /// <summary>
    /// Disabled presets pass. Enabled ones need both anchors and a model-to-seat distance under the
    /// saddle's use range minus 0.25: a range of 2 requires less than 1.75.
    /// </summary>
    internal bool RiderSafe(PlacementPreset p)
    {
        if (!Ready() || p == null || !p.Valid()) return false;
        if (!p.Enabled) return true;
        Sadle saddle = Animal.GetComponent<Tameable>()?.m_saddle;
        Transform a = Resolve(p.Anchor), b = Resolve(p.SeatAnchor);
        return saddle && a && b && Vector3.Distance(a.position + Visual.TransformVector(p.Position),
            b.position + Visual.TransformVector(p.Seat)) < saddle.m_maxUseRange - 0.25f;
    }

    /// <summary>
    /// Acts only when the local player is attached to this seat through this saddle, owns a valid
    /// view, is alive and has a Rigidbody.
    /// </summary>
    private void RefreshLocalRider(Sadle saddle)
    {
        Player player = Player.m_localPlayer;
        if (!player || !Seat || !saddle || player.GetDoodadController() != saddle
            || player.GetAttachPoint() != Seat || !player.IsAttached()) return;
        var view = player.GetComponent<ZNetView>();
        if (!view || !view.IsValid() || !view.IsOwner() || player.IsDead() || !player.GetComponent<Rigidbody>()) return;
        UpdateAttachment(player);
    }

    /// <summary>
    /// Created on first use as a child of this object; its prefix keeps it out of the anchor table
    /// when Visual is this object.
    /// </summary>
    private void UpdateTarget()
    {
        if (!target)
        {
            var targetObject = new GameObject("Ellavex_SaddleTarget");
            targetObject.transform.SetParent(transform, false);
            target = targetObject.AddComponent<SaddleTarget>();
            target.Bind(this);
        }
        target.Refresh();
    }

    /// <summary>
    /// Motion is always reset; transforms are restored only if Apply customized them. The seat goes
    /// back under its original parent and then takes its snapshot values.
    /// </summary>
    private void RestoreTransforms()
    {
        seatMotion = Matrix4x4.identity; seatTurn = Quaternion.identity;
        modelMotion = furnitureMotion = Matrix4x4.identity; modelTurn = furnitureTurn = Quaternion.identity;
        skin?.Restore();
        if (!customized) return;
        if (Model) { Model.localPosition = modelPos; Model.localRotation = modelRot; Model.localScale = modelScale; }
        if (Seat && seatParent)
        {
            Seat.SetParent(seatParent, false);
            Seat.localPosition = seatPos; Seat.localRotation = seatRot; Seat.localScale = seatScale;
        }
        customized = detachedSeat = false;
    }

    /// <summary>
    /// Clears every binding so the next Ready starts from scratch; OnDisable and OnDestroy call it
    /// as well.
    /// </summary>
    internal void Release()
    {
        Previews.Remove(GetInstanceID());
        RiderVisualPreview.Restore(this);
        RestoreTransforms();
        if (Model) Model.GetComponent<SaddleStyleRenderer>()?.Restore();
        if (target) { target.Release(); target.gameObject.SetActive(false); Destroy(target.gameObject); }
        target = null;
        GetComponent<RiderPlacement>()?.Release();
        skin = null;
        Effective = null;
        anchors.Clear(); anchorRest.Clear();
        initialized = false;
        Model = Seat = Visual = Bone = NativeBone = null;
        seatParent = null;
        PlacementLifecycle.Bound.Remove(this);
    }
    private void OnDisable() => Release();
    private void OnDestroy() => Release();

    /// <summary>
    /// Builds a candidate from a factory or default record in scale format 2 with resolvable
    /// anchors, or from the native pose for "native" style or riding species. It keeps current's
    /// packs and moves onto current's anchors with layout preserved, and does not modify current
    /// itself.
    /// </summary>
    internal bool TryFit(PlacementPreset current, out PlacementPreset candidate, out string explanation)
    {
        candidate = null;
        if (!Ready())
        {
            explanation = Texts.T("Modèle ou siège non chargé ; placement conservé.", "Model or seat not loaded; placement retained.");
            return false;
        }

        PresetRecord resource = FactoryPresets.Get(Species, current.Style) ?? PresetLibrary.Default(Species, current.Style);
        PlacementPreset fitted;
        string source;
        if (resource != null && resource.scaleFormat == 2 && AnchorsValid(resource))
        {
            fitted = PresetLibrary.Placement(resource, ReferenceScale);
            source = Texts.T("gabarit de l’espèce et du modèle", "species/style calibration");
        }
        else if (current.Style == "native" || SpeciesTraits.Riding(Species))
        {
            fitted = CaptureNative();
            fitted.Style = current.Style;
            source = Texts.T("attache native", "native attachment");
        }
        else
        {
            explanation = Texts.T("Aucun gabarit fiable pour ce modèle. Placement conservé ; créer une référence dans l’assistant admin.",
                "No reliable calibration for this model. Placement retained; create a reference in the admin wizard.");
            return false;
        }
        fitted.Packs = current.Packs.Copy();
        // Rebases the calibrated layout onto the user's chosen anchors, then requires it to stay
        // valid and within reach.
        if (!Reanchor(fitted, 0, current.Anchor) || !Reanchor(fitted, 1, current.SeatAnchor)
            || !fitted.Valid() || !RiderSafe(fitted))
        {
            explanation = Texts.T("Gabarit incompatible avec les attaches ou la distance d’accès ; placement conservé.",
                "Calibration conflicts with the attachments or access distance; placement retained.");
            return false;
        }
        candidate = fitted;
        explanation = Texts.T("Candidat depuis le ", "Candidate from ") + source
            + Texts.T(" ; sacoches conservées. Vérifier l’aperçu puis enregistrer.", "; panniers retained. Check the preview, then save.");
        return true;
    }
}
