/*
 * Regression fixture that runs mounted bow and crossbow handling through the game's own prefabs,
 * animator controller and player input, attack and reload methods, with no loaded world. Inspect
 * first checks which items count as ranged weapons, then binds the mounted aim overlay on a player
 * rig and compares every bone with a snapshot taken before aiming. It then fills the private
 * engine fields of the actor by reflection, patches TakeInput and Sadle.ApplyControlls with
 * prefixes that read the shared static fields, and plays draw, cancel, reload and fire sequences
 * for each mount and weapon. Check throws on the first failure and otherwise counts passes. The
 * finally block unpatches, restores the local player and the config value, and clears the static
 * fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace RenteNo;

internal static class MountedRangedNativeRegression {
  /// <summary>
  /// Player whose TakeInput result the Input prefix replaces; it is null outside Inspect, so the
  /// prefix passes every call through to the original.
  /// </summary>
  private static Player inputPlayer;
  /// <summary>
  /// inputSaddle is the saddle whose ApplyControlls calls are swallowed and counted in moves, and
  /// inputAllowed is the value forced as TakeInput's result for inputPlayer.
  /// </summary>
  private static Sadle inputSaddle; private static bool inputAllowed; private static int moves;
  /// <summary>
  /// Harmony prefix: returning false skips the original TakeInput and keeps __result, so the
  /// fixture decides whether UI input is open without real UI state.
  /// </summary>
  private static bool Input(Player __instance, ref bool __result) { if (__instance != inputPlayer) return true; __result = inputAllowed; return false; }
  /// <summary>
  /// Counts ApplyControlls calls on the fixture saddle instead of running them, so the test sees
  /// that movement was routed without moving the mount.
  /// </summary>
  private static bool Movement(Sadle __instance) { if (__instance != inputSaddle) return true; moves++; return false; }
  /// <summary>
  /// actor builds a Character from a prefab name, and mounts defaults to Lox and Asksvin when null.
  /// Returns the number of passed checks; the first failed check throws InvalidOperationException
  /// with its label.
  /// </summary>
  internal static int Inspect(Func<string, Character> actor, string[] mounts = null) {
    int checks = 0;
    foreach (string id in new[] { "Bow", "BowFineWood", "CrossbowArbalest" }) {
      ItemDrop.ItemData item = PrefabManager.Instance.GetPrefab(id)?.GetComponent<ItemDrop>()?.m_itemData;
      Check(MountedRanged.Weapon(item), id + " native weapon is eligible", ref checks);
      Plugin.Info($"RANGED043 WEAPON {id} draw={item.m_shared.m_attack.m_drawAnimationState} attack={item.m_shared.m_attack.m_attackAnimation} reload={item.m_shared.m_attack.m_reloadAnimation} stance={item.m_shared.m_animationState}");
    }
    // Negative control: a melee item must not be treated as a ranged weapon.
    Check(!MountedRanged.Weapon(PrefabManager.Instance.GetPrefab("SwordIron")?.GetComponent<ItemDrop>()?.m_itemData), "melee does not enter ranged routing", ref checks);
    Animator sourceAnimator = PrefabManager.Instance.GetPrefab("Player").GetComponentInChildren<Animator>(true);
    // Logs each distinct clip name containing "bow", matched case-insensitively, from the player
    // prefab's controller.
    Plugin.Info("RANGED043 CLIPS " + string.Join(",", sourceAnimator.runtimeAnimatorController.animationClips.Where(c => c.name.IndexOf("bow", StringComparison.OrdinalIgnoreCase) >= 0).Select(c => c.name).Distinct()));
    // Probe object that gets its own Animator using the player prefab's controller;
    // DestroyImmediate removes it in finally.
    var go = new GameObject("ZF_Ranged043_AnimatorProbe");
    var harmony = new Harmony("Ellavex.Ranged043.Fixture");
    // Saved so the finally block can put the global local player and the config setting back even
    // after a failed check.
    var originalLocalPlayer = Player.m_localPlayer; bool original = Plugin.MountedRangedWeapons.Value;
    try {
      Animator anim = go.AddComponent<Animator>(); anim.runtimeAnimatorController = sourceAnimator.runtimeAnimatorController;
      // fireEvents is false so clip events never call into gameplay handlers; Update(0)
      // initializes the controller before first use.
      anim.avatar = sourceAnimator.avatar; anim.fireEvents = false; anim.Update(0);
      // Setting inputPlayer makes the Input prefix apply to this actor once the patch is
      // installed.
      Player player = (Player)actor("Player"); inputPlayer = player; Player.m_localPlayer = player;
      Plugin.MountedRangedWeapons.Value = true;
      // Step advances only the probe animator, then sets Character.m_cachedAnimHashFrame to -1
      // after each tick.
      void Step(float dt) { anim.Update(dt); Set(player, typeof(Character), "m_cachedAnimHashFrame", -1); }
      // Always moves forward; down and held are the attack press and hold, and block sets both
      // block flags together.
      void SetInput(bool down, bool held, bool block = false)
        => player.SetControls(Vector3.forward, down, held, false, false, block, block, false, false, false, false, false);
      Animator sampleAnimator = player.GetComponentInChildren<Animator>(true);
      sampleAnimator.Rebind(); sampleAnimator.Update(0);
      // Snapshot of every bone's local position, rotation and scale after Rebind; each later pose
      // check compares against it.
      var pose = sampleAnimator.GetComponentsInChildren<Transform>(true).ToDictionary(
        t => t, t => (t.localPosition, t.localRotation, t.localScale));
      var aimPose = MountedAimPose.Bind(player);
      // Apply with no direction must succeed; Diagnostic is added to the label so a failure
      // reports the binding details.
      Check(aimPose.Apply(0.1f), "native mounted bow aim clip samples on a private rig: " + aimPose.Diagnostic, ref checks);
      Check(Vector3.Angle(aimPose.AimDirection, player.transform.forward) < 0.1f,
        "mounted bow points forward without the standing clip's left pelvis turn", ref checks);
      // 5 yaws times 3 pitches give 15 requested directions.
      float[] yaws = { -85, -45, 0, 45, 85 };
      float[] pitches = { -30, 0, 35 };
      foreach (float yaw in yaws) foreach (float pitch in pitches) {
        // Euler(-pitch, yaw, 0) flips the sign because a positive X rotation tilts forward
        // downward, so pitch 35 asks for an upward aim and -30 for a downward one.
        Vector3 requested = Quaternion.Euler(-pitch, yaw, 0)
          * player.transform.forward;
        Check(aimPose.Apply(0.1f, requested)
          && Vector3.Angle(aimPose.AimDirection, requested) < 0.1f,
          $"torso aims independently of the seated lower body yaw={yaw} pitch={pitch}", ref checks);
        // IsChildOf is also true for the transform itself, so the spine and everything below it
        // may move; every other bone must stay within 0.01 degrees and 0.0001 units after each of
        // the 15 aims.
        foreach (var p in pose.Where(p =>
          !p.Key.IsChildOf(Utils.GetBoneTransform(sampleAnimator, HumanBodyBones.Spine))))
          Check(Quaternion.Angle(p.Key.localRotation, p.Value.Item2) < 0.01f
            && Vector3.Distance(p.Key.localPosition, p.Value.Item1) < 0.0001f,
            $"aim direction preserves lower-body/root {p.Key.name}", ref checks);
      }
      Transform spine = Utils.GetBoneTransform(sampleAnimator, HumanBodyBones.Spine);
      // After the last direction the bones outside the spine are held to a tighter 0.001-degree
      // limit.
      foreach (var p in pose.Where(p => !p.Key.IsChildOf(spine)))
        Check(Quaternion.Angle(p.Key.localRotation, p.Value.Item2) < 0.001f
          && Vector3.Distance(p.Key.localPosition, p.Value.Item1) < 0.0001f,
          $"bow aim leaves native lower body/root unchanged {p.Key.name}", ref checks);
      // The Unity bool test on p.Key skips destroyed transforms; at least one bone must rotate by
      // more than 0.1 degrees, or the overlay did nothing.
      Check(pose.Any(p => p.Key && Quaternion.Angle(p.Key.localRotation, p.Value.Item2) > 0.1f),
        "native aim changes upper-body pose", ref checks);
      // After Restore every bone, including the lower body, must match the snapshot in position,
      // rotation and scale.
      aimPose.Restore();
      foreach (var p in pose)
        Check(Quaternion.Angle(p.Key.localRotation, p.Value.Item2) < 0.01f
          && Vector3.Distance(p.Key.localPosition, p.Value.Item1) < 0.0001f
          && Vector3.Distance(p.Key.localScale, p.Value.Item3) < 0.0001f,
          $"aim overlay restores native bone {p.Key.name}", ref checks);
      aimPose.Release();
      // Give the isolated native rig the engine fields used by its real
      // input/weapon/attack state machines.
      var nview = player.GetComponent<ZNetView>(); var zanim = player.GetComponent<ZSyncAnimation>();
      // The probe animator, not the rig's own, becomes m_animator, so the later bool, state and
      // clip checks read anim.
      AccessTools.Field(typeof(Character), "m_animator").SetValue(player, anim);
      AccessTools.Field(typeof(Character), "m_zanim").SetValue(player, zanim);
      AccessTools.Field(typeof(Character), "m_body").SetValue(player, player.GetComponent<Rigidbody>());
      AccessTools.Field(typeof(Character), "m_seman").SetValue(player, new SEMan(player, nview));
      AccessTools.Field(typeof(Player), "m_skills").SetValue(player, player.GetComponent<Skills>());
      AccessTools.Field(typeof(Skills), "m_player").SetValue(player.GetComponent<Skills>(), player);
      AccessTools.Field(typeof(Humanoid), "m_animEvent").SetValue(player, player.GetComponentInChildren<CharacterAnimEvent>(true));
      AccessTools.Field(typeof(Humanoid), "m_visEquipment").SetValue(player, player.GetComponent<VisEquipment>());
      AccessTools.Field(typeof(Humanoid), "m_inventory").SetValue(player, new Inventory("Ranged fixture", null, 8, 4));
      AccessTools.Field(typeof(ZSyncAnimation), "m_nview").SetValue(zanim, nview);
      AccessTools.Field(typeof(ZSyncAnimation), "m_animator").SetValue(zanim, anim);
      // Routes the SetTrigger RPC on the actor's ZNetView to ZSyncAnimation.RPC_SetTrigger, so
      // attack triggers reach the probe animator.
      nview.Register<string>("SetTrigger", AccessTools.MethodDelegate<Action<long, string>>(
        AccessTools.Method(typeof(ZSyncAnimation), "RPC_SetTrigger"), zanim, true));
      harmony.Patch(AccessTools.Method(typeof(Player), "TakeInput"),
        prefix: new HarmonyMethod(AccessTools.Method(typeof(MountedRangedNativeRegression), nameof(Input))));
      // Priority 820 orders this prefix against other prefixes on ApplyControlls.
      harmony.Patch(AccessTools.Method(typeof(Sadle), "ApplyControlls"),
        prefix: new HarmonyMethod(AccessTools.Method(typeof(MountedRangedNativeRegression), nameof(Movement))) { priority = 820 });
      MethodInfo playerAttack = AccessTools.Method(typeof(Player), "PlayerAttackInput");
      MethodInfo queue = AccessTools.Method(typeof(Player), "UpdateActionQueue");
      foreach (string mountedId in mounts ?? new[] { "Lox", "Asksvin" }) {
        Character mount = actor(mountedId);
        MonsterAI ai = mount.GetComponent<MonsterAI>();
        AccessTools.Field(typeof(BaseAI), "m_character").SetValue(ai, mount);
        AccessTools.Field(typeof(BaseAI), "m_nview").SetValue(ai, mount.GetComponent<ZNetView>());
        Sadle saddle = mount.GetComponent<Tameable>().m_saddle; inputSaddle = saddle;
        AccessTools.Field(typeof(Sadle), "m_monsterAI").SetValue(saddle, ai);
        AccessTools.Field(typeof(Sadle), "m_tambable").SetValue(saddle, mount.GetComponent<Tameable>());
        // Writes the player's user id as the mount's rider; the lease check near the end clears
        // and then restores this value.
        mount.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_user, player.GetZDOID().UserID);
        // These four fields make IsAttached and GetDoodadController report the saddle, as if the
        // player had mounted it.
        AccessTools.Field(typeof(Player), "m_doodadController").SetValue(player, saddle);
        AccessTools.Field(typeof(Player), "m_attached").SetValue(player, true);
        AccessTools.Field(typeof(Player), "m_attachPoint").SetValue(player, saddle.m_attachPoint);
        AccessTools.Field(typeof(Player), "m_attachAnimation").SetValue(player, saddle.m_attachAnimation);
        foreach (string weaponId in new[] { "BowFineWood", "CrossbowArbalest" }) {
          // The weapon is a stack of 1 and the ammo a stack of 4, so the ammo check can see 4 drop
          // to 3.
          ItemDrop.ItemData weapon = actualWeapon(weaponId, 1, ref checks);
          ItemDrop.ItemData ammo = actualWeapon(weaponId == "BowFineWood" ? "ArrowWood" : "BoltBone", 4, ref checks);
          // Each weapon run starts from an empty inventory, with the weapon in the left hand, the
          // right hand empty, no current attack or loaded weapon, and 300 stamina.
          player.GetInventory().RemoveAll(); player.GetInventory().AddItem(weapon); player.GetInventory().AddItem(ammo);
          AccessTools.Field(typeof(Humanoid), "m_rightItem").SetValue(player, null);
          AccessTools.Field(typeof(Humanoid), "m_leftItem").SetValue(player, weapon);
          AccessTools.Field(typeof(Humanoid), "m_ammoItem").SetValue(player, ammo);
          AccessTools.Field(typeof(Humanoid), "m_currentAttack").SetValue(player, null);
          AccessTools.Field(typeof(Player), "m_weaponLoaded").SetValue(player, null);
          AccessTools.Field(typeof(Player), "m_stamina").SetValue(player, 300f);
          AccessTools.Field(typeof(Humanoid), "m_attackDrawTime").SetValue(player, 0f);
          AccessTools.Method(typeof(Player), "ClearActionQueue").Invoke(player, Array.Empty<object>());
          // Rebind resets the probe's state between runs; the ground flag, the saddle's attach
          // bool and the weapon stance are then set by hand.
          anim.Rebind(); Step(0); anim.SetBool("onGround", true); anim.SetBool(saddle.m_attachAnimation, true);
          anim.SetInteger("statei", (int)weapon.m_shared.m_animationState); anim.SetFloat("statef", (int)weapon.m_shared.m_animationState);
          // 30 ticks of 0.05 s, 1.5 s in all, let the controller settle into its sitting state.
          for (int i = 0; i < 30; i++) Step(0.05f);
          Check(anim.GetCurrentAnimatorStateInfo(0).IsTag("sitting"), mountedId + " native mounted animation is a sitting state", ref checks);
          inputAllowed = true;
          Check(MountedRanged.Equipped(player) && !MountedRanged.BowAttachment(player)
            && player.IsAttached(), mountedId + "/" + weaponId + " authorizes weapon without releasing real attachment", ref checks);
          // CanMove is read before and after CanMoveForShot to show the scoped permission leaves
          // ordinary movement rules alone.
          Check(!player.CanMove() && MountedRanged.CanMoveForShot(player) && !player.CanMove(),
            mountedId + "/" + weaponId + " scoped attack permits sitting without changing ordinary CanMove", ref checks);
          // One SetControls call must reach ApplyControlls exactly once, seen as moves rising by
          // one.
          int moveBefore = moves;
          SetInput(true, true);
          Check(moves == moveBefore + 1 && MountedRanged.Attack(player) && MountedRanged.Hold(player)
            && player.GetDoodadController() == saddle,
            mountedId + "/" + weaponId + " native SetControls routes movement and weapon input without dismounting", ref checks);
          if (weaponId == "BowFineWood") {
            float spentStamina = player.GetStamina();
            playerAttack.Invoke(player, new object[] { 0.02f }); Step(0.02f);
            // One 0.02 s draw tick must raise draw progress, use stamina and set the bow_aim flag.
            Check(player.GetAttackDrawPercentage() > 0 && player.GetStamina() < spentStamina
              && anim.GetBool("bow_aim"), mountedId + " native bow draw progresses and consumes player stamina", ref checks);
            for (int i = 0; i < 15; i++) { playerAttack.Invoke(player, new object[] { 0.02f }); Step(0.02f); }
            Plugin.Info($"RANGED043 AIM {mountedId} clips={ClipNames(anim)}");
            // Block held with attack released is the cancel input; it must clear draw, bow_aim and
            // the current attack.
            SetInput(false, false, true);
            playerAttack.Invoke(player, new object[] { 0.02f }); Step(0.02f);
            Check(player.GetAttackDrawPercentage() == 0 && !anim.GetBool("bow_aim")
              && AccessTools.Field(typeof(Humanoid), "m_currentAttack").GetValue(player) == null,
              mountedId + " native right-click cancellation does not fire", ref checks);
            // A released frame before the new press lets the next press start a fresh draw; 10
            // ticks, 0.2 s, then release must start an attack.
            SetInput(false, false); playerAttack.Invoke(player, new object[] { 0.02f });
            SetInput(true, true);
            for (int i = 0; i < 10; i++) { playerAttack.Invoke(player, new object[] { 0.02f }); Step(0.02f); }
            SetInput(false, false); playerAttack.Invoke(player, new object[] { 0.02f });
            Check(AccessTools.Field(typeof(Humanoid), "m_currentAttack").GetValue(player) != null,
              mountedId + " native bow release starts an attack", ref checks);
          } else {
            // An unloaded crossbow must refuse to start an attack before the reload is queued.
            Check(!player.StartAttack(null, false), mountedId + " unloaded crossbow refuses to fire", ref checks);
            SetInput(false, false); playerAttack.Invoke(player, new object[] { 0.02f });
            Check(player.GetActionQueueCount() > 0, mountedId + " native crossbow queues reload", ref checks);
            // The reload runs through UpdateActionQueue in 0.05 s ticks, capped at 500 ticks (25
            // s) so a stuck queue cannot loop forever.
            for (int i = 0; i < 500 && player.GetActionQueueCount() > 0; i++) { queue.Invoke(player, new object[] { 0.05f }); Step(0.05f); }
            Check(player.IsWeaponLoaded() && nview.GetZDO().GetBool(ZDOVars.s_weaponLoaded, false),
              mountedId + " native reload completes and synchronizes loaded state", ref checks);
            // Wait until the reload's minor action and gesture have finished.
            for (int i = 0; i < 200 && (i < 12 || player.InMinorAction()); i++) Step(0.05f);
            Plugin.Info($"RANGED043 CROSSBOW {mountedId} ready={MountedRanged.Ready(player)} minor={player.InMinorAction()} move={MountedRanged.CanMoveForShot(player)} loaded={player.IsWeaponLoaded()} stamina={player.GetStamina()} clips={ClipNames(anim)}");
            SetInput(true, true);
            playerAttack.Invoke(player, new object[] { 0.02f });
            Check(AccessTools.Field(typeof(Humanoid), "m_currentAttack").GetValue(player) != null,
              mountedId + " native loaded crossbow starts an attack", ref checks);
          }
          Attack attack = (Attack)AccessTools.Field(typeof(Humanoid), "m_currentAttack").GetValue(player);
          // ammoArgs holds the single out argument of UseAmmo.
          int stack = ammo.m_stack; object[] ammoArgs = { null };
          // UseAmmo is called directly on the current attack; with a stack of 4 it must leave 3.
          Check((bool)AccessTools.Method(typeof(Attack), "UseAmmo").Invoke(attack, ammoArgs) && ammo.m_stack == stack - 1,
            mountedId + "/" + weaponId + " native ammunition handler consumes exactly one projectile", ref checks);
          HashSet<string> shot = new();
          // Gathers the distinct current clip names over 25 ticks of 0.02 s, 0.5 s in all.
          for (int i = 0; i < 25; i++) { Step(0.02f); foreach (string c in ClipNames(anim).Split(',')) shot.Add(c); }
          Plugin.Info($"RANGED043 SHOT {mountedId}/{weaponId} clips={string.Join(",", shot)}");
          string shotPrefix = weaponId == "BowFineWood" ? "Bow" : "Crossbow";
          // Passes when any collected clip name contains the weapon prefix together with Fire or
          // Recoil, all matched case-insensitively.
          Check(shot.Any(c => c.IndexOf(shotPrefix, StringComparison.OrdinalIgnoreCase) >= 0
            && (c.IndexOf("Fire", StringComparison.OrdinalIgnoreCase) >= 0 || c.IndexOf("Recoil", StringComparison.OrdinalIgnoreCase) >= 0)),
            mountedId + "/" + weaponId + " native shot animation plays with attachment bool retained", ref checks);
          Check(player.IsAttached() && anim.GetBool(saddle.m_attachAnimation)
            && player.GetDoodadController() == saddle,
            mountedId + "/" + weaponId + " shot keeps saddle and mounted animation flag", ref checks);
          // With inputAllowed false the TakeInput prefix returns false, so even a held attack must
          // not count as Attack or Hold.
          inputAllowed = false;
          SetInput(true, true);
          Check(!MountedRanged.Attack(player) && !MountedRanged.Hold(player),
            mountedId + "/" + weaponId + " blocked UI input cannot fire", ref checks);
          inputAllowed = true;
          // Clear the rider lease, then restore the exact current rider for
          // the remaining fixture assertions.
          ZDO mountZdo = mount.GetComponent<ZNetView>().GetZDO();
          // The current rider is saved so it can be written back after the lease check.
          long rider = mountZdo.GetLong(ZDOVars.s_user, 0);
          mountZdo.Set(ZDOVars.s_user, 0L);
          Check(!MountedRanged.Equipped(player), mountedId + " invalid rider lease is rejected", ref checks);
          mountZdo.Set(ZDOVars.s_user, rider);
          // Turning the setting off must disable mounted ranged even with a valid rider; it is
          // switched back on for the next run.
          Plugin.MountedRangedWeapons.Value = false;
          Check(!MountedRanged.Equipped(player), mountedId + " server setting disables mounted ranged", ref checks);
          Plugin.MountedRangedWeapons.Value = true;
        }
      }
    }
    finally { harmony.UnpatchSelf(); Player.m_localPlayer = originalLocalPlayer; Plugin.MountedRangedWeapons.Value = original; inputPlayer = null; inputSaddle = null; UnityEngine.Object.DestroyImmediate(go); }
    // Reports the pass count and what the fixture did not exercise.
    Plugin.Info($"RANGED043 PASS {checks} native inactive-player checks; input/transport caches supplied, controller evaluated with animation events disabled; ammunition handler invoked directly. No actual projectiles, loaded world or multiplayer validated.");
    return checks;
  }
  /// <summary>
  /// Throws on the first false value, so checks only counts assertions that passed before the
  /// failure.
  /// </summary>
  private static void Check(bool value, string label, ref int checks) { if (!value) throw new InvalidOperationException(label); checks++; }
  /// <summary>
  /// Writes a private field by name through AccessTools on the given declaring type.
  /// </summary>
  internal static void Set(object target, Type type, string field, object value)
    => AccessTools.Field(type, field).SetValue(target, value);
  /// <summary>
  /// Comma-joined, deduplicated names of the clips playing now on all layers of the animator.
  /// </summary>
  private static string ClipNames(Animator animator)
    => string.Join(",", Enumerable.Range(0, animator.layerCount)
      .SelectMany(i => animator.GetCurrentAnimatorClipInfo(i)).Select(c => c.clip.name).Distinct());
  /// <summary>
  /// Check(prefab) uses Unity's implicit bool, so a missing prefab fails with its id. The item data
  /// is cloned so setting stack, quality and drop prefab never touches the prefab's shared
  /// ItemData.
  /// </summary>
  private static ItemDrop.ItemData actualWeapon(string id, int amount, ref int checks) {
    GameObject prefab = PrefabManager.Instance.GetPrefab(id);
    Check(prefab, id + " native item present", ref checks);
    ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
    item.m_dropPrefab = prefab; item.m_stack = amount; item.m_quality = 1;
    return item;
  }
}
