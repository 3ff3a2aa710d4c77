/*
 * Runs an in-process check of taming-heart effects against live game singletons, with creatures
 * spawned under a caller-given root. It snapshots static and scene state, installs Harmony hooks,
 * then drives each of seven species through real Tameable methods by reflection. Effect creations
 * are captured only while Run is invoking a method, and the tests compare capture counts before
 * and after each call. Each check throws on its first failure, which ends the sequence in the
 * catch. The finally block then undoes patches, destroys every spawned object and network record,
 * and writes back all snapshotted state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using LetMeTameYou;
using UnityEngine;

namespace RenteNo
{
    /// <summary>
    /// Holds its capture buffers and flags in static fields, so only one Inspect may run at a time.
    /// </summary>
    internal static class Release037Regression
    {
        /// <summary>
        /// One captured EffectList.Create call: the list it ran on and the objects it returned.
        /// </summary>
        private sealed class Emission
        {
            internal EffectList List;
            internal GameObject[] Objects;
        }

        /// <summary>
        /// Filled by Record during Run and emptied only in Inspect's finally block, so counts grow
        /// across species and checks compare against a saved mark.
        /// </summary>
        private static readonly List<Emission> emitted = new List<Emission>();
        /// <summary>
        /// observing gates Record and is true only inside Run; isolateStatistics makes Statistics
        /// swallow player-stat calls on Game.instance.
        /// </summary>
        private static bool observing, isolateStatistics;
        /// <summary>
        /// Counts swallowed stat calls; a completion is expected to add exactly one.
        /// </summary>
        private static int statisticsCalls;
        /// <summary>
        /// Harmony postfix on EffectList.Create; the parameter names must stay __instance and
        /// __result for Harmony to bind them.
        /// </summary>
        private static void Record(EffectList __instance, GameObject[] __result)
        {
            // Creations outside a Run call, such as those made during setup or cleanup, are
            // ignored.
            if (!observing)
            {
                return;
            }

            emitted.Add(new Emission { List = __instance, Objects = __result });
        }

        /// <summary>
        /// Harmony prefix on Game.IncrementPlayerStat; returning false skips the game method,
        /// returning true lets it run.
        /// </summary>
        private static bool Statistics(Game __instance)
        {
            // Other Game objects, or any call made while isolation is off, pass straight through.
            if (!isolateStatistics || __instance != Game.instance)
            {
                return true;
            }

            ++statisticsCalls;
            return false;
        }

        /// <summary>
        /// Returns nothing and reports through Plugin.Info or Plugin.Error; every exception,
        /// including a failed check, is caught here.
        /// </summary>
        internal static void Inspect(Transform root)
        {
            int checks = 0;
            ZNetScene zns = ZNetScene.instance;
            ZNet net = ZNet.instance;
            // These two dictionaries are the live private collections of the scene, so writes
            // below change what the scene sees.
            Dictionary<int, GameObject> names = (Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(zns);
            Dictionary<ZDO, ZNetView> instances = (Dictionary<ZDO, ZNetView>)AccessTools.Field(typeof(ZNetScene), "m_instances").GetValue(zns);
            // Copy taken before any registration so the finally block can put the prefab table
            // back exactly.
            var savedNames = new Dictionary<int, GameObject>(names);
            var objects = new List<GameObject>();
            var records = new List<ZDO>();
            // The network clock field is read now and pinned later, making tick reads repeatable
            // across the checks.
            FieldInfo netTime = AccessTools.Field(typeof(ZNet), "m_netTime");
            object originalTime = netTime.GetValue(net);

            // Snapshots every static value the checks overwrite, so the finally block can restore
            // each one.
            Type tameType = typeof(TameManager);
            FieldInfo wtame = AccessTools.Field(tameType, "wtame");
            FieldInfo modified = AccessTools.Field(tameType, "modifiedTameList");
            object originalWtame = wtame.GetValue(null), originalModified = modified.GetValue(null);
            GameObject originalHeart = TameManager.heartEffectGO;
            ZNetScene originalScene = TameManager.zns;
            bool originalReady = Plugin.ConfigReady;
            bool originalEnding = PlacementLifecycle.Ending;
            Dictionary<string, float> originalValidMeats = Plugin.ValidMeats;
            float originalTameSpeed = Plugin.AddedTameSpeed.Value;
            var harmony = new Harmony("Ellavex.Audit037.Observer");
            MethodInfo create = AccessTools.Method(typeof(EffectList), "Create");
            MethodInfo tameUpdate = AccessTools.Method(typeof(Tameable), "TamingUpdate");
            // The transpiler that carries the heart route; it is removed and reinstalled during
            // the Bjorn control.
            MethodInfo route = AccessTools.Method(typeof(NativeTamingHearts), "Transpiler");
            // True only while the route is unpatched, telling the finally block to reinstall it if
            // a check throws in that window.
            bool routeRemoved = false;

            // Throws with the reason on failure, which jumps to the catch; the count therefore
            // only reports checks that passed.
            void check(bool ok, string reason)
            {
                if (!ok) throw new InvalidOperationException(reason);
                ++checks;
            }

            // Keys the table by the stable hash of the object name, overwriting any entry with the
            // same hash; null or destroyed objects are skipped.
            void register(GameObject go)
            {
                if (go) names[go.name.GetStableHashCode()] = go;
            }

            // Registers every prefab in an effect list so the scene can resolve those effects by
            // hash.
            void registerEffects(EffectList list)
            {
                foreach (var e in list.m_effectPrefabs) if (e != null && e.m_prefab) register(e.m_prefab);
            }

            // Fills in the private cross-references between view, Tameable, Character and
            // MonsterAI by reflection, then adds the view to the scene instances under its record.
            void bind(Tameable tame, ZDO z)
            {
                GameObject go = tame.gameObject; ZNetView nv = go.GetComponent<ZNetView>(); Character animal = go.GetComponent<Character>(); MonsterAI ai = go.GetComponent<MonsterAI>();
                AccessTools.Field(typeof(ZNetView), "m_zdo").SetValue(nv, z);
                AccessTools.Field(typeof(Tameable), "m_nview").SetValue(tame, nv); AccessTools.Field(typeof(Tameable), "m_character").SetValue(tame, animal); AccessTools.Field(typeof(Tameable), "m_monsterAI").SetValue(tame, ai);
                AccessTools.Field(typeof(Character), "m_nview").SetValue(animal, nv); AccessTools.Field(typeof(Character), "m_baseAI").SetValue(animal, ai); AccessTools.Field(typeof(Character), "m_collider").SetValue(animal, go.GetComponent<CapsuleCollider>());
                AccessTools.Field(typeof(BaseAI), "m_nview").SetValue(ai, nv); AccessTools.Field(typeof(BaseAI), "m_character").SetValue(ai, animal); AccessTools.Field(typeof(BaseAI), "m_tamable").SetValue(ai, tame); AccessTools.Field(typeof(BaseAI), "m_alerted").SetValue(ai, false);
                // Marking the record created and listing it in instances lets scene lookups find
                // the view for this record.
                instances[z] = nv; z.Created = true;
                // A Humanoid with a null default item list gets an empty array instead.
                Humanoid hu = go.GetComponent<Humanoid>(); if (hu && hu.m_defaultItems == null) hu.m_defaultItems = Array.Empty<GameObject>();
                MethodInfo setTamed = AccessTools.Method(typeof(Character), "RPC_SetTamed");
                // Forwards a call under this RPC name on the view to Character.RPC_SetTamed, so
                // the completion path can set the tamed state in-process.
                nv.Register("RPC_SetTamed", new Action<long, bool>((sender, value) => setTamed.Invoke(animal, new object[] { sender, value })));
            }

            // Instantiates the prefab under root, gives it a Tameable through TameManager.AddTame
            // if it lacks one, and binds it to a record.
            Tameable spawn(string species, ZDO existing = null)
            {
                GameObject go = UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab(species), root, false);
                go.name = species; objects.Add(go); register(PrefabManager.Instance.GetPrefab(species));
                if (!go.GetComponent<Tameable>()) TameManager.AddTame(go, new LetMeTameYou.LetMeTameYou.TameConfig { consumeItems = "", tamingTime = 120f, fedDuration = 600f, procreation = false });
                Tameable tame = go.GetComponent<Tameable>(); ZNetView nv = go.GetComponent<ZNetView>();
                // New records are queued for destruction; a passed-in record is reused and not
                // queued again.
                ZDO z = existing ?? ZDOMan.instance.CreateNewZDO(go.transform.position, species.GetStableHashCode()); if (existing == null) records.Add(z);
                z.SetPrefab(species.GetStableHashCode()); z.SetOwner(ZDOMan.GetSessionID());
                // Seeds 500 health, a last feeding at the current net time, and 120 seconds of
                // taming left; the checks count down from this 120.
                z.Set(ZDOVars.s_health, 500f); z.Set(ZDOVars.s_tameLastFeeding, net.GetTime().Ticks); z.Set(ZDOVars.s_tameTimeLeft, 120f);
                bind(tame, z); registerEffects(tame.m_sootheEffect); registerEffects(tame.m_petEffect); registerEffects(tame.m_tamedEffect);
                return tame;
            }

            try
            {
                // Fixes the added taming speed at 1 and clears the ending flag, so each progress
                // step is the same size for every species.
                Plugin.AddedTameSpeed.Value = 1f; Plugin.ConfigReady = true; PlacementLifecycle.Ending = false;
                // Net time is pinned at 1200 seconds.
                netTime.SetValue(net, 1200.0);
                // GetMethods returns public methods only, so this rules out a public method named
                // Update on TamingHearts.
                check(!typeof(TamingHearts).GetMethods().Any(m => m.Name == "Update"), "No independent particle/progress update loop");
                GameObject heart = PrefabManager.Instance.GetPrefab("Ellavex_TamingHearts");
                register(heart);
                // activeSelf true but not activeInHierarchy means the template object is enabled
                // while sitting under an inactive parent.
                check(heart && heart.activeSelf && !heart.activeInHierarchy && heart.GetComponent<ZNetView>().m_syncInitialScale, "Heart template registered activeSelf/dormant, scale synchronized");
                GameObject originalBoar = PrefabManager.Instance.GetPrefab("Boar").GetComponent<Tameable>().m_sootheEffect.m_effectPrefabs[0].m_prefab;
                ParticleSystem originalPs = originalBoar.GetComponentInChildren<ParticleSystem>(true), heartPs = heart.GetComponentInChildren<ParticleSystem>(true);
                // The heart system must share start size and renderer material with the Boar's own
                // soothe particles.
                check(heartPs.main.startSize.constant == originalPs.main.startSize.constant && heartPs.GetComponent<ParticleSystemRenderer>().sharedMaterial == originalPs.GetComponent<ParticleSystemRenderer>().sharedMaterial, "Native heart size and material reused");
                check(heartPs.shape.shapeType == ParticleSystemShapeType.Circle && heartPs.shape.radiusThickness == 0f && heartPs.main.scalingMode == ParticleSystemScalingMode.Shape, "Outer ring scales its footprint, not heart size");
                // The Boar's soothe particle system must still have a Sphere shape placed one unit
                // up.
                check(originalPs.shape.shapeType == ParticleSystemShapeType.Sphere && originalPs.transform.localPosition == Vector3.up, "Original native effect remains untouched");
                // Logs every Harmony patch owner on five Tameable methods; GetPatchInfo gives null
                // for an unpatched method, logged as none.
                foreach (var id in new[] { "TamingUpdate", "DecreaseRemainingTime", "OnConsumedItem", "Tame", "Awake" })
                {
                    Patches p = Harmony.GetPatchInfo(AccessTools.Method(typeof(Tameable), id));
                    Plugin.Info("AUDIT037 PATCHES Tameable." + id + " " + (p == null ? "none" : string.Join(";", p.Prefixes.Concat(p.Transpilers).Concat(p.Postfixes).Select(patch => patch.owner + ":" + patch.PatchMethod.DeclaringType?.Name + "." + patch.PatchMethod.Name))));
                }
                // The Record postfix is attached only now, after setup, and it still records only
                // inside Run.
                harmony.Patch(create, postfix: new HarmonyMethod(AccessTools.Method(typeof(Release037Regression), "Record")));
                MethodInfo statPrefix = AccessTools.Method(typeof(Game), "IncrementPlayerStat");
                harmony.Patch(statPrefix, prefix: new HarmonyMethod(AccessTools.Method(typeof(Release037Regression), "Statistics")));
                isolateStatistics = true;
                statisticsCalls = 0;

                // Gives TameManager a Wolf Tameable and an empty modified list before it builds
                // its heart effect.
                wtame.SetValue(null, PrefabManager.Instance.GetPrefab("Wolf").GetComponent<Tameable>());
                modified.SetValue(null, new List<TameManager.ModifiedTame>());
                TameManager.zns = zns;
                register(PrefabManager.Instance.GetPrefab("Boar"));
                // All transforms, inactive ones included, are listed before the build so new root
                // objects can be found afterwards.
                Transform[] previousTransforms = UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None);
                TameManager.createHeartEffect();
                objects.Add(TameManager.heartEffectGO);
                // Every new parentless object made by createHeartEffect is queued for destruction
                // in the finally block.
                objects.AddRange(UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None).Where(t => !previousTransforms.Contains(t) && t.parent == null).Select(t => t.gameObject));
                check(!TameManager.heartEffectGO.activeSelf, "Loaded LetMeTameYou produces the inactive heart donor");

                foreach (string species in new[] { "Boar", "Bjorn", "Greyling", "Greydwarf", "Hare", "Lox", "Wolf" })
                {
                    Tameable tame = spawn(species);
                    ZDO zdo = tame.GetComponent<ZNetView>().GetZDO();
                    Character animal = tame.GetComponent<Character>();
                    MonsterAI ai = tame.GetComponent<MonsterAI>();
                    check(TamingHearts.Ready(tame), species + " initialized native references ready");
                    var origSoothe = tame.m_sootheEffect; var origPet = tame.m_petEffect; var origTamed = tame.m_tamedEffect;
                    Procreation proc = tame.GetComponent<Procreation>();
                    EffectList loveProc = proc ? proc.m_loveEffects : null, birthProc = proc ? proc.m_birthEffects : null;
                    float m_t = tame.m_tamingTime, m_f = tame.m_fedDuration;
                    // The return value of TryNow is not checked; tick feeds only the Bjorn meal
                    // keys.
                    long tick; ServerClock.TryNow(out tick);
                    if (species == "Bjorn")
                    {
                        // For Bjorn, the meal keys place the current tick inside a window: start
                        // is tick minus 30000, end is tick plus 600000, factor 1, and the earlier
                        // window is set to -1.
                        zdo.Set("zf_meal_start_v1", tick - 30000L);
                        zdo.Set("zf_meal_end_v1", tick + 600000L);
                        zdo.Set("zf_meal_factor_v1", 1f);
                        zdo.Set("zf_previous_meal_start_v1", -1L);
                        zdo.Set("zf_previous_meal_end_v1", -1L);
                        // With the route transpiler taken off, one progress step must still take
                        // the time from 120 to 117 and yield a single capture holding an inactive
                        // object with particle systems.
                        harmony.Unpatch(tameUpdate, route);
                        routeRemoved = true;
                        int mark = emitted.Count;
                        Run(tame);
                        check(zdo.GetFloat(ZDOVars.s_tameTimeLeft, 0f) == 117f && emitted.Count == mark + 1 && emitted.Last().Objects.Any(go => go && !go.activeSelf && go.GetComponentsInChildren<ParticleSystem>(true).Length > 0), "Pre-fix dependency effect is instantiated inactive during real progress");
                        // The re-patch uses the "RenteNo" Harmony id, not the observer id. That
                        // way harmony.UnpatchSelf in the finally block never strips the route, and
                        // the check after the loop can find it exactly once.
                        new Harmony("RenteNo").Patch(tameUpdate, transpiler: new HarmonyMethod(route));
                        routeRemoved = false;
                        // Time is reset to 120 so the shared check after this block sees the same
                        // start as every other species.
                        zdo.Set(ZDOVars.s_tameTimeLeft, 120f);
                    }
                    int before = emitted.Count;
                    // With the route installed, one progress step must take the time from 120 to
                    // 117 and add one capture.
                    Run(tame);
                    check(zdo.GetFloat(ZDOVars.s_tameTimeLeft, 0f) == 117f && emitted.Count == before + 1, species + " actual native progress decrements exactly three seconds and emits once");
                    // Single throws unless the capture holds exactly one object, which also ends
                    // the run in the catch.
                    GameObject heartGo = emitted.Last().Objects.Single();
                    ZNetView heartView = heartGo.GetComponent<ZNetView>();
                    check(heartGo.activeInHierarchy && heartView && heartView.IsValid() && heartView.IsOwner(), species + " active effect has one authoritative native ZDO");
                    if (species == "Boar")
                    {
                        // The Boar keeps its own soothe prefab instead of the heart template.
                        check(Utils.GetPrefabName(heartGo) == originalBoar.name, "Boar reference retains original native effect");
                    }
                    else
                    {
                        // Footprint yields the placement center and the scale; the spawned heart
                        // must sit within 0.001 of the center and carry the scale locally and in
                        // its record.
                        TamingHearts.Footprint(tame, out Vector3 center, out Vector3 fp);
                        check(Utils.GetPrefabName(heartGo) == "Ellavex_TamingHearts" && Vector3.Distance(heartGo.transform.position, center) < 0.001f && heartGo.transform.localScale == fp, species + " collider placement/footprint applied");
                        check(heartView.GetZDO().GetVec3(ZDOVars.s_scaleHash, Vector3.zero) == fp, species + " footprint stored in native effect network record");
                        ParticleSystem ps = heartGo.GetComponentInChildren<ParticleSystem>();
                        // Simulates 0.1 seconds from a restart, children included, so particles
                        // exist to measure.
                        ps.Simulate(.1f, true, true);
                        check(ps.particleCount > 0 && ps.main.startSize.constant == originalPs.main.startSize.constant, species + " actual native particles emit without inflated heart size");
                        var particlesAtTenth = new ParticleSystem.Particle[ps.particleCount];
                        ps.GetParticles(particlesAtTenth);
                        // The smallest horizontal distance from the origin is only logged, not
                        // checked.
                        float minimumRadius = particlesAtTenth.Min(p => new Vector2(p.position.x, p.position.z).magnitude);
                        // Each particle must lie on or outside 98 percent of the ellipse with
                        // semi-axes scale.x times radius and scale.z times radius; with scale.x 2,
                        // scale.z 1, radius 0.5 a particle at x 1 scores 1.0 and passes, one at x
                        // 0.7 scores 0.49 and fails.
                        check(particlesAtTenth.All(p => Mathf.Pow(p.position.x / (fp.x * ps.shape.radius), 2) + Mathf.Pow(p.position.z / (fp.z * ps.shape.radius), 2) >= .98f), species + " actual particles start on the exterior body ellipse");
                        Plugin.Info(string.Format("AUDIT037 FOOTPRINT {0} center={1} scale={2} particles={3} simulation={4} minimumSimulationRadius={5:0.###}", species, center, fp, ps.particleCount, ps.main.simulationSpace, minimumRadius));
                        // Detaches the record from the view and the instances table before
                        // destroying the object, so the record survives.
                        ZDO replacementZdo = heartView.GetZDO();
                        heartView.ResetZDO();
                        instances.Remove(replacementZdo);
                        UnityEngine.Object.DestroyImmediate(heartGo);
                        // Handing the record to another session id and rebuilding it through the
                        // scene's CreateObject imitates a copy owned elsewhere, which must not
                        // report itself as owner.
                        replacementZdo.SetOwner(ZDOMan.GetSessionID() + 1);
                        GameObject remoteCopy = (GameObject)AccessTools.Method(typeof(ZNetScene), "CreateObject").Invoke(zns, new object[] { replacementZdo });
                        objects.Add(remoteCopy);
                        records.Add(replacementZdo);
                        check(remoteCopy.activeInHierarchy && ReferenceEquals(remoteCopy.GetComponent<ZNetView>().GetZDO(), replacementZdo) && !remoteCopy.GetComponent<ZNetView>().IsOwner() && remoteCopy.transform.localScale == fp, species + " native remote-ZDO instantiation restores exact position/scale");
                        // Scales the creature by 1.3, measures, then restores its scale; x and z
                        // must grow while y stays.
                        Vector3 originalScale = tame.transform.localScale, originalCenter, larger;
                        tame.transform.localScale = originalScale * 1.3f;
                        TamingHearts.Footprint(tame, out originalCenter, out larger);
                        tame.transform.localScale = originalScale;
                        check(larger.x > fp.x && larger.z > fp.z && larger.y == fp.y, species + " size changes enlarge only the emission footprint");
                    }
                    // Each blocked case below compares with this same mark and with 117 seconds
                    // left, so any one emission or step fails it.
                    before = emitted.Count;
                    // A last feeding of 0 makes the creature hungry.
                    zdo.Set(ZDOVars.s_tameLastFeeding, 0L);
                    Run(tame);
                    check(zdo.GetFloat(ZDOVars.s_tameTimeLeft, 0f) == 117f && emitted.Count == before, species + " hungry native gate has no progress or hearts");
                    zdo.Set(ZDOVars.s_tameLastFeeding, net.GetTime().Ticks);
                    AccessTools.Field(typeof(BaseAI), "m_alerted").SetValue(ai, true);
                    Run(tame);
                    check(zdo.GetFloat(ZDOVars.s_tameTimeLeft, 0f) == 117f && emitted.Count == before, species + " alerted native gate has no progress or hearts");
                    AccessTools.Field(typeof(BaseAI), "m_alerted").SetValue(ai, false);
                    // Ownership goes to another session id and comes back after the call.
                    zdo.SetOwner(ZDOMan.GetSessionID() + 1);
                    Run(tame);
                    check(zdo.GetFloat(ZDOVars.s_tameTimeLeft, 0f) == 117f && emitted.Count == before, species + " nonowner does not duplicate progress or effects");
                    zdo.SetOwner(ZDOMan.GetSessionID());
                    AccessTools.Field(typeof(Character), "m_tamed").SetValue(animal, true);
                    Run(tame);
                    check(zdo.GetFloat(ZDOVars.s_tameTimeLeft, 0f) == 117f && emitted.Count == before, species + " already tamed has no progress hearts");
                    AccessTools.Field(typeof(Character), "m_tamed").SetValue(animal, false);
                    if (species == "Bjorn")
                    {
                        // Bjorn only: with ValidMeats set to null the step must still make no
                        // progress and no capture; the saved value is put back before the check.
                        Plugin.ValidMeats = null;
                        Run(tame);
                        Plugin.ValidMeats = originalValidMeats;
                        check(zdo.GetFloat(ZDOVars.s_tameTimeLeft, 0f) == 117f && emitted.Count == before, "Bjorn suspended progress coefficient/clock path produces no false hearts");
                    }
                    // Cleared of every block, one step takes the time from 117 to 114 and adds one
                    // capture.
                    Run(tame);
                    check(zdo.GetFloat(ZDOVars.s_tameTimeLeft, 0f) == 114f && emitted.Count == before + 1, species + " resumed progression emits once");
                    // Reference checks confirm no effect list was swapped on the Tameable or on
                    // Procreation when present, and the taming and fed durations are unchanged.
                    check(ReferenceEquals(tame.m_sootheEffect, origSoothe) && ReferenceEquals(tame.m_petEffect, origPet) && ReferenceEquals(tame.m_tamedEffect, origTamed) && tame.m_tamingTime == m_t && tame.m_fedDuration == m_f && (!proc || (ReferenceEquals(proc.m_loveEffects, loveProc) && ReferenceEquals(proc.m_birthEffects, birthProc))), species + " feeding/pet/completion/reproduction references and durations preserved");
                    before = emitted.Count; float streakBaseline = zdo.GetFloat(ZDOVars.s_tameTimeLeft, 0f);
                    // A disabled component or a dead flag must leave both capture count and time
                    // left unchanged.
                    tame.enabled = false;
                    Run(tame);
                    tame.enabled = true;
                    check(emitted.Count == before && zdo.GetFloat(ZDOVars.s_tameTimeLeft, 0f) == streakBaseline, species + " disabled Tameable is not made tameable by the visual correction");
                    AccessTools.Field(typeof(Character), "m_isDead").SetValue(animal, true);
                    Run(tame);
                    AccessTools.Field(typeof(Character), "m_isDead").SetValue(animal, false);
                    check(emitted.Count == before && zdo.GetFloat(ZDOVars.s_tameTimeLeft, 0f) == streakBaseline, species + " dead creature emits no new hearts");
                    zdo.Set(ZDOVars.s_tameLastFeeding, 0L);
                    // Food per species: Greyling and Greydwarf get AncientSeed, Hare and Boar get
                    // Carrot, Lox gets Cloudberry, Bjorn and Wolf get RawMeat.
                    string food = species == "Greyling" || species == "Greydwarf" ? "AncientSeed" : species == "Hare" || species == "Boar" ? "Carrot" : species == "Lox" ? "Cloudberry" : "RawMeat";
                    Run(tame, "OnConsumedItem", new object[] { PrefabManager.Instance.GetPrefab(food).GetComponent<ItemDrop>() });
                    // Feeding must add exactly one capture from the soothe list, with no
                    // heart-template object in it.
                    check(emitted.Count == before + 1 && ReferenceEquals(emitted.Last().List, origSoothe) && emitted.Last().Objects.All(go => Utils.GetPrefabName(go) != "Ellavex_TamingHearts"), species + " actual food callback retains its original distinct effect");
                    // The feeding tick must equal the pinned net time, and time left must stay at
                    // 114.
                    check(zdo.GetLong(ZDOVars.s_tameLastFeeding, 0L) == net.GetTime().Ticks && zdo.GetFloat(ZDOVars.s_tameTimeLeft, 0f) == streakBaseline, species + " food callback refreshes feeding without visual progress credit");
                    // With one second left, the next step must finish taming: tamed on the
                    // character and in the record, zero left, one swallowed stat call and one
                    // capture from the tamed list.
                    zdo.Set(ZDOVars.s_tameTimeLeft, 1f); before = emitted.Count; int statBefore = statisticsCalls;
                    Run(tame);
                    Plugin.Info(string.Format("AUDIT037 COMPLETION {0} tamed={1} saved={2} remaining={3} statisticsCalls={4}", species, tame.IsTamed(), zdo.GetBool(ZDOVars.s_tamed, false), zdo.GetFloat(ZDOVars.s_tameTimeLeft, 0f), statisticsCalls - statBefore));
                    check(tame.IsTamed() && zdo.GetBool(ZDOVars.s_tamed, false) && zdo.GetFloat(ZDOVars.s_tameTimeLeft, 0f) == 0f && statisticsCalls == statBefore + 1, species + " native completion branch and native tamed RPC run");
                    check(emitted.Count == before + 1 && ReferenceEquals(emitted.Last().List, origTamed), species + " completion emits only its distinct original effect");
                    before = emitted.Count; Run(tame); check(emitted.Count == before, species + " no hearts after completion");
                    // Untames the creature and leaves a marker string, then spawns a new creature
                    // on the same record to show the record carries over as is.
                    AccessTools.Field(typeof(Character), "m_tamed").SetValue(animal, false); zdo.Set(ZDOVars.s_tamed, false); zdo.Set("zf_037_persistent_marker", "retained");
                    Tameable migrated = spawn(species, zdo); before = emitted.Count; Run(migrated);
                    check(emitted.Count == before + 1 && zdo.GetString("zf_037_persistent_marker", "") == "retained", species + " existing ZDO/new creature references need no saved-heart migration");
                    // The Tameable's view is nulled, then restored before the destroy steps; each
                    // case must add no capture.
                    ZNetView migratedView = migrated.GetComponent<ZNetView>(); AccessTools.Field(typeof(Tameable), "m_nview").SetValue(migrated, null);
                    before = emitted.Count; Run(migrated); check(emitted.Count == before, species + " missing private view safely waits");
                    AccessTools.Field(typeof(Tameable), "m_nview").SetValue(migrated, migratedView);
                    // Any exception from these calls reaches the catch and fails the run, so each
                    // must also complete without throwing.
                    UnityEngine.Object.DestroyImmediate(migrated.GetComponent<MonsterAI>()); Run(migrated); check(emitted.Count == before, species + " Unity-destroyed AI safely waits");
                    UnityEngine.Object.DestroyImmediate(migratedView); Run(migrated); check(emitted.Count == before, species + " Unity-destroyed network view safely waits");
                    // The ending flag blocks emission on the first creature, and it is cleared
                    // again right after.
                    PlacementLifecycle.Ending = true; Run(tame); PlacementLifecycle.Ending = false; check(emitted.Count == before, species + " ending session has no new emissions");
                }
                // The route must appear exactly once among the transpilers of TamingUpdate.
                check(Harmony.GetPatchInfo(tameUpdate).Transpilers.Count(p => p.PatchMethod == route) == 1, "Effect route remains installed exactly once after the negative control");
                Plugin.Info(string.Format("ISOLATED 037 {0} native taming-heart checks passed; active/blocked/resumed/completed/nonowner paths, loaded LMTY setup, native FX remote-ZDO recreation, Unity destruction and size. Creature initialization/reconnect are simulated; no loaded-world visual or two-client qualification.", checks));
            }
            catch (Exception ex) { Plugin.Error("ISOLATED 037 FAILED " + ex); }
            finally
            {
                Plugin.AddedTameSpeed.Value = originalTameSpeed;
                // Clearing the flags first means cleanup creations are not recorded and stat calls
                // run normally again.
                observing = isolateStatistics = false; if (routeRemoved) new Harmony("RenteNo").Patch(tameUpdate, transpiler: new HarmonyMethod(route));
                // UnpatchSelf removes only patches made under the observer id, so the RenteNo
                // route stays.
                harmony.UnpatchSelf();
                // Captured objects with a valid view lose their record link and the record is
                // queued, so the object can be destroyed while its record is removed below.
                foreach (Emission e in emitted) foreach (GameObject go in e.Objects) if (go) { ZNetView nv = go.GetComponent<ZNetView>(); if (nv && nv.IsValid()) { var z = nv.GetZDO(); instances.Remove(z); nv.ResetZDO(); records.Add(z); } UnityEngine.Object.DestroyImmediate(go); }
                emitted.Clear();
                // Spawned creatures and created objects are detached from the instances table
                // before being destroyed.
                foreach (GameObject go in objects) { if (go) { ZNetView nv = go.GetComponent<ZNetView>(); if (nv && nv.IsValid()) { instances.Remove(nv.GetZDO()); nv.ResetZDO(); } UnityEngine.Object.DestroyImmediate(go); } }
                // Distinct stops a ZDO that appears in records twice from being destroyed twice.
                foreach (ZDO z in records.Distinct()) { z.SetOwner(ZDOMan.GetSessionID()); ZDOMan.instance.DestroyZDO(z); }
                // Cleared and refilled in place because the scene keeps this same dictionary
                // object.
                names.Clear(); foreach (KeyValuePair<int, GameObject> e in savedNames) names.Add(e.Key, e.Value);
                netTime.SetValue(net, originalTime); wtame.SetValue(null, originalWtame); modified.SetValue(null, originalModified);
                TameManager.heartEffectGO = originalHeart; TameManager.zns = originalScene; Plugin.ConfigReady = originalReady; PlacementLifecycle.Ending = originalEnding; Plugin.ValidMeats = originalValidMeats;
            }
        }

        /// <summary>
        /// Invokes a Tameable method by name, TamingUpdate with no arguments by default; observing
        /// is true only during the call and is reset even if it throws.
        /// </summary>
        internal static void Run(Tameable tame, string method = "TamingUpdate", object[] args = null)
        {
            observing = true;
            try { AccessTools.Method(typeof(Tameable), method).Invoke(tame, args ?? Array.Empty<object>()); }
            finally { observing = false; }
        }
    }
}
