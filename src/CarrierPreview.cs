/*
 * Renders a PNG preview of a saddle model by cloning its visible meshes onto layer 30 under a
 * temporary root, framing them with a disabled orthographic camera and two directional lights, and
 * reading the image back from a render texture. The clones, camera and lights all sit under that
 * root, which finally destroys, and the active render texture and ambient light are captured first
 * and restored there, so the scene keeps its settings even when rendering throws.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace RenteNo
{
    internal static class CarrierPreview
    {
        // Neutralized visual clones under a camera nothing reads.
        // Never Selector, PlayerSaddleUI, ZDO or gameplay state.
        internal static void Render(Transform model, string path)
        {
            var root = new GameObject("ZF_Carrier046_RenderOnly");
            var previous = RenderTexture.active;
            var ambient = RenderSettings.ambientLight;
            RenderTexture target = null;
            Texture2D image = null;
            try
            {
                bool first = true;
                Bounds bounds = new Bounds();
                foreach (var filter in model.GetComponentsInChildren<MeshFilter>(true))
                {
                    var source = filter.GetComponent<MeshRenderer>();
                    // Meshes with a missing or disabled renderer, or a filter without a mesh, are
                    // skipped, so hidden parts neither appear nor widen the framing bounds.
                    if (!source || !source.enabled || !filter.sharedMesh) continue;
                    var copy = new GameObject("Render_" + filter.name,
                    typeof(MeshFilter), typeof(MeshRenderer));
                    copy.layer = 30;
                    copy.transform.SetParent(root.transform, false);
                    // Each clone takes its mesh's transform relative to model, so geometry sits
                    // under the root as it does in the model's own space.
                    Matrix4x4 local = model.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                    copy.transform.localPosition = local.MultiplyPoint3x4(Vector3.zero);
                    copy.transform.localRotation = local.rotation;
                    copy.transform.localScale = local.lossyScale;
                    copy.GetComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                    copy.GetComponent<MeshRenderer>().sharedMaterial = source.sharedMaterial;
                    if (first)
                    {
                        bounds = copy.GetComponent<MeshRenderer>().bounds;
                        first = false;
                    }
                    else bounds.Encapsulate(copy.GetComponent<MeshRenderer>().bounds);
                }
                // If no mesh qualified, first is still true and the render stops before any camera
                // is made.
                if (first) throw new InvalidOperationException(
                "Carrier preview has no visible geometry");
                var camObj = new GameObject("Camera", typeof(Camera));
                camObj.transform.SetParent(root.transform);
                var cam = camObj.GetComponent<Camera>();
                // Disabled, the camera draws only on the explicit Render call, and its mask
                // matches the clones' layer.
                cam.enabled = false;
                cam.cullingMask = 1 << 30;
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = new Color(.08f,.11f,.14f);
                cam.orthographic = true;
                // Framing scales with the bounds: extents of magnitude 1 and size of magnitude 2
                // give an orthographic half-height of 0.9 and a camera 6 units from the center
                // along a fixed diagonal.
                cam.orthographicSize = bounds.extents.magnitude * .9f;
                cam.transform.position = bounds.center +
                new Vector3(2,1,-3).normalized * bounds.size.magnitude * 3;
                cam.transform.LookAt(bounds.center);
                // Only the isolated render camera is affected; all previews
                // draw from the same neutral lighting.
                foreach (float x in new[] { -1f, 1f })
                {
                    var lo = new GameObject("Light", typeof(Light)); lo.transform.SetParent(root.transform);
                    lo.transform.rotation = Quaternion.Euler(35, x * 35, 0);
                    var light = lo.GetComponent<Light>(); light.type = LightType.Directional;
                    light.intensity = x < 0 ? 1.4f : .6f;
                    light.cullingMask = 1 << 30;
                }
                RenderSettings.ambientLight = new Color(.5f,.5f,.5f);
                target = new RenderTexture(640, 640, 24);
                cam.targetTexture = target;
                cam.Render();
                // ReadPixels copies from the active render texture, so target is made active
                // first.
                RenderTexture.active = target;
                image = new Texture2D(640, 640, TextureFormat.RGBA32, false);
                image.ReadPixels(new Rect(0,0,640,640), 0, 0);
                image.Apply();
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, image.EncodeToPNG());
            }
            finally
            {
                RenderTexture.active = previous;
                RenderSettings.ambientLight = ambient;
                if (target) { target.Release(); UnityEngine.Object.DestroyImmediate(target); }
                if (image) UnityEngine.Object.DestroyImmediate(image);
                UnityEngine.Object.DestroyImmediate(root);
            }
        }
    }
}
