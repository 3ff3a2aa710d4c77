/*
 * Runs a pose regression over nine native mount prefabs and returns the number of passed checks,
 * throwing on the first failed one. Inspect snapshots the registry, custom mounts, scene prefab
 * list and allow setting, declares saddles for every species, then rebuilds the registry by
 * reflection before binding each creature. For each species and style it writes a placement record
 * into the creature's ZDO, applies it, and stores the seat pose relative to the saddle's pick
 * surface. It then re-measures that pose after explicit bone rotations and sampled clips, writes
 * the results as diagnostics JSON, and restores the snapshot in finally whether or not a check
 * threw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
namespace RenteNo;

// Native-prefab regression for rider placement on real mount skeletons:
// Bjorn, Lox, Asksvin, Moose, Troll, GoblinBrute, Hatchling, BonemawSerpent
// and Serpent. Each styled saddle is applied, then the creature's own bones are
// rotated explicitly and posed by sampling its native animation clips; the seat
// must stay fixed relative to the authored saddle surface. Negative controls:
// the former independently positioned rider drifts, and an unapproved furniture
// preview leaves the native attachment and saved record unchanged.
internal static class MountMotion049NativeRegression {
  /// <summary>
  /// One row per species and style in the diagnostics file; the max fields keep the worst seat
  /// drift (pick-surface local units), angle (degrees) and legacy drift seen over all samples.
  /// </summary>
  [Serializable]
  internal sealed class Evidence {
    public string species = "";
    public string style = "";
    public int samples;
    public float maxSeatDrift;
    public float maxAngle;
    public float maxLegacyDrift;
    public string[] clips = Array.Empty<string>();
  }

  /// <summary>
  /// Reset at the start of Inspect and incremented only by Check, so on success it equals the
  /// returned total.
  /// </summary>
  private static int checks;

  internal static int Inspect(Func<string, Character> actor, ZNetScene scene) {
    checks = 0;
    // The registry snapshot, the private records field, the custom mounts and the scene prefab
    // list are all captured before any mutation so the finally block can put them back.
    MountRegistrySnapshot saved = MountRegistry.Snapshot;
    var field = AccessTools.Field(typeof(MountRegistry), "records");
    object priorRecords = field.GetValue(null);
    var priorCustoms = new Dictionary<string,MountUp.Mount>(Setup.customMounts);
    GameObject[] priorScene = scene.m_prefabs.ToArray();
    string prior = MountRegistry.Allow.Value;
    var evidence = new List<Evidence>();
    var visual = new MountPackVisual();
    try {
      // The wildcard admits every species for the run; the prior value is restored in finally.
      MountRegistry.Allow.Value = "*";
      string[] species = {"Bjorn","Lox","Asksvin","Moose","Troll","GoblinBrute","Hatchling","BonemawSerpent","Serpent"};
      foreach (string sp in species) {
        GameObject prefab = PrefabManager.Instance.GetPrefab(sp);
        Check(prefab, sp + " native prefab available");
        // Added only when absent so the list gets no duplicates; finally replaces the whole list
        // with the saved copy anyway.
        if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
        AutomaticSaddles.Declare(prefab);
        // The two serpents get extra checks: their declaration must use the horizontal saddle,
        // point at a bone named Main that a skinned mesh really deforms, and accept only that
        // saddle item.
        if (sp == "BonemawSerpent" || sp == "Serpent") {
          MountUp.Mount record;
          Check(Setup.customMounts.TryGetValue(sp, out record) && record.customSaddle == "Ellavex_BjornSaddle",
            sp + " supplies a horizontal Makeshift saddle declaration");
          Transform skin = prefab.transform.Find("Visual"), bone = skin.Find(record.mountPath);
          Check(bone && bone.name == "Main" && prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true).Any(s => s.bones.Contains(bone)),
            sp + " attachment is the actual Main skin deformer");
          Check(AutomaticSaddles.Compatible(sp, "Ellavex_BjornSaddle") && !AutomaticSaddles.Compatible(sp, "Ellavex_BackCarrier"),
            sp + " item acceptance follows horizontal posture");
        }
      }
      // Build is private, so it is invoked by reflection once all declarations exist, letting the
      // registry see every species together.
      AccessTools.Method(typeof(MountRegistry), "Build").Invoke(null, Array.Empty<object>());
      foreach (string sp in species) {
        Character creature = actor(sp);
        ZDO z = creature.GetComponent<ZNetView>().GetZDO();
        Tameable tame = creature.GetComponent<Tameable>();
        // Marks the creature saddled, with no user and the species' saddle item stored, and clears
        // m_haveValidUser by reflection, so Bind finds a saddled mount with nobody riding.
        z.Set(ZDOVars.s_haveSaddleHash, true);
        z.Set(ZDOVars.s_user, 0L);
        z.Set("zf_equipped_saddle_prefab_v1",
       AutomaticSaddles.Item(sp));
        AccessTools.Field(typeof(Sadle), "m_haveValidUser").SetValue(tame.m_saddle, false);
        MountPlacement placement = MountPlacement.Bind(creature)
          ?? throw new InvalidOperationException(sp + " native mount did not bind");
        Check(placement.Ready(), sp + " saddle and rider references ready");
        // Snapshot the creature's own rig so every pose can be restored.
        (Transform t,Vector3 l,Quaternion r,Vector3 s)[] rig =
          placement.Visual.GetComponentsInChildren<Transform>(true)
            .Where(t => t != placement.Seat && !t.IsChildOf(placement.Model) && !placement.OwnedVisual(t))
            .Select(t=>(t,t.localPosition,t.localRotation,t.localScale)).ToArray();
        // Restores every snapshotted transform, so each pose or clip sample starts from the same
        // rest pose instead of stacking on the previous one.
        void Rig() { foreach (var x in rig) { x.t.localPosition=x.l; x.t.localRotation=x.r; x.t.localScale=x.s; } }
        // Troll is tested under three styles; every other species only under caravane.
        string[] styles = sp == "Troll" ? new[]{"classic","nordic","nacelle"} : new[]{"caravane"};
        foreach (string style in styles) {
        Rig();
        // Drops any stale preview for this instance so Apply works from the saved record.
        MountPlacement.Previews.Remove(placement.GetInstanceID());
        z.Set("zf_saddle_style_v1", style);
        // The draft starts from the native capture and gets non-identity offset, scale and
        // rotations, so misalignment cannot hide behind an identity transform.
        PlacementPreset draft = placement.CaptureNative();
        draft.Style = style;
        draft.Enabled = true;
        draft.Position += new Vector3(.06f,.04f,-.03f);
        draft.Scale = new Vector3(.91f, 1.04f, .96f);
        draft.Rotation = new Vector3(3,11,-2);
        draft.SeatRotation = new Vector3(0,7,0);
        // The serialized record is kept in data and later compared verbatim to prove no Apply or
        // preview rewrites it.
        string data = PresetJson.ToJson(new ActivePlacementRecord{scope=MountRegistry.Scope,species=sp,style=style,revision=1,source="motion049",placement=PresetLibrary.Record(sp,draft,"Motion 049",null)});
        z.Set("zf_active_placement_v1", data);
        placement.Apply();
        SaddleStyleRenderer renderer = placement.Model.GetComponent<SaddleStyleRenderer>();
        SaddlePickSurface surface=renderer.PickSurface;
        Check(surface, sp + " " + style + " real authored geometry exists");
        // Reference seat position and turn in pick-surface local space; every later sample must
        // match them within 0.004 units and 0.15 degrees.
        Vector3 expected = surface.transform.InverseTransformPoint(placement.Seat.position);
        Quaternion expectedTurn = Quaternion.Inverse(surface.transform.rotation)*placement.Seat.rotation;
        var row = new Evidence { species=sp, style=style };
        Quaternion baseRotation=placement.NativeBone.localRotation;
        Vector3 basePosition=placement.NativeBone.localPosition;
        // Measures one pose: Apply runs twice so a second pass must not move the seat further,
        // then drift and angle are checked, the legacy seat is computed for the negative control,
        // Capture must still return the drafted seat, and the ZDO string must be unchanged.
        void Inspect(string label) {
          placement.Apply(); placement.Apply();
          Transform owner=renderer.PickSurface.transform;
          float drift = Vector3.Distance(owner.InverseTransformPoint(placement.Seat.position), expected);
          float angle = Quaternion.Angle(Quaternion.Inverse(owner.rotation) * placement.Seat.rotation, expectedTurn);
          row.samples++; row.maxSeatDrift=Mathf.Max(row.maxSeatDrift,drift); row.maxAngle=Mathf.Max(row.maxAngle,angle);
          Check(drift < .004f && angle < .15f, sp + " " + style + " rider/furniture alignment under " + label + " error=" + drift + " angle=" + angle);
          // The old model had no knowledge of the native joint rotation.
          Vector3 legacy=placement.NativeBone.position + placement.Visual.TransformVector(draft.Seat);
          // Only the maximum is kept here; after all samples it must exceed 0.010 for the negative
          // control to pass.
          row.maxLegacyDrift=Mathf.Max(row.maxLegacyDrift,Vector3.Distance(owner.InverseTransformPoint(legacy),expected));
          PlacementPreset observed = placement.Capture();
          Check(Vector3.Distance(observed.Seat,draft.Seat)<.004f && Quaternion.Angle(Quaternion.Euler(observed.SeatRotation),Quaternion.Euler(draft.SeatRotation))<.15f,
            sp + " " + style + " save excludes the animated rider pose under " + label);
          Check(z.GetString("zf_active_placement_v1")==data,
            sp + " " + style + " animation never rewrites the saved record");
        }
        // Each rotation is composed with the bone's rest rotation rather than replacing it, e.g.
        // (18,-31,7) is applied on top of baseRotation, plus a 0.003 upward nudge.
        foreach (Vector3 pose in new[]{new Vector3(0,25,0),new Vector3(18,-31,7),new Vector3(-15,9,-12)}) {
          placement.NativeBone.localRotation=baseRotation*Quaternion.Euler(pose);
          placement.NativeBone.localPosition=basePosition+Vector3.up*.003f;
          Inspect("explicit spine rotation " + pose);
        }
        Rig();
        Animator animator=placement.Visual.GetComponentInChildren<Animator>(true);
        // Null entries and duplicates are removed; with no animator or controller the list is
        // empty and the check below fails.
        AnimationClip[] available = animator && animator.runtimeAnimatorController ? animator.runtimeAnimatorController.animationClips.Where(a=>a).Distinct().ToArray() : Array.Empty<AnimationClip>();
        // At most one clip per keyword, matched by case-insensitive substring, so a clip named
        // "Walk_A" matches "walk"; a clip matching several keywords appears once.
        AnimationClip[] clips=new[]{"walk","run","swim","attack","idle"}.Select(k=>available.FirstOrDefault(a=>a.name.IndexOf(k,StringComparison.OrdinalIgnoreCase)>=0)).Where(a=>a).Distinct().ToArray();
        if (clips.Length == 0) clips = available.Where(a => a.length > 0).Take(4).ToArray(); // no hidden fake clip
        Check(clips.Length > 0, sp + " actual native clips available; animator=" + (animator ? animator.name : "none") + " controller=" + (animator && animator.runtimeAnimatorController ? animator.runtimeAnimatorController.name : "none") + " clips=" + string.Join(",", available.Select(a=>a.name)));
        row.clips=clips.Select(a=>a.name).ToArray();
        // Each clip is sampled at four normalized times from the restored rig, e.g. a 2 s clip at
        // 0.37 is sampled at 0.74 s.
        foreach (AnimationClip clip in clips) foreach (float normalized in new[]{.13f,.37f,.63f,.87f}) {
          Rig();
          clip.SampleAnimation(animator.gameObject, clip.length*normalized);
          Inspect(clip.name + " @ " + normalized);
        }
        // If the old independent seat calculation never drifted past 0.010, the samples could not
        // tell the two models apart, so the run fails.
        Check(row.maxLegacyDrift>.010f, sp + " " + style + " negative control detects the former independently positioned rider");
        Rig();
        // The preview is shifted 0.30 right and turned 20 degrees; the seat must still sit where
        // the draft seat puts it from the native bone.
        PlacementPreset preview=draft.Copy(); preview.Position+=Vector3.right*.30f; preview.Rotation+=Vector3.up*20f;
        MountPlacement.Previews[placement.GetInstanceID()]=preview; placement.Apply();
        Check(Vector3.Distance(placement.Seat.position,placement.NativeBone.position+placement.Visual.TransformVector(draft.Seat))<.004f,
          sp + " " + style + " unapproved furniture preview does not drive the native player attachment");
        Check(z.GetString("zf_active_placement_v1")==data,
          sp + " " + style + " preview keeps the authoritative placement unchanged");
        // Clears the preview and restores the rig, then shows the pack visual to confirm the
        // captured seat still matches the draft.
        MountPlacement.Previews.Remove(placement.GetInstanceID()); Rig(); placement.Apply();
        visual.ShowPlacement(placement, new PackPlacement(), 1, false, null, null);
        Check(Vector3.Distance(placement.Capture().Seat,draft.Seat)<.004f, sp + " neutral placement survives the animation cycle");
        visual.Clear(); evidence.Add(row);
        }
        // The rig is restored before Release so the creature is left in its rest pose.
        Rig(); placement.Release();
      }

      // The evidence file is written only after every check passed.
      string folder=Path.Combine(PresetLibrary.Folder,"diagnostics"); Directory.CreateDirectory(folder);
      File.WriteAllText(Path.Combine(folder,"mount049-poses.json"), PresetJson.ToJson(evidence));
      Plugin.Info("MOTION049 PASS " + checks + " native inactive-prefab pose checks; explicit bone rotations and sampled native animation clips, no loaded-world or two-client claim.");
      return checks;
    } finally {
      // Restoration order: visuals and previews first, then saddles, custom mounts, scene prefabs,
      // and finally the registry fields.
      visual.Clear(); MountPlacement.Previews.Clear(); AutomaticSaddles.Reset();
      Setup.customMounts.Clear(); foreach (var kv in priorCustoms) Setup.customMounts[kv.Key]=kv.Value;
      scene.m_prefabs.Clear(); scene.m_prefabs.AddRange(priorScene);
      MountRegistry.Allow.Value=prior; MountRegistry.Snapshot=saved; field.SetValue(null,priorRecords);
    }
  }

  /// <summary>
  /// Throws with the message, so the first failure aborts the run and the count is never returned.
  /// </summary>
  private static void Check(bool valid,string message) { if (!valid) throw new InvalidOperationException(message); checks++; }
}
