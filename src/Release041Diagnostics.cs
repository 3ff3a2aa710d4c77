/*
 * Runs an isolated, in-process check of SmallTameDefense against live game AI. It builds throwaway
 * player, Neck and tamed creature objects under a given root, wires their network views and AI by
 * reflection, and drives native FindEnemy, UpdateTarget and routed-RPC dispatch through a fixed
 * series of scenarios. Shared state is saved first, overwritten for the test and restored in
 * finally: network time, config and lifecycle flags, the zone singleton, the tame rule table and
 * the global character list. A Harmony prefix forces perception checks to succeed for one selected
 * AI, so outcomes depend on the defense logic rather than line of sight. Any failed check throws
 * and is logged as a failure, and cleanup still runs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using BepInEx;
using LetMeTameYou;

namespace RenteNo
{
    internal static class Release041Diagnostics
    {
        /// <summary>
        /// The AI whose perception checks are forced to succeed. It is null between species passes
        /// and after cleanup, so the prefix lets every other AI run native code.
        /// </summary>
        private static MonsterAI selected;
        /// <summary>
        /// Harmony prefix for the BaseAI perception methods. Returning false skips the original and
        /// uses __result; returning true runs the native method.
        /// </summary>
        private static bool Sense(BaseAI __instance, ref bool __result)
        {
            if (__instance != selected) return true;
            __result = true; return false;
        }
        internal static void Inspect(Transform root)
        {
            // These flag values are read before the try block mutates anything, because finally
            // writes them back. checks counts the passed checks for the final log line.
            int checks = 0; bool ready = Plugin.ConfigReady; bool ending = PlacementLifecycle.Ending;
            var objects = new List<GameObject>(); var records = new List<ZDO>();
            // original copies the live list so it can be cleared, filled with only the test
            // characters, and refilled afterwards.
            var characters = Character.GetAllCharacters(); var original = characters.ToArray();
            var rules = LetMeTameYou.LetMeTameYou.customTamesList;
            // Copy of the tame rule dictionary. The rules are passed to Policy.LimitList during
            // the test, and finally clears the dictionary and re-adds these entries.
            var savedRules = new Dictionary<string, LetMeTameYou.LetMeTameYou.TameConfig>(rules);
            ZNet net = ZNet.instance; FieldInfo netTime = AccessTools.Field(typeof(ZNet), "m_netTime");
            // Network time is pinned to 1200 during the test so lease expiry can be checked by
            // moving it to 1213. This holds the value to restore.
            object oldNetTime = netTime.GetValue(net);
            FieldInfo zoneInstance = AccessTools.Field(typeof(ZoneSystem), "s_instance");
            // The current ZoneSystem singleton, which is replaced during the test and put back in
            // finally.
            ZoneSystem oldZone = ZoneSystem.instance;
            // The scene's ZDO-to-view map. Clone registers each test view here so lookups by ZDO
            // find it, and finally removes each one.
            var instances = (Dictionary<ZDO, ZNetView>)AccessTools.Field(typeof(ZNetScene), "m_instances").GetValue(ZNetScene.instance);
            // A dedicated Harmony instance, so that UnpatchSelf in finally removes only these
            // perception patches.
            Harmony perception = new Harmony("Ellavex.Audit041.Defense");
            FieldInfo enemy = AccessTools.Field(typeof(MonsterAI), "m_targetCreature"), alert = AccessTools.Field(typeof(BaseAI), "m_alerted");
            // Throws on the first failed expectation, which jumps to the catch and skips every
            // later check. The count rises only on success.
            void Check(bool ok, string label) { if (!ok) throw new InvalidOperationException(label); checks++; }
            // Resets the target-update timer to zero, then invokes the non-public UpdateTarget
            // with a 0.1 second step.
            void TargetUpdate(MonsterAI uv, Humanoid body)
            { AccessTools.Field(typeof(MonsterAI), "m_updateTargetTimer").SetValue(uv, 0f); AccessTools.Method(typeof(MonsterAI), "UpdateTarget").Invoke(uv, new object[] { body, 0.1f, false, false }); }
            // Builds a routed RPC carrying the victim and attacker ZDOIDs and passes it straight
            // to HandleRoutedRPC, so the sender peer id can be set to any value.
            void Notify(SmallTameDefense defense, Character victim, Character attacker, long sender)
            {
                ZPackage p = new ZPackage(); p.Write(victim.GetZDOID()); p.Write(attacker.GetZDOID());
                // The parameters are rebuilt from the written bytes into a fresh package for the
                // handler to read.
                defense.GetComponent<ZNetView>().HandleRoutedRPC(new ZRoutedRpc.RoutedRPCData { m_senderPeerID = sender, m_methodHash = "ZF_SmallTameThreat_v1".GetStableHashCode(), m_parameters = new ZPackage(p.GetArray()) });
            }
            // Instantiates a prefab under root and fills in, by reflection, the network view, ZDO
            // health, tamed flag and AI references. It then adds the body to the character list.
            Character Clone(string species, bool tamed)
            {
                GameObject go = UnityEngine.Object.Instantiate(Jotunn.Managers.PrefabManager.Instance.GetPrefab(species), root, false); go.name = species; objects.Add(go);
                go.transform.localPosition = Vector3.zero; Character body = go.GetComponent<Character>(); ZNetView nv = go.GetComponent<ZNetView>(); MonsterAI ai = go.GetComponent<MonsterAI>();
                // The new ZDO is owned by this session, so the tamed creature's owner id later
                // equals the local session id. Health 100 of max 100 and the tamed flag are
                // written to it.
                ZDO zdo = ZDOMan.instance.CreateNewZDO(go.transform.position, species.GetStableHashCode()); records.Add(zdo); zdo.SetOwner(ZDOMan.GetSessionID()); zdo.SetPrefab(species.GetStableHashCode()); zdo.Set(ZDOVars.s_health, 100f); zdo.Set(ZDOVars.s_maxHealth, 100f); zdo.Set(ZDOVars.s_tamed, tamed);
                AccessTools.Field(typeof(ZNetView), "m_zdo").SetValue(nv, zdo); instances.Add(zdo, nv);
                AccessTools.Field(typeof(Character), "m_nview").SetValue(body, nv); AccessTools.Field(typeof(Character), "m_tamed").SetValue(body, tamed); AccessTools.Field(typeof(Character), "m_baseAI").SetValue(body, ai); AccessTools.Field(typeof(Character), "m_animator").SetValue(body, go.GetComponentInChildren<Animator>(true)); AccessTools.Field(typeof(Character), "m_collider").SetValue(body, go.GetComponent<CapsuleCollider>());
                if (ai != null)
                {
                    // The AI is made awake and unalerted, with a 10 unit alert range and an empty
                    // alerted effect list.
                    AccessTools.Field(typeof(BaseAI), "m_nview").SetValue(ai, nv); AccessTools.Field(typeof(BaseAI), "m_character").SetValue(ai, body); ZSyncAnimation anim = go.GetComponent<ZSyncAnimation>(); AccessTools.Field(typeof(BaseAI), "m_animator").SetValue(ai, anim); AccessTools.Field(typeof(ZSyncAnimation), "m_animator").SetValue(anim, go.GetComponentInChildren<Animator>(true)); AccessTools.Field(typeof(ZSyncAnimation), "m_nview").SetValue(anim, nv); AccessTools.Field(typeof(MonsterAI), "m_sleeping").SetValue(ai, false); ai.m_alertRange = 10f; alert.SetValue(ai, false); ai.m_alertedEffects = new EffectList();
                    // Only tamed clones get a Tameable. One is added when the prefab lacks it, and
                    // it is wired to the same view, body and AI.
                    if (tamed) { Tameable tame = go.GetComponent<Tameable>(); if (!tame) tame = go.AddComponent<Tameable>(); AccessTools.Field(typeof(Tameable), "m_nview").SetValue(tame, nv); AccessTools.Field(typeof(Tameable), "m_character").SetValue(tame, body); AccessTools.Field(typeof(Tameable), "m_monsterAI").SetValue(tame, ai); }
                }
                characters.Add(body); return body;
            }
            try
            {
                // Bind needs ConfigReady true and Ending false. Later checks flip each flag to
                // confirm that Bind then returns null.
                Plugin.ConfigReady = true; PlacementLifecycle.Ending = false; Policy.LimitList(rules); netTime.SetValue(net, 1200d); characters.Clear();
                // A ZoneSystem added to a new object becomes the static instance for the test. The
                // object is kept in objects so that finally destroys it.
                GameObject zoneObject = new GameObject("ZF_041_inactive_zone_keys"); zoneObject.transform.SetParent(root, false); objects.Add(zoneObject); zoneInstance.SetValue(null, zoneObject.AddComponent<ZoneSystem>());
                // Patches the single-Character overload of each perception method with the Sense
                // prefix.
                foreach (string name in new[] { "CanSenseTarget", "CanHearTarget", "CanSeeTarget" }) perception.Patch(AccessTools.Method(typeof(BaseAI), name, new[] { typeof(Character) }), prefix: new HarmonyMethod(AccessTools.Method(typeof(Release041Diagnostics), "Sense")));
                // The player sits at the origin, otherPlayer one unit right, and the Neck three
                // units right, inside the 10 unit alert range set in Clone.
                Player player = (Player)Clone("Player", false); player.transform.localPosition = Vector3.zero;
                Player otherPlayer = (Player)Clone("Player", false); otherPlayer.transform.localPosition = Vector3.right;
                Character neck = Clone("Neck", false); neck.transform.localPosition = Vector3.right * 3f; MonsterAI neckAI = neck.GetComponent<MonsterAI>();
                // Runs the whole scenario once per species. The tamed clone is removed from the
                // character list at the end of each pass.
                foreach (string species in new[] { "Greyling", "Greydwarf" })
                {
                    // Setting selected makes this AI perceive everything. It follows player, which
                    // the follow-protection checks rely on.
                    Character tamed = Clone(species, true); MonsterAI malej = tamed.GetComponent<MonsterAI>(); selected = malej; malej.SetFollowTarget(player.gameObject);
                    SmallTameDefense defense = SmallTameDefense.Bind(malej); Check(defense != null && SmallTameDefense.Applies(tamed), species + " configured tamed companion binds");
                    // Twenty further Bind calls must all return the same component instance.
                    for (int repeated = 0; repeated < 20; repeated++) Check(SmallTameDefense.Bind(malej) == defense, species + " idempotent registration");
                    Check(BaseAI.IsEnemy(tamed, neck), species + " native hostile classification before threat filter");
                    // Clears the Neck's target and alert so it threatens no one. It then checks
                    // that the Neck is never picked, with the player both in ghost mode and out of
                    // it.
                    enemy.SetValue(neckAI, null); alert.SetValue(neckAI, false); player.SetGhostMode(true);
                    Check(FindEnemy(malej) == null, species + " ghost owner and harmless nearby Neck never selected");
                    player.SetGhostMode(false);
                    Check(FindEnemy(malej) == null, species + " normal player and harmless nearby Neck never selected");
                    player.SetGhostMode(true);
                    TargetUpdate(malej, (Humanoid)tamed);
                    Check(malej.GetTargetCreature() == null, species + " actual native UpdateTarget leaves harmless Neck alone");
                    // Plants a target and an alert directly on the companion. Reconcile must drop
                    // both, since the Neck has no target.
                    enemy.SetValue(malej, neck); alert.SetValue(malej, true); defense.Reconcile();
                    Check(malej.GetTargetCreature() == null && !malej.IsAlerted() && !malej.HaveTarget(), species + " pre-existing proximity target/alert safely discarded");
                    // The Neck now targets the player. In ghost mode that target must not count;
                    // with ghost mode off it must.
                    enemy.SetValue(neckAI, player); alert.SetValue(neckAI, true);
                    Check(FindEnemy(malej) == null, species + " stale hostile target against ghost player does not authorize combat");
                    player.SetGhostMode(false);
                    Check(FindEnemy(malej) == neck, species + " active hostile targeting follow player can be intercepted");
                    // Each of these steps changes one Neck property (faction, sleeping,
                    // skip-target), checks that the Neck is not chosen, then restores the
                    // property.
                    Character.Faction priorFaction = neck.m_faction; neck.m_faction = Character.Faction.PlayerSpawned;
                    Check(FindEnemy(malej) == null, species + " allied summoned creature excluded even with an attack target");
                    neck.m_faction = priorFaction;
                    AccessTools.Field(typeof(MonsterAI), "m_sleeping").SetValue(neckAI, true);
                    Check(FindEnemy(malej) == null, species + " sleeping hostile is not an active threat");
                    AccessTools.Field(typeof(MonsterAI), "m_sleeping").SetValue(neckAI, false);
                    neck.m_aiSkipTarget = true;
                    Check(FindEnemy(malej) == null, species + " native skip-target preserved");
                    neck.m_aiSkipTarget = false; TargetUpdate(malej, (Humanoid)tamed);
                    Check(malej.GetTargetCreature() == neck && malej.HaveTarget(), species + " native target update retains genuine protector target");
                    // The Neck targets otherPlayer while the companion follows player, so
                    // Reconcile must clear the target. Clearing the follow target afterwards lets
                    // the Neck be found again, because otherPlayer is nearby.
                    enemy.SetValue(neckAI, otherPlayer); defense.Reconcile(); Check(FindEnemy(malej) == null && malej.GetTargetCreature() == null, species + " Follow protects actual command target only");
                    malej.SetFollowTarget(null); Check(FindEnemy(malej) == neck, species + " Stay protects nearby allied player being targeted");
                    // At 30 units the Neck must not be chosen. It is then moved back to 3 units
                    // and following resumes.
                    neck.transform.localPosition = Vector3.right * 30f; Check(FindEnemy(malej) == null, species + " no pursuit outside native guard range");
                    neck.transform.localPosition = Vector3.right * 3f; malej.SetFollowTarget(player.gameObject);
                    enemy.SetValue(neckAI, tamed); Check(FindEnemy(malej) == neck, species + " active enemy targeting animal permits self defense");
                    enemy.SetValue(neckAI, null); enemy.SetValue(malej, null); player.SetGhostMode(true);
                    // The companion's ZDO owner, which is the local session id set in Clone. A
                    // notification sent from owner+1 must be rejected.
                    long playerPeer = tamed.GetComponent<ZNetView>().GetZDO().GetOwner();
                    Notify(defense, tamed, neck, playerPeer + 1);
                    Check(malej.GetTargetCreature() == null && !defense.Allowed(neck), species + " wrong sender cannot authorize retaliation");
                    // The victim here is otherPlayer, whom the companion does not follow.
                    Notify(defense, otherPlayer, neck, playerPeer);
                    Check(malej.GetTargetCreature() == null, species + " unrelated followed player cannot authorize retaliation");
                    // With the correct sender and victim, the RPC must set the Neck as target and
                    // allow it, even while player is in ghost mode.
                    Notify(defense, tamed, neck, playerPeer);
                    Check(malej.GetTargetCreature() == neck && defense.Allowed(neck), species + " real ZNetView dispatch accepts self-hit notification from victim owner, even with ghost handler");
                    // Advancing time from 1200 to 1213, a 13 unit jump, must let the hit allowance
                    // lapse on Reconcile, because the Neck now targets nothing. Time is then set
                    // back to 1200.
                    netTime.SetValue(net, 1213d); defense.Reconcile();
                    Check(malej.GetTargetCreature() == null && FindEnemy(malej) == null, species + " old hit lease expires without an active threat");
                    // Damage reports a hit on the followed player directly, without going through
                    // the RPC.
                    netTime.SetValue(net, 1200d); SmallTameDefense.Damage(player, neck); Check(malej.GetTargetCreature() == neck, species + " authoritative victim damage notification protects followed player");
                    // Setting the ZDO Owner property to false makes this peer a non-owner, so the
                    // same valid notification must leave the target unset. Ownership is restored
                    // afterwards.
                    ZDO zdo = tamed.GetComponent<ZNetView>().GetZDO(); AccessTools.Property(typeof(ZDO), "Owner").SetValue(zdo, false, null); enemy.SetValue(malej, null); Notify(defense, tamed, neck, playerPeer);
                    Check(malej.GetTargetCreature() == null, species + " observer cannot mutate target via notification");
                    AccessTools.Property(typeof(ZDO), "Owner").SetValue(zdo, true, null);
                    // Bind must return null while configuration is not ready or the session is
                    // ending. Each flag is restored immediately after its check.
                    Plugin.ConfigReady = false; Check(SmallTameDefense.Bind(malej) == null, species + " unavailable synchronized configuration waits"); Plugin.ConfigReady = true;
                    PlacementLifecycle.Ending = true; Check(SmallTameDefense.Bind(malej) == null, species + " session ending waits"); PlacementLifecycle.Ending = false;
                    // After Release, Allowed must be false and the view's function table must no
                    // longer hold the RPC hash. A later Bind then returns the same component.
                    defense.Release(); Check(!defense.Allowed(neck), species + " released component cannot access native references");
                    Check(!((System.Collections.IDictionary)AccessTools.Field(typeof(ZNetView), "m_functions").GetValue(tamed.GetComponent<ZNetView>())).Contains("ZF_SmallTameThreat_v1".GetStableHashCode()), species + " release unregisters own RPC callback");
                    Check(SmallTameDefense.Bind(malej) == defense, species + " valid rebind works after release");
                    // Nulling the animation's network view, and later destroying the Tameable,
                    // must each make Bind return null. The view is restored before the second
                    // case.
                    ZSyncAnimation animation = tamed.GetComponent<ZSyncAnimation>(); AccessTools.Field(typeof(ZSyncAnimation), "m_nview").SetValue(animation, null); Check(SmallTameDefense.Bind(malej) == null, species + " uninitialized/destroyed animation network safely waits");
                    AccessTools.Field(typeof(ZSyncAnimation), "m_nview").SetValue(animation, tamed.GetComponent<ZNetView>());
                    UnityEngine.Object.DestroyImmediate(tamed.GetComponent<Tameable>()); Check(SmallTameDefense.Bind(malej) == null, species + " destroyed Tameable is unavailable safely");
                    // OnDestroy is invoked by reflection before DestroyImmediate, and the RPC hash
                    // must be gone afterwards.
                    AccessTools.Method(typeof(SmallTameDefense), "OnDestroy").Invoke(defense, Array.Empty<object>()); UnityEngine.Object.DestroyImmediate(defense);
                    Check(!((System.Collections.IDictionary)AccessTools.Field(typeof(ZNetView), "m_functions").GetValue(tamed.GetComponent<ZNetView>())).Contains("ZF_SmallTameThreat_v1".GetStableHashCode()), species + " explicit OnDestroy path removes callback");
                    selected = null; player.SetGhostMode(false); characters.Remove(tamed);
                }
                // An untamed Greydwarf and a tamed Bjorn must not bind, while a fresh tamed
                // Greyling must. That leaves a still-bound companion on which to check End.
                Check(SmallTameDefense.Bind(Clone("Greydwarf", false).GetComponent<MonsterAI>()) == null, "wild nain AI unmodified");
                Check(SmallTameDefense.Bind(Clone("Bjorn", true).GetComponent<MonsterAI>()) == null, "Bjorn defense policy retained");
                Character replacement = Clone("Greyling", true);
                Check(SmallTameDefense.Bind(replacement.GetComponent<MonsterAI>()) != null, "next valid session binds a companion");
                SmallTameDefense.End(); Check(!((System.Collections.IDictionary)AccessTools.Field(typeof(ZNetView), "m_functions").GetValue(replacement.GetComponent<ZNetView>())).Contains("ZF_SmallTameThreat_v1".GetStableHashCode()), "session end unregisters retained companion callbacks");
                // Reached only if every check passed.
                Plugin.Info($"ISOLATED 041 {checks} native companion-defense checks passed; harmless Neck/ghost controls, native FindEnemy/UpdateTarget, follow/stay protection, self retaliation, bounded authority/expiry and release. Perception, inactive Awake, threat/damage and peer states supplied; no loaded-world attacks or two-client validation.");
            }
            catch (Exception exception) { Plugin.Error("ISOLATED 041 FAILED " + exception); }
            finally
            {
                // Cleanup runs whether the checks passed or threw. Removing the patches and
                // clearing selected returns perception to native behaviour.
                perception.UnpatchSelf(); selected = null;
                // Any component still bound on a test object is released before the object is
                // destroyed.
                foreach (GameObject go in objects) if (go) { SmallTameDefense defense = go.GetComponent<SmallTameDefense>(); if (defense) defense.Release(); UnityEngine.Object.DestroyImmediate(go); }
                // The test ZDOs are removed from the scene map and destroyed so none of them outlive
                // the test.
                foreach (ZDO zdo in records) { instances.Remove(zdo); ZDOMan.instance.DestroyZDO(zdo); }
                // Restores the character list contents, network time, both flags and the zone
                // singleton captured at the start.
                characters.Clear(); characters.AddRange(original); netTime.SetValue(net, oldNetTime); Plugin.ConfigReady = ready; PlacementLifecycle.Ending = ending; zoneInstance.SetValue(null, oldZone);
                // Refills the rule dictionary in place, so any other holder of the same dictionary
                // sees the original entries.
                rules.Clear(); foreach (var kvp in savedRules) rules.Add(kvp.Key, kvp.Value);
            }
        }
        /// <summary>
        /// Calls the non-public BaseAI.FindEnemy by reflection and casts its result. Null means no
        /// enemy was chosen.
        /// </summary>
        internal static Character FindEnemy(MonsterAI ai) { return (Character)AccessTools.Method(typeof(BaseAI), "FindEnemy").Invoke(ai, Array.Empty<object>()); }
    }
}
