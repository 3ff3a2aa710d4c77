/*
 * Builds creatures under a given root, gives each a new or saved ZDO, and drives genuine MonsterAI
 * and Tameable updates through feeding, fire, rejected-item, hurt, ownership, policy, rebuild and
 * removal scenarios. Harmony prefixes replace food search, movement, facing, fleeing, idling and
 * enemy lookup only for the AI held in selected, and tally calls in shared static counters that
 * the assertions read. Inspect saves the global state it touches, overwrites it for the run and
 * restores it in finally, whether the checks pass or throw. Require throws on the first failed
 * check, so the log holds either the passed-check count or that check's message.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;
using static LetMeTameYou.LetMeTameYou;
namespace RenteNo
{
    // Isolated 0.4.5 proofs. They temporarily replace path/meat accessors with fixtures and
    // invoke actual native MonsterAI/Tameable/feeding/LMTY controllers on fixture actors. No
    // character world, waypoint data, or projectile side effects.
    static class Release045Diagnostics
    {
        /// <summary>
        /// The AI whose patched calls are intercepted, the item Find returns, and tallies of
        /// intercepted searches, flees and idle moves; each scenario zeroes the tallies it asserts
        /// on, and finally clears selected and food.
        /// </summary>
        static MonsterAI selected; static ItemDrop food; static int searches, flees, idles;

        /// <summary>
        /// Carries the per-run collections so Creature and Bind can register what they make; the
        /// struct is copied into each call, but its fields are references, so additions land in
        /// Inspect's lists and in the scene's live instance map.
        /// </summary>
        struct Fixture
        {
            public Transform Root;
            public Vector3 Centre;
            public System.Collections.Generic.List<GameObject> Objects;
            public System.Collections.Generic.List<ZDO> Records;
            public System.Collections.Generic.Dictionary<ZDO, ZNetView> Instances;
            public System.Collections.Generic.List<Character> Chars;
        }

        /// <summary>
        /// Prefix for MonsterAI.FindClosestConsumableItem. Other AIs get true, so the original
        /// runs. For the selected AI it counts one search and returns food only when some consume
        /// item has the same shared name, otherwise null; returning false skips the original. With
        /// food null it always yields null, which the away-from-fire scenario relies on.
        /// </summary>
        static bool Find(MonsterAI __instance, ref ItemDrop __result)
        {
            if (__instance != selected) return true; searches++;
            __result = food && __instance.m_consumeItems.Any(i => i && i.m_itemData.m_shared.m_name
                     == food.m_itemData.m_shared.m_name) ? food : null; return false;
        }

        /// <summary>
        /// Shared prefix for MoveTo and IsLookingAt: for the selected AI both report success
        /// without moving it, so it is treated as already at and facing its target.
        /// </summary>
        static bool Move(BaseAI __instance, ref bool __result)
        {
            if (__instance != selected) return true;
            __result = true; return false;
        }

        /// <summary>
        /// Counts flee attempts by the selected AI and reports failure without moving it; the
        /// assertions read flees to tell whether the native fear branch was reached.
        /// </summary>
        static bool Flee(BaseAI __instance, ref bool __result)
        {
            if (__instance != selected) return true; flees++; __result = false; return false;
        }

        /// <summary>
        /// Counts and skips idle movement of the selected AI; a positive count after a meal shows
        /// the AI took its calm path.
        /// </summary>
        static bool Idle(BaseAI __instance)
        {
            if (__instance != selected) return true; idles++; return false;
        }

        /// <summary>
        /// Reports no enemy for the selected AI so combat targeting cannot preempt the feeding and
        /// fear branches being checked.
        /// </summary>
        static bool Enemy(BaseAI __instance, ref Character __result)
        {
            if (__instance != selected) return true; __result = null; return false;
        }

        /// <summary>
        /// Every created object is parented under root and destroyed in finally; values captured
        /// before the try block are the ones finally puts back.
        /// </summary>
        internal static void Inspect(Transform root)
        {
            // checks counts Require calls that passed; ready and ending are the flag values
            // restored at the end.
            int checks = 0; bool ready = Plugin.ConfigReady; bool ending = PlacementLifecycle.Ending;
            var objects = new System.Collections.Generic.List<GameObject>();
            var records = new System.Collections.Generic.List<ZDO>();
            // Reads ZNetScene's private ZDO-to-view map; Bind adds entries and finally removes the
            // ones it created, so ZNetScene.instance must exist when this runs.
            var instances = (System.Collections.Generic.Dictionary<ZDO, ZNetView>)AccessTools.Field(
                typeof(ZNetScene), "m_instances").GetValue(ZNetScene.instance);
            // chars and players are the live lists, cleared during the run; the arrays snapshot
            // their contents so finally can refill them.
            var chars = Character.GetAllCharacters(); var allChars = chars.ToArray();
            var players = Player.GetAllPlayers(); var allPlayers = players.ToArray();
            var objectDbField = AccessTools.Field(typeof(ObjectDB), "m_instance");
            var prior = ObjectDB.instance;
            var netTime = AccessTools.Field(typeof(ZNet), "m_netTime");
            var oldNet = netTime.GetValue(ZNet.instance);
            // TameManager's static wtame and modifiedTameList are saved here because the run
            // replaces them with a Wolf Tameable and an empty list.
            var wildWolf = AccessTools.Field(typeof(LetMeTameYou.TameManager), "wtame");
            var oldWolf = wildWolf.GetValue(null);
            var modified = AccessTools.Field(typeof(LetMeTameYou.TameManager), "modifiedTameList");
            var oldModified = modified.GetValue(null);
            var rules = LetMeTameYou.LetMeTameYou.customTamesList;
            // A shallow copy: it restores which configs are present, but the configs are shared
            // objects, so the removeTameable change below is undone by hand.
            var oldRules = new System.Collections.Generic.Dictionary<string, LetMeTameYou.LetMeTameYou.TameConfig>(rules);
            float oldSpeed = Plugin.AddedTameSpeed.Value;
            // UnpatchSelf in finally removes only patches made under this id.
            var harmony = new Harmony("Ellavex.Audit045.Offering");
            var centre = new Vector3(2500f, 120f, 2500f);
            var fixture = new Fixture
            {
                Root = root, Centre = centre, Objects = objects, Records = records,
                Instances = instances, Chars = chars
            };
            try
            {
                // Ready config, no ending session, tame speed 2 and a fixed network time; a
                // constant GetTime is what lets a meal's stored tick be compared for exact
                // equality.
                Plugin.ConfigReady = true; PlacementLifecycle.Ending = false;
                Plugin.AddedTameSpeed.Value = 2f; chars.Clear(); players.Clear(); netTime.SetValue(ZNet.instance, 1800.0);
                SmallTameFood.Reset();
                // A separate ObjectDB holding just three item prefabs, registered through
                // UpdateRegisters and installed as the static instance; prior goes back in
                // finally.
                var db = new GameObject("ZF_045_database"); db.transform.SetParent(root, false);
                objects.Add(db); var testDb = db.AddComponent<ObjectDB>();
                foreach (string itemName in new[] { "AncientSeed", "Dandelion", "Resin" })
                    testDb.m_items.Add(PrefabManager.Instance.GetPrefab(itemName));
                AccessTools.Method(typeof(ObjectDB), "UpdateRegisters").Invoke(testDb, Array.Empty<object>());
                objectDbField.SetValue(null, testDb);
                wildWolf.SetValue(null, PrefabManager.Instance.GetPrefab("Wolf").GetComponent<Tameable>());
                modified.SetValue(null, new System.Collections.Generic.List<LetMeTameYou.TameManager.ModifiedTame>());
                Policy.LimitList(rules);

                // Real database, native fire detection, and native protected-base
                // exclusion bounds. The fixture is far from actors and inactive while mutable.
                var area = new GameObject("ZF_045_fire_and_protected_base"); area.SetActive(false);
                // The sphere centre is 4 units from centre with radius 3, so its surface lies 1
                // unit away: the creature stands just outside the collider but inside a 3-unit
                // query around it.
                objects.Add(area); area.transform.position = centre + Vector3.forward * 4f;
                area.layer = LayerMask.NameToLayer("character_trigger");
                var collider = area.AddComponent<SphereCollider>(); collider.radius = 3f;
                var effect = area.AddComponent<EffectArea>();
                effect.m_type = EffectArea.Type.Fire | EffectArea.Type.NoMonsters;
                // The object stays inactive while its collider and EffectArea are set up;
                // activating it and syncing transforms makes the collider visible to physics
                // queries in the same frame.
                area.SetActive(true); Physics.SyncTransforms();
                Require(EffectArea.IsPointInsideArea(centre, EffectArea.Type.Fire, 3f) == effect,
                    "real fire EffectArea collider is detected by native overlap query", ref checks);
                Require(EffectArea.IsPointCloseToNoMonsterArea(centre) == effect,
                    "real native protected-base bounds also cover fixture creature", ref checks);

                // These prefixes stay installed for all three cases and act only on selected, so
                // every other creature in the scene keeps its original behaviour.
                harmony.Patch(AccessTools.Method(typeof(MonsterAI), "FindClosestConsumableItem"),
                    new HarmonyMethod(AccessTools.Method(typeof(Release045Diagnostics), "Find")));
                foreach (var method in new[] { "MoveTo", "IsLookingAt" })
                    harmony.Patch(AccessTools.Method(typeof(BaseAI), method),
                        new HarmonyMethod(AccessTools.Method(typeof(Release045Diagnostics), "Move")));
                harmony.Patch(AccessTools.Method(typeof(BaseAI), "Flee"),
                    new HarmonyMethod(AccessTools.Method(typeof(Release045Diagnostics), "Flee")));
                harmony.Patch(AccessTools.Method(typeof(BaseAI), "IdleMovement"),
                    new HarmonyMethod(AccessTools.Method(typeof(Release045Diagnostics), "Idle")));
                // Real actor discovery may look for targets beyond detection range; hold combat
                // state constant, then invoke one genuine AI update so the tame gate is reached.
                harmony.Patch(AccessTools.Method(typeof(BaseAI), "FindEnemy"),
                    new HarmonyMethod(AccessTools.Method(typeof(Release045Diagnostics), "Enemy")));
                // Each tuple pairs a case label with the prefab and rules key; the third case
                // reuses Greyling but swaps its AI. A missing rules entry throws
                // KeyNotFoundException, which is logged as a failure.
                foreach (var wildType in new[] { ("Greyling", "Greyling"), ("Greydwarf", "Greydwarf"), ("Greyling-override", "Greyling") })
                {
                    var @case = wildType.Item1; var type = wildType.Item2;
                    // AddTame runs on the bare instance before Bind; creature names were already
                    // set by Creature, so rule lookups by go.name match the prefab name.
                    var creature = Creature(type, fixture); LetMeTameYou.TameManager.AddTame(creature, rules[type]);
                    // DestroyImmediate removes MonsterAI at once, so the GetComponent<MonsterAI>
                    // below can return the added LMTY_AnimalAI in this frame; the later code uses
                    // it through that lookup.
                    if (@case.EndsWith("override"))
                    {
                        UnityEngine.Object.DestroyImmediate(creature.GetComponent<MonsterAI>());
                        creature.AddComponent<LetMeTameYou.LMTY_AnimalAI>();
                    }
                    // A null saved record makes Bind create and track a fresh ZDO for this
                    // creature.
                    var view = Bind(creature, null, fixture); var zdo = view.GetZDO();
                    var monster = creature.GetComponent<MonsterAI>(); var humanoid = creature.GetComponent<Humanoid>();
                    // From here on the Harmony prefixes intercept only this creature's AI.
                    var tameable = creature.GetComponent<Tameable>(); selected = monster;
                    var hurtTime = AccessTools.Field(typeof(BaseAI), "m_timeSinceHurt");
                    var consumeTarget = AccessTools.Field(typeof(MonsterAI), "m_consumeTarget");
                    Require(SmallTameFood.Prepare(monster) && !humanoid.IsTamed(), @case
                        + " wild actor repairs native feeding caches without taming it", ref checks);
                    float before = tameable.m_tamingTime, duration = tameable.m_fedDuration;
                    // Counts calls of a handler added to m_onConsumedItem, so each meal can be
                    // shown to fire the callback exactly once more.
                    int foreignActions = 0; monster.m_onConsumedItem += _ => foreignActions++;
                    flees = searches = 0;
                    // The creature sits near the fire area with no meal yet, so the expected
                    // result is one flee, an alerted state and no food search.
                    Require((bool)AccessTools.Method(typeof(BaseAI), "AvoidFire")
                            .Invoke(monster, new object[] { .1f, null, true })
                            && monster.IsAlerted() && flees == 1 && searches == 0, @case
                        + " negative control native fire avoidance alerts/flees before a food search", ref checks);

                    // Each food gets a fresh stack of 4, a feeding tick of 0 and no consume
                    // target, so the creature starts hungry and must find the item itself.
                    foreach (var meat in new[] { "AncientSeed", "Dandelion" })
                    {
                        food = Creature(meat, fixture).GetComponent<ItemDrop>(); Bind(food.gameObject, null, fixture); food.m_itemData.m_stack = 4;
                        zdo.Set(ZDOVars.s_tameLastFeeding, 0L); consumeTarget.SetValue(monster, null);
                        SmallTameOffering.Reset(); idles = searches = flees = 0;
                        int priorForeign = foreignActions;
                        // One UpdateAI call must eat one item (4 to 3) after exactly one search
                        // and no flee.
                        Require(monster.UpdateAI(.1f) && food.m_itemData.m_stack == 3 && searches == 1 && flees == 0, @case
                            + " actual AI takes one " + meat + " before fire/protected-base avoidance", ref checks);
                        bool normallyCalm = !monster.IsAlerted() && !tameable.IsHungry();
                        long fedTick = zdo.GetLong(ZDOVars.s_tameLastFeeding, 0L);
                        // Equal only because net time stays fixed at 1800 for the whole run.
                        bool foodTimerSet = fedTick == ZNet.instance.GetTime().Ticks;
                        Require(normallyCalm && foodTimerSet && foreignActions == priorForeign + 1, @case
                            + " native meal timer and one foreign callback preserved while becoming calm", ref checks);
                        float remainingBeforeTameTick = TamingHearts.Remaining(tameable);
                        AccessTools.Method(typeof(Tameable), "TamingUpdate").Invoke(tameable, Array.Empty<object>());
                        // With AddedTameSpeed at 2, one TamingUpdate must lower the remaining time
                        // by 6, within .001, and must not finish the tame.
                        Require(Mathf.Abs(remainingBeforeTameTick - TamingHearts.Remaining(tameable) - 6f) < .001f
                                && !humanoid.IsTamed(), @case
                            + " native tame update advances exactly current 2x rate, not instantly", ref checks);

                        // Real adjacent fire zone: do not start a second meal or be forced to flee.
                        monster.UpdateAI(.1f);
                        // A second AI call must leave the stack at 3 with no new search or flee,
                        // while idle calls show the calm branch.
                        Require(food.m_itemData.m_stack == 3 && searches == 1 && flees == 0
                                && idles > 0 && !monster.IsAlerted(), @case
                            + " fed actor stays calm near fire without wasting extra food", ref checks);
                        float remainingBeforeFedTame = TamingHearts.Remaining(tameable);
                        AccessTools.Method(typeof(Tameable), "TamingUpdate").Invoke(tameable, Array.Empty<object>());
                        Require(Mathf.Abs(remainingBeforeFedTame - TamingHearts.Remaining(tameable) - 6f) < .001f, @case
                            + " tame progression remains active after meal while next to fire", ref checks);
                    }
                    // An item the creature does not eat cannot pacify or feed it, and its
                    // tame progression stays blocked.
                    food = Creature("Resin", fixture).GetComponent<ItemDrop>(); Bind(food.gameObject, null, fixture); food.m_itemData.m_stack = 4;
                    // Resin is set directly as the consume target; the creature must stay hungry,
                    // alerted and fleeing, with the stack untouched at 4.
                    zdo.Set(ZDOVars.s_tameLastFeeding, 0L); consumeTarget.SetValue(monster, food);
                    SmallTameOffering.Reset(); flees = searches = 0;
                    monster.UpdateAI(.1f);
                    Require(food.m_itemData.m_stack == 4 && tameable.IsHungry()
                            && monster.IsAlerted() && flees > 0 && searches == 1, @case
                        + " rejected resin cannot pacify or feed; native fear remains without a valid offering", ref checks);
                    float remainingBeforeRejected = TamingHearts.Remaining(tameable);
                    AccessTools.Method(typeof(Tameable), "TamingUpdate").Invoke(tameable, Array.Empty<object>());
                    // Exact float equality: the hungry, frightened creature gains no taming
                    // progress from one update.
                    Require(TamingHearts.Remaining(tameable) == remainingBeforeRejected, @case
                        + " hungry/frightened state keeps native tame progression blocked", ref checks);

                    // Away from the fire and without food, one AI call searches only once.
                    creature.transform.position = centre + Vector3.right * 100f;
                    // With the creature moved 100 units away and food null, Find returns null; one
                    // AI call must search once and leave the search timer at 0.
                    AccessTools.Field(typeof(BaseAI), "m_nearFireTime").SetValue(monster, -100f); food = null;
                    consumeTarget.SetValue(monster, null); SmallTameOffering.Reset(); searches = 0;
                    monster.UpdateAI(.1f);
                    Require(searches == 1 && (float)AccessTools.Field(typeof(MonsterAI), "m_consumeSearchTimer")
                            .GetValue(monster) == 0f, @case
                        + " quiet no-food path does not advance native search twice in one AI call", ref checks);
                    // Back at centre for the hurt scenario, within range of the fire area again.
                    creature.transform.position = centre;
                    // Recent native damage keeps the normal defensive/fear path and does not
                    // retarget or consume a food item during that interval.
                    food = Creature("AncientSeed", fixture).GetComponent<ItemDrop>(); Bind(food.gameObject, null, fixture); food.m_itemData.m_stack = 4;
                    // A hurt time of 0 marks the creature as just damaged, so it must flee without
                    // searching or eating.
                    consumeTarget.SetValue(monster, null); hurtTime.SetValue(monster, 0f);
                    SmallTameOffering.Reset(); flees = searches = 0;
                    monster.UpdateAI(.1f);
                    Require(food.m_itemData.m_stack == 4 && flees > 0 && searches == 0, @case
                        + " recent actual hurt retains native defensive/fear path rather than forcing a meal", ref checks);
                    // 300 calls of .1 run 30 seconds of AI updates; by then the creature must have
                    // eaten one item (4 to 3) and be calm and fed.
                    for (int frame = 0; frame < 300; frame++) monster.UpdateAI(.1f);
                    Require(food.m_itemData.m_stack == 3 && !monster.IsAlerted() && !tameable.IsHungry(), @case
                        + " native hurt interval expires and feeding resumes, including override without BaseAI.UpdateAI", ref checks);
                    // Restores the hurt value Bind set, then clears ZDO ownership through its
                    // private setter; an unchanged DataRevision shows no ZDO write happened.
                    hurtTime.SetValue(monster, 99999f);
                    AccessTools.Property(typeof(ZDO), "Owner").SetValue(zdo, false);
                    uint revision = zdo.DataRevision;
                    Require(!SmallTameOffering.Priority(monster, .1f, out _)
                            && zdo.DataRevision == revision && food.m_itemData.m_stack == 3, @case
                        + " nonowner cannot pacify or consume", ref checks);
                    AccessTools.Property(typeof(ZDO), "Owner").SetValue(zdo, true);

                    // Each following check flips one condition, expects Priority to refuse, and
                    // restores it before the next; removeTameable is reset here because the rules
                    // copy shares this config.
                    bool policy = rules[type].removeTameable; rules[type].removeTameable = true;
                    Require(!SmallTameOffering.Priority(monster, .1f, out _), @case
                        + " disabled taming policy retains native AI", ref checks);
                    rules[type].removeTameable = policy;
                    Plugin.ConfigReady = false;
                    Require(!SmallTameOffering.Priority(monster, .1f, out _), @case
                        + " unavailable synchronized rules wait", ref checks);
                    Plugin.ConfigReady = true;
                    PlacementLifecycle.Ending = true;
                    Require(!SmallTameOffering.Priority(monster, .1f, out _), @case
                        + " ending session does not touch feeding", ref checks);
                    PlacementLifecycle.Ending = false;
                    humanoid.SetTamed(true);
                    Require(!SmallTameOffering.Priority(monster, .1f, out _), @case
                        + " completed tame returns to existing companion AI", ref checks);
                    humanoid.SetTamed(false);
                    Require(tameable.m_tamingTime == before && tameable.m_fedDuration == duration
                        && monster.m_afraidOfFire && monster.m_avoidFire, @case
                        + " durations and original fire settings remain intact", ref checks);

                    // Save-load equivalent: identical local tame ZDO and its mutable meal tick
                    // rebuild the actor and let the real callback/process continue. Stale
                    // previous-session ticks cannot preserve an in-progress feeding window.
                    var saved = zdo; float progress = TamingHearts.Remaining(tameable);
                    zdo.Set(ZDOVars.s_tameLastFeeding, 0L);
                    // Detaches the old view from the record so the rebuilt actor can take it over
                    // in the instance map.
                    instances.Remove(zdo); view.ResetZDO();
                    var rebuilt = Creature(type, fixture); LetMeTameYou.TameManager.AddTame(rebuilt, rules[type]);
                    // Binding with saved adds no new record, so cleanup still destroys this ZDO
                    // once; the rebuilt actor must eat again (3 to 2) with progress unchanged.
                    Bind(rebuilt, saved, fixture); selected = rebuilt.GetComponent<MonsterAI>(); SmallTameOffering.Reset();
                    Require(selected.UpdateAI(.1f) && food.m_itemData.m_stack == 2 && !selected.IsAlerted()
                            && TamingHearts.Remaining(rebuilt.GetComponent<Tameable>()) == progress, @case
                        + " recreated actor uses saved progress and can accept native meal again", ref checks);
                    // Points the prefixes back at the original AI for the removed-Tameable check.
                    selected = monster;

                    // DestroyImmediate removes the Tameable at once, so the next Priority call
                    // sees it gone.
                    UnityEngine.Object.DestroyImmediate(tameable);
                    Require(!SmallTameOffering.Priority(monster, .1f, out _), @case
                        + " destroyed Tameable is safely unavailable", ref checks);
                    selected = null;
                }
                Plugin.Info("ISOLATED 045 " + checks + " checks passed; real fire/protected-base area detection, native Greyling/Greydwarf and LMTY override AI, priority meals, calm fed tame progression, rejected resin, recent hurt, no duplicate search/callback, rebind and lifecycle/owner/policy controls. Actor Awake, food discovery/path/facing, idle/flee motion supplied; no loaded-world lighting, navigation or two-client qualification.");
            }
            catch (Exception e) { Plugin.Error("ISOLATED 045 FAILED " + e); }
            finally
            {
                // Unpatching comes first so none of the restored state is touched by the prefixes
                // again.
                harmony.UnpatchSelf(); selected = null; food = null; SmallTameFood.Reset(); SmallTameDefense.End();
                Plugin.AddedTameSpeed.Value = oldSpeed;
                // Cleared and refilled in place because rules is the same dictionary object as
                // customTamesList.
                rules.Clear(); foreach (var entry in oldRules) rules[entry.Key] = entry.Value;
                objectDbField.SetValue(null, prior); netTime.SetValue(ZNet.instance, oldNet);
                wildWolf.SetValue(null, oldWolf); modified.SetValue(null, oldModified);
                Plugin.ConfigReady = ready; PlacementLifecycle.Ending = ending;
                // Unity's null check skips objects already destroyed, such as the Tameable removed
                // above.
                foreach (var leaked in objects) if (leaked) UnityEngine.Object.DestroyImmediate(leaked);
                // Records passed to Bind as saved are not added again, so each created record is
                // removed and destroyed only once.
                foreach (var record in records) { instances.Remove(record); ZDOMan.instance.DestroyZDO(record); }
                // Refilled from the snapshots, so the live lists end with their original contents.
                chars.Clear(); chars.AddRange(allChars); players.Clear(); players.AddRange(allPlayers);
            }
        }

        /// <summary>
        /// Throws with why on the first false value, which aborts Inspect into its catch; otherwise
        /// increments checks.
        /// </summary>
        static void Require(bool value, string why, ref int checks)
        {
            if (!value) throw new InvalidOperationException(why); checks++;
        }

        /// <summary>
        /// Instantiates the prefab under root and renames it to the prefab name, since rule lookups
        /// and the stable hash in Bind use go.name.
        /// </summary>
        static GameObject Creature(string name, Fixture fixture)
        {
            var go = UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab(name), fixture.Root, false);
            go.name = name; go.transform.position = fixture.Centre; fixture.Objects.Add(go); return go;
        }
        // Bind an otherwise direct local actor so real Awake/UpdateAI/callbacks consult
        // a real ZDO without networking, terrain checks, or an object added to a world.
        static ZNetView Bind(GameObject go, ZDO saved, Fixture fixture)
        {
            // A new record gets the stable hash of the name as its prefab, this session as owner,
            // 50 of 100 health and an untamed flag, and is tracked for cleanup; a saved record is
            // reused unchanged.
            var view = go.GetComponent<ZNetView>();
            var zdo = saved ?? ZDOMan.instance.CreateNewZDO(go.transform.position, go.name.GetStableHashCode());
            if (saved == null) fixture.Records.Add(zdo);
            if (saved == null)
            {
                zdo.SetPrefab(go.name.GetStableHashCode()); zdo.SetOwner(ZDOMan.GetSessionID());
                zdo.Set(ZDOVars.s_health, 50f); zdo.Set(ZDOVars.s_maxHealth, 100f);
                zdo.Set(ZDOVars.s_tamed, false);
            }
            AccessTools.Field(typeof(ZNetView), "m_zdo").SetValue(view, zdo);
            fixture.Instances[zdo] = view;
            // Items need only their view and a spawn time one second back, and return early;
            // creatures continue to the wiring below.
            var item = go.GetComponent<ItemDrop>();
            if (item) { AccessTools.Field(typeof(ItemDrop), "m_nview").SetValue(item, view);
                AccessTools.Field(typeof(ItemDrop), "m_spawnTime").SetValue(item, Time.time - 1f); return view; }
            var human = go.GetComponent<Humanoid>(); var ai = go.GetComponent<MonsterAI>(); var tame = go.GetComponent<Tameable>();
            var sync = go.GetComponent<ZSyncAnimation>();
            // Wires private Character, BaseAI, ZSyncAnimation and Tameable fields by hand so the
            // components use this view and each other, the way they would after a normal spawn.
            AccessTools.Field(typeof(Character), "m_nview").SetValue(human, view);
            AccessTools.Field(typeof(Character), "m_tamed").SetValue(human, false);
            AccessTools.Field(typeof(Character), "m_baseAI").SetValue(human, ai);
            AccessTools.Field(typeof(Character), "m_body").SetValue(human, go.GetComponent<Rigidbody>());
            AccessTools.Field(typeof(Character), "m_animator").SetValue(human, go.GetComponentInChildren<Animator>(true));
            AccessTools.Field(typeof(Character), "m_collider").SetValue(human, go.GetComponent<CapsuleCollider>());
            AccessTools.Field(typeof(BaseAI), "m_nview").SetValue(ai, view);
            AccessTools.Field(typeof(BaseAI), "m_character").SetValue(ai, human);
            AccessTools.Field(typeof(BaseAI), "m_body").SetValue(ai, go.GetComponent<Rigidbody>());
            AccessTools.Field(typeof(BaseAI), "m_animator").SetValue(ai, sync);
            AccessTools.Field(typeof(BaseAI), "m_regenTimer").SetValue(ai, -100f);
            AccessTools.Field(typeof(BaseAI), "m_timeSinceHurt").SetValue(ai, 99999f);
            AccessTools.Field(typeof(ZSyncAnimation), "m_nview").SetValue(sync, view);
            AccessTools.Field(typeof(ZSyncAnimation), "m_animator").SetValue(sync, go.GetComponentInChildren<Animator>(true));
            // Registers the animation trigger and tamed-state RPCs on the view so calls routed
            // through it reach these components.
            view.Register("SetTrigger", (Action<long, string>)Delegate.CreateDelegate(typeof(Action<long,string>), sync, AccessTools.Method(typeof(ZSyncAnimation), "RPC_SetTrigger")));
            AccessTools.Field(typeof(Tameable), "m_nview").SetValue(tame, view);
            AccessTools.Field(typeof(Tameable), "m_character").SetValue(tame, human);
            AccessTools.Field(typeof(Tameable), "m_monsterAI").SetValue(tame, ai);
            AccessTools.Field(typeof(BaseAI), "m_tamable").SetValue(ai, tame);
            view.Register("RPC_SetTamed", (Action<long, bool>)Delegate.CreateDelegate(typeof(Action<long,bool>), human, AccessTools.Method(typeof(Character), "RPC_SetTamed")));
            // Both fire flags set true here are what the durations check later expects to find
            // unchanged.
            ai.m_afraidOfFire = ai.m_avoidFire = true; ai.m_alertedEffects = new EffectList();
            ai.m_fallAsleepDistance = ai.m_wakeupRange = 0f; ai.SetDespawnInDay(false); ai.SetEventCreature(false);
            ai.SetHuntPlayer(false);
            AccessTools.Field(typeof(MonsterAI), "m_updateTargetTimer").SetValue(ai, 1000f);
            // Neutralize effects only on this isolated instance so the feeding/pacify
            // callbacks run without VFX/audio side effects.
            human.m_consumeItemEffects = new EffectList(); tame.m_sootheEffect = new EffectList();
            // The character list was cleared at the start, so after this it holds only creatures
            // made by this run.
            fixture.Chars.Add(human); return view;
        }
    }
}
