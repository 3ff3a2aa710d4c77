/*
 * Runs an isolated in-scene check of small-tame feeding: it builds networked creature and food
 * copies under a given root, points the game's item database, network time and taming tables at
 * controlled values, and drives the native consume, hunger and regeneration methods through
 * reflection. Harmony prefixes replace item discovery, movement and facing for one selected AI,
 * and read the static fields that the test loop sets before each patched call. Each Check throws
 * on failure, so the first failed expectation ends the run and is logged. A finally block
 * unpatches, restores every swapped global, and destroys the objects and records it created.
 */
using HarmonyLib;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace RenteNo
{
    internal static class Release040Diagnostics
    {
        /// <summary>
        /// The AI whose item search, movement and facing the prefixes take over; other AIs pass
        /// through to the native methods.
        /// </summary>
        private static MonsterAI selected;
        /// <summary>
        /// The item that the Find prefix hands back as the nearest consumable for the selected AI.
        /// </summary>
        private static ItemDrop meal;
        /// <summary>
        /// The character whose heal text the Heal prefix suppresses.
        /// </summary>
        private static Character healing;
        /// <summary>
        /// Counts how many times the selected AI reached the item search, so a check can tell
        /// whether consumption searched at all.
        /// </summary>
        private static int searches;

        /// <summary>
        /// Harmony prefix: returning false skips the native search, and __result becomes the
        /// prepared meal. Returning true leaves other AIs untouched.
        /// </summary>
        private static bool Find(MonsterAI __instance, ref ItemDrop __result)
        {
            if (__instance != selected) return true;
            searches++;
            __result = meal;
            return false;
        }
        /// <summary>
        /// Shared prefix for both MoveTo and IsLookingAt: the selected AI reports that it arrived
        /// and faces its target, so consumption can go ahead without pathing.
        /// </summary>
        private static bool Move(BaseAI __instance, ref bool __result)
        {
            if (__instance != selected) return true;
            __result = true;
            return false;
        }
        /// <summary>
        /// Prefix that changes the by-ref showText argument before the native Heal runs, so healing
        /// this character shows no floating text.
        /// </summary>
        private static void Heal(Character __instance, ref bool showText)
        {
            if (__instance == healing) showText = false;
        }

        internal static void Inspect(Transform root)
        {
            // Number of passed checks, reported in the final summary.
            int checks = 0;
            bool ready = Plugin.ConfigReady;
            bool ending = PlacementLifecycle.Ending;
            List<GameObject> objects = new List<GameObject>();
            List<ZDO> records = new List<ZDO>();
            ZNet net = ZNet.instance;
            FieldInfo time = AccessTools.Field(typeof(ZNet), "m_netTime");
            object oldTime = time.GetValue(net);
            // Scene map from record to view; entries are added in Network and removed in finally.
            Dictionary<ZDO, ZNetView> instances =
                (Dictionary<ZDO, ZNetView>)AccessTools.Field(typeof(ZNetScene), "m_instances")
                    .GetValue(ZNetScene.instance);
            // Throws with the label as its message, which aborts the run into the catch; the
            // counter only grows for passing checks.
            void Check(bool passed, string label)
            {
                if (!passed) throw new InvalidOperationException(label);
                checks++;
            }
            // The name is reset to the bare species because Network hashes go.name for the prefab
            // id, and an instance name would not match any prefab.
            GameObject Clone(string species)
            {
                GameObject go = UnityEngine.Object.Instantiate(
                    PrefabManager.Instance.GetPrefab(species), root, false);
                go.name = species; objects.Add(go); return go;
            }
            // Builds a record owned by this session with 50 of 100 health and the tamed flag set,
            // attaches it to the view and the scene map, then links the fields that the components
            // would normally fill in Awake. Each call makes a new record, so the dictionary Add
            // never meets a duplicate key.
            ZNetView Network(GameObject go)
            {
                ZNetView view = GetOrAdd<ZNetView>(go);
                ZDO area = ZDOMan.instance.CreateNewZDO(
                    go.transform.position, go.name.GetStableHashCode());
                records.Add(area);
                area.SetPrefab(go.name.GetStableHashCode());
                area.SetOwner(ZDOMan.GetSessionID());
                area.Set(ZDOVars.s_health, 50f);
                area.Set(ZDOVars.s_maxHealth, 100f);
                area.Set(ZDOVars.s_tamed, true);
                AccessTools.Field(typeof(ZNetView), "m_zdo").SetValue(view, area); instances.Add(area, view);
                foreach (Type type in new[] { typeof(Character), typeof(Tameable), typeof(BaseAI),
                    typeof(ItemDrop) })
                {
                    Component component = go.GetComponent(type);
                    // Unity's bool conversion skips the component types that this object lacks.
                    if (component) AccessTools.Field(type, "m_nview").SetValue(component, view);
                }
                Character body = go.GetComponent<Character>();
                MonsterAI ai = go.GetComponent<MonsterAI>();
                Tameable tame = go.GetComponent<Tameable>();
                if (body)
                {
                    AccessTools.Field(typeof(Character), "m_tamed").SetValue(body, true);
                    AccessTools.Field(typeof(Character), "m_baseAI").SetValue(body, ai);
                    AccessTools.Field(typeof(Character), "m_collider").SetValue(
                        body, go.GetComponent<CapsuleCollider>());
                    AccessTools.Field(typeof(BaseAI), "m_character").SetValue(ai, body);
                    AccessTools.Field(typeof(BaseAI), "m_animator").SetValue(
                        ai, go.GetComponent<ZSyncAnimation>());
                    AccessTools.Field(typeof(ZSyncAnimation), "m_animator").SetValue(
                        go.GetComponent<ZSyncAnimation>(), go.GetComponentInChildren<Animator>(true));
                    ZSyncAnimation animation = go.GetComponent<ZSyncAnimation>();
                    AccessTools.Field(typeof(ZSyncAnimation), "m_nview").SetValue(animation, view);
                    // Registers the animation trigger RPC against the private handler, so trigger
                    // calls made during eating reach the animator.
                    view.Register<string>("SetTrigger", (Action<long, string>)Delegate.CreateDelegate(
                        typeof(Action<long, string>), animation,
                        AccessTools.Method(typeof(ZSyncAnimation), "RPC_SetTrigger")));
                    AccessTools.Field(typeof(Tameable), "m_character").SetValue(tame, body);
                    AccessTools.Field(typeof(Tameable), "m_monsterAI").SetValue(tame, ai);
                    AccessTools.Field(typeof(BaseAI), "m_tamable").SetValue(ai, tame);
                }
                return view;
            }
            FieldInfo db = AccessTools.Field(typeof(ObjectDB), "m_instance");
            ObjectDB realDb = ObjectDB.instance;
            FieldInfo matched = AccessTools.Field(Providers.TameManager, "wtame");
            object oldMatch = matched.GetValue(null);
            FieldInfo modified = AccessTools.Field(Providers.TameManager, "modifiedTameList");
            object oldModified = modified.GetValue(null);
            RuleTable<TameRule> active = Providers.Tames;
            Dictionary<string, TameRule> rules = new Dictionary<string, TameRule>((IDictionary<string, TameRule>)active);
            // A dedicated Harmony instance, so UnpatchSelf removes only the patches made here.
            Harmony harmony = new Harmony("Ellavex.Audit040.Feeding");
            try
            {
                // Network time is fixed at 1200 seconds, so the feeding timestamp checked later is
                // predictable.
                Plugin.ConfigReady = true; PlacementLifecycle.Ending = false; time.SetValue(net, 1200d);
                GameObject dbObject = new GameObject("ZF_040_food_database");
                dbObject.transform.SetParent(root, false); objects.Add(dbObject);
                ObjectDB food = dbObject.AddComponent<ObjectDB>();
                // The test database holds three items: the two expected meals plus Resin, which
                // must be rejected.
                foreach (string item in new[] { "AncientSeed", "Dandelion", "Resin" })
                    food.m_items.Add(PrefabManager.Instance.GetPrefab(item));
                // Invoked after m_items is filled, so lookups against the new database see the
                // three items.
                AccessTools.Method(typeof(ObjectDB), "UpdateRegisters").Invoke(food, Array.Empty<object>());
                db.SetValue(null, food); matched.SetValue(null, PrefabManager.Instance.GetPrefab("Wolf").GetComponent<Tameable>());
                // Replaced with a fresh instance of the field's own type, which starts empty.
                modified.SetValue(null, Activator.CreateInstance(AccessTools.Field(Providers.TameManager, "modifiedTameList").FieldType));
                Policy.LimitList(active);
                harmony.Patch(AccessTools.Method(typeof(MonsterAI), "FindClosestConsumableItem"),
                    new HarmonyMethod(AccessTools.Method(typeof(Release040Diagnostics), "Find")));
                foreach (string move in new[] { "MoveTo", "IsLookingAt" })
                    harmony.Patch(AccessTools.Method(typeof(BaseAI), move),
                        new HarmonyMethod(AccessTools.Method(typeof(Release040Diagnostics), "Move")));
                harmony.Patch(AccessTools.Method(typeof(Character), "Heal"),
                    new HarmonyMethod(AccessTools.Method(typeof(Release040Diagnostics), "Heal")));
                foreach (string species in new[] { "Greyling", "Greydwarf" })
                {
                    GameObject go = Clone(species);
                    ProviderProbe.AddTame(go, active[species]);
                    go.GetComponent<Tameable>().m_sootheEffect = new EffectList();
                    go.GetComponent<Humanoid>().m_consumeItemEffects = new EffectList();
                    ZDO area = Network(go).GetZDO();
                    Character body = go.GetComponent<Character>();
                    MonsterAI ai = go.GetComponent<MonsterAI>();
                    Tameable tame = go.GetComponent<Tameable>();
                    float originalDuration = tame.m_fedDuration;
                    float originalRegen = body.m_regenAllHPTime;
                    float originalTaming = tame.m_tamingTime;
                    // The regeneration time must be positive and finite, because the heal check
                    // divides by it.
                    Check(originalRegen > 0f && !float.IsInfinity(originalRegen) && !float.IsNaN(originalRegen),
                        species + " actual native regeneration duration valid");
                    GameObject wallObject = new GameObject("ZF_040_cached_wild_wall");
                    wallObject.transform.SetParent(root, false); objects.Add(wallObject);
                    StaticTarget wall = wallObject.AddComponent<StaticTarget>();
                    AccessTools.Field(typeof(MonsterAI), "m_targetStatic").SetValue(ai, wall);
                    AccessTools.Field(typeof(BaseAI), "m_alerted").SetValue(ai, true);
                    ai.m_consumeItems.Clear(); ai.m_consumeSearchRange = 5f;
                    AccessTools.Field(typeof(BaseAI), "m_tamable").SetValue(ai, null);
                    Check(ai.IsAlerted() && ai.GetStaticTarget() && !ai.GetTargetCreature(),
                        species + " exact native alert/static-target gate blocks consumption before repair");
                    // Prepare is expected to clear the wall and alert, then restore the diet in
                    // the order Dandelion then AncientSeed, the 15/1.5/10 ranges and the cache.
                    Check(SmallTameFood.Prepare(ai), species + " current owner repair succeeds");
                    Check(!ai.GetStaticTarget() && !ai.IsAlerted(), species + " abandoned wild wall/alert cleared");
                    Check(ai.m_consumeItems.Select(i => Utils.GetPrefabName(i.gameObject)).SequenceEqual(
                        new[] { "Dandelion", "AncientSeed" }) && ai.m_consumeSearchRange == 15f &&
                        ai.m_consumeRange == 1.5f && ai.m_consumeSearchInterval == 10f,
                        species + " current server diet and search ranges restored");
                    Check(AccessTools.Field(typeof(BaseAI), "m_tamable").GetValue(ai) == (object)tame,
                        species + " native feeding cache repaired");
                    MethodInfo callback = AccessTools.Method(typeof(Tameable), "OnConsumedItem");
                    // Thirty repeated calls, followed by a count of exactly one OnConsumedItem
                    // delegate bound to this Tameable, show that Prepare does not stack
                    // subscriptions.
                    for (int attempt = 0; attempt < 30; attempt++)
                        Check(SmallTameFood.Prepare(ai), species + " repeated owner refresh");
                    Check(ai.m_onConsumedItem.GetInvocationList().Count(d =>
                        d.Method == callback && d.Target == (object)tame) == 1,
                        species + " exactly one native consumed callback");
                    // A foreign subscriber that counts calls, used to show that feeding keeps
                    // delegates it does not own.
                    int otherCalls = 0; Action<ItemDrop> other = _ => otherCalls++;
                    ai.m_onConsumedItem += other;
                    // Resin is in the database but not in the restored diet, so the native
                    // candidate test must refuse it.
                    ItemDrop rejected = PrefabManager.Instance.GetPrefab("Resin").GetComponent<ItemDrop>();
                    Check(!(bool)AccessTools.Method(typeof(MonsterAI), "CanConsume").Invoke(ai, new object[] { rejected.m_itemData }),
                        species + " native candidate rejects resin");
                    foreach (string item in new[] { "AncientSeed", "Dandelion" })
                    {
                        // These statics must be set before UpdateConsumeItem, because the prefixes
                        // read them during that call.
                        selected = ai; healing = body; meal = Clone(item).GetComponent<ItemDrop>();
                        Network(meal.gameObject); meal.m_itemData.m_stack = 3;
                        // The spawn time is moved one second into the past.
                        AccessTools.Field(typeof(ItemDrop), "m_spawnTime").SetValue(meal, Time.time - 1f);
                        Check((bool)AccessTools.Method(typeof(MonsterAI), "CanConsume").Invoke(ai, new object[] { meal.m_itemData }),
                            species + " actual native candidate accepts " + item);
                        // A zero last-feeding time makes the animal hungry before the meal.
                        area.Set(ZDOVars.s_tameLastFeeding, 0L);
                        int before = otherCalls; searches = 0;
                        AccessTools.Field(typeof(MonsterAI), "m_consumeTarget").SetValue(ai, null);
                        // A search timer of 11 is above the 10-second interval restored earlier,
                        // so this update reaches the search.
                        AccessTools.Field(typeof(MonsterAI), "m_consumeSearchTimer").SetValue(ai, 11f);
                        // Expects one search and the stack to drop from 3 to 2, meaning one item
                        // was eaten.
                        Check((bool)AccessTools.Method(typeof(MonsterAI), "UpdateConsumeItem")
                            .Invoke(ai, new object[] { (Humanoid)body, .1f }) &&
                            searches == 1 && meal.m_itemData.m_stack == 2,
                            species + " native consumption removes exactly one " + item);
                        // The stored feeding time must equal the current network time in ticks,
                        // and the foreign delegate must have fired exactly once more.
                        Check(!tame.IsHungry() && area.GetLong(ZDOVars.s_tameLastFeeding, 0L) == net.GetTime().Ticks &&
                            otherCalls == before + 1, species + " native timer and foreign delegate preserved");
                        AccessTools.Field(typeof(MonsterAI), "m_consumeSearchTimer").SetValue(ai, 11f);
                        // A second update with the timer still past the interval must not search,
                        // because the animal is now fed.
                        searches = 0; AccessTools.Method(typeof(MonsterAI), "UpdateConsumeItem").Invoke(ai, new object[] { (Humanoid)body, .1f });
                        Check(searches == 0 && meal.m_itemData.m_stack == 2,
                            species + " fed wounded animal does not waste another meal");
                        // 30,000,000 ticks of 100 ns is 3 seconds, matching the 3 put into the
                        // regeneration timer below.
                        area.Set(ZDOVars.s_worldTimeHash, net.GetTime().Ticks - 30000000L);
                        AccessTools.Field(typeof(BaseAI), "m_regenTimer").SetValue(ai, 3f);
                        float regenBefore = body.GetHealth();
                        AccessTools.Method(typeof(BaseAI), "UpdateRegeneration").Invoke(ai, new object[] { .1f });
                        // The expected gain 300/originalRegen is the 100 max health times the
                        // 3-second timer, divided by the full-regeneration time. With
                        // originalRegen 3600 that is about 0.083 HP.
                        Check(body.GetHealth() > regenBefore &&
                            Mathf.Abs(body.GetHealth() - regenBefore - 300f / originalRegen) < .001f,
                            species + " real native RPC_Heal restores HP at unchanged regeneration rate");
                    }
                    // A second networked creature serves as a genuine combat target, which Prepare
                    // must leave alone.
                    GameObject alt = Clone("Greydwarf"); GetOrAdd<Tameable>(alt); Network(alt);
                    Character realTarget = alt.GetComponent<Character>();
                    AccessTools.Field(typeof(MonsterAI), "m_targetCreature").SetValue(ai, realTarget);
                    AccessTools.Field(typeof(BaseAI), "m_alerted").SetValue(ai, true);
                    Check(SmallTameFood.Prepare(ai) && ai.IsAlerted() && ai.GetTargetCreature() == realTarget,
                        species + " real creature target and combat alert untouched");
                    AccessTools.Field(typeof(MonsterAI), "m_targetCreature").SetValue(ai, null);
                    Check(SmallTameFood.Prepare(ai) && ai.IsAlerted(),
                        species + " alert without abandoned static target not forcibly reset");
                    // Resetting last feeding to zero makes the animal hungry again, and the
                    // following update must then add no health.
                    area.Set(ZDOVars.s_tameLastFeeding, 0L);
                    AccessTools.Field(typeof(BaseAI), "m_regenTimer").SetValue(ai, 3f);
                    float hungryHealth = body.GetHealth();
                    AccessTools.Method(typeof(BaseAI), "UpdateRegeneration").Invoke(ai, new object[] { .1f });
                    Check(body.GetHealth() == hungryHealth && tame.IsHungry(),
                        species + " hungry animals cannot regenerate for free");
                    Check(tame.m_fedDuration == originalDuration && tame.m_tamingTime == originalTaming &&
                        body.m_regenAllHPTime == originalRegen,
                        species + " feeding/taming durations and healing coefficients unchanged");
                    PropertyInfo owner = AccessTools.Property(typeof(ZDO), "Owner");
                    owner.SetValue(area, false, null); ai.m_consumeItems.Clear();
                    Check(!SmallTameFood.Prepare(ai) && ai.m_consumeItems.Count == 0,
                        species + " remote/nonowner does not repair authoritative feeding");
                    owner.SetValue(area, true, null); Plugin.ConfigReady = false;
                    Check(!SmallTameFood.Prepare(ai), species + " unavailable server rules wait");
                    Plugin.ConfigReady = true; PlacementLifecycle.Ending = true;
                    Check(!SmallTameFood.Prepare(ai), species + " scene teardown does not touch feeding");
                    PlacementLifecycle.Ending = false; UnityEngine.Object.DestroyImmediate(tame);
                    Check(!SmallTameFood.Prepare(ai), species + " destroyed Tameable safely waits");
                    // A new Tameable gets the old fed duration, so the rebind check runs with the
                    // same timing.
                    go.AddComponent<Tameable>().m_fedDuration = originalDuration;
                    Check(SmallTameFood.Prepare(ai), species + " replacement Tameable rebinds without resetting health/data");
                    // Counts by method regardless of target, so a callback left behind by the
                    // destroyed Tameable would make the count two.
                    Check(ai.m_onConsumedItem.GetInvocationList().Count(d => d.Method == callback) == 1 &&
                        ai.m_onConsumedItem.GetInvocationList().Any(d => d.Equals(other)),
                        species + " destroyed native callback removed, foreign callback retained");
                    Plugin.Info($"AUDIT040 FEEDING {species} nativeAI={ai.GetType().Name} fedDuration={originalDuration} regenAllHPTime={originalRegen} HP={body.GetHealth():G9}/{body.GetMaxHealth():G9}; native eating/healing with path, facing and discovery supplied.");
                }
                // These creatures must not be reported as allowed small-tame species.
                Check(!SmallTameFood.Species("Greydwarf_Elite") && !SmallTameFood.Species("Greydwarf_Shaman") && !SmallTameFood.Species("Bjorn"),
                    "Species permissions and other creature AI unchanged");
                Plugin.Info($"ISOLATED 040 {checks} native small-tame feeding checks passed; real RemoveOne, candidate matching, callback, hunger and RPC_Heal; cached wild static target regression, owner/lifecycle, seed/dandelion meals and rejected resin. Inactive Awake references, target state, path/facing and item discovery supplied; cosmetics muted (qualified separately by 037); no loaded-world or two-client validation.");
            }
            catch (Exception error) { Plugin.Error("ISOLATED 040 FAILED " + error); }
            finally
            {
                // Unpatching happens first, so the restored globals are not read through the
                // prefixes. The rule table is refilled from the copy in place, keeping the same
                // table object.
                harmony.UnpatchSelf(); selected = null; meal = null; healing = null; SmallTameFood.Reset();
                active.Clear(); foreach (KeyValuePair<string, TameRule> rule in rules) active.Add(rule.Key, rule.Value);
                db.SetValue(null, realDb); time.SetValue(net, oldTime); matched.SetValue(null, oldMatch);
                modified.SetValue(null, oldModified); Plugin.ConfigReady = ready; PlacementLifecycle.Ending = ending;
                // Views are destroyed before their records leave the scene map and are destroyed, so
                // no map entry outlives its record.
                foreach (GameObject go in objects) if (go) UnityEngine.Object.DestroyImmediate(go);
                foreach (ZDO area in records) { instances.Remove(area); ZDOMan.instance.DestroyZDO(area); }
            }
        }

        /// <summary>
        /// Unity's bool conversion treats a destroyed component as missing, so a new one is added
        /// in that case.
        /// </summary>
        internal static T GetOrAdd<T>(GameObject go) where T : Component =>
            go.GetComponent<T>() ? go.GetComponent<T>() : go.AddComponent<T>();
    }
}
