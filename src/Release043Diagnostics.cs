/*
 * Runs an in-game self-test of mount registration, saddle repair, guard targeting, scroll-wheel
 * ownership and UI-scale staging, then puts back the global state it touched. Inspect first copies
 * static flags, the mount tables, the live character and player lists, panel fields and personal
 * presets. It then builds throwaway creatures under root with hand-made ZDOs and reflected private
 * fields, and runs Check after each step. The first failing Check throws, which skips every later
 * check and logs the error. Whether or not a check fails, the finally block removes the Harmony
 * patches, destroys the spawned objects and ZDOs, and restores the saved collections.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace RenteNo {
    internal static class Release043Diagnostics {
        /// <summary>
        /// The single BaseAI that Sense forces to sense its target. It is reassigned for each guard
        /// in the loop and cleared in finally.
        /// </summary>
        private static BaseAI selected;
        /// <summary>
        /// Harmony prefix. Returning true runs the original CanSenseTarget; returning false skips
        /// it and keeps __result. Only the selected AI is forced to sense, so every other AI keeps
        /// its native result.
        /// </summary>
        private static bool Sense(BaseAI __instance, ref bool __result) {
            if (__instance != selected) return true;
            __result = true;
            return false;
        }
        /// <summary>
        /// Prefix that always skips the original and reports 0.035, so the wheel checks can tell a
        /// passed-through value from input that the panel suppressed.
        /// </summary>
        private static bool Wheel(ref float __result) { __result = 0.035f; return false; }
        internal static void Inspect(Transform root) {
            int checks = 0;
            bool ready = Plugin.ConfigReady;
            bool ending = PlacementLifecycle.Ending;
            // The two mount tables are copied before they are cleared so that finally can rebuild
            // them entry by entry.
            Dictionary<string, MountRule> savedRules = new Dictionary<string, MountRule>(MountUpSetup.customMounts);
            List<string> savedLate = new List<string>(MountUpSetup.LateLoadMounts);
            List<GameObject> objects = new List<GameObject>();
            List<ZDO> records = new List<ZDO>();
            // The scene's private map from ZDO to view. Each fake actor is added here so that
            // lookups by ZDO find its view, and removed again in finally.
            Dictionary<ZDO, ZNetView> instances = (Dictionary<ZDO, ZNetView>)AccessTools.Field(typeof(ZNetScene), "m_instances").GetValue(ZNetScene.instance);
            // This is the live list, edited in place. Clearing it hides real creatures from
            // searches, and oldCharacters restores it.
            List<Character> characters = Character.GetAllCharacters();
            // Throws with the label as its message, so checks counts only the passes made before a
            // failure.
            void Check(bool ok, string label) { if (!ok) throw new InvalidOperationException(label); checks++; }
            // Instantiates the named prefab under root at the local origin. It gives the prefab a
            // new ZDO owned by this session, with 100 health, 100 max health and the tamed flag.
            // It then sets by reflection the view, character, AI, animator and Tameable links that
            // the checks read.
            Character Actor(string name, bool tamed) {
                GameObject value = UnityEngine.Object.Instantiate(Jotunn.Managers.PrefabManager.Instance.GetPrefab(name), root, false);
                value.name = name; objects.Add(value); value.transform.localPosition = Vector3.zero;
                Character character = value.GetComponent<Character>(); ZNetView view = value.GetComponent<ZNetView>(); MonsterAI ai = value.GetComponent<MonsterAI>();
                ZDO data = ZDOMan.instance.CreateNewZDO(value.transform.position, name.GetStableHashCode()); records.Add(data);
                data.SetOwner(ZDOMan.GetSessionID()); data.SetPrefab(name.GetStableHashCode()); data.Set(ZDOVars.s_health, 100f); data.Set(ZDOVars.s_maxHealth, 100f); data.Set(ZDOVars.s_tamed, tamed);
                // Each ZDO is newly created, so the key is unique and Add does not throw on a
                // duplicate.
                AccessTools.Field(typeof(ZNetView), "m_zdo").SetValue(view, data); instances.Add(data, view);
                AccessTools.Field(typeof(Character), "m_nview").SetValue(character, view); AccessTools.Field(typeof(Character), "m_tamed").SetValue(character, tamed);
                AccessTools.Field(typeof(Character), "m_baseAI").SetValue(character, ai); AccessTools.Field(typeof(Character), "m_collider").SetValue(character, value.GetComponent<CapsuleCollider>());
                if (ai) {
                    AccessTools.Field(typeof(BaseAI), "m_nview").SetValue(ai, view); AccessTools.Field(typeof(BaseAI), "m_character").SetValue(ai, character);
                    ZSyncAnimation animation = value.GetComponent<ZSyncAnimation>();
                    AccessTools.Field(typeof(BaseAI), "m_animator").SetValue(ai, animation); AccessTools.Field(typeof(ZSyncAnimation), "m_nview").SetValue(animation, view);
                    AccessTools.Field(typeof(ZSyncAnimation), "m_animator").SetValue(animation, value.GetComponentInChildren<Animator>(true));
                    // Starts the AI awake and unalerted with an empty alert effect list, so
                    // sensing starts from a known state.
                    AccessTools.Field(typeof(MonsterAI), "m_sleeping").SetValue(ai, false); AccessTools.Field(typeof(BaseAI), "m_alerted").SetValue(ai, false); ai.m_alertedEffects = new EffectList();
                }
                if (tamed) {
                    // A Tameable is added when the prefab has none, so tamed actors can always
                    // carry a saddle.
                    Tameable tameable = value.GetComponent<Tameable>(); if (!tameable) tameable = value.AddComponent<Tameable>();
                    AccessTools.Field(typeof(Tameable), "m_nview").SetValue(tameable, view); AccessTools.Field(typeof(Tameable), "m_character").SetValue(tameable, character); AccessTools.Field(typeof(Tameable), "m_monsterAI").SetValue(tameable, ai);
                }
                // Appending to the live list lets character searches find the actor.
                characters.Add(character); return character;
            }
            Character[] oldCharacters = characters.ToArray();
            MountPanel panel = UnityEngine.Object.FindAnyObjectByType<MountPanel>();
            FieldInfo ownsField = AccessTools.Field(typeof(MountPanel), "ownsInput");
            object oldOwnsInput = ownsField.GetValue(panel);
            PersonalPresets oldPersonal = PresetLibrary.Personal;
            // players is the live list returned by ZNet; the array snapshot is copied back in
            // finally.
            List<ZNet.PlayerInfo> players = ZNet.instance.GetPlayerList(); ZNet.PlayerInfo[] oldPlayers = players.ToArray();
            Harmony harmony = new Harmony("Ellavex.Audit043.Mounts");
            try {
                // Forces config-ready and not-ending for the run. It also empties the character
                // list so only test actors exist.
                Plugin.ConfigReady = true; PlacementLifecycle.Ending = false; characters.Clear();
                // Compares the stable hash of the RPC name with a fixed expected constant.
                Check("SetSaddle".GetStableHashCode() == 1327217801, "incident missing RPC hash is native SetSaddle");
                // With both tables empty, LimitMounts is expected to register exactly one entry,
                // Bjorn, in both tables.
                MountUpSetup.customMounts.Clear(); MountUpSetup.LateLoadMounts.Clear(); Policy.LimitMounts();
                Check(MountUpSetup.customMounts.Count == 1 && MountUpSetup.customMounts.ContainsKey("Bjorn") && MountUpSetup.LateLoadMounts.Contains("Bjorn"), "no YAML still registers only Bjorn mount definition");
                MountRule bjorn = MountUpSetup.customMounts["Bjorn"];
                Check(bjorn.mountPath == "Armature/Root/CoG/Hip/Spine_01/Spine_02" && bjorn.customSaddle == "Ellavex_BjornSaddle" && bjorn.saddleTier == 0 && bjorn.flyingStamina < 0f, "embedded Bjorn support uses observed native bone/nonflying saddle");
                // A second LimitMounts call must keep the same MountRule instance and its edited
                // saddlePos. The position is reset to posDefault afterwards.
                bjorn.saddlePos = new Vector3(.1f,.2f,.3f); Policy.LimitMounts(); Check(MountUpSetup.customMounts["Bjorn"] == bjorn && bjorn.saddlePos == new Vector3(.1f,.2f,.3f), "existing custom placement is retained"); bjorn.saddlePos = MountUpSetup.posDefault;
                Character creature = Actor("Bjorn", true); Tameable tameable = creature.GetComponent<Tameable>(); ZNetView controller = creature.GetComponent<ZNetView>();
                Check(!creature.GetComponent(Providers.Mountable), "missing dependency mount reproduced");
                // The saved saddle flag and style are written to the ZDO before the mountable
                // component exists, so its Awake has state to restore from.
                controller.GetZDO().Set(ZDOVars.s_haveSaddleHash, true); controller.GetZDO().Set("zf_saddle_style_v1", "caravane");
                Component source = creature.gameObject.AddComponent(Providers.Mountable);
                AccessTools.Method(Providers.Mountable, "Awake").Invoke(source, Array.Empty<object>());
                Check(tameable.m_saddle && tameable.m_saddle.m_attachPoint && tameable.m_saddle.gameObject.activeSelf, "dependency Awake restores saved equipped saddle");
                Check(SaddleStyles.Style(creature) == "caravane", "equipped style survives missing-definition repair");
                // The view's RPC table keyed by method hash, read to detect registration and
                // duplicate callbacks.
                IDictionary functions = (IDictionary)AccessTools.Field(typeof(ZNetView), "m_functions").GetValue(controller);
                Check(functions.Contains("SetSaddle".GetStableHashCode()), "native SetSaddle RPC registered after mount initialization");
                // Simulates a lost RPC registration and a hidden saddle. Repair must rebuild both
                // from the ZDO flags.
                controller.Unregister("SetSaddle"); tameable.m_saddle.gameObject.SetActive(false);
                Check(BjornMountSetup.Repair(tameable) && functions.Contains("SetSaddle".GetStableHashCode()) && tameable.m_saddle.gameObject.activeSelf, "late missing RPC and inactive equipped saddle repaired from original ZDO");
                int count = functions.Count;
                // Twenty further repairs must each succeed and leave the callback count unchanged.
                for (int i = 0; i < 20; i++) Check(BjornMountSetup.Repair(tameable) && functions.Count == count, "repair is idempotent without duplicate callbacks");
                // Writes false, then rebuilds the package from its bytes so that reading starts at
                // the beginning.
                ZPackage activations = new ZPackage(); activations.Write(false); activations = new ZPackage(activations.GetArray());
                // Delivers SetSaddle(false) as a routed call from this session to the creature's
                // ZDO. Check 81 expects the saddle to go inactive.
                controller.HandleRoutedRPC(new ZRoutedRpc.RoutedRPCData { m_senderPeerID = ZDOMan.GetSessionID(), m_targetZDO = controller.GetZDO().m_uid, m_methodHash = "SetSaddle".GetStableHashCode(), m_parameters = activations });
                Check(!tameable.m_saddle.gameObject.activeSelf, "native SetSaddle RPC now dispatches");
                // The ZDO still says saddled, so Repair reactivates the saddle that the RPC hid.
                Check(BjornMountSetup.Repair(tameable) && tameable.m_saddle.gameObject.activeSelf, "saved equipped state recovers a missed activation");
                AccessTools.Field(typeof(Sadle), "m_nview").SetValue(tameable.m_saddle, controller);
                AccessTools.Field(typeof(Sadle), "m_character").SetValue(tameable.m_saddle, creature);
                MountPlacement binding = MountPlacement.Bind(creature);
                Check(binding && binding.Ready(), "repaired native model and seat become configurable");
                // Starts from the native placement, enables it, scales by 0.8 and shifts the
                // position by 0.1 on x. Example: a reference scale of (1,1,1) gives a model scale
                // of (0.8,0.8,0.8), checked within 0.0001.
                PlacementPreset adjustment = binding.CaptureNative(); adjustment.Enabled = true; adjustment.Scale = Vector3.one * .8f; adjustment.Position += Vector3.right * .1f;
                MountPlacement.Previews[binding.GetInstanceID()] = adjustment; binding.Apply();
                Check(Vector3.Distance(binding.Model.localScale, binding.ReferenceScale * .8f) < .0001f, "repaired saddle applies scale preview");
                Check(Vector3.Distance(binding.Model.position, binding.Bone.position + binding.Visual.TransformVector(adjustment.Position)) < .0001f, "repaired saddle applies position preview");
                Check(binding.Model.GetComponentsInChildren<MeshFilter>(true).Length > 0, "equipped Caravane style creates renderable geometry");
                // Releases the placement binding before the guard tests.
                binding.Release();
                // From here on, CanSenseTarget(Character) goes through Sense.
                harmony.Patch(AccessTools.Method(typeof(BaseAI), "CanSenseTarget", new[] { typeof(Character) }), prefix: new HarmonyMethod(AccessTools.Method(typeof(Release043Diagnostics), "Sense")));
                Player owner = (Player)(object)Actor("Player", false), guest = (Player)(object)Actor("Player", false);
                Character neck = Actor("Neck", false); neck.transform.localPosition = Vector3.right * 3;
                // Replaces the connected-player list with exactly the two test players.
                players.Clear(); players.Add(new ZNet.PlayerInfo { m_name = owner.GetPlayerName(), m_characterID = owner.GetZDOID() }); players.Add(new ZNet.PlayerInfo { m_name = guest.GetPlayerName(), m_characterID = guest.GetZDOID() });
                MonsterAI neckAI = neck.GetComponent<MonsterAI>(); FieldInfo targetField = AccessTools.Field(typeof(MonsterAI), "m_targetCreature"); FieldInfo alertedField = AccessTools.Field(typeof(BaseAI), "m_alerted");
                // Runs the same scenario for the saddled Bjorn and for a newly spawned tamed Lox.
                foreach (Character guard in new[] { creature, Actor("Lox", true) }) {
                    MonsterAI guardAI = guard.GetComponent<MonsterAI>(); selected = guardAI; guardAI.SetFollowTarget(owner.gameObject);
                    BearDefense behavior = BearDefense.Bind(guard);
                    Check(behavior && BearDefense.Applies(guard), guard.name + " adult tame defender initializes");
                    // A Neck with no target and no alert must be ignored while the guard follows
                    // the owner.
                    targetField.SetValue(neckAI, null); alertedField.SetValue(neckAI, false);
                    Check(AccessTools.Method(typeof(BaseAI), "FindEnemy").Invoke(guardAI, Array.Empty<object>()) == null, guard.name + " Follow ignores harmless nearby Neck");
                    // Once the Neck targets the owner and is alerted, Find must return it.
                    targetField.SetValue(neckAI, owner); alertedField.SetValue(neckAI, true);
                    Check(behavior.Find() == neck, guard.name + " Follow protects targeted handler");
                    // A ghost-mode owner stops counting as someone to defend, even after Prepare.
                    behavior.Prepare(); owner.SetGhostMode(true); Check(behavior.Find() == null, guard.name + " stale target against ghost handler rejected"); owner.SetGhostMode(false);
                    // An attack on the guest does not count, because only the follow target is
                    // protected.
                    targetField.SetValue(neckAI, guest); Check(behavior.Find() == null, guard.name + " Follow protects commanded player only");
                    // With no follow target, the guard is in Stay. It finds the Neck at 3 units
                    // but not at 80.
                    guardAI.SetFollowTarget(null); targetField.SetValue(neckAI, null);
                    Check(behavior.Find() == neck, guard.name + " Stay guards nearby hostile in patrol area");
                    neck.transform.localPosition = Vector3.right * 80; Check(behavior.Find() == null, guard.name + " guard does not pursue outside area");
                    neck.transform.localPosition = Vector3.right * 3; guardAI.SetFollowTarget(owner.gameObject);
                    ZDO zdo = guard.GetComponent<ZNetView>().GetZDO();
                    // Notification from a sender one above the ZDO owner must be rejected. The
                    // same notification from the owner must permit defense and set the AI's
                    // target.
                    AccessTools.Method(typeof(BearDefense), "Receive").Invoke(behavior, new object[] { zdo.GetOwner() + 1L, guard.GetZDOID(), neck.GetZDOID() });
                    Check(!behavior.Allowed(neck, false, false), guard.name + " foreign damage notification rejected");
                    AccessTools.Method(typeof(BearDefense), "Receive").Invoke(behavior, new object[] { zdo.GetOwner(), guard.GetZDOID(), neck.GetZDOID() });
                    Check(behavior.Allowed(neck, false, false) && guardAI.GetTargetCreature() == neck, guard.name + " authorized self hit permits defense");
                    // Zeroing the stored guard deadline ends the retaliation window.
                    zdo.Set("zf_guard_until_v1", 0L); Check(!behavior.Allowed(neck, false, false), guard.name + " retaliation expires without ongoing threat");
                    // After Release, nothing is allowed, and binding again returns the same
                    // component.
                    behavior.Release(); Check(!behavior.Allowed(neck, false, false), guard.name + " teardown safely releases native callbacks"); Check(BearDefense.Bind(guard) == behavior, guard.name + " same valid component rebinds");
                }
                harmony.Patch(AccessTools.Method(typeof(ZInput), "GetMouseScrollWheel"), prefix: new HarmonyMethod(AccessTools.Method(typeof(Release043Diagnostics), "Wheel")));
                // The panel's ownsInput field decides the wheel value: true must read 0, false
                // must pass 0.035 through.
                ownsField.SetValue(panel, true); Check(ZInput.GetMouseScrollWheel() == 0, "F9 owns wheel; camera receives no zoom input");
                ownsField.SetValue(panel, false); Check(Math.Abs(ZInput.GetMouseScrollWheel() - .035f) < .0001f, "closing F9 restores normal wheel input");
                // A pending scale of 1.4 must not touch the stored preference of 1 until
                // ApplyUiScale commits it.
                PresetLibrary.Personal = new PersonalPresets { uiScale = 1, uiTheme = 3 }; AccessTools.Field(typeof(MountPanel), "pendingUiScale").SetValue(panel, 1.4f);
                Check(PresetLibrary.Personal.uiScale == 1, "pending drag leaves drawing scale fixed");
                AccessTools.Method(typeof(MountPanel), "ApplyUiScale").Invoke(panel, Array.Empty<object>());
                Check(PresetLibrary.Personal.uiScale == 1.4f, "release commits one pending scale preference");
                Plugin.Info($"ISOLATED 043 {checks} checks passed; missing YAML/RPC reproduction, real MountUp Awake and saved saddle activation, Follow/Stay for Bjorn/Lox, input ownership and staged UI preferences. Creature Awake/sensing/notification/input supplied; no world mounting, rendered UI drag or two-client validation.");
            } catch (Exception exception) { Plugin.Error("ISOLATED 043 FAILED " + exception); } finally {
                // Patches are removed first, so the cleanup below runs native methods.
                harmony.UnpatchSelf(); selected = null;
                ownsField.SetValue(panel, oldOwnsInput);
                PresetLibrary.Personal = oldPersonal;
                // Clears the pending scale and resets the displayed scale to the saved preference.
                AccessTools.Field(typeof(MountPanel), "pendingUiScale").SetValue(panel, null);
                AccessTools.Field(typeof(MountPanel), "displayedUiScale").SetValue(panel, oldPersonal.uiScale);
                BearDefense.End();
                // Objects already destroyed are skipped.
                foreach (GameObject value in objects) if (value) UnityEngine.Object.DestroyImmediate(value);
                // Each ZDO is removed from the scene map before it is destroyed.
                foreach (ZDO key in records) { instances.Remove(key); ZDOMan.instance.DestroyZDO(key); }
                // The remaining lines restore the characters, mount tables, players and flags from
                // the snapshots taken at the start.
                characters.Clear(); characters.AddRange(oldCharacters);
                MountUpSetup.customMounts.Clear(); foreach (KeyValuePair<string, MountRule> entry in savedRules) MountUpSetup.customMounts.Add(entry.Key, entry.Value);
                players.Clear(); players.AddRange(oldPlayers);
                MountUpSetup.LateLoadMounts.Clear(); MountUpSetup.LateLoadMounts.AddRange(savedLate);
                Plugin.ConfigReady = ready; PlacementLifecycle.Ending = ending;
            }
        }
    }
}
