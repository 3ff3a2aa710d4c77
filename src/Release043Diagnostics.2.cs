/*
 * Runs an isolated diagnostic of the mount and tamed-defender code inside a live game session,
 * logging one success line with a pass count or one failure line. It spawns prefab clones under a
 * caller-supplied root and gives each a session-owned ZDO. Their private fields are filled in by
 * reflection, and two Harmony prefixes pin creature sensing and mouse-wheel input. Every step goes
 * through a local Check that throws at the first failed condition. The finally block then undoes
 * everything: it unpatches, destroys the clones, removes their ZDOs and restores the snapshotted
 * registries, player list, preferences and flags.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using MountUp;
using UnityEngine;

namespace RenteNo;

internal static class Release043Diagnostics
{
    /// <summary>
    /// The AI whose CanSenseTarget calls the Sense prefix answers with true; any other instance
    /// runs the native method. It is set per tamed animal in the defense loop and cleared in
    /// finally.
    /// </summary>
    private static BaseAI? selected;

    /// <summary>
    /// Harmony prefix where returning false skips the native method. For a non-selected instance
    /// the left operand is true and the original runs. For the selected one, __result is assigned
    /// true, and (true) == false evaluates to false, so the native check is skipped and the target
    /// counts as sensed.
    /// </summary>
    private static bool Sense(BaseAI __instance, ref bool __result) => __instance != selected || (__result = true) == false;
    /// <summary>
    /// Prefix that skips the native wheel read and reports a fixed 0.035. A passthrough therefore
    /// reads as that value, while suppression by the panel reads as 0.
    /// </summary>
    private static bool Wheel(ref float __result) { __result = .035f; return false; }

    internal static void Inspect(Transform root)
    {
        // Flags, registries and lists are snapshotted here so the finally block can put them back
        // whether the checks pass or throw.
        int checks = 0; bool ready = Plugin.ConfigReady; bool ending = PlacementLifecycle.Ending;
        var originalMounts = new Dictionary<string, Mount>(Setup.customMounts);
        var originalLateLoad = new List<string>(Setup.LateLoadMounts);
        var objects = new List<GameObject>(); var records = new List<ZDO>();
        // The scene's private ZDO-to-view map; each fake ZDO is added so lookups by ZDO resolve to
        // the clone's view, and removed again in finally.
        var instances = (Dictionary<ZDO, ZNetView>)AccessTools.Field(typeof(ZNetScene), "m_instances").GetValue(ZNetScene.instance);
        // The live global character list; original keeps a copy because the list is cleared and
        // filled with test actors.
        var characters = Character.GetAllCharacters(); Character[] original = characters.ToArray();
        // Throwing stops the run at the first failed label, so the success log is written only
        // when every check passed; checks counts the passes.
        void Check(bool passed, string label) { if (!passed) throw new InvalidOperationException(label); checks++; }
        // Builds a test creature: a prefab clone at the root's local origin, plus a new ZDO owned
        // by this session with health and max health of 100 and the tamed flag. The view,
        // character, AI, animation and optional Tameable are linked by hand through their private
        // fields.
        Character Actor(string name, bool tamed)
        {
            GameObject clone = UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab(name), root, false);
            clone.name = name; objects.Add(clone); clone.transform.localPosition = Vector3.zero;
            Character character = clone.GetComponent<Character>(); ZNetView nview = clone.GetComponent<ZNetView>(); MonsterAI? ai = clone.GetComponent<MonsterAI>();
            // The prefab id is the stable hash of the prefab name, the same value written by
            // SetPrefab on the next line.
            ZDO zdo = ZDOMan.instance.CreateNewZDO(clone.transform.position, name.GetStableHashCode());
            records.Add(zdo); zdo.SetOwner(ZDOMan.GetSessionID()); zdo.SetPrefab(name.GetStableHashCode()); zdo.Set(ZDOVars.s_health, 100f); zdo.Set(ZDOVars.s_maxHealth, 100f); zdo.Set(ZDOVars.s_tamed, tamed);
            AccessTools.Field(typeof(ZNetView), "m_zdo").SetValue(nview, zdo); instances.Add(zdo, nview);
            AccessTools.Field(typeof(Character), "m_nview").SetValue(character, nview); AccessTools.Field(typeof(Character), "m_tamed").SetValue(character, tamed); AccessTools.Field(typeof(Character), "m_baseAI").SetValue(character, ai); AccessTools.Field(typeof(Character), "m_collider").SetValue(character, clone.GetComponent<CapsuleCollider>());
            // Prefabs without a MonsterAI skip all AI wiring, so ai is only dereferenced inside
            // this branch.
            if (ai) { AccessTools.Field(typeof(BaseAI), "m_nview").SetValue(ai, nview); AccessTools.Field(typeof(BaseAI), "m_character").SetValue(ai, character);
                ZSyncAnimation? animation = clone.GetComponent<ZSyncAnimation>(); AccessTools.Field(typeof(BaseAI), "m_animator").SetValue(ai, animation); AccessTools.Field(typeof(ZSyncAnimation), "m_nview").SetValue(animation, nview); AccessTools.Field(typeof(ZSyncAnimation), "m_animator").SetValue(animation, clone.GetComponentInChildren<Animator>(true));
                // The AI starts awake and unalerted, with an empty alert effect list.
                AccessTools.Field(typeof(MonsterAI), "m_sleeping").SetValue(ai, false); AccessTools.Field(typeof(BaseAI), "m_alerted").SetValue(ai, false); ai!.m_alertedEffects = new EffectList(); }
            // A Tameable is reused if the prefab has one, otherwise added, and is linked to the
            // same view, character and AI.
            if (tamed) { Tameable tameable = clone.GetComponent<Tameable>(); if (!tameable) tameable = clone.AddComponent<Tameable>(); AccessTools.Field(typeof(Tameable), "m_nview").SetValue(tameable, nview); AccessTools.Field(typeof(Tameable), "m_character").SetValue(tameable, character); AccessTools.Field(typeof(Tameable), "m_monsterAI").SetValue(tameable, ai); }
            characters.Add(character); return character;
        }
        // The panel's input ownership is read now so the wheel checks can flip it and finally can
        // restore it.
        var panel = UnityEngine.Object.FindAnyObjectByType<MountPanel>(); var ownsField = AccessTools.Field(typeof(MountPanel), "ownsInput"); object? originalOwnership = ownsField.GetValue(panel);
        PersonalPresets originalPreferences = PresetLibrary.Personal;
        var players = ZNet.instance.GetPlayerList(); ZNet.PlayerInfo[] originalPlayers = players.ToArray();
        // UnpatchSelf in finally removes only the patches made through this instance id.
        var harmony = new Harmony("Ellavex.Audit043.Mounts");
        try
        {
            // Cleared so the character list holds only the actors spawned below.
            Plugin.ConfigReady = true; PlacementLifecycle.Ending = false; characters.Clear();
            // Pins the stable hash of "SetSaddle" to a fixed number, the key later looked up in
            // the view's function table.
            Check("SetSaddle".GetStableHashCode() == 1327217801, "incident missing RPC hash is native SetSaddle");
            // With both mount registries empty, LimitMounts must end with exactly one definition,
            // Bjorn, also queued for late load.
            Setup.customMounts.Clear(); Setup.LateLoadMounts.Clear(); Policy.LimitMounts();
            Check(Setup.customMounts.Count == 1 && Setup.customMounts.ContainsKey("Bjorn") && Setup.LateLoadMounts.Contains("Bjorn"), "no YAML still registers only Bjorn mount definition");
            Mount definition = Setup.customMounts["Bjorn"];
            Check(definition.mountPath == "Armature/Root/CoG/Hip/Spine_01/Spine_02" && definition.customSaddle == "Ellavex_BjornSaddle" && definition.saddleTier == 0 && definition.flyingStamina < 0f, "embedded Bjorn support uses observed native bone/nonflying saddle");
            // A second LimitMounts run must keep the same definition object and its changed saddle
            // position; the position is reset right after.
            definition.saddlePos = new Vector3(.1f, .2f, .3f); Policy.LimitMounts(); Check((object)Setup.customMounts["Bjorn"] == definition && definition.saddlePos == new Vector3(.1f, .2f, .3f), "existing custom placement is retained");
            definition.saddlePos = Setup.posDefault;

            Character bjorn = Actor("Bjorn", true); Tameable tameable = bjorn.GetComponent<Tameable>(); ZNetView bjornView = bjorn.GetComponent<ZNetView>();
            Check(!bjorn.GetComponent<Mountable>(), "missing dependency mount reproduced");
            // Saved state is written before the component runs so Awake finds an equipped saddle
            // with a style.
            bjornView.GetZDO().Set(ZDOVars.s_haveSaddleHash, true); bjornView.GetZDO().Set("zf_saddle_style_v1", "caravane");
            // Awake is invoked directly through reflection after the component is added.
            Mountable mountable = bjorn.gameObject.AddComponent<Mountable>(); AccessTools.Method(typeof(Mountable), "Awake").Invoke(mountable, Array.Empty<object>());
            Check(tameable.m_saddle && mountable.mountPoint && mountable.getSaddle() && tameable.m_saddle!.gameObject.activeSelf, "dependency Awake restores saved equipped saddle");
            Check(SaddleStyles.Style(bjorn) == "caravane", "equipped style survives missing-definition repair");
            // The view's registered RPC callbacks, keyed by method hash.
            var functions = (IDictionary)AccessTools.Field(typeof(ZNetView), "m_functions").GetValue(bjornView);
            int setSaddleHash = "SetSaddle".GetStableHashCode();
            Check(functions.Contains(setSaddleHash), "native SetSaddle RPC registered after mount initialization");
            // Simulates a lost RPC registration and a hidden saddle; Repair must restore both from
            // the ZDO.
            bjornView.Unregister("SetSaddle"); tameable.m_saddle!.gameObject.SetActive(false);
            Check(BjornMountSetup.Repair(tameable) && functions.Contains(setSaddleHash) && tameable.m_saddle!.gameObject.activeSelf, "late missing RPC and inactive equipped saddle repaired from original ZDO");
            int registeredFunctions = functions.Count;
            // Twenty more Repair calls must leave the callback count unchanged.
            for (int i = 0; i < 20; i++) Check(BjornMountSetup.Repair(tameable) && functions.Count == registeredFunctions, "repair is idempotent without duplicate callbacks");
            var parameters = new ZPackage(); parameters.Write(false);
            // Rebuilding the package from its bytes gives one whose reads start at the beginning,
            // where the single false bool sits.
            parameters = new ZPackage(parameters.GetArray());
            // Routes SetSaddle with false from this session to Bjorn's ZDO, so the saddle must
            // deactivate through the native callback.
            bjornView.HandleRoutedRPC(new ZRoutedRpc.RoutedRPCData { m_senderPeerID = ZDOMan.GetSessionID(), m_targetZDO = bjornView.GetZDO().m_uid, m_methodHash = setSaddleHash, m_parameters = parameters });
            Check(!tameable.m_saddle!.gameObject.activeSelf, "native SetSaddle RPC now dispatches");
            Check(BjornMountSetup.Repair(tameable) && tameable.m_saddle!.gameObject.activeSelf, "saved equipped state recovers a missed activation");
            // The saddle's private view and character are pointed at Bjorn before placement binds
            // to it.
            AccessTools.Field(typeof(Sadle), "m_nview").SetValue(tameable.m_saddle, bjornView); AccessTools.Field(typeof(Sadle), "m_character").SetValue(tameable.m_saddle, bjorn);
            MountPlacement placement = MountPlacement.Bind(bjorn); Check(placement && placement.Ready(), "repaired native model and seat become configurable");
            // A preview from the native placement, enabled, scaled to 0.8 and shifted 0.1 along
            // local x.
            var preview = placement.CaptureNative(); preview.Enabled = true; preview.Scale = Vector3.one * .8f; preview.Position += Vector3.right * .1f;
            // Previews are keyed by the placement's instance ID, and Apply reads them from there.
            MountPlacement.Previews[placement.GetInstanceID()] = preview; placement.Apply();
            // For a reference scale of (1,1,1), the model must end at (0.8,0.8,0.8) within 0.0001.
            Check(Vector3.Distance(placement.Model!.localScale, placement.ReferenceScale * .8f) < .0001f, "repaired saddle applies scale preview");
            // The expected world position is the bone position plus the preview offset converted
            // through the visual's transform.
            Check(Vector3.Distance(placement.Model.position, placement.Bone!.position + placement.Visual!.TransformVector(preview.Position)) < .0001f, "repaired saddle applies position preview");
            Check(placement.Model.GetComponentsInChildren<MeshFilter>(true).Length > 0, "equipped Caravane style creates renderable geometry");
            placement.Release();

            harmony.Patch(AccessTools.Method(typeof(BaseAI), "CanSenseTarget", new[] { typeof(Character) }), prefix: new HarmonyMethod(AccessTools.Method(typeof(Release043Diagnostics), nameof(Sense))));
            // A handler, a second player and a Neck placed 3 units along x from the root.
            Player owner = (Player)Actor("Player", false), alternate = (Player)Actor("Player", false); Character neck = Actor("Neck", false); neck.transform.localPosition = Vector3.right * 3f;
            // The player list is replaced by the two test players so ownership checks resolve to
            // them.
            players.Clear(); players.Add(new ZNet.PlayerInfo { m_name = owner.GetPlayerName(), m_characterID = owner.GetZDOID() }); players.Add(new ZNet.PlayerInfo { m_name = alternate.GetPlayerName(), m_characterID = alternate.GetZDOID() });
            MonsterAI neckAI = neck.GetComponent<MonsterAI>();
            FieldInfo target = AccessTools.Field(typeof(MonsterAI), "m_targetCreature"), alerted = AccessTools.Field(typeof(BaseAI), "m_alerted");
            // The same follow, stay and notification sequence runs for Bjorn and then for a
            // freshly spawned tamed Lox.
            foreach (Character tamedAnimal in new[] { bjorn, Actor("Lox", true) })
            {
                // Only this animal's sensing is forced, and it starts in Follow on the handler.
                MonsterAI ai = tamedAnimal.GetComponent<MonsterAI>(); selected = ai; ai.SetFollowTarget(owner.gameObject);
                BearDefense? defense = BearDefense.Bind(tamedAnimal); Check(defense && BearDefense.Applies(tamedAnimal), tamedAnimal.name + " adult tame defender initializes");
                // With no target and not alerted, the Neck must not be picked up as an enemy by
                // the native search.
                target.SetValue(neckAI, null); alerted.SetValue(neckAI, false); Check(AccessTools.Method(typeof(BaseAI), "FindEnemy").Invoke(ai, Array.Empty<object>()) == null, tamedAnimal.name + " Follow ignores harmless nearby Neck");
                target.SetValue(neckAI, owner); alerted.SetValue(neckAI, true);
                Check(defense!.Find() == neck, tamedAnimal.name + " Follow protects targeted handler");
                // Prepare runs first; a ghosted handler must not keep the Neck as a valid threat.
                defense.Prepare(); owner.SetGhostMode(true); Check(defense.Find() == null, tamedAnimal.name + " stale target against ghost handler rejected"); owner.SetGhostMode(false);
                target.SetValue(neckAI, alternate); Check(defense.Find() == null, tamedAnimal.name + " Follow protects commanded player only");
                // Clearing the follow target puts the animal in Stay, where a Neck 3 units away
                // must be guarded against.
                target.SetValue(neckAI, null); ai.SetFollowTarget(null);
                Check(defense.Find() == neck, tamedAnimal.name + " Stay guards nearby hostile in patrol area");
                // At 80 units the Neck lies outside the guard area and must be ignored.
                neck.transform.localPosition = Vector3.right * 80f; Check(defense.Find() == null, tamedAnimal.name + " guard does not pursue outside area");
                neck.transform.localPosition = Vector3.right * 3f; ai.SetFollowTarget(owner.gameObject);

                ZDO authority = tamedAnimal.GetComponent<ZNetView>().GetZDO();
                // Receive gets a sender, the animal's id and the attacker's id; a sender one above
                // the ZDO owner must be refused.
                AccessTools.Method(typeof(BearDefense), "Receive").Invoke(defense, new object[] { authority.GetOwner() + 1L, tamedAnimal.GetZDOID(), neck.GetZDOID() });
                Check(!defense.Allowed(neck, false, false), tamedAnimal.name + " foreign damage notification rejected");
                // Sent as the ZDO owner, the notice must permit defense and set the AI's target to
                // the Neck.
                AccessTools.Method(typeof(BearDefense), "Receive").Invoke(defense, new object[] { authority.GetOwner(), tamedAnimal.GetZDOID(), neck.GetZDOID() });
                Check(defense.Allowed(neck, false, false) && ai.GetTargetCreature() == neck, tamedAnimal.name + " authorized self hit permits defense");
                // Setting the guard deadline to 0 must make the retaliation window lapse.
                authority.Set("zf_guard_until_v1", 0L);
                Check(!defense.Allowed(neck, false, false), tamedAnimal.name + " retaliation expires without ongoing threat");
                defense.Release(); Check(!defense.Allowed(neck, false, false), tamedAnimal.name + " teardown safely releases native callbacks");
                // Binding again after Release must return the existing component instead of a new
                // one.
                Check(BearDefense.Bind(tamedAnimal) == defense, tamedAnimal.name + " same valid component rebinds");
            }
            harmony.Patch(AccessTools.Method(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel)), prefix: new HarmonyMethod(AccessTools.Method(typeof(Release043Diagnostics), nameof(Wheel))));
            // With the panel owning input, the patched 0.035 must not reach callers, so the wheel
            // reads 0.
            ownsField.SetValue(panel, true); Check(ZInput.GetMouseScrollWheel() == 0f, "F9 owns wheel; camera receives no zoom input");
            ownsField.SetValue(panel, false); Check(Math.Abs(ZInput.GetMouseScrollWheel() - .035f) < .0001f, "closing F9 restores normal wheel input");
            PresetLibrary.Personal = new PersonalPresets { uiScale = 1f, uiTheme = 3 };
            // A pending scale of 1.4 stands in for an unfinished drag and must not touch the
            // stored preference yet.
            AccessTools.Field(typeof(MountPanel), "pendingUiScale").SetValue(panel, 1.4f);
            Check(PresetLibrary.Personal.uiScale == 1f, "pending drag leaves drawing scale fixed");
            // Committing the pending value is what must update the stored scale to 1.4.
            AccessTools.Method(typeof(MountPanel), "ApplyUiScale").Invoke(panel, Array.Empty<object>());
            Check(PresetLibrary.Personal.uiScale == 1.4f, "release commits one pending scale preference");
            Plugin.Info($"ISOLATED 043 {checks} checks passed; missing YAML/RPC reproduction, real MountUp Awake and saved saddle activation, Follow/Stay for Bjorn/Lox, input ownership and staged UI preferences. Creature Awake/sensing/notification/input supplied; no world mounting, rendered UI drag or two-client validation.");
        }
        catch (Exception ex) { Plugin.Error("ISOLATED 043 FAILED " + ex); }
        finally
        {
            // Unpatching first restores native sensing and wheel input before any further cleanup.
            harmony.UnpatchSelf(); selected = null; ownsField.SetValue(panel, originalOwnership); PresetLibrary.Personal = originalPreferences;
            AccessTools.Field(typeof(MountPanel), "pendingUiScale").SetValue(panel, null);
            // The pending scale is cleared and the displayed scale is reset to the saved
            // preference, so the panel does not keep the 1.4 test value.
            AccessTools.Field(typeof(MountPanel), "displayedUiScale").SetValue(panel, originalPreferences.uiScale);
            BearDefense.End();
            // Clones already destroyed during the run are skipped by the truthiness check.
            foreach (GameObject item in objects) if (item) UnityEngine.Object.DestroyImmediate(item);
            // Each fake ZDO leaves the scene map and is reset so the clones leave no records
            // behind.
            foreach (ZDO zdo in records) { instances.Remove(zdo); zdo.Reset(); }
            characters.Clear(); characters.AddRange(original); Setup.customMounts.Clear(); foreach (KeyValuePair<string, Mount> pair in originalMounts) Setup.customMounts.Add(pair.Key, pair.Value);
            // The player list, late-load list, config flag and lifecycle flag return to their
            // snapshotted values.
            players.Clear(); players.AddRange(originalPlayers); Setup.LateLoadMounts.Clear(); Setup.LateLoadMounts.AddRange(originalLateLoad); Plugin.ConfigReady = ready; PlacementLifecycle.Ending = ending;
        }
    }
}
