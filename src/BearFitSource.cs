/*
 * Attaches a saddle placement to tamed Bjorn creatures and keeps it applied. It is bound when the
 * runtime Mountable wakes, runs again after every ResetMountPoint and in each LateUpdate. The file
 * also changes level effects: Bjorns and asksvin keep their coat, because the star tint and colour
 * shifts are skipped for them. Heavy tamed Bjorns get a running damage area cloned from Lox, and
 * an Aoe prefix limits what that area can hit. BjornMountSetup repairs older Bjorns: it adds a
 * missing mount component, re-registers the saddle RPCs and matches saddle visibility to the ZDO
 * flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace RenteNo {
  // Loads the model, anchor, placement volume, seat, scale and bounded vanilla gait into the real
  // saddle for one tamed Bjorn. Riding, equipment, stats, saves and multiplayer join keep using
  // Valheim's own Tameable, Saddle, Character, ZDO and animator.
  // Origin: Spine_02 of the Bjorn Visual prefab; axes: Visual transform; model axis: +X world forward, +Y up; Validation needs human visual check.
  internal sealed class BearMount : MonoBehaviour {
    Tameable mount;
    Transform visual;
    Transform bone;
    /// <summary>
    /// Set by Begin to the bear whose captured preset was just saved.
    /// </summary>
    static BearMount preview;

    internal static void Bind(Component value) {
      // Exits for a destroyed component, any prefab other than Bjorn, or a character that
      // PlacementLifecycle does not report live.
      if (!value || Utils.GetPrefabName(value.gameObject) != "Bjorn" || !PlacementLifecycle.Live(value.GetComponent<Character>())) return;
      // An existing BearMount is reused, so repeated Awake calls never stack components.
      BearMount mount = value.GetComponent<BearMount>();
      if (!mount) mount = value.gameObject.AddComponent<BearMount>();
      mount.mount = value.GetComponent<Tameable>();
      mount.visual = value.transform.Find("Visual");
      // bone stays null when Visual or the spine path is missing, and Select skips such mounts.
      mount.bone = mount.visual ? mount.visual.Find(BjornMountSetup.BonePath) : null;
      MountRiding.Bind(value.GetComponent<Character>());
      mount.Apply();
    }
    /// <summary>
    /// LateUpdate runs after the animator, so the placement overrides the animated pose on every
    /// frame.
    /// </summary>
    void LateUpdate() { if (PlacementLifecycle.Live(GetComponent<Character>())) Apply(); }
    internal void Apply() {
      MountPlacement placement = MountPlacement.Bind(GetComponent<Character>());
      // Does nothing, and does not throw, until the placement reports Ready.
      if (placement && placement.Ready()) placement.Apply();
    }
    /// <summary>
    /// Rejects non-finite vectors and any axis beyond ±1000; for example (0, 2000, 0) fails.
    /// </summary>
    static bool Valid(Vector3 v) { return SaddleGeometry.Finite(v) && Math.Abs(v.x) <= 1000f && Math.Abs(v.y) <= 1000f && Math.Abs(v.z) <= 1000f; }
    void Begin() {
      MountPlacement placement = MountPlacement.Bind(GetComponent<Character>()); if (!placement || !placement.Ready()) throw new InvalidOperationException("Saddle reference not loaded");
      // Saves the current placement as the "Bjorn" preset and then reapplies it at once.
      placement.Capture().SaveConfig("Bjorn"); preview = this; Apply();
    }
    // Derives a bounded visual preview from the mount and direction; persistent setup stores it as Bjorn's initial preset.
    void Fit(Terminal context) { MountPlacement placement = MountPlacement.Bind(GetComponent<Character>()); if (!placement || !placement.Ready()) throw new InvalidOperationException("Saddle reference not loaded"); PlacementPreset result; string message; if (placement.TryFit(PlacementPreset.Config("Bjorn", placement.ReferenceScale), out result, out message)) { result.SaveConfig("Bjorn"); Apply(); } context.AddString(message); }
    static BearMount Select() {
      if (!Player.m_localPlayer) return null;
      // A ridden saddle takes priority; its character's BearMount is returned, even when that is
      // null.
      Sadle sadle = Player.m_localPlayer.GetDoodadController() as Sadle;
      if (sadle != null) { Character current = sadle.GetCharacter(); if (current) return current.GetComponent<BearMount>(); }
      // Otherwise picks the nearest tamed Bjorn within 15 units that has a BearMount with a mount,
      // a bone and a saddle.
      return Character.GetAllCharacters().Where(c => c && c.IsTamed() && Utils.GetPrefabName(c.gameObject) == "Bjorn" && Vector3.Distance(c.transform.position, Player.m_localPlayer.transform.position) < 15f).OrderBy(c => Vector3.Distance(c.transform.position, Player.m_localPlayer.transform.position)).Select(c => c.GetComponent<BearMount>()).FirstOrDefault(c => c && c.mount && c.bone && c.mount.m_saddle);
    }
    /// <summary>
    /// With no argument or "show" it prints the diagnostic; any other argument only prints a
    /// notice.
    /// </summary>
    internal static void RegisterCommands() { new Terminal.ConsoleCommand("zf_mount", Texts.T("Diagnostic Bjorn : show. Réglages dans F9 / presets.", "Bjorn diagnostic: show. Edit through F9 / presets."), args => { if (args.Length == 1 || args[1] == "show") Show(args.Context); else args.Context.AddString(Texts.T("Les anciennes commandes de modification sont remplacées par F9 et les presets.", "Legacy editing commands are replaced by F9 presets.")); }); }
    /// <summary>
    /// Commas become dots, so "1,5" parses as 1.5 under the invariant culture. Bad input throws
    /// FormatException.
    /// </summary>
    static float Parse(string value) { return float.Parse(value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture); }
    /// <summary>
    /// Wraps each Euler angle into (-180, 180]; for example 270 becomes -90.
    /// </summary>
    static Vector3 Wrapped(Vector3 value) { return new Vector3(Mathf.DeltaAngle(0f, value.x), Mathf.DeltaAngle(0f, value.y), Mathf.DeltaAngle(0f, value.z)); }
    /// <summary>
    /// Writes the same fixed-precision summary to the console and to the log.
    /// </summary>
    static void Show(Terminal context) { string text = string.Format("BJORN PLACEMENT enabled={0} model={1} rot={2} scale={3} seat={4} seatRot={5}; origin=Spine_02, axes=Visual; calibration status requires human visual check.", Plugin.PlacementEnabled.Value, Plugin.ModelPosition.Value.ToString("F4"), Plugin.ModelRotation.Value.ToString("F3"), Plugin.ModelScale.Value.ToString("F4"), Plugin.SeatPosition.Value.ToString("F4"), Plugin.SeatRotation.Value.ToString("F3")); context.AddString(text + "\n" + Texts.T("Origine : Spine_02, axes du modèle Visual. Contrôle visuel humain nécessaire.", "Origin: Spine_02, Visual axes. Human visual check required.")); Plugin.Info(text); }
  }
  // Binds the placement when the runtime Mountable wakes and reapplies it after ResetMountPoint.
  [HarmonyPatch]
  static class BindBearMount {
    [HarmonyPrepare]
    static bool Prepare() { return Providers.Mountable != null; }
    [HarmonyTargetMethod]
    static MethodBase Target() { return AccessTools.Method(Providers.Mountable, "Awake"); }
    [HarmonyPostfix]
    static void Postfix(Component __instance) { BearMount.Bind(__instance); }
  }
  [HarmonyPatch]
  static class PreserveIndependentSeat {
    [HarmonyPrepare]
    static bool Prepare() { return Providers.Mountable != null; }
    [HarmonyTargetMethod]
    static MethodBase Target() { return AccessTools.Method(Providers.Mountable, "ResetMountPoint"); }
    // Vanilla copies bone plus localPosition/localRotation every init/ride cycle; reapply our clean rigid model point.
    [HarmonyPostfix]
    static void Postfix(Component __instance) {
      // Does nothing during lifecycle ending or while the ZNetView is invalid.
      if (!__instance) return;
      ZNetView view = __instance.GetComponent<ZNetView>();
      if (PlacementLifecycle.Ending || !view || !view.IsValid()) return;
      MountPlacement bound = __instance.GetComponent<MountPlacement>();
      // Prefers an existing MountPlacement. BearMount.Apply is the fallback, and it binds one
      // itself.
      if (bound) bound.Apply();
      else { BearMount placement = __instance.GetComponent<BearMount>(); if (placement) placement.Apply(); }
    }
  }
  static class BearStarAppearance {
    /// <summary>
    /// Returns true, keeping the vanilla tint, only when the renderer exists and the effect is
    /// absent or is not a bear or asksvin.
    /// </summary>
    internal static bool NativeTint(UnityEngine.Object renderer, LevelEffects effect) { return renderer && (!effect || !Applies(effect)); }
    /// <summary>
    /// The parent Character lookup includes inactive objects.
    /// </summary>
    internal static bool Applies(LevelEffects effect) { return effect && (BearGenetics.IsBear(effect.GetComponentInParent<Character>(true)) || AsksvinVariants.IsAsksvin(effect.GetComponentInParent<Character>(true))); }
  }
  [HarmonyPatch(typeof(LevelEffects), "SetupLevelVisualization")]
  static class PreserveBearStarCoat {
    [HarmonyTranspiler]
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source) {
      List<CodeInstruction> code = source.ToList();
      FieldInfo renderer = AccessTools.Field(typeof(LevelEffects), "m_mainRender");
      MethodInfo implicitBool = AccessTools.Method(typeof(UnityEngine.Object), "op_Implicit", new[] { typeof(UnityEngine.Object) });
      // Finds each place where m_mainRender is loaded and then converted to bool at once; the
      // range stops one short so i + 1 stays in bounds.
      int[] sites = Enumerable.Range(0, code.Count - 1).Where(i => code[i].LoadsField(renderer) && code[i + 1].Calls(implicitBool)).ToArray();
      // Anything other than exactly one match leaves the IL unchanged and logs an error.
      if (sites.Length != 1) { Plugin.Error("Bjorn star material contract changed; native level visualization retained."); return code; }
      int guard = sites[0] + 1;
      // Loads the LevelEffects instance, giving NativeTint its second argument after the already
      // loaded renderer.
      CodeInstruction pair = new CodeInstruction(OpCodes.Ldarg_0);
      // Labels and exception blocks move to the inserted load, so branches that landed on the old
      // call still push both arguments.
      pair.labels.AddRange(code[guard].labels); code[guard].labels.Clear();
      pair.blocks.AddRange(code[guard].blocks); code[guard].blocks.Clear();
      // The bool conversion becomes NativeTint(renderer, this), which still leaves one bool on the
      // stack.
      code[guard].opcode = OpCodes.Call; code[guard].operand = AccessTools.Method(typeof(BearStarAppearance), "NativeTint");
      code.Insert(guard, pair); return code;
    }
  }
  [HarmonyPatch(typeof(LevelEffects), "GetColorChanges")]
  static class PreserveBearRagdollCoat {
    [HarmonyPostfix]
    static void Postfix(LevelEffects __instance, ref float hue, ref float saturation, ref float value) {
      // Zeroing all three values removes any level colour shift from bear and asksvin coats.
      if (BearStarAppearance.Applies(__instance)) { hue = 0f; saturation = 0f; value = 0f; }
    }
  }
  // Heavy tamed charges use Valheim's gate state and physical collisions, and its native damage data.
  internal sealed class BearTrample : MonoBehaviour {
    Character bear; ZNetView view; GameObject damage;
    internal GameObject DamageObject { get { return damage; } }
    // Call once at instantiate/wake; Awake re-binds loaded Bjorns. Update only watches two
    // component refs and the parent's dynamic speed, then toggles the prebuilt Valheim area.
    internal static void Bind(Character c) { if (!c || !CreatureState.Is(c, "Bjorn") || c.GetComponent<Growup>() || c.GetComponent<BearTrample>()) return; c.gameObject.AddComponent<BearTrample>(); }
    void Awake() { bear = GetComponent<Character>(); view = GetComponent<ZNetView>(); }
    void Update() {
      if (!bear || !view || !view.IsValid()) return;
      // Runs only on the owner, for a tamed, alive, running, grounded, non-swimming bear whose
      // body is not kinematic and whose passenger ZDO string is empty.
      bool active = Plugin.ConfigReady && Plugin.BearTrampling.Value && view.IsOwner() && bear.IsTamed() && !bear.IsDead() && bear.IsRunning() && bear.IsOnGround() && !bear.IsSwimming() && !GetComponent<Rigidbody>().isKinematic && view.GetZDO().GetString("bf_passenger_v1", "").Length == 0;
      // Only horizontal speed counts. For example, (3, 5, 3) drops y and gives about 4.24, which
      // is enough.
      Vector3 velocity = bear.GetVelocity(); velocity.y = 0f; active &= velocity.magnitude > 4f;
      // The area is built lazily the first time the conditions hold.
      if (active && !damage) Create();
      if (damage && damage.activeSelf != active) damage.SetActive(active);
    }
    // Clone only Valheim's movement-area visual/hit data; TrampleTargets limits what it hits.
    void Create() {
      // Without Lox's run damage object it returns, and Update retries while the bear stays
      // active.
      if (damage) return; MovementDamage movement = PrefabManager.Instance.GetPrefab("Lox")?.GetComponent<MovementDamage>(); if (!movement || !movement.m_runDamageObject) return; GameObject source = movement.m_runDamageObject;
      // Building under an inactive holder keeps the clone's components from waking before they are
      // reconfigured.
      GameObject holder = new GameObject("Ellavex bear running damage"); holder.SetActive(false); holder.transform.SetParent(transform, false);
      // Placed 0.8 up and 1.2 forward at 55% of the source scale.
      damage = Instantiate(source, holder.transform, false); damage.name = "Ellavex_BearRunDamage"; damage.transform.localPosition = new Vector3(0f, .8f, 1.2f); damage.transform.localRotation = Quaternion.identity; damage.transform.localScale = Vector3.Scale(source.transform.localScale, Vector3.one * .55f);
      damage.AddComponent<BearTrampleArea>();
      // Halves damage and force, turns off hits on characters, friends, the owner and terrain, and
      // makes the bear the owner.
      foreach (Aoe area in damage.GetComponentsInChildren<Aoe>(true)) { area.m_damage.Modify(.5f); area.m_attackForce *= .5f; area.m_hitCharacters = false; area.m_hitFriendly = false; area.m_hitOwner = false; area.m_hitTerrain = false; area.Setup(bear, Vector3.zero, 0f, null, null, null); }
      // The clone stays off until Update enables it.
      damage.SetActive(false); holder.SetActive(true);
    }
    internal static bool NaturalObstacle(Collider collider) {
      GameObject hit = collider ? Projectile.FindHitObject(collider) : null;
      // True for a tree, log or destructible that is not part of a built piece or a character.
      return hit && !hit.GetComponentInParent<Piece>() && !hit.GetComponentInParent<Character>() && (hit.GetComponent<TreeLog>() || hit.GetComponent<TreeBase>() || hit.GetComponent<Destructible>());
    }
    /// <summary>
    /// Keeps the area from staying live while the component is disabled.
    /// </summary>
    void OnDisable() { if (damage) damage.SetActive(false); }
  }
  /// <summary>
  /// A marker component that lets BearTrampleTargets recognise the cloned area.
  /// </summary>
  internal sealed class BearTrampleArea : MonoBehaviour {}
  [HarmonyPatch(typeof(Aoe), "OnHit")]
  static class BearTrampleTargets {
    // The running area only hits natural trees, logs and destructibles; everything else is ignored.
    [HarmonyPrefix]
    static bool Prefix(Aoe __instance, Collider collider, ref bool __result) {
      // Any Aoe outside a bear area runs vanilla unchanged.
      if (!__instance.GetComponentInParent<BearTrampleArea>(true)) return true;
      if (BearTrample.NaturalObstacle(collider)) return true;
      // Skips the original and reports the hit as not handled.
      __result = false; return false;
    }
  }
  // One-shot old-save repair after Valheim has bound ZNetView/Character RPCs. It also restores the
  // independent mount if mountUp's entire component group was missing from an older Bjorn ZDO.
  internal static class BjornMountSetup {
    internal const string BonePath = "Armature/Root/CoG/Hip/Spine_01/Spine_02";
    static readonly AccessTools.FieldRef<Tameable, ZNetView> View = AccessTools.FieldRefAccess<Tameable, ZNetView>("m_nview");
    static readonly AccessTools.FieldRef<Tameable, Character> Body = AccessTools.FieldRefAccess<Tameable, Character>("m_character");
    static readonly FieldInfo Functions = AccessTools.Field(typeof(ZNetView), "m_functions");
    static readonly MethodInfo Add = AccessTools.Method(typeof(Tameable), "RPC_AddSaddle");
    static readonly MethodInfo Set = AccessTools.Method(typeof(Tameable), "RPC_SetSaddle");
    /// <summary>
    /// The weak table holds per-tame state without keeping destroyed Tameables alive.
    /// </summary>
    static readonly ConditionalWeakTable<Tameable, State> States = new ConditionalWeakTable<Tameable, State>();
    /// <summary>
    /// Creating blocks re-entry during AddComponent. Next is the earliest retry time.
    /// </summary>
    sealed class State { internal bool Creating; internal float Next; }

    internal static bool Repair(Tameable tame) {
      if (!tame || PlacementLifecycle.Ending || !Plugin.ConfigReady || !ZNet.instance || !ZNetScene.instance || !CreatureState.Is(tame, "Bjorn") || tame.GetComponent<Growup>()) return false;
      Character body = tame.GetComponent<Character>(); ZNetView view = tame.GetComponent<ZNetView>();
      // Requires that Tameable's own fields already point at this view and character, meaning its
      // wake-up binding has run.
      if (!body || body.IsDead() || !view || !view.IsValid() || View(tame) != view || Body(tame) != body) return false;
      // Trampling is bound even when the later mount steps fail.
      BearTrample.Bind(body);
      Transform visual = tame.transform.Find("Visual");
      if (!visual || !visual.Find(BonePath)) return false;
      State state = States.GetValue(tame, _ => new State());
      // A Repair re-entered from the new component's wake-up returns false.
      if (state.Creating) return false;
      // Without a mount provider, the standalone path decides the result.
      if (Providers.Mounts == null) return StandaloneMounts.Ensure(tame);
      Component mount = Providers.Mount(tame);
      if (!mount) {
        // Needs an active object, an expired retry time and a first tiered saddle prefab with
        // children.
        if (!tame.gameObject.activeInHierarchy || Time.unscaledTime < state.Next || MountUpSetup.tieredSaddlePrefabs == null || MountUpSetup.tieredSaddlePrefabs.Length == 0 || !MountUpSetup.tieredSaddlePrefabs[0] || MountUpSetup.tieredSaddlePrefabs[0].transform.childCount == 0) return false;
        // Next is set before the attempt, so a failing Bjorn retries at most once every 5 unscaled
        // seconds.
        state.Next = Time.unscaledTime + 5f; Policy.LimitMounts();
        state.Creating = true; try { mount = tame.gameObject.AddComponent(Providers.Mountable); } finally { state.Creating = false; }
        if (mount && tame.m_saddle) Plugin.Info(string.Format("BJORN MOUNT repaired missing runtime mount; ZDO={0}; saved saddle/style retained.", view.GetZDO().m_uid));
      }
      // Succeeds only when both the mount and the saddle attach point exist.
      if (!mount || !tame.m_saddle || !tame.m_saddle.m_attachPoint) return false;
      BindSaddleRpc(tame, view); return true;
    }
    internal static void BindSaddleRpc(Tameable tame, ZNetView view) {
      // Handlers are keyed by stable name hash, so existing registrations are left as they are.
      IDictionary handlers = (IDictionary)Functions.GetValue(view);
      // Each delegate is bound to this tame's private RPC method.
      if (!handlers.Contains("AddSaddle".GetStableHashCode())) view.Register("AddSaddle", (Action<long>)Delegate.CreateDelegate(typeof(Action<long>), tame, Add));
      if (!handlers.Contains("SetSaddle".GetStableHashCode())) view.Register<bool>("SetSaddle", (Action<long, bool>)Delegate.CreateDelegate(typeof(Action<long, bool>), tame, Set));
      // Saddle visibility follows the ZDO saddle flag, which defaults to false.
      bool expected = view.GetZDO().GetBool(ZDOVars.s_haveSaddleHash, false);
      if (tame.m_saddle.gameObject.activeSelf != expected) tame.m_saddle.gameObject.SetActive(expected);
    }
  }
}
