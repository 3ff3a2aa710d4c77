/*
 * Runs an isolated check of mounted riding controls on a Lox prefab copy that is wired by hand.
 * Inspect first saves the plugin flags, the registry's private world and records fields and its
 * snapshot. It then forces the flags on, adds Harmony prefixes that answer only for the fixture
 * animal or saddle, registers Lox alone, and ties the prefab copy to a fresh owned tame ZDO.
 * MountRiding and MountCharge are then driven through their private handlers, and the first failed
 * check throws and is logged. The finally block undoes the patches, the objects, the ZDO, the
 * static fixture fields and every saved value. Inspect and the prefixes share those static fields,
 * so two runs must not overlap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
namespace RenteNo
{
    internal static class Release049Diagnostics
    {
        /// <summary>
        /// Looks up the named method on the target's runtime type and calls it by reflection;
        /// Inspect uses it to reach handlers such as ReceiveAction, Update and MountCharge.Receive.
        /// </summary>
        internal static void Invoke(object target, string method, params object[] args)
        { AccessTools.Method(target.GetType(), method).Invoke(target, args); }
        /// <summary>
        /// Calls MountRiding's private Receive with the sender and axes, a fixed point of (0,0,1),
        /// the run flag and a trailing 0f.
        /// </summary>
        internal static void Receive(MountRiding riding, long sender, Vector3 axes, bool run = false)
        { AccessTools.Method(typeof(MountRiding), "Receive").Invoke(riding, new object[] { sender, axes, Vector3.forward, run, 0f }); }
        /// <summary>
        /// State shared with the prefixes: selected and shell pick out the fixture animal and
        /// saddle so every other character keeps native behaviour, live and occupied are answers
        /// the checks switch, and attacks counts intercepted StartAttack calls; finally puts back
        /// these defaults.
        /// </summary>
        private static bool occupied = true; private static bool live = true; private static Humanoid selected; private static Sadle shell; private static int attacks;
        /// <summary>
        /// Returning true lets the original RidingLive run for any other character. For the
        /// fixture, the toggle is combined with the real ending, capability, ownership and death
        /// tests, and false skips the original. With live = false, Bind is refused.
        /// </summary>
        private static bool Live(Character c, ref bool __result) { if (c != selected) return true; __result = live && !PlacementLifecycle.Ending && MountCapabilities.RidingSupported(c) && CreatureState.Owner(c, out _) && !c.IsDead(); return false; }
        /// <summary>
        /// Reports the occupied toggle for the fixture saddle only, skipping the native occupancy
        /// test.
        /// </summary>
        private static bool Occupied(Sadle saddle, ref bool __result) { if (saddle != shell) return true; __result = occupied; return false; }
        /// <summary>
        /// Stores the item straight into m_rightItem and reports success, so native EquipItem never
        /// runs on the rig.
        /// </summary>
        private static bool Equip(Humanoid __instance, ItemDrop.ItemData item, ref bool __result) { if (__instance != selected) return true; AccessTools.Field(typeof(Humanoid), "m_rightItem").SetValue(__instance, item); __result = true; return false; }
        /// <summary>
        /// Counts the call and reports success without running native StartAttack, so the checks
        /// read attack starts from this counter.
        /// </summary>
        private static bool Attack(Humanoid __instance, ref bool __result) { if (__instance != selected) return true; attacks++; __result = true; return false; }

        /// <summary>
        /// Common mounted controls on an inactive Lox rig: liveness gates the binding, only the
        /// saddle user's axes drive the native motor, each action sequence starts one attack, the
        /// charge lease follows saddle occupancy, and losing liveness releases the controls. The
        /// saddle is a bare FixtureSadle049 on an active object, wired to the rig by hand, so the
        /// controller sees an enabled saddle while the rig itself never runs Awake.
        /// </summary>
        internal static void Inspect(Transform parent)
        {
            // Each passing check adds one to checks for the final log; a failing one throws, which
            // skips every later check and jumps to the catch and finally blocks.
            int checks = 0;
            void Check(bool ok, string reason) { if (!ok) throw new InvalidOperationException(reason); checks++; }
            // Saved before the try block overrides them, and written back at the end of finally.
            bool config = Plugin.ConfigReady, ending = PlacementLifecycle.Ending, common = Plugin.CommonControls.Value, charging = Plugin.ChargeEnabled.Value;
            // The registry's private static fields are read by reflection so that finally can undo
            // what Accept changes.
            var world = AccessTools.Field(typeof(MountRegistry), "world"); object priorWorld = world.GetValue(null);
            var records = AccessTools.Field(typeof(MountRegistry), "records"); object priorRecords = records.GetValue(null);
            MountRegistrySnapshot priorSnapshot = MountRegistry.Snapshot;
            // The scene's ZDO-to-view map; the fixture ZDO is added so lookups by ZDO find the
            // rig's view, and finally removes it.
            var instances = (Dictionary<ZDO, ZNetView>)AccessTools.Field(typeof(ZNetScene), "m_instances").GetValue(ZNetScene.instance);
            // Declared outside try so finally can clean up whatever was made before a failure; the
            // null and Unity truth checks there cover early throws.
            var objects = new List<GameObject>(); ZDO zdo = null; MountRiding riding = null; MountCharge charge = null;
            // UnpatchSelf in finally removes only patches made under this id.
            var harmony = new Harmony("Ellavex.Release049.Fixture");
            try
            {
                // Readiness, not-ending, common controls and charging are all forced on, so the
                // controllers' config gates pass.
                Plugin.ConfigReady = true; PlacementLifecycle.Ending = false; Plugin.CommonControls.Value = true; Plugin.ChargeEnabled.Value = true;
                // Each prefix returns true for foreign instances, so only the fixture animal and
                // saddle see the faked answers.
                harmony.Patch(AccessTools.Method(typeof(PlacementLifecycle), nameof(PlacementLifecycle.RidingLive)), prefix: new HarmonyMethod(typeof(Release049Diagnostics), nameof(Live)));
                harmony.Patch(AccessTools.Method(typeof(MountInteractions), nameof(MountInteractions.Occupied)), prefix: new HarmonyMethod(typeof(Release049Diagnostics), nameof(Occupied)));
                harmony.Patch(AccessTools.Method(typeof(Humanoid), "EquipItem"), prefix: new HarmonyMethod(typeof(Release049Diagnostics), nameof(Equip)));
                harmony.Patch(AccessTools.Method(typeof(Humanoid), "StartAttack"), prefix: new HarmonyMethod(typeof(Release049Diagnostics), nameof(Attack)));
                // Only Lox is registered for riding, in a scope bound to the running fixture world.
                MountRegistrySnapshot registry = new MountRegistrySnapshot { scope = "00000000000000000000000000000490:" + ZNet.instance.GetWorldUID(), revision = 1 };
                // A single species record with riding, saddles, storage and controls all enabled.
                registry.species.Add(new MountSpeciesRecord { prefab = "Lox", name = "Lox", riding = true, saddles = true, storage = true, controls = true });
                // The registry's world is set to the running ZNet before Accept, matching the
                // world UID inside the scope.
                world.SetValue(null, ZNet.instance);
                AccessTools.Method(typeof(MountRegistry), "Accept").Invoke(null, new object[] { registry });
                // The rig is never awakened, so lines below fill in by hand the view, ZDO and
                // Character fields it reads.
                GameObject go = UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab("Lox"), parent, false); go.name = "Lox"; objects.Add(go);
                Humanoid animal = go.GetComponent<Humanoid>(); ZNetView view = go.GetComponent<ZNetView>();
                zdo = ZDOMan.instance.CreateNewZDO(go.transform.position, "Lox".GetStableHashCode());
                // The ZDO is owned by this session and carries the Lox prefab hash, 100 health and
                // the tamed flag.
                zdo.SetOwner(ZDOMan.GetSessionID()); zdo.SetPrefab("Lox".GetStableHashCode()); zdo.Set(ZDOVars.s_health, 100f); zdo.Set(ZDOVars.s_tamed, true);
                // Links the view to the ZDO and registers the pair in the scene map.
                AccessTools.Field(typeof(ZNetView), "m_zdo").SetValue(view, zdo); instances[zdo] = view;
                AccessTools.Field(typeof(Character), "m_nview").SetValue(animal, view); AccessTools.Field(typeof(Character), "m_tamed").SetValue(animal, true);
                AccessTools.Field(typeof(Character), "m_body").SetValue(animal, go.GetComponent<Rigidbody>()); AccessTools.Field(typeof(Character), "m_baseAI").SetValue(animal, go.GetComponent<MonsterAI>());
                AccessTools.Field(typeof(Character), "m_animator").SetValue(animal, go.GetComponentInChildren<Animator>(true));
                // A separate active object holds the saddle, so the controller sees an enabled
                // saddle apart from the rig.
                GameObject active = new GameObject("ZF_049_active_saddle"); objects.Add(active);
                shell = active.AddComponent<FixtureSadle049>();
                // The saddle shares the rig's view and animal, and m_haveValidUser is set
                // directly.
                AccessTools.Field(typeof(Sadle), "m_nview").SetValue(shell, view); AccessTools.Field(typeof(Sadle), "m_character").SetValue(shell, animal);
                AccessTools.Field(typeof(Sadle), "m_haveValidUser").SetValue(shell, true);
                // Code that reaches the saddle through Tameable finds the fixture saddle.
                go.GetComponent<Tameable>().m_saddle = shell;
                // The ZDO's user is 4049, so input from sender 4049 counts as the saddle user's
                // and 4050 (rider + 1) as another player's.
                const long rider = 4049; zdo.Set(ZDOVars.s_user, rider);
                // Setting selected turns on the prefixes; the first check runs with liveness and
                // occupancy both false.
                selected = animal; live = false; occupied = false;
                Check(!MountRiding.Bind(animal), "A mount that is not live gets no riding controller");
                live = true;
                riding = MountRiding.Bind(animal);
                Check(riding, "A live owned tame binds the common riding controller");
                // Receive aims at world point (0,0,1); the rig sits at the fixture origin, so that
                // point also gives the heading.
                Receive(riding, rider, Vector3.forward); riding.Ride(shell, .05f);
                // A squared length above 0.5 requires a nearly unit move direction, and the state
                // string must start with axes=.
                Check(animal.GetMoveDir().sqrMagnitude > .5f && riding.LastState.StartsWith("axes="), "The saddle user's forward axis drives the native motor");
                Receive(riding, rider, Vector3.zero); riding.Ride(shell, .05f);
                Check(animal.GetMoveDir().sqrMagnitude < 1e-6f, "Released axes stop the mount");
                // Clear runs before the other player's input, so the stranger case starts from a
                // cleared controller.
                riding.Clear();
                Receive(riding, rider + 1, Vector3.forward); riding.Ride(shell, .05f);
                Check(animal.GetMoveDir().sqrMagnitude < 1e-6f && riding.LastState.StartsWith("stopped"), "Another player's axes cannot move the mount");
                // The rig never ran Awake, so it gets an inventory holding its default items.
                Inventory inventory = new Inventory("ZF_049", null, 8, 4);
                // Null default-item lists count as empty; null prefabs and prefabs without
                // ItemDrop are skipped, and each item is cloned into the inventory's list.
                inventory.GetAllItems().AddRange((animal.m_defaultItems ?? Array.Empty<GameObject>()).Where(p => p && p.GetComponent<ItemDrop>()).Select(p => p.GetComponent<ItemDrop>().m_itemData.Clone()));
                AccessTools.Field(typeof(Humanoid), "m_inventory").SetValue(animal, inventory);
                Check(MountedAim.Attacks(animal).Count > 0, "Default items expose a mounted attack");
                // Aim point 5 units ahead of the rig.
                Vector3 aim = animal.transform.position + Vector3.forward * 5f;
                attacks = 0;
                // Arguments are the sender, action 1, the aim point and a sequence number. Traced:
                // sequence 1 gives 1 attack, replaying 1 gives none, the stranger's 2 gives none,
                // and the rider's 2 gives a second.
                Invoke(riding, "ReceiveAction", rider, 1, aim, 1);
                Check(attacks == 1, "One attack action starts exactly one native attack");
                Invoke(riding, "ReceiveAction", rider, 1, aim, 1);
                Check(attacks == 1, "A replayed action sequence is ignored");
                Invoke(riding, "ReceiveAction", rider + 1, 1, aim, 2);
                Check(attacks == 1, "Another player cannot trigger attacks");
                Invoke(riding, "ReceiveAction", rider, 1, aim, 2);
                Check(attacks == 2, "The next sequence attacks again");
                // A keep-alive ping renews the charge lease only while the saddle is occupied.
                charge = MountCharge.Bind(shell);
                Check(charge, "The charge controller binds to the fixture saddle");
                // The checks treat -10 as the lease value that no renewal has touched.
                var lease = AccessTools.Field(typeof(MountCharge), "lease");
                Invoke(charge, "Receive", rider, 0);
                Check((float)lease.GetValue(charge) == -10f, "An unoccupied saddle renews no charge lease");
                occupied = true;
                Invoke(charge, "Receive", rider, 0);
                Check((float)lease.GetValue(charge) != -10f, "An occupied saddle renews the charge lease");
                // Losing liveness releases the controller and its control RPCs on the next update.
                live = false;
                // Update is called directly instead of waiting for a frame, so the release happens
                // within this run.
                Invoke(riding, "Update");
                // The view's RPC table, keyed by the stable hash of each RPC name.
                var functions = (System.Collections.IDictionary)AccessTools.Field(typeof(ZNetView), "m_functions").GetValue(view);
                Check(!functions.Contains("Ellavex_MountControls_v6".GetStableHashCode()) && !functions.Contains("Ellavex_MountActions_v2".GetStableHashCode()), "A mount that stops being live releases its controls");
                Plugin.Info($"ISOLATED 049 {checks} mounted-control checks passed: liveness gate, rider-only axes, action sequences, occupied charge lease and release. Inactive Lox rig with a hand-wired saddle; no physics, animation, world or two-client claim.");
            }
            catch (Exception e) { Plugin.Error("ISOLATED 049 FAILED " + e); }
            finally
            {
                // Patches come off first, so the later release and destroy calls run against
                // native behaviour.
                harmony.UnpatchSelf();
                if (charge) charge.Release();
                if (riding) riding.Release();
                // Brings the shared statics back to their defaults.
                selected = null; shell = null; live = true; occupied = true; attacks = 0;
                // DestroyImmediate removes the rig and saddle before Inspect returns.
                foreach (GameObject o in objects) if (o) UnityEngine.Object.DestroyImmediate(o);
                // The ZDO leaves the scene map before it is destroyed.
                if (zdo != null) { instances.Remove(zdo); ZDOMan.instance.DestroyZDO(zdo); }
                world.SetValue(null, priorWorld); records.SetValue(null, priorRecords); MountRegistry.Snapshot = priorSnapshot;
                Plugin.ConfigReady = config; PlacementLifecycle.Ending = ending; Plugin.CommonControls.Value = common; Plugin.ChargeEnabled.Value = charging;
            }
        }
    }
}
