/*
 * Moves a model's skinned renderers off bones outside the model and onto proxy bones created under
 * the model. Apply drives each proxy to reproduce its outside bone relative to the anchor, using
 * the model's pose in anchor space captured once at construction. Restore puts back the original
 * bones, root bone and offscreen setting and destroys the proxies.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RenteNo
{
    sealed class SaddleSkin
    {
        sealed class Binding { internal SkinnedMeshRenderer Renderer; internal Transform[] Bones; internal Transform Root; internal bool Offscreen; }
        readonly Transform model, anchor; readonly Matrix4x4 referenceInAnchor; readonly Binding[] bindings;
        readonly Dictionary<Transform, Transform> copies = new Dictionary<Transform, Transform>(); bool active;
        internal SaddleSkin(Transform model, Transform anchor)
        {
            this.model = model; this.anchor = anchor; referenceInAnchor = anchor.worldToLocalMatrix * model.localToWorldMatrix;
            // Only renderers with at least one live bone outside the model are bound; the original
            // bone arrays are kept for Restore.
            bindings = model.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .Where(r => r.bones.Any(b => b && !b.IsChildOf(model)))
                .Select(r => new Binding { Renderer = r, Bones = r.bones, Root = r.rootBone, Offscreen = r.updateWhenOffscreen }).ToArray();
        }
        Transform Copy(Transform original)
        {
            // Missing bones stay missing, and one proxy is shared by every renderer that uses the
            // same original bone.
            if (!original) return original; if (copies.TryGetValue(original, out Transform copy)) return copy;
            copy = new GameObject("Ellavex_SaddleBone_" + original.name).transform; copy.SetParent(model, false);
            copies.Add(original, copy); return copy;
        }
        internal void Apply()
        {
            // If the model, the anchor or any bound renderer has been destroyed, the swap is
            // undone instead of updated.
            if (!model || !anchor || bindings.Any(b => !b.Renderer)) { Restore(); return; }
            if (bindings.Length == 0) return;
            if (!active)
            {
                foreach (Binding binding in bindings)
                {
                    binding.Renderer.bones = binding.Bones.Select(Copy).ToArray(); binding.Renderer.rootBone = Copy(binding.Root);
                    binding.Renderer.updateWhenOffscreen = true;
                }
                active = true;
            }
            // World-to-reference transform: each proxy's local matrix is its original bone's world
            // matrix, expressed in the frame where the model would sit if still rigid to the
            // anchor.
            var inverse = (anchor.localToWorldMatrix * referenceInAnchor).inverse;
            foreach (var pair in copies)
            {
                if (!pair.Key || !pair.Value) continue;
                var local = inverse * pair.Key.localToWorldMatrix;
                pair.Value.localPosition = local.GetColumn(3); pair.Value.localRotation = local.rotation; pair.Value.localScale = local.lossyScale;
            }
        }
        internal void Restore()
        {
            if (!active) return;
            foreach (Binding binding in bindings) if (binding.Renderer) { binding.Renderer.bones = binding.Bones; binding.Renderer.rootBone = binding.Root; binding.Renderer.updateWhenOffscreen = binding.Offscreen; }
            foreach (Transform copy in copies.Values) if (copy) Object.Destroy(copy.gameObject);
            copies.Clear(); active = false;
        }
    }
}
