/*
 * Replaces a saddle's native renderers with generated style geometry and keeps that geometry
 * placed and animated on the mount. Show records the model's native mesh renderers and their
 * enabled states, asks SaddleStyles for geometry, and hides or re-enables the native renderers to
 * match. On a mount, Frame or ConstructionFrame then places and activates the geometry, and
 * AnimateNative and SeatMotion follow the bone on later calls. Restore undoes all of this and also
 * runs on disable and destroy. The smaller classes free generated meshes and materials, drive the
 * renderer from a dropped item's variant, and append the style to item hover text.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using UnityEngine;

namespace RenteNo
{
    internal sealed class SaddleStyleRenderer : MonoBehaviour
    {
        /// <summary>
        /// Generated style object, or null while the native renderers are shown. PickSurface and
        /// Cargo return null while it is inactive, which for a mounted model lasts until Frame
        /// runs.
        /// </summary>
        GameObject geometry;
        internal SaddlePickSurface PickSurface => geometry && geometry.activeSelf ? geometry.GetComponent<SaddlePickSurface>() : null;
        internal bool AuthoredGeometry => geometry;
        internal bool RigidCarrier => geometry && geometry.GetComponent<CarrierGeometry>() != null;
        internal Transform Cargo => geometry && geometry.activeSelf ? geometry.GetComponent<CarrierGeometry>()?.Cargo : null;
        internal Renderer[] NativeRenderers => native;
        /// <summary>
        /// native and enabledBefore are parallel arrays: enabledBefore[i] is the enabled state
        /// native[i] had when it was captured, and Restore writes those states back.
        /// </summary>
        Renderer[] native = Array.Empty<Renderer>();
        bool[] enabledBefore = Array.Empty<bool>();
        string current = "";
        Bounds bounds;
        SaddleAnimationFrame animationFrame;
        bool framed;
        float retryAt;
        /// <summary>
        /// A failed request key and the real time before which Show will not try it again.
        /// </summary>
        string failedStyle = "";
        Transform frameBone;

        // The classic geometry authors its seat 0.32 m above its origin,
        // scaled by the vertical scale of the frame.
        internal static Matrix4x4 AuthoredFrame(Matrix4x4 reference, Vector3 seat, Quaternion orientation, Vector3 scale)
        {
            // With an identity orientation and scale.y = 2, the origin lands 0.64 m below the
            // seat; the inverse reference then expresses that pose in the reference's space.
            return reference.inverse * Matrix4x4.TRS(seat - orientation * (Vector3.up * .32f * scale.y), orientation, scale);
        }

        internal void ConstructionFrame(MountPlacement placement)
        {
            // Frames a given geometry once; Show and Restore clear framed, so replacement geometry
            // is framed again.
            if (!geometry || framed || !placement.ConstructionFrame(out Matrix4x4 reference, out Vector3 seat, out Quaternion orientation)) return;
            Frame(placement, reference, seat, orientation);
        }

        internal void Frame(MountPlacement placement, Matrix4x4 reference, Vector3 seat, Quaternion? orientation = null)
        {
            if (!geometry) return;
            // Carrier geometry keeps unit size; other geometry multiplies the visual's lossy scale
            // by the species' authored factor.
            Vector3 authored = geometry.GetComponent<CarrierGeometry>() ? Vector3.one : MountMorphology.AuthoredFactor(placement.Species);
            Matrix4x4 frame = AuthoredFrame(reference, seat,
                orientation ?? placement.Visual.rotation, Vector3.Scale(placement.Visual.lossyScale, authored));
            var tr = geometry.transform;
            // The frame is relative to reference, so it is written as local position, rotation and
            // scale.
            tr.localPosition = frame.MultiplyPoint3x4(Vector3.zero);
            tr.localRotation = frame.rotation;
            tr.localScale = frame.lossyScale;
            animationFrame = new SaddleAnimationFrame(tr, placement.Bone, placement.Visual, reference, placement.LimitSkeletalTurn);
            framed = true;
            geometry.SetActive(true);
            if (!geometry.GetComponent<CarrierGeometry>())
                geometry.AddComponent<SaddleFlex>().Bind(placement, reference * frame);
            Plugin.Info($"STYLE FRAME 021 {placement.Species} frozen Classic construction frame converted to author metres, independent model/seat presets retained; local={tr.localPosition} scale={tr.localScale}; visual check required.");
        }

        internal void Show(string species, string style, Transform model, Transform bone = null)
        {
            // When the bone changes while a style is shown, the native state is restored first, so
            // capture and geometry are rebuilt for the new bone.
            if (current.Length > 0 && bone && frameBone != bone) Restore(); frameBone = bone;
            // A back carrier is used for native carrier models and for every
            // non-native style of a carrier species.
            bool nativeModel = BackCarrier.NativeModel(species, model) ||
                (BackCarrier.For(species) && style != "native");
            // For example, "classic" on a carrier species becomes "classic@carrier", so carrier
            // and non-carrier requests never match each other.
            string request = style + (nativeModel ? "@carrier" : "");
            if (current == request || (failedStyle == request && Time.realtimeSinceStartup < retryAt)) return;
            // The riding saddle shows the classic geometry in place of the
            // native style; elsewhere native and some classic styles keep the
            // native renderers instead of generated geometry.
            bool cart = model.name == "Ellavex_RidingSaddle";
            bool negativeSaddle = !nativeModel && !cart && (style == "native" ||
                (style == "classic" && (species == "Bjorn" || species == "Lox" || model.GetComponent<ItemDrop>())));
            // Nothing has been captured yet and the native look is wanted, so only the request is
            // recorded.
            if (negativeSaddle && native.Length == 0)
            {
                current = request;
                return;
            }
            if (native.Length == 0)
            {
                // Renderers under SaddleGeometryLifetime are earlier generated geometry and must
                // not be captured as native.
                Renderer[] found = model.GetComponentsInChildren<Renderer>(true)
                    .Where(r => (r is MeshRenderer || r is SkinnedMeshRenderer) && !r.GetComponentInParent<SaddleGeometryLifetime>(true)).ToArray();
                // current stays unchanged, so the next call tries again; so does a throw from Bounds.
                if (found.Length == 0) return;
                bounds = SaddleStyles.Bounds(found, model);
                native = found;
                enabledBefore = native.Select(r => r.enabled).ToArray();
            }
            GameObject next;
            try
            {
                // The riding-saddle cart turns a native request into classic geometry. Carrier
                // models always use the BackCarrier geometry set.
                next = negativeSaddle ? null : SaddleStyles.Geometry(nativeModel ? "BackCarrier" : species,
                    cart && !nativeModel && style == "native" ? "classic" : style, model, bounds, native[0].sharedMaterial, cart);
            }
            // Only asset, state and format failures fall back to the unstyled
            // native saddle; other failures propagate.
            catch (Exception exception) when (exception is IOException || exception is InvalidOperationException || exception is SerializationException)
            {
                Restore(); failedStyle = request; retryAt = Time.realtimeSinceStartup + 60f;
                MountRegistry.Diagnostic($"saddle-visual-{species}/{style}", exception.Message + "; native visual retained, saved equipment unchanged.");
                return;
            }
            // Mounted models keep new geometry hidden until Frame places it. Dropped items show it
            // at once.
            if (next && !model.GetComponent<ItemDrop>()) next.SetActive(false);
            if (geometry) { geometry.SetActive(false); Destroy(geometry); }
            geometry = next; animationFrame = null; framed = false;
            // With the native look each renderer returns to its captured state; otherwise every
            // native renderer is disabled.
            for (int i = 0; i < native.Length; i++) if (native[i]) native[i].enabled = negativeSaddle && enabledBefore[i];
            current = request;
        }

        internal void AnimateNative(Transform bone, bool follow)
        {
            if (!geometry) return;
            // animationFrame stays null until Frame, so unframed geometry does not move.
            animationFrame?.Apply(geometry.transform, bone, follow);
            geometry.GetComponent<SaddleFlex>()?.Apply();
        }

        internal bool SeatMotion(out Matrix4x4 motion, out Quaternion turn)
        {
            motion = Matrix4x4.identity; turn = Quaternion.identity;
            // Outputs stay identity and the result is false when the geometry has no parent or is
            // not yet framed.
            if (!geometry || !geometry.transform.parent || animationFrame == null) return false;
            motion = animationFrame.Motion(geometry.transform, out turn);
            return true;
        }

        internal void Restore()
        {
            if (geometry) { geometry.SetActive(false); Destroy(geometry); }
            geometry = null; animationFrame = null; framed = false;
            for (int i = 0; i < native.Length; i++) if (native[i]) native[i].enabled = enabledBefore[i];
            // Clearing the capture makes the next Show read the model's renderers again.
            native = Array.Empty<Renderer>(); enabledBefore = Array.Empty<bool>(); current = "";
        }
        void OnDisable() { Restore(); }
        void OnDestroy() { Restore(); }
    }

    internal sealed class SaddleGeometryLifetime : MonoBehaviour
    {
        UnityEngine.Object[] owned = Array.Empty<UnityEngine.Object>();
        int creator;
        /// <summary>
        /// Records the distinct shared materials and meshes of child mesh renderers. OnDestroy
        /// frees them only if Capture ran on this same component, because otherwise creator keeps
        /// its default and never equals the instance ID.
        /// </summary>
        internal void Capture()
        {
            creator = GetInstanceID();
            owned = GetComponentsInChildren<MeshRenderer>(true).SelectMany(r => new UnityEngine.Object[] { r.sharedMaterial, r.GetComponent<MeshFilter>()?.sharedMesh })
                .Where(o => o).Distinct().ToArray();
        }
        void OnDestroy()
        {
            if (creator != GetInstanceID()) return;
            foreach (var o in owned) if (o) Destroy(o);
        }
    }

    /// <summary>
    /// Runs late in the frame. Start attaches a renderer and calls Update at once; variant starts
    /// at -1 so that first call always shows a style. Later calls re-show only when the item's
    /// variant changes, after normalizing the item data.
    /// </summary>
    [DefaultExecutionOrder(12000)]
    internal sealed class SaddleItemVisual : MonoBehaviour
    {
        internal string Species = "";
        ItemDrop item;
        SaddleStyleRenderer renderer;
        int variant = -1;

        void Start()
        {
            item = GetComponent<ItemDrop>();
            if (Species.Length == 0) Species = SaddleStyles.Species(item.m_itemData);
            renderer = gameObject.AddComponent<SaddleStyleRenderer>();
            Update();
        }

        void Update()
        {
            if (!item || !renderer || item.m_itemData.m_variant == variant) return;
            SaddleStyles.Normalize(item.m_itemData); variant = item.m_itemData.m_variant;
            renderer.Show(Species, StyleIds.From(variant), transform);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.GetHoverText))]
    internal static class SaddleStyleHover
    {
        [HarmonyLib.HarmonyPostfix]
        static void Postfix(ItemDrop __instance, ref string __result)
        {
            // Only items that map to a saddle species get the style line.
            if (SaddleStyles.Species(__instance.m_itemData).Length > 0)
                __result += "\n" + Texts.T("Style : ", "Style: ") + StyleNames.Name(SaddleStyles.ItemStyle(__instance.m_itemData));
        }
    }
}
