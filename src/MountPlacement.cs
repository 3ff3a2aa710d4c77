/*
 * Places a tameable creature's saddle model and seat attach point from placement presets, working
 * from a native pose captured once per binding. Ready resolves the saddle, seat, visual root and
 * origin bone, indexes the creature's bones as named anchors with their rest rotations, and
 * records the native local transforms. Every LateUpdate, Apply chooses a preset in this order: an
 * active preview, then the rider's applied preset, the server default, then the automatic species
 * fit. It then writes the model and seat world poses, optionally carried by skeletal motion
 * matrices. Capture and CaptureNative turn a pose back into offsets relative to the visual root,
 * and Release restores the native transforms and clears every cache.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace RenteNo
{
    /// <summary>
    /// Per-creature operational placement. Body scale, saddle scale and both
    /// seat frames use separate authored references and sustained ownership.
    /// </summary>
    [DefaultExecutionOrder(11000)]
    internal sealed class MountPlacement : MonoBehaviour
    {
        /// <summary>
        /// Bound creature; Bind sets it, and Ready falls back to the Character on the same object
        /// when it is missing.
        /// </summary>
        internal Character Animal;
        /// <summary>
        /// Model is the saddle transform and Seat its attach point. Visual is the child named
        /// "Visual", or the root when that child is absent. NativeBone is fixed by Ready, while
        /// Bone is reassigned by Apply to the selected anchor each frame.
        /// </summary>
        internal Transform Model, Seat, Visual, Bone, NativeBone;
        /// <summary>
        /// Native local pose recorded by Ready before any customization; RestoreTransforms writes
        /// it back and the native frames are rebuilt from it.
        /// </summary>
        private Vector3 modelPos, modelScale, seatPos, seatScale;
        private Quaternion modelRot, seatRot;
        /// <summary>
        /// initialized marks a completed Ready; customized marks that Apply has overwritten the
        /// native pose, which makes RestoreTransforms undo it.
        /// </summary>
        private bool initialized, customized;
        /// <summary>
        /// Cache keys: defaultFit is rebuilt when fitStyle (with fitSupplied) changes, and
        /// constructionFit when constructionStyle changes.
        /// </summary>
        private string fitStyle, constructionStyle;
        private PlacementPreset defaultFit, constructionFit;
        private bool fitSupplied;
        private readonly Dictionary<string, Transform> anchors = new Dictionary<string, Transform>();
        /// <summary>
        /// Each anchor's rotation in Visual space at bind time; multiplying by its inverse removes
        /// the bone's rest orientation.
        /// </summary>
        private readonly Dictionary<string, Quaternion> anchorRest = new Dictionary<string, Quaternion>();
        /// <summary>
        /// Preview presets keyed by component instance id, shared by all instances; an entry
        /// overrides the configured preset in Apply.
        /// </summary>
        internal static readonly Dictionary<int, PlacementPreset> Previews = new Dictionary<int, PlacementPreset>();
        /// <summary>
        /// Delegate to Player's non-public UpdateAttach method, resolved once through Harmony's
        /// AccessTools and invoked by RefreshLocalRider.
        /// </summary>
        private static readonly Action<Player> UpdateAttachment = AccessTools.MethodDelegate<Action<Player>>(AccessTools.Method(typeof(Player), "UpdateAttach"));
        internal string Style => SaddleStyles.Style(Animal);
        internal PlacementPreset Effective { get; private set; }
        internal DorsalSaddleFit DorsalFit { get; private set; }
        /// <summary>
        /// True for supplied or default-rig species other than the two serpents; it caps the
        /// rigid-carrier turn at 35 degrees in Apply.
        /// </summary>
        internal bool LimitSkeletalTurn => (AutomaticSaddles.IsSupplied(Species) || StandaloneMounts.UsesDefaultRig(Species)) && Species != "Serpent" && Species != "BonemawSerpent";
        /// <summary>
        /// lastCatalog, catalogRevision and sharedStyle key the cached sharedDefault used by
        /// ServerDefault.
        /// </summary>
        private PresetCatalog lastCatalog;
        private int catalogRevision = -1;
        private string sharedStyle;
        private PlacementPreset sharedDefault;
        /// <summary>
        /// Set when the seat has been reparented out of the model; separatedSeatScale holds its
        /// local scale just after that move.
        /// </summary>
        private bool detachedSeat;
        private Transform seatParent;
        private Vector3 separatedSeatScale;
        /// <summary>
        /// Packs follow the bone once the pose is customized, or whenever the model is not a
        /// descendant of Bone.
        /// </summary>
        internal bool PacksFollowBone => customized || !Model.IsChildOf(Bone);
        internal string Species => Utils.GetPrefabName(gameObject);
        internal Vector3 ReferenceScale => modelScale;

        // Authored save/test frame, separate from preview state held by the page.
        internal bool ConstructionFrame(out Matrix4x4 model, out Vector3 seat)
        {
            // Same frame with the orientation discarded.
            return ConstructionFrame(out model, out seat, out _);
        }

        /// <summary>
        /// Computes the construction model matrix and seat world point without writing any
        /// transform. The source is the server geometry reference for the species, else a cached
        /// species reference fit for the riding-saddle model, else the native capture.
        /// </summary>
        internal bool ConstructionFrame(out Matrix4x4 model, out Vector3 seat, out Quaternion orientation, string style = null)
        {
            // Outputs are defaulted first, so a false return leaves identity and zero values.
            model = Matrix4x4.identity; seat = Vector3.zero; orientation = Quaternion.identity;
            if (!Ready()) return false;
            orientation = Visual.rotation;
            PlacementPreset p;
            // A server geometry reference always wins and is scaled by the native local scale.
            if (PresetLibrary.Server != null && PresetLibrary.Server.geometryReferences.TryGetValue(Species, out var geometry))
                p = PresetLibrary.Placement(geometry, modelScale);
            else
            {
                // The reference fit is only used for that saddle model on Bjorn, default-rig or
                // supplied species.
                if (Model.name == "Ellavex_RidingSaddle" &&
                    (Species == "Bjorn" || StandaloneMounts.UsesDefaultRig(Species) ||
                     AutomaticSaddles.IsSupplied(Species)))
                {
                    // Bjorn always resolves to "classic"; other species use the passed style, else
                    // the current Style.
                    string evidence = Species == "Bjorn" ? "classic" : style ?? Style;
                    // A null fit is cached as well, so CaptureNative is used on every call until
                    // the style changes.
                    if (constructionStyle != evidence)
                    {
                        constructionStyle = evidence;
                        constructionFit = SpeciesSaddleFit.ReferenceFit(
                            this, evidence, false);
                    }
                    p = constructionFit ?? CaptureNative();
                    // The fit's seat rotation is added to the orientation only when a fit exists.
                    if (constructionFit != null)
                        orientation = Visual.rotation *
                            Quaternion.Euler(p.SeatRotation);
                }
                else p = CaptureNative();
            }
            if (p.Enabled)
            {
                // Model world scale at the native pose: parent world scale times native local
                // scale. A parent scale of 2 and a native scale of 0.5 give 1, and a preset scale
                // of 1.5 then gives 1.5.
                Vector3 lossy = Vector3.Scale(Model.parent.lossyScale, modelScale);
                // Anchors that do not resolve fall back to the native bone.
                Transform anchor = Resolve(p.Anchor) ?? NativeBone;
                Transform seatAnchor = Resolve(p.SeatAnchor) ?? NativeBone;
                model = Matrix4x4.TRS(anchor.position + Visual.TransformVector(p.Position),
                    Visual.rotation * Quaternion.Euler(p.Rotation),
                    Vector3.Scale(lossy, p.Scale));
                seat = seatAnchor.position + Visual.TransformVector(p.Seat);
            }
            else
            {
                // A disabled preset rebuilds the native model matrix from the captured local pose
                // under the current parent.
                model = Model.parent.localToWorldMatrix * Matrix4x4.TRS(modelPos, modelRot, modelScale);
                // When the seat parent sits inside the model hierarchy, its matrix is re-expressed
                // through the rebuilt native model matrix, so a customized model pose does not
                // shift the native seat.
                Matrix4x4 seatMatrix = seatParent.IsChildOf(Model) ? model * Model.worldToLocalMatrix * seatParent.localToWorldMatrix : seatParent.localToWorldMatrix;
                seat = seatMatrix.MultiplyPoint3x4(seatPos);
            }
            return true;
        }
        /// <summary>
        /// Scans every live MountPlacement, so its cost grows with the number of bound creatures.
        /// </summary>
        internal static bool HasPreview(string species) => FindObjectsByType<MountPlacement>(FindObjectsSortMode.None).Any(p => p.Species == species && Previews.ContainsKey(p.GetInstanceID()));
        /// <summary>
        /// Gets or adds the component and runs Ready, whose result is ignored here. Unsupported
        /// creatures return null.
        /// </summary>
        internal static MountPlacement Bind(Character c)
        {
            if (!MountCapabilities.Supported(c)) return null;
            var p = c.GetComponent<MountPlacement>();
            if (!p) p = c.gameObject.AddComponent<MountPlacement>();
            p.Animal = c;
            p.Ready();
            RiderPlacement.Bind(p);
            return p;
        }

        /// <summary>
        /// Validates and, when needed, rebuilds the binding. Every frame-solving method calls it
        /// first. It returns false, releasing state, when the creature is dead, unsupported or has
        /// no saddle or attach point.
        /// </summary>
        internal bool Ready()
        {
            // During lifecycle shutdown, any prior binding is dropped.
            if (PlacementLifecycle.Ending) { Release(); return false; }
            if (!Animal) Animal = GetComponent<Character>();
            Tameable tame = Animal ? Animal.GetComponent<Tameable>() : null;
            if (!MountCapabilities.Supported(Animal) || Animal.IsDead() ||
                !tame || !tame.m_saddle || !tame.m_saddle.m_attachPoint) { Release(); return false; }
            Transform model = tame.m_saddle.transform, seat = tame.m_saddle.m_attachPoint;
            // Fast path: the same saddle and seat objects with every cached reference still alive.
            if (initialized && Model == model && Seat == seat && Model.parent && Seat && seatParent && Visual && Bone)
            {
                RiderPlacement.Bind(this);
                return true;
            }
            // A different saddle or seat is released first, so the old native pose is restored
            // before new values are captured.
            if (initialized) Release();
            Model = model; Seat = seat;
            // Returns without setting initialized, so the next call retries the whole binding.
            if (!Model.parent || !Seat.parent) return false;
            Visual = transform.Find("Visual");
            if (!Visual) Visual = transform;
            // The furniture retains the native Hip/Spine_02 attachment point.
            // Runtime and legacy own-model paths resolve the same bone.
            Bone = Species == "Bjorn" && MountRegistry.OwnMount
                ? Visual.Find("Armature/Root/CoG/Hip/Spine_01/Spine_02")
                : Seat.parent;
            // For Lox, the first transform named Spine2 or Spine_02 (ignoring case) is used,
            // falling back to the seat's parent.
            if (Species == "Lox")
                Bone = Visual.GetComponentsInChildren<Transform>(true)
                    .FirstOrDefault(t => t.name.Equals("Spine2", StringComparison.OrdinalIgnoreCase) ||
                        t.name.Equals("Spine_02", StringComparison.OrdinalIgnoreCase)) ?? Seat.parent;
            if (!Bone) return false;
            // A native model can be parented below an anatomy carrier. Motion is
            // then supplied by that already-moving skeleton rather than applied a
            // second time. The visual rig remains the fallback anchor/reference;
            // serialized identity never changes with this selection.
            if (Bone.IsChildOf(Model)) Bone = Visual;

            // NativeBone stays fixed for the binding; Apply may point Bone at another anchor.
            NativeBone = Bone;
            anchors.Clear(); anchorRest.Clear();
            // The reserved keys are added before the scan of the visual rig.
            anchors[""] = NativeBone; anchors["@visual"] = Visual;
            foreach (Transform t in Visual.GetComponentsInChildren<Transform>(true))
            {
                // The saddle hierarchy, the seat, Visual itself and prefix-marked objects are
                // excluded, so anchors are creature bones only.
                if (t == Visual || t.IsChildOf(Model) || t == Seat || OwnedVisual(t)) continue;
                anchors[MountMorphology.Path(Visual, t)] = t;
            }

            // Rest rotation is inverse(Visual.rotation) times the anchor rotation, which is the
            // anchor's orientation in Visual space at bind time.
            foreach (KeyValuePair<string, Transform> pair in anchors)
                anchorRest[pair.Key] = Quaternion.Inverse(Visual.rotation) * pair.Value.rotation;
            // These values are the only restore source, so they must be read before Apply
            // customizes anything.
            modelPos = Model.localPosition; modelRot = Model.localRotation; modelScale = Model.localScale;
            seatPos = Seat.localPosition; seatRot = Seat.localRotation; seatScale = Seat.localScale; seatParent = Seat.parent;
            skin = new SaddleSkin(Model, Bone);
            initialized = true;
            DorsalFit = DorsalSaddleFit.Bind(this);
            // Registration is undone in Release.
            PlacementLifecycle.Bound.Add(this);
            RiderPlacement.Bind(this);
            if (Species == "Bjorn") tame.m_saddle.m_hoverText = "$zf_bear_saddle";
            // Logs the bound origin and the native scales for diagnostics.
            Plugin.Info("PLACEMENT " + Species + " origin=" + Bone.name +
                " model=" + Model.name + " parent=" + Model.parent.name +
                " nativeLocalScale=" + modelScale.ToString("G9") +
                " parentWorldScale=" + Model.parent.lossyScale.ToString("G9") +
                " modelWorldScale=" + Model.lossyScale.ToString("G9") +
                " seatParent=" + Seat.parent.name +
                " seatWorldScale=" + Seat.lossyScale.ToString("G9") +
                "; stable reference captured before customization.");
            // Geometry diagnostics for the saddle model.
            GeometryDiagnostics.Describe(Species, Model);
            return true;
        }
        /// <summary>
        /// Runs after animation and, with execution order 11000, after scripts of lower order, so
        /// this pose is the last one written in the frame. It releases when the creature is not
        /// live or networking is absent.
        /// </summary>
        private void LateUpdate()
        {
            if (!PlacementLifecycle.Live(GetComponent<Character>()) ||
                !ZNet.instance || !ZNetScene.instance) { Release(); return; }
            Apply();
        }

        // Saves whatever the operator used as construction reference: factory
        // angles, Action Place factory geometry, or saved/edit values. This is
        // the stable "reset/save" baseline for professional operator calibration.
        internal PlacementPreset Capture()
        {
            // Throws instead of returning a partial preset.
            if (!Ready()) throw new InvalidOperationException("Saddle/seat not loaded");
            // Posture/grip turn the skeleton after Place. Capture uses that
            // nat-driven frame; server presets still replay independently from
            // the native parent.
            Vector3 desiredSeat = seatMotion.inverse.MultiplyPoint3x4(Seat.position);
            Quaternion desiredSeatTurn = Quaternion.Inverse(seatTurn) * Seat.rotation;
            // Inverse motion matrices remove the skeletal motion Apply added, so the stored
            // offsets replay in the unmoved frame; identity motion leaves them unchanged.
            Vector3 desiredModel = modelMotion.inverse.MultiplyPoint3x4(Model.position);
            Quaternion desiredModelTurn = Quaternion.Inverse(modelTurn) * Model.rotation;
            // The reference matches how Apply builds Model.rotation: Visual's rotation for
            // authored geometry, otherwise Bone's rotation with the anchor's rest rotation
            // removed. Position is taken relative to Bone, the anchor chosen by the last Apply.
            Quaternion modelReference = Model.GetComponent<SaddleStyleRenderer>() is SaddleStyleRenderer renderer && renderer && renderer.AuthoredGeometry
                ? Visual.rotation : Bone.rotation * Quaternion.Inverse(AnchorRest(Effective?.Anchor ?? ""));
            return new PlacementPreset
            {
                Style = Style, Enabled = true,
                Position = Visual.InverseTransformVector(desiredModel - Bone.position),
                Rotation = (Quaternion.Inverse(modelReference) * desiredModelTurn).eulerAngles,
                Scale = Ratio(Model.localScale, modelScale),
                Seat = Visual.InverseTransformVector(
                    desiredSeat - (Resolve(Effective?.SeatAnchor ?? "") ?? NativeBone).position),
                SeatRotation = (Quaternion.Inverse(Visual.rotation) * desiredSeatTurn).eulerAngles,
                Anchor = Effective?.Anchor ?? "", SeatAnchor = Effective?.SeatAnchor ?? "",
                Reference = MountMorphology.Reference(Species),
                Packs = Effective?.Packs.Copy() ?? new PackPlacement()
            }.Normalize();
        }
        /// <summary>
        /// Expresses the captured native pose as a disabled preset with unit scale, with offsets
        /// from NativeBone in Visual space. Apply uses this to place a native seat with the same
        /// formula as an enabled one.
        /// </summary>
        internal PlacementPreset CaptureNative()
        {
            if (!Ready()) throw new InvalidOperationException("Native saddle reference unavailable");
            var modelMatrix = Model.parent.localToWorldMatrix * Matrix4x4.TRS(modelPos, modelRot, modelScale);
            // The seat parent is handled as in ConstructionFrame, then the captured seat local
            // pose, including scale, is appended.
            Matrix4x4 seatMatrix = (seatParent.IsChildOf(Model) ? modelMatrix * Model.worldToLocalMatrix * seatParent.localToWorldMatrix
                : seatParent.localToWorldMatrix) * Matrix4x4.TRS(seatPos, seatRot, seatScale);
            return new PlacementPreset
            {
                Style = Style, Enabled = false,
                Position = Visual.InverseTransformVector(modelMatrix.MultiplyPoint3x4(Vector3.zero) - NativeBone.position),
                Rotation = (Quaternion.Inverse(Visual.rotation) * modelMatrix.rotation).eulerAngles,
                Scale = Vector3.one,
                Seat = Visual.InverseTransformVector(seatMatrix.MultiplyPoint3x4(Vector3.zero) - NativeBone.position),
                SeatRotation = (Quaternion.Inverse(Visual.rotation) * seatMatrix.rotation).eulerAngles,
                Reference = MountMorphology.Reference(Species)
            }.Normalize();
        }
        internal string[] Anchors
        {
            get
            {
                // Ordinal sorting gives a stable, culture-independent order.
                return anchors.Keys.OrderBy(p => p, StringComparer.Ordinal).ToArray();
            }
        }

        internal Transform Resolve(string path)
        {
            // A destroyed transform also yields null, through Unity's object truth test.
            return anchors.TryGetValue(path, out Transform t) && t ? t : null;
        }
        internal Quaternion AnchorRest(string path)
        {
            // Unknown paths give identity, which leaves the bone rotation uncorrected.
            return anchorRest.TryGetValue(path, out Quaternion q) ? q : Quaternion.identity;
        }
        internal bool OwnedVisual(Transform t)
        {
            // Walks up from t and stops before Visual; any ancestor whose name has either prefix
            // marks t as owned.
            for (Transform c = t; c && c != Visual; c = c.parent) if (c.name.StartsWith("ZF_", StringComparison.Ordinal) ||
                c.name.StartsWith("Ellavex_", StringComparison.Ordinal)) return true;
            return false;
        }
        // Part is seat/model/packs. Saved enabled retains the relative offset.
        // Automatic remains the non-overriding species default until its action
        // is confirmed. Disabled/native saddles accept the same action and
        // create an explicit enabled preset from the current frame.
        internal bool Reanchor(PlacementPreset p, int part, string next, bool preserveLayout = true)
        {
            if (!Ready() || !PresetRules.Anchor(next)) return false;
            string current = part == 1 ? p.SeatAnchor : part == 0 ? p.Anchor : p.Packs.anchor;
            Transform oldT = Resolve(current), newT = Resolve(next);
            if (!oldT || !newT) return false;
            // Without layout preservation, only the anchor name changes; model and seat are also
            // enabled.
            if (!preserveLayout)
            {
                if (part == 0) { p.Anchor = next; p.Enabled = true; }
                else if (part == 1) { p.SeatAnchor = next; p.Enabled = true; }
                else p.Packs.anchor = next;
                return true;
            }
            Vector3 stored = part == 1 ? p.Seat : part == 0 ? p.Position : new Vector3(p.Packs.position[0], p.Packs.position[1], p.Packs.position[2]);
            // The anchor difference is converted into Visual space before being added to the
            // stored offset.
            Vector3 offset = stored + Visual.InverseTransformVector(oldT.position - newT.position);
            if (!SaddleGeometry.Finite(offset) || Mathf.Abs(offset.x) > 20f || Mathf.Abs(offset.y) > 20f || Mathf.Abs(offset.z) > 20f) return false;
            // Model and seat rotations are not rebased here; only pack rotation is re-expressed.
            if (part == 0) { p.Anchor = next; p.Position = offset; p.Enabled = true; }
            else if (part == 1) { p.SeatAnchor = next; p.Seat = offset; p.Enabled = true; }
            else
            {
                // Keep pack angles in a 360-degree continuous neighbourhood.
                // Returning to ±180 never becomes a +360 rotation.
                Quaternion world = oldT.rotation * Quaternion.Inverse(AnchorRest(current)) *
                    Quaternion.Euler(p.Packs.rotation[0], p.Packs.rotation[1], p.Packs.rotation[2]);
                // The world rotation is expressed again relative to the new anchor with its rest
                // rotation removed.
                Vector3 local = (Quaternion.Inverse(newT.rotation * Quaternion.Inverse(AnchorRest(next))) * world).eulerAngles;
                // DeltaAngle(0, a) maps angles into -180..180; for example, 350 becomes -10.
                p.Packs.rotation = new[] { Mathf.DeltaAngle(0, local.x), Mathf.DeltaAngle(0, local.y), Mathf.DeltaAngle(0, local.z) };
                p.Packs.anchor = next;
                p.Packs.position = new[] { offset.x, offset.y, offset.z };
            }
            return true;
        }
        /// <summary>
        /// Model world matrix for any preset, using the same formula as the enabled branch of
        /// ConstructionFrame; disabled presets give the native matrix.
        /// </summary>
        internal Matrix4x4 ModelFrame(PlacementPreset p)
        {
            if (!p.Enabled) return Model.parent.localToWorldMatrix * Matrix4x4.TRS(modelPos, modelRot, modelScale);
            Transform a = Resolve(p.Anchor) ?? NativeBone;
            return Matrix4x4.TRS(a.position + Visual.TransformVector(p.Position),
                Visual.rotation * Quaternion.Euler(p.Rotation),
                Vector3.Scale(Vector3.Scale(Model.parent.lossyScale, modelScale), p.Scale));
        }
        /// <summary>
        /// The packs anchor only has to resolve when packs are enabled.
        /// </summary>
        internal bool AnchorsValid(PresetRecord r) => Ready() &&
            Resolve(r.anchor) && Resolve(r.seatAnchor) && (!r.packs.enabled || Resolve(r.packs.anchor));
        /// <summary>
        /// Species default, cached on the style and supplied flag. For Bjorn with OwnMount, when
        /// the fit build yields null, a factory record is used only if its anchors resolve and it
        /// passes Valid and RiderSafe.
        /// </summary>
        internal PlacementPreset Automatic()
        {
            string style = Style;
            bool supplied = AutomaticSaddles.IsSupplied(Species) ||
                StandaloneMounts.UsesDefaultRig(Species);
            if (fitStyle != style || fitSupplied != supplied)
            {
                fitStyle = style;
                fitSupplied = supplied;
                defaultFit = SpeciesSaddleFit.Build(this, style, false);
                if (defaultFit == null && Species == "Bjorn" && MountRegistry.OwnMount)
                {
                    PresetRecord r = FactoryPresets.Get(Species, style);
                    if (r != null && AnchorsValid(r))
                    {
                        PlacementPreset p = PresetLibrary.Placement(r, modelScale);
                        if (p.Valid() && RiderSafe(p)) defaultFit = p;
                    }
                }
            }
            // Pre-2 authored scale throughput can be patched lazily to 2. Any
            // customized Config value is operator authority and wins here.
            bool unclampedBjorn = Species == "Bjorn" && style == "classic" &&
                (Plugin.PlacementEnabled.Value != (bool)Plugin.PlacementEnabled.DefaultValue ||
                 Plugin.ModelPosition.Value != (Vector3)Plugin.ModelPosition.DefaultValue ||
                 Plugin.ModelRotation.Value != (Vector3)Plugin.ModelRotation.DefaultValue ||
                 Plugin.ModelScale.Value != (Vector3)Plugin.ModelScale.DefaultValue ||
                 Plugin.SeatPosition.Value != (Vector3)Plugin.SeatPosition.DefaultValue ||
                 Plugin.SeatRotation.Value != (Vector3)Plugin.SeatRotation.DefaultValue ||
                 Plugin.BjornScaleFormat.Value < 2);
            // The cached fit is skipped for Bjorn classic when any placement config entry differs
            // from its default or the scale format is below 2, and the config-built preset is used
            // instead.
            if (defaultFit != null && !unclampedBjorn) return defaultFit.Copy();
            // Config presets apply only to classic Bjorn with OwnMount, or to classic Lox; every
            // other case uses the native capture.
            PlacementPreset native = Style == "classic" && (Species == "Bjorn" && MountRegistry.OwnMount || Species == "Lox") ?
                PlacementPreset.Config(Species, modelScale) : CaptureNative();
            // Style and reference are overwritten, so the result always matches the current style.
            native.Style = Style; native.Reference = MountMorphology.Reference(Species);
            return native;
        }

        // Receiving a read-only revision is nearly free; only a new catalog or
        // changed target rebuilds the candidate, anchors, packs and seat solve.
        private PlacementPreset ServerDefault()
        {
            PresetCatalog catalog = PresetLibrary.Server;
            string style = Style;
            // The record is rebuilt only when the catalog object, its revision or the style
            // changes; with no catalog the revision is treated as -1.
            if (!ReferenceEquals(catalog, lastCatalog) ||
                !Equals(catalogRevision, catalog?.revision ?? -1) ||
                sharedStyle != style)
            {
                lastCatalog = catalog;
                catalogRevision = catalog?.revision ?? -1;
                sharedStyle = style;
                // Cleared before the lookup, so a rejected record caches null until the next
                // change.
                sharedDefault = null;
                PresetRecord record = PresetLibrary.Default(Species, style);
                if (record != null && AnchorsValid(record))
                {
                    PlacementPreset candidate = PresetLibrary.Placement(record, modelScale);
                    if (candidate.Valid() && RiderSafe(candidate))
                        sharedDefault = candidate;
                }
            }
            return sharedDefault;
        }
        /// <summary>
        /// Per-frame pose application. It selects and validates a preset, positions the model
        /// through the furniture, rigid-carrier or plain path, places the seat, derives the seat
        /// motion, then refreshes the target, the local rider and the visual preview.
        /// </summary>
        internal void Apply()
        {
            if (!Ready()) return;
            // Migrations run before preset selection on every frame.
            ConfigMigrations.ScaleReference(this);
            PresetLibrary.MigrateReference(this);
            StyledSaddleEquip.Bind(Animal.GetComponent<Tameable>());
            Sadle saddle = Animal.GetComponent<Tameable>().m_saddle;
            ZNetView view = Animal.GetComponent<ZNetView>();
            // When the networked object reports no saddle and there is no preview, the native pose
            // is restored and nothing is tracked.
            if (view && view.IsValid() && !view.GetZDO().GetBool(ZDOVars.s_haveSaddleHash, false) &&
                !Previews.ContainsKey(GetInstanceID()))
            {
                RestoreTransforms(); return; // Hidden saddle; do not track an operator while laid flat.
            }
            // A preview is discarded while anyone other than the local controller is using the
            // saddle.
            if (saddle.HaveValidUser() && (!Player.m_localPlayer || (object)Player.m_localPlayer.GetDoodadController() != (object)saddle))
                Previews.Remove(GetInstanceID());
            PlacementPreset applied = GetComponent<RiderPlacement>()?.Applied();
            // Configured priority is the rider's applied preset, then the server default, then the
            // automatic fit.
            PlacementPreset configured = applied ?? ServerDefault() ?? Automatic();
            PlacementPreset preset = Previews.TryGetValue(GetInstanceID(), out PlacementPreset preview) ? preview : configured;
            // A preset authored for another style is replaced by the native capture.
            if (preset.Style != Style) preset = CaptureNative();
            Transform anchor = Resolve(preset.Anchor), seatAnchor = Resolve(preset.SeatAnchor);
            // If any needed anchor is missing, the saved record is kept and the species default is
            // used, with NativeBone as the final fallback.
            if (!anchor || !seatAnchor || preset.Packs.enabled && !Resolve(preset.Packs.anchor))
            {
                MountRegistry.Diagnostic("anchor-" + Species + "/" + Style, "Placement attachment missing; saved record retained and species default used."); preset = Automatic();
                anchor = Resolve(preset.Anchor) ?? NativeBone; seatAnchor = Resolve(preset.SeatAnchor) ?? NativeBone;
            }
            // Bone follows the selected anchor; Capture and DorsalFit.Follows read this value.
            Bone = anchor;
            Effective = preset;
            SaddleStyleRenderer style = Model.GetComponent<SaddleStyleRenderer>();
            if (!style) style = Model.gameObject.AddComponent<SaddleStyleRenderer>();
            style.Show(Species, Style, Model, Bone);
            style.ConstructionFrame(this);
            // During a preview, the seat comes from the configured preset while the model comes
            // from the preview.
            PlacementPreset nativeFrame = preview != null ? configured : preset;
            seatAnchor = Resolve(nativeFrame.SeatAnchor) ?? NativeBone;
            // When both frames are disabled, everything stays native and only animation, target
            // and rider are refreshed.
            if (!preset.Enabled && !nativeFrame.Enabled)
            {
                RestoreTransforms();
                style.AnimateNative(Bone, !Model.IsChildOf(Bone));
                UpdateTarget(); RefreshLocalRider(saddle);
                RiderVisualPreview.Apply(this, preview); return;
            }
            // Invalid presets, or unready config without a preview, leave the previous pose
            // untouched.
            if (!preset.Valid() || (!Plugin.ConfigReady && preview == null)) return;
            // On the first customization, a seat nested in the model is moved to the model's
            // parent, keeping its world pose, so model edits do not drag it; its new local scale
            // is recorded.
            if (!customized && Seat.IsChildOf(Model)) { Seat.SetParent(Model.parent, true); separatedSeatScale = Seat.localScale; detachedSeat = true; }
            customized = true;
            // Motion is reset every frame and only set again by the path that applies.
            modelMotion = Matrix4x4.identity;
            modelTurn = Quaternion.identity;
            // The furniture path needs an enabled, authored, non-rigid style whose dorsal fit
            // follows the current Bone.
            bool furniture = preset.Enabled && style.AuthoredGeometry &&
                !style.RigidCarrier && DorsalFit?.Follows(Bone) == true;
            if (preset.Enabled)
            {
                if (furniture)
                    DorsalFit.Motion(Visual, out modelMotion, out modelTurn);
                else if (style.RigidCarrier)
                {
                    // The rigid-carrier turn is the bone's rotation relative to its rest
                    // orientation in Visual space.
                    modelTurn = MountedView.Unit(Bone.rotation * Quaternion.Inverse(Visual.rotation * AnchorRest(preset.Anchor)));
                    // The turn is clamped to 35 degrees; a 50-degree bone swing yields 35.
                    if (LimitSkeletalTurn) modelTurn = Quaternion.RotateTowards(Quaternion.identity, modelTurn, 35f);
                    // Translate, rotate, translate back: this rotates points about Bone.position.
                    modelMotion = Matrix4x4.TRS(Bone.position, modelTurn, Vector3.one) * Matrix4x4.Translate(-Bone.position);
                }
                // The offset is in Visual space from Bone, then carried by the motion matrix.
                Model.position = modelMotion.MultiplyPoint3x4(Bone.position + Visual.TransformVector(preset.Position));
                Model.rotation = modelTurn *
                    (style.AuthoredGeometry ? Visual.rotation : Bone.rotation * Quaternion.Inverse(AnchorRest(preset.Anchor))) *
                    Quaternion.Euler(preset.Rotation);
                // Preset scale multiplies the native local scale per axis.
                Model.localScale = Vector3.Scale(modelScale, preset.Scale);
            }
            else
            {
                Model.localPosition = modelPos; Model.localRotation = modelRot; Model.localScale = modelScale;
            }
            // A disabled seat frame is converted into offsets, so a single formula places the
            // seat.
            if (!nativeFrame.Enabled) nativeFrame = CaptureNative();
            Seat.position = seatAnchor.position + Visual.TransformVector(nativeFrame.Seat);
            Seat.rotation = Visual.rotation * Quaternion.Euler(nativeFrame.SeatRotation);
            // A detached seat keeps its post-reparent scale, preserving its world size.
            Seat.localScale = detachedSeat ? separatedSeatScale : seatScale;
            // The skin is restored for the authored riding-saddle model and applied for all
            // others.
            if (style.AuthoredGeometry && Model.name == "Ellavex_RidingSaddle")
                skin?.Restore();
            else skin?.Apply();
            // Native animation runs only when neither furniture motion nor rigid-carrier motion
            // moves the model.
            style.AnimateNative(Bone, !furniture && !style.RigidCarrier);
            if (furniture)
            {
                furnitureMotion = modelMotion;
                furnitureTurn = modelTurn;
            }
            else if (style.RigidCarrier)
            {
                // With a disabled preset, the carrier turn is recomputed, since modelTurn was left
                // at identity.
                furnitureTurn = preset.Enabled ? modelTurn :
                    MountedView.Unit(Bone.rotation * Quaternion.Inverse(Visual.rotation * AnchorRest(preset.Anchor)));
                furnitureMotion = Matrix4x4.TRS(Bone.position, furnitureTurn, Vector3.one) *
                    Matrix4x4.Translate(-Bone.position);
            }
            else if (!style.SeatMotion(out furnitureMotion, out furnitureTurn))
            {
                furnitureMotion = Matrix4x4.identity; furnitureTurn = Quaternion.identity;
            }
            // A preview keeps the seat in its static frame; Capture inverts these same matrices.
            seatMotion = preview != null ? Matrix4x4.identity : furnitureMotion;
            seatTurn = preview != null ? Quaternion.identity : furnitureTurn;
            Vector3 seatPosition = seatMotion.MultiplyPoint3x4(Seat.position);
            Quaternion seatRotation = seatTurn * Seat.rotation;
            Seat.SetPositionAndRotation(seatPosition, seatRotation);
            UpdateTarget(); RefreshLocalRider(saddle);
            RiderVisualPreview.Apply(this, preview);
        }

        // Route a server/default seat pose through the same motion supplied
        // to the furniture. MountedView captures this final pose once.
        internal void PreviewSeatPose(ref Vector3 position, ref Quaternion rotation)
        {
            // Uses the furniture motion from the last Apply, which is identity before the first
            // Apply or after a restore.
            position = furnitureMotion.MultiplyPoint3x4(position);
            rotation = furnitureTurn * rotation;
        }
        /// <summary>
        /// Per-axis ratio; a zero component in b gives an infinite or NaN result under float
        /// division.
        /// </summary>
        internal static Vector3 Ratio(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x / b.x, a.y / b.y, a.z / b.z);
        }

        /// <summary>
        /// Disabled presets always pass. Enabled ones need the model point and seat point closer
        /// than the saddle's use range minus 0.25; a range of 2 requires under 1.75.
        /// </summary>
        internal bool RiderSafe(PlacementPreset p)
        {
            if (!Ready() || p == null || !p.Valid()) return false;
            if (!p.Enabled) return true;
            Sadle s = Animal.GetComponent<Tameable>()?.m_saddle;
            Transform a = Resolve(p.Anchor), sa = Resolve(p.SeatAnchor);
            return s && a && sa && Vector3.Distance(a.position + Visual.TransformVector(p.Position),
                sa.position + Visual.TransformVector(p.Seat)) < s.m_maxUseRange - .25f;
        }

        // Placement/rig changes moved the local seat over already-seated
        // local geometry. Refresh only the owner's controller and let the
        // normal attachment owner replay the Player/Furniture fields.
        private void RefreshLocalRider(Sadle saddle)
        {
            Player player = Player.m_localPlayer;
            if (!player || !Seat || !saddle || (object)player.GetDoodadController() != (object)saddle ||
                player.GetAttachPoint() != Seat || !player.IsAttached()) return;
            var rider = player.GetComponent<ZNetView>();
            if (!rider || !rider.IsValid() || !rider.IsOwner() || player.IsDead() ||
                !player.GetComponent<Rigidbody>()) return;
            UpdateAttachment(player);
        }
        /// <summary>
        /// Creates the target child lazily on the first call and refreshes it on every call.
        /// </summary>
        private void UpdateTarget()
        {
            if (!target)
            {
                var go = new GameObject("Ellavex_SaddleTarget");
                go.transform.SetParent(transform, false);
                target = go.AddComponent<SaddleTarget>();
                target.Bind(this);
            }
            target.Refresh();
        }
        private SaddleTarget target;
        private SaddleSkin skin;
        /// <summary>
        /// Written by Apply. seatMotion and seatTurn are inverted by Capture, and the furniture
        /// values are read by PreviewSeatPose.
        /// </summary>
        private Matrix4x4 seatMotion = Matrix4x4.identity, modelMotion = Matrix4x4.identity,
            furnitureMotion = Matrix4x4.identity;
        private Quaternion seatTurn = Quaternion.identity;
        private Quaternion modelTurn = Quaternion.identity,
            furnitureTurn = Quaternion.identity;
        /// <summary>
        /// Motion and skin are reset unconditionally. The model and seat local poses are only
        /// written back after a customization, and the seat returns to its original parent.
        /// </summary>
        private void RestoreTransforms()
        {
            seatMotion = Matrix4x4.identity;
            seatTurn = Quaternion.identity;
            modelMotion = furnitureMotion = Matrix4x4.identity;
            modelTurn = furnitureTurn = Quaternion.identity;
            skin?.Restore();
            if (!customized) return;
            if (Model) { Model.localPosition = modelPos; Model.localRotation = modelRot; Model.localScale = modelScale; }
            // Reparenting with false keeps local values, which are then overwritten with the
            // captured pose.
            if (Seat && seatParent) { Seat.SetParent(seatParent, false); Seat.localPosition = seatPos; Seat.localRotation = seatRot; Seat.localScale = seatScale; }
            customized = detachedSeat = false;
        }
        /// <summary>
        /// Clears every cache key so the next Ready and Apply rebuild from scratch. Preview state
        /// is undone before the transforms are restored, and all transform references end null.
        /// </summary>
        internal void Release()
        {
            fitStyle = null;
            defaultFit = null;
            constructionStyle = null;
            constructionFit = null;
            lastCatalog = null;
            sharedDefault = null;
            sharedStyle = null;
            catalogRevision = -1;
            Previews.Remove(GetInstanceID());
            RiderVisualPreview.Restore(this);
            RestoreTransforms();
            if (Model) Model.GetComponent<SaddleStyleRenderer>()?.Restore();
            // Deactivated immediately because Unity's Destroy takes effect only at the end of the
            // frame.
            if (target) { target.Release(); target.gameObject.SetActive(false); UnityEngine.Object.Destroy(target.gameObject); }
            target = null;
            GetComponent<RiderPlacement>()?.Release();
            skin = null;
            Effective = null;
            DorsalFit = null;
            anchors.Clear();
            anchorRest.Clear();
            initialized = false;
            Model = Seat = Visual = Bone = NativeBone = seatParent = null;
            PlacementLifecycle.Bound.Remove(this);
        }
        // Release runs on save/removal and scene boundaries.
        private void OnDisable() { Release(); }
        private void OnDestroy() { Release(); }

        // One-click professional candidate: prefer the current entry's authored
        // scale/seat calibration, restoring known factory references when needed.
        // Only a body/seat candidate is returned; packs stay independent and no
        // server authority is implied until a separate write/admin action.
        internal bool TryFit(PlacementPreset current, out PlacementPreset candidate, out string explanation)
        {
            candidate = null;
            if (!Ready()) { explanation = Texts.T("Modèle ou siège non chargé ; placement conservé.", "Model or seat not loaded; placement retained."); return false; }
            PresetRecord measured = PresetLibrary.Default(Species, current.Style);
            if (measured != null && measured.scaleFormat == 2 && AnchorsValid(measured))
            { candidate = PresetLibrary.Placement(measured, ReferenceScale); explanation = Texts.T("gabarit de l’espèce et du modèle", "species/style calibration"); }
            else if (SpeciesSaddleFit.Build(this, current.Style, true) is PlacementPreset supplied)
            { candidate = supplied; explanation = Texts.T("gabarit de l’espèce et du modèle", "species/style calibration"); }
            else
            {
                PresetRecord factory = FactoryPresets.Get(Species, current.Style);
                if (factory != null && AnchorsValid(factory))
                { candidate = PresetLibrary.Placement(factory, ReferenceScale); explanation = Texts.T("gabarit de l’espèce et du modèle", "species/style calibration"); }
                else if (current.Style == "native" || SpeciesTraits.Riding(Species))
                { candidate = CaptureNative(); candidate.Style = current.Style; explanation = Texts.T("attache native", "native attachment"); }
                else { explanation = Texts.T("Aucun gabarit fiable pour ce modèle. Placement conservé ; créer une référence dans l’assistant admin.", "No reliable calibration for this model. Placement retained; create a reference in the admin wizard."); return false; }
            }
            // Packs are always taken from the current preset, whatever the source.
            candidate.Packs = current.Packs.Copy();
            // Any source is rejected unless it is valid and within rider reach.
            if (!candidate.Valid() || !RiderSafe(candidate))
            { candidate = null; explanation = Texts.T("Gabarit incompatible avec les attaches ou la distance d’accès ; placement conservé.", "Calibration conflicts with the attachments or access distance; placement retained."); return false; }
            // The final message wraps the source phrase chosen above.
            explanation = Texts.T("Candidat depuis le ", "Candidate from ") + explanation + Texts.T(" ; sacoches conservées. Vérifier l’aperçu puis enregistrer.", "; panniers retained. Check the preview, then save.");
            return true;
        }
    }
}
