/*
 * Groups standalone static helpers: a regression pass that drives real creature rigs through
 * animation clips and checks that a saddle carrier stays fixed to the torso, an offscreen PNG
 * render of a model, charge speed math, clip content logging, middle truncation of paths, and
 * config migrations with backups. The regression and the clip inspection both record local bone
 * poses and restore them before each sample, so sampled poses never stack. The regression and the
 * render save the global state they touch and put it back in finally blocks, so a failure still
 * leaves scene, registry and render settings as they were.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace RenteNo
{
    /// <summary>
    /// Holds one regression pass over native creature rigs, along with the row type for its
    /// diagnostics output.
    /// </summary>
    internal static class Carrier051NativeRegression
    {
        /// <summary>
        /// Runs the pass over two species and returns how many checks passed. The first failing
        /// check throws with its message, and the finally block still restores every piece of
        /// global state captured before the try.
        /// </summary>
        internal static int Inspect(Func<string, Character> actor, ZNetScene scene)
        {
            int checks = 0;
            // Each passing check increments the count, and a false condition throws at once, so a
            // returned count always comes from a run where every check passed.
            Action<bool, string> check = (okay, text) =>
            {
                if (!okay) throw new InvalidOperationException(text);
                checks++;
            };
            // The finally block writes these snapshots back: the registry, its private records
            // field read by reflection, custom mounts, scene prefabs and the Allow setting. Custom
            // mounts and prefabs are copied rather than referenced because both are cleared and
            // refilled there.
            MountRegistrySnapshot registry = MountRegistry.Snapshot;
            var registryField = AccessTools.Field(typeof(MountRegistry), "records");
            var records = registryField.GetValue(null);
            var custom = new Dictionary<string, MountUp.Mount>(Setup.customMounts);
            var scenePrefabs = scene.m_prefabs.ToArray();
            string oldAllow = MountRegistry.Allow.Value;
            var rows = new List<Row>();
            try
            {
                // A wildcard allow list lets the rebuilt registry include the two added species
                // whatever the user's setting is.
                MountRegistry.Allow.Value = "*";
                foreach (var species in new[] { "Troll", "GoblinBrute" })
                {
                    var added = Jotunn.Managers.PrefabManager.Instance.GetPrefab(species);
                    if (!scene.m_prefabs.Contains(added)) scene.m_prefabs.Add(added);
                    AutomaticSaddles.Declare(added);
                }
                // The private Build method is invoked by reflection after the saddles are
                // declared, so the registry sees the added prefabs.
                AccessTools.Method(typeof(MountRegistry), "Build").Invoke(null, Array.Empty<object>());
                foreach (var species in new[] { "Troll", "GoblinBrute" })
                {
                    var creature = actor(species);
                    var zdo = creature.GetComponent<ZNetView>().GetZDO();
                    // Marks the spawned creature as wearing the carrier saddle with no user before
                    // the placement is bound.
                    zdo.Set("zf_equipped_saddle_prefab_v1", "Ellavex_BackCarrier");
                    zdo.Set(ZDOVars.s_haveSaddleHash, true);
                    zdo.Set(ZDOVars.s_user, 0L);
                    MountPlacement placement = MountPlacement.Bind(creature);
                    check(placement && placement.Ready(), species + " carrier placement ready");
                    // Records the local pose of every transform except the seat, anything under
                    // the model and visuals owned by the placement, so ResetRig returns only the
                    // creature's own bones to the spawned pose.
                    var rig = placement.Visual.GetComponentsInChildren<Transform>(true)
                        .Where(t => t != placement.Seat && !t.IsChildOf(placement.Model) && !placement.OwnedVisual(t))
                        .Select(t => (t, t.localPosition, t.localRotation, t.localScale)).ToArray();
                    var animator = placement.Visual.GetComponentInChildren<Animator>(true);
                    // Case-insensitive substring match on attack, walk or run; at least two
                    // distinct clips are required, or the run stops.
                    var clips = animator.runtimeAnimatorController.animationClips
                        .Where(a => a && (a.name.IndexOf("attack", StringComparison.OrdinalIgnoreCase) >= 0
                            || a.name.IndexOf("walk", StringComparison.OrdinalIgnoreCase) >= 0
                            || a.name.IndexOf("run", StringComparison.OrdinalIgnoreCase) >= 0))
                        .Distinct().ToArray();
                    check(clips.Length >= 2, species + " actual movement and attack clips available");
                    // Picks the first non-empty anchor that resolves to a bone other than the
                    // native one and whose name contains Spine. First throws if no anchor
                    // qualifies, which ends the run.
                    string chainAnchor = placement.Anchors.First(a => a.Length > 0 && placement.Resolve(a) != placement.NativeBone
                        && placement.Resolve(a).name.IndexOf("Spine", StringComparison.OrdinalIgnoreCase) >= 0);
                    void ResetRig()
                    {
                        foreach (var item in rig)
                        {
                            item.t.localPosition = item.localPosition;
                            item.t.localRotation = item.localRotation;
                            item.t.localScale = item.localScale;
                        }
                    }
                    // Four styles times two anchors (the empty default and the spine chain anchor)
                    // give eight rows per species, sixteen in all.
                    foreach (string style in new[] { "native", "classic", "nordic", "nacelle" })
                    foreach (string anchor in new[] { "", chainAnchor })
                    {
                        // Each combination starts from the spawned pose with no cached preview, so
                        // one style's preview cannot carry into the next.
                        ResetRig();
                        MountPlacement.Previews.Remove(placement.GetInstanceID());
                        zdo.Set("zf_saddle_style_v1", style);
                        var candidate = placement.CaptureNative();
                        candidate.Enabled = true;
                        candidate.Style = style;
                        candidate.Anchor = anchor;
                        candidate.SeatAnchor = anchor;
                        // Nonuniform scale and a nonzero native-local seat are deliberately
                        // non-collinear. A private preview edit must never self-compound.
                        candidate.Position = new Vector3(0.263824f, -0.404171f, -0.647666f);
                        candidate.Rotation = new Vector3(8.85449f, -32.67114f, -4.86069f);
                        candidate.Scale = new Vector3(0.83f, 1.17f, 0.91f);
                        candidate.Seat = candidate.Position + new Vector3(0f, 0.32f, 0f);
                        candidate.SeatRotation = new Vector3(4f, -23f, 7f);
                        // The serialized preset is stored on the ZDO and kept as the exact string
                        // that later checks compare against, which shows that animation never
                        // rewrites it.
                        string savedJson = PresetJson.ToJson(new ActivePlacementRecord
                        {
                            scope = MountRegistry.Scope, species = species, style = style, revision = 1,
                            source = "carrier051", placement = PresetLibrary.Record(species, candidate, "Carrier 051", null)
                        });
                        zdo.Set("zf_active_placement_v1", savedJson);
                        placement.Apply();
                        var renderer = placement.Model.GetComponent<SaddleStyleRenderer>();
                        check(renderer.RigidCarrier, species + " " + style + " rigid carrier uses torso-frame motion");
                        Transform pick = renderer.PickSurface.transform;
                        Transform torso = placement.Bone;
                        // Captures the carrier's pose in the torso bone's space and the seat in
                        // carrier space right after Apply; every later sample must reproduce both.
                        Matrix4x4 localCarrier = torso.worldToLocalMatrix * pick.localToWorldMatrix;
                        Vector3 seatInCarrierBefore = pick.InverseTransformPoint(placement.Seat.position);
                        var row = new Row { species = species, style = style, anchor = anchor,
                            clips = clips.Select(a => a.name).ToArray() };
                        foreach (var clip in clips)
                        foreach (float time in new[] { 0f, .1f, .25f, .4f, .55f, .7f, .85f, .98f })
                        {
                            // Each sample restores the rest pose before sampling so poses do not
                            // stack. Apply runs twice to show that a second Apply on the same pose
                            // changes nothing.
                            ResetRig();
                            clip.SampleAnimation(animator.gameObject, clip.length * time);
                            placement.Apply();
                            placement.Apply(); // idempotence after animation changes the torso/carrier pair
                            // Five carrier-local points (the origin, the three unit axes and the
                            // seat offset) are compared between the carrier's actual transform and
                            // the one predicted from the frozen torso-relative matrix; a drift of
                            // 0.005 at Vector3.right would fail the 0.004 limit.
                            foreach (var local in new[] { Vector3.zero, Vector3.right, Vector3.up, Vector3.forward,
                                new Vector3(0f, .32f, 0f) })
                            {
                                float drift = Vector3.Distance(pick.TransformPoint(local), torso.TransformPoint(localCarrier.MultiplyPoint3x4(local)));
                                row.maxTorsoDrift = Mathf.Max(row.maxTorsoDrift, drift);
                                check(drift < .004f, species + " " + style + " carrier stays fixed against its actual torso under "
                                    + clip.name + " @ " + time + " drift=" + drift);
                            }
                            // The seat is measured in carrier space against its value before
                            // animation. The check uses the running maximum, so one large sample
                            // is enough to fail it.
                            row.maxSeatDrift = Mathf.Max(row.maxSeatDrift, Vector3.Distance(pick.InverseTransformPoint(placement.Seat.position), seatInCarrierBefore));
                            check(row.maxSeatDrift < .004f, species + " rider stays aligned with its carrier");
                            // Capture must return the neutral candidate values, within 0.004 for
                            // position and seat and 0.15 degrees for rotation, which shows the
                            // animated torso pose is not baked into what would be saved.
                            var captured = placement.Capture();
                            float neutralDrift = Vector3.Distance(captured.Position, candidate.Position);
                            row.maxNeutralDrift = Mathf.Max(row.maxNeutralDrift, neutralDrift);
                            check(neutralDrift < .004f && Vector3.Distance(captured.Seat, candidate.Seat) < .004f
                                && Quaternion.Angle(Quaternion.Euler(captured.Rotation), Quaternion.Euler(candidate.Rotation)) < .15f,
                                species + " saving excludes the animated torso pose");
                            check(zdo.GetString("zf_active_placement_v1", "") == savedJson,
                                species + " animation keeps the saved preset unchanged");
                            row.samples++;
                        }
                        // Returns the rig to rest and reapplies, so the next combination starts
                        // from a settled placement.
                        ResetRig();
                        placement.Apply();
                        rows.Add(row);
                    }
                    ResetRig();
                    placement.Release();
                }
                // Rows are written only after both species pass, into a diagnostics directory
                // under the preset library folder.
                string path = Path.Combine(PresetLibrary.Folder, "diagnostics", "carrier051-poses.json");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, PresetJson.ToJson(rows));
                Plugin.Info("CARRIER051 PASS " + checks + " native clip/torso checks with real rig poses and calibrated nonuniform carrier transforms; no live Animator or multiplayer claim.");
            }
            finally
            {
                // Restoration runs whether the checks passed or threw. Previews and automatic
                // saddles are cleared, and custom mounts, scene prefabs, the Allow value, the
                // registry snapshot and its records field are put back from the copies taken at
                // the start.
                MountPlacement.Previews.Clear();
                AutomaticSaddles.Reset();
                Setup.customMounts.Clear();
                foreach (var kvp in custom) Setup.customMounts[kvp.Key] = kvp.Value;
                scene.m_prefabs.Clear();
                scene.m_prefabs.AddRange(scenePrefabs);
                MountRegistry.Allow.Value = oldAllow;
                MountRegistry.Snapshot = registry;
                registryField.SetValue(null, records);
            }
            return checks;
        }
        /// <summary>
        /// One row per species, style and anchor combination, serialized into the diagnostics JSON.
        /// The three drift fields hold maxima over all samples, and samples counts clip and time
        /// pairs.
        /// </summary>
        [Serializable] private sealed class Row
        {
            public string species = "", style = "", anchor = "";
            public string[] clips = Array.Empty<string>();
            public int samples;
            public float maxTorsoDrift, maxSeatDrift, maxNeutralDrift;
        }
    }
    /// <summary>
    /// Renders a model's visible meshes to a 640x640 PNG offscreen.
    /// </summary>
    internal static class CarrierPreview
    {
        /// <summary>
        /// Builds throwaway copies of the model's enabled meshes, frames them with an orthographic
        /// camera and two lights, reads the render back and writes it to path. The active render
        /// target and ambient colour are restored, and every created object is destroyed, even if a
        /// step throws.
        /// </summary>
        internal static void Render(Transform model, string path)
        {
            var renderRoot = new GameObject("ZF_Carrier046_RenderOnly");
            var previousTarget = RenderTexture.active;
            var previousAmbient = RenderSettings.ambientLight;
            RenderTexture rt = null;
            Texture2D shot = null;
            try
            {
                bool hasBounds = false;
                Bounds bounds = new Bounds();
                foreach (var mf in model.GetComponentsInChildren<MeshFilter>(true))
                {
                    var source = mf.GetComponent<MeshRenderer>();
                    if (!source || !source.enabled || !mf.sharedMesh) continue;
                    var node = new GameObject("Render_" + mf.name, typeof(MeshFilter), typeof(MeshRenderer));
                    node.layer = 30;
                    node.transform.SetParent(renderRoot.transform, false);
                    // Each copy gets its transform relative to the model root, so the render shows
                    // the model in its own frame wherever it stands in the world.
                    Matrix4x4 local = model.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                    node.transform.localPosition = local.MultiplyPoint3x4(Vector3.zero);
                    node.transform.localRotation = local.rotation;
                    node.transform.localScale = local.lossyScale;
                    node.GetComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                    node.GetComponent<MeshRenderer>().sharedMaterial = source.sharedMaterial;
                    // The bounds start from the first copy's renderer bounds and grow to enclose
                    // every later copy; the throw below fires when no mesh had both a mesh and an
                    // enabled renderer.
                    if (!hasBounds) { bounds = node.GetComponent<MeshRenderer>().bounds; hasBounds = true; }
                    else bounds.Encapsulate(node.GetComponent<MeshRenderer>().bounds);
                }
                if (!hasBounds) throw new InvalidOperationException("Carrier preview has no visible geometry");
                var cameraGo = new GameObject("Camera", typeof(Camera));
                cameraGo.transform.SetParent(renderRoot.transform);
                var camera = cameraGo.GetComponent<Camera>();
                // The camera stays disabled, so it draws only on the explicit Render call, and its
                // mask sees only layer 30, where the copies live.
                camera.enabled = false;
                camera.cullingMask = 1 << 30;
                camera.clearFlags = CameraClearFlags.SolidColor;
                camera.backgroundColor = new Color(.08f, .11f, .14f, 1f);
                camera.orthographic = true;
                // Orthographic size is 0.9 of the bounds' half-diagonal; the camera sits along the
                // normalized (2,1,-3) direction at three times the full diagonal, looking at the
                // centre.
                camera.orthographicSize = bounds.extents.magnitude * .9f;
                camera.transform.position = bounds.center + new Vector3(2f, 1f, -3f).normalized * bounds.size.magnitude * 3f;
                camera.transform.LookAt(bounds.center);
                // A stronger light at -35 degrees yaw (1.4) and a weaker one at +35 degrees (0.6),
                // both limited to layer 30.
                foreach (float side in new[] { -1f, 1f })
                {
                    var lightGo = new GameObject("Light", typeof(Light));
                    lightGo.transform.SetParent(renderRoot.transform);
                    lightGo.transform.rotation = Quaternion.Euler(35f, side * 35f, 0f);
                    var light = lightGo.GetComponent<Light>();
                    light.type = LightType.Directional;
                    light.intensity = side < 0 ? 1.4f : .6f;
                    light.cullingMask = 1 << 30;
                }
                RenderSettings.ambientLight = new Color(.5f, .5f, .5f);
                rt = new RenderTexture(640, 640, 24);
                camera.targetTexture = rt;
                camera.Render();
                // ReadPixels copies from the active render texture, so rt is made active first;
                // Apply uploads the pixels before PNG encoding.
                RenderTexture.active = rt;
                shot = new Texture2D(640, 640, TextureFormat.RGBA32, false);
                shot.ReadPixels(new Rect(0f, 0f, 640f, 640f), 0, 0);
                shot.Apply();
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, shot.EncodeToPNG());
            }
            finally
            {
                // Restores the previous render target and ambient light, then destroys both
                // textures and the whole render root, including the camera and lights.
                RenderTexture.active = previousTarget;
                RenderSettings.ambientLight = previousAmbient;
                if (rt) { rt.Release(); UnityEngine.Object.DestroyImmediate(rt); }
                if (shot) UnityEngine.Object.DestroyImmediate(shot);
                UnityEngine.Object.DestroyImmediate(renderRoot);
            }
        }
    }
    internal static class ChargeMath
    {
        /// <summary>
        /// Returns the next charge speed. The target is min(peak, sqrt(2 × peak/0.25 × remaining)),
        /// approached from previous by at most peak/0.2 per second of elapsed, and never more than
        /// covering remaining in one step. With previous 0, peak 10, remaining 2 and elapsed 0.1:
        /// the target is min(10, sqrt(160)) = 10, the step limit is 5, and the cap of 2/0.1 = 20
        /// does not bind, so the result is 5.
        /// </summary>
        internal static double Speed(double previous, double peak, double remaining, double elapsed)
        {
            const double Accel = .25, LowSpeed = .2;
            double stopping = peak / Accel;
            double reachable = Math.Min(peak, Math.Sqrt(Math.Max(0, 2.0 * stopping * remaining)));
            double maximumIncrease = peak / LowSpeed * Math.Max(0, elapsed);
            // Elapsed is floored at 0.001 so a zero step cannot divide by zero, and negative
            // remaining or elapsed counts as zero.
            return Math.Min(Math.Max(0, remaining) / Math.Max(.001, elapsed),
                Math.Max(previous - maximumIncrease, Math.Min(previous + maximumIncrease, reachable)));
        }
        /// <summary>
        /// True once remaining is within reach (at least 0.5) plus the distance covered during the
        /// windup; reach 0.3, speed 4 and windup 0.25 give a threshold of 0.5 + 1 = 1.5.
        /// </summary>
        internal static bool Offensive(double remaining, double speed, double reach, double windup)
            => remaining <= Math.Max(.5, reach) + speed * Math.Max(0, windup);
    }
    internal static class ClipInspection
    {
        /// <summary>
        /// Logs, for each walk, turn, run or Canter clip of the prefab's Visual rig, the per-axis
        /// travel range of each foot and the range of torso heading over 25 evenly spaced samples.
        /// Exceptions are logged, not thrown.
        /// </summary>
        internal static void Inspect(string species, GameObject prefab)
        {
            var visual = prefab.transform.Find("Visual");
            if (!visual) return;
            // The clone is made under an inactive parent so its components stay inactive and only
            // SampleAnimation drives the pose; the finally block destroys the parent, including on
            // the early return.
            var parent = new GameObject("Ellavex_DisabledRigInspection");
            parent.SetActive(false);
            try
            {
                var copy = UnityEngine.Object.Instantiate(visual.gameObject, parent.transform, false);
                var animator = copy.GetComponentInChildren<Animator>(true);
                if (!animator || !animator.runtimeAnimatorController) return;
                var bones = copy.GetComponentsInChildren<Transform>(true);
                // Stores the rest pose per transform; it is restored before each clip so one
                // clip's last sample cannot leak into the next.
                var lp = bones.Select(t => t.localPosition).ToArray();
                var lr = bones.Select(t => t.localRotation).ToArray();
                var ls = bones.Select(t => t.localScale).ToArray();
                // Feet are transforms whose name contains foot and either front or back,
                // case-insensitively.
                var feet = bones.Where(t => t.name.IndexOf("front", StringComparison.OrdinalIgnoreCase) >= 0
                    || t.name.IndexOf("back", StringComparison.OrdinalIgnoreCase) >= 0)
                    .Where(t => t.name.IndexOf("foot", StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
                var pelvis = bones.FirstOrDefault(t => t.name.Equals("Spine_02", StringComparison.OrdinalIgnoreCase)
                    || t.name.Equals("Spine2", StringComparison.OrdinalIgnoreCase));
                var neck = bones.FirstOrDefault(t => t.name.Equals("Neck", StringComparison.OrdinalIgnoreCase));
                var clips = animator.runtimeAnimatorController.animationClips.Where(c => c
                    && (c.name.StartsWith("Walk", StringComparison.OrdinalIgnoreCase)
                     || c.name.StartsWith("Turn", StringComparison.OrdinalIgnoreCase) || c.name == "Canter"
                     || c.name.StartsWith("Run", StringComparison.OrdinalIgnoreCase))).Distinct().ToArray();
                foreach (var clip in clips)
                {
                    for (int i = 0; i < bones.Length; i++)
                    {
                        bones[i].localPosition = lp[i]; bones[i].localRotation = lr[i]; bones[i].localScale = ls[i];
                    }
                    var mins = Enumerable.Repeat(new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity), feet.Length).ToArray();
                    var maxs = Enumerable.Repeat(new Vector3(float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity), feet.Length).ToArray();
                    float minYaw = float.PositiveInfinity, maxYaw = float.NegativeInfinity, reference = 0f;
                    // Samples 0 through 24 inclusive cover the clip from start to end, 25 poses in
                    // all.
                    for (int sample = 0; sample <= 24; sample++)
                    {
                        clip.SampleAnimation(animator.gameObject, clip.length * sample / 24f);
                        // Foot offsets are taken from the pelvis when it exists, otherwise from
                        // the clone root, and are expressed in the parent's space.
                        Vector3 root = pelvis ? pelvis.position : copy.transform.position;
                        for (int i = 0; i < feet.Length; i++)
                        {
                            Vector3 d = parent.transform.InverseTransformVector(feet[i].position - root);
                            mins[i] = Vector3.Min(mins[i], d); maxs[i] = Vector3.Max(maxs[i], d);
                        }
                        if (pelvis && neck)
                        {
                            Vector3 d = parent.transform.InverseTransformVector(neck.position - pelvis.position);
                            // Heading is the neck direction's angle about the vertical axis.
                            // DeltaAngle against the first sample wraps across ±180, so reference
                            // 170 and yaw -175 give 15. Without both bones the extremes keep their
                            // infinite seeds, and the logged range is not finite.
                            float yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
                            if (sample == 0) reference = yaw;
                            float delta = Mathf.DeltaAngle(reference, yaw);
                            minYaw = Mathf.Min(minYaw, delta); maxYaw = Mathf.Max(maxYaw, delta);
                        }
                    }
                    var ranges = feet.Select((f, i) => f.name + ":" + (maxs[i] - mins[i]).ToString("F4"));
                    Plugin.Info($"CLIP CONTENT {species} {clip.name} length={clip.length:F3} feetRangeXYZ=[{string.Join(";", ranges)}] torsoHeadingRange={maxYaw - minYaw:F3}; 25 isolated pose samples, not rendered/ground-contact validation.");
                }
            }
            catch (Exception e) { Plugin.Error("Clip content inspection: " + e); }
            finally { UnityEngine.Object.Destroy(parent); }
        }
    }
    internal static class CompactPath
    {
        /// <summary>
        /// Shortens path in the middle to fit width under the caller's measure. It returns path
        /// unchanged if it fits and returns the ellipsis alone, or empty, when even the marker is
        /// too wide. Otherwise it binary-searches the largest count of kept characters, split
        /// between head and tail: "abcdef" with count 3 becomes "a[…]ef".
        /// </summary>
        internal static string Middle(string path, float width, Func<string, float> measure)
        {
            if (measure(path) <= width) return path;
            if (measure("[…]") > width) return measure("…") <= width ? "…" : "";
            Func<int, string> compose = count => path.Substring(0, count / 2) + "[…]" + path.Substring(path.Length - (count - count / 2));
            int low = 0, high = Math.Max(0, path.Length - 1);
            while (low < high)
            {
                // Rounding the midpoint up keeps the loop moving when low and high differ by one;
                // count 0 always fits because the marker alone fit above.
                int midpoint = (low + high + 1) / 2;
                if (measure(compose(midpoint)) <= width) low = midpoint; else high = midpoint - 1;
            }
            return compose(low);
        }
    }
    internal static class ConfigMigrations
    {
        internal static void Backup(BepInEx.Configuration.ConfigFile config)
        {
            string path = config.ConfigFilePath;
            // The millisecond UTC stamp, plus a counter when that name is already taken, gives
            // each backup a separate name; copying with overwrite off never replaces a backup.
            if (!File.Exists(path)) return;
            string stamp = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff");
            string target = path + "." + stamp + ".bak";
            for (int n = 1; File.Exists(target); n++) target = path + "." + stamp + "-" + n + ".bak";
            File.Copy(path, target, false);
        }
        /// <summary>
        /// Runs three independent migrations, each backing up the config before its own change, so
        /// one call can leave up to three backups.
        /// </summary>
        internal static void Apply()
        {
            var done = Plugin.Instance.Config.Bind("Migrations", "Duration policy revision", 0,
                "Local one-time adoption of the explicitly requested 0.1.10 duration policy. Does not reset saved progress.");
            // Revision 20 marks the duration step as done. It sets four durations to fixed hours
            // and changes marker sizes only while they still equal the old defaults 22 and 32, so
            // custom sizes survive.
            if (done.Value < 20)
            {
                Backup(Plugin.Instance.Config);
                Plugin.BearPregnancy.Value = 8f * 3600f;
                Plugin.BearGrowth.Value = 4f * 3600f;
                Plugin.HarePregnancy.Value = 3f * 3600f;
                Plugin.HareGrowth.Value = 1.5f * 3600f;
                if (Plugin.MarkerSmallSize.Value == 22f) Plugin.MarkerSmallSize.Value = 16f;
                if (Plugin.MarkerLargeSize.Value == 32f) Plugin.MarkerLargeSize.Value = 22f;
                done.Value = 20;
                Plugin.Info("MIGRATION 020 requested running-time durations Bjorn 8h/4h, Hare 3h/1h30; timestamps retained; old standard marker sizes 22/32 -> 16/22, custom sizes retained. Original CFG backed up.");
            }
            try
            {
                // Apply the compatible append here, while the retained original list is preserved in
                // the local config backup.
                string meats = ProgressMath.ExtendBearFoods(Plugin.Meats.Value,
                    Plugin.WholeFishFactor.Value, Plugin.SerpentFactor.Value);
                // The food list is rewritten and backed up only when extending it changed the
                // string; a FormatException leaves the stored value untouched.
                if (meats != Plugin.Meats.Value)
                {
                    Backup(Plugin.Instance.Config);
                    Plugin.Meats.Value = meats;
                    Plugin.Info("MIGRATION Bjorn food list and coefficients extended together; original CFG backed up.");
                }
            }
            catch (FormatException e)
            {
                Plugin.Error("Food migration refused; invalid original preserved: " + e.Message);
            }
            // None, BackQuote or F7 is replaced by F9, and since F9 is none of these, this step
            // does not repeat on later calls.
            if (Plugin.EditorKey.Value.MainKey == KeyCode.None || Plugin.EditorKey.Value.MainKey == KeyCode.BackQuote || Plugin.EditorKey.Value.MainKey == KeyCode.F7)
            {
                Backup(Plugin.Instance.Config);
                Plugin.EditorKey.Value = new BepInEx.Configuration.KeyboardShortcut(KeyCode.F9);
                Plugin.Info("MIGRATION legacy F7/inaccessible/BackQuote calibration shortcut -> F9; previous CFG backed up; unrelated settings preserved.");
            }
        }
        /// <summary>
        /// Converts the absolute Bjorn scale setting into a factor relative to the placement's
        /// reference scale, once, on the server, after the config is ready; format 2 marks it done.
        /// An invalid factor returns before the format changes, so a later call tries again. The
        /// config is saved explicitly.
        /// </summary>
        internal static void ScaleReference(MountPlacement placement)
        {
            if (placement.Species != "Bjorn" || Plugin.BjornScaleFormat.Value >= 2 || !Plugin.ConfigReady
                || !ZNet.instance || !ZNet.instance.IsServer()) return;
            Vector3 absolute = Plugin.ModelScale.Value;
            Vector3 converted = MountPlacement.Ratio(absolute, placement.ReferenceScale);
            if (!PlacementPreset.ScaleValid(converted))
            {
                Plugin.Info("MIGRATION Bjorn scale deferred: unusable reference or factor; historical meaning retained.");
                return;
            }
            Backup(Plugin.Instance.Config);
            Plugin.ModelScale.Value = converted;
            Plugin.BjornScaleFormat.Value = 2;
            Plugin.Instance.Config.Save();
            Plugin.Info("MIGRATION Bjorn absolute scale=" + absolute.ToString("G9") + " / native reference=" + placement.ReferenceScale.ToString("G9") + " -> relative factor=" + converted.ToString("G9") + "; same resulting size, previous CFG backed up.");
        }
    }
}
