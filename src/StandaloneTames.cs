/*
 * Converts selected creature prefabs in the running scene into tameable, breedable animals and can
 * undo every such edit. Prepare runs once per scene instance: it edits prefab components from
 * configured rules and pushes a restore action for each changed field or added component onto a
 * stack. ApplySpecies then layers per-species edits on their own stack, so a species can be
 * reapplied by itself, and RefreshSpecies brings characters that already spawned into line with
 * the updated prefabs. Generated baby and egg prefabs are placed under an inactive holder and
 * added to the scene's prefab table. Restore undoes the species layers first and the base edits
 * last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RenteNo
{
    internal static class StandaloneTames
    {
        /// <summary>
        /// Gives direct access to the scene's private hash-to-prefab table, so Register can insert
        /// generated prefabs and its undo step can remove them.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<int, GameObject>> Prefabs = AccessTools.FieldRefAccess<ZNetScene, Dictionary<int, GameObject>>("m_namedPrefabs");
        /// <summary>
        /// Delegate to ObjectDB's private register rebuild. Egg calls it after adding an item, and
        /// the undo step calls it after removing one, so item lookups see the change.
        /// </summary>
        private static readonly Action<ObjectDB> UpdateItems = AccessTools.MethodDelegate<Action<ObjectDB>>(AccessTools.Method(typeof(ObjectDB), "UpdateRegisters"));
        /// <summary>
        /// Base undo stack for Prepare-level edits. Entries run last-in-first-out, so later edits
        /// are reverted before the ones they were built on.
        /// </summary>
        private static readonly Stack<Action> undo = new Stack<Action>();
        /// <summary>
        /// Per-species undo stacks. Each holds only the latest ApplySpecies edits for that species
        /// and is emptied before that species is reapplied.
        /// </summary>
        private static readonly Dictionary<string, Stack<Action>> overlays = new Dictionary<string, Stack<Action>>(StringComparer.Ordinal);
        /// <summary>
        /// Remember and Get push onto whatever stack this points at. It points at undo except while
        /// ApplySpecies runs, which switches it to a species stack and switches it back in finally.
        /// Register and Egg always push to undo directly.
        /// </summary>
        private static Stack<Action> changes = undo;
        /// <summary>
        /// Species given a Tameable only so they can breed or be ridden. ProgressAllowed refuses
        /// taming progress for untamed members of these species.
        /// </summary>
        private static readonly HashSet<string> activityOnlyTames = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Inactive parent for generated templates. Because it is inactive, its children stay
        /// inactive in the hierarchy even after Register turns on their own active flag.
        /// </summary>
        private static GameObject holder;
        /// <summary>
        /// Scene that Prepare last completed for. It blocks repeated preparation and tells
        /// RefreshSpecies whether a full Prepare is still needed.
        /// </summary>
        private static ZNetScene prepared;
        private const BindingFlags Fields = BindingFlags.Public | BindingFlags.Instance;
        /// <summary>
        /// The scene's private handler for a destroyed ZDO. It is used to drop only the local
        /// instance of a character.
        /// </summary>
        private static readonly Action<ZNetScene, ZDO> UnloadLocal = AccessTools.MethodDelegate<Action<ZNetScene, ZDO>>(AccessTools.Method(typeof(ZNetScene), "OnZDODestroyed"));

        internal static void Restore()
        {
            // Species layers are popped first because their saved values were captured after the
            // base edits. Popping them restores the base-edited values, and the base stack then
            // restores the originals. Popping in the other order would leave the base-edited
            // values in place.
            foreach (Stack<Action> species in overlays.Values)
                while (species.Count > 0) species.Pop()();
            overlays.Clear();
            changes = undo;
            while (undo.Count > 0) undo.Pop()();
            activityOnlyTames.Clear();
            // Destroying the holder also destroys every generated template beneath it.
            if (holder) UnityEngine.Object.Destroy(holder);
            holder = null;
            prepared = null;
        }

        /// <summary>
        /// Saves the current value of each named field and pushes a setter that writes it back,
        /// skipping the write if the component has since been destroyed. Each name must be a public
        /// instance field of T; an unknown name gives a null FieldInfo and GetValue throws. For
        /// reference-type fields only the reference is saved, so a later reassignment is undone but
        /// a change made inside the object is not.
        /// </summary>
        private static void Remember<T>(T component, params string[] names) where T : Component
        {
            foreach (string name in names)
            {
                FieldInfo field = typeof(T).GetField(name, Fields);
                object old = field.GetValue(component);
                changes.Push(() => { if (component) field.SetValue(component, old); });
            }
        }

        /// <summary>
        /// Returns the existing component, or adds one and records its removal. On undo only
        /// components added here are destroyed.
        /// </summary>
        private static T Get<T>(GameObject go) where T : Component
        {
            T component = go.GetComponent<T>();
            if (component) return component;
            component = go.AddComponent<T>();
            changes.Push(() => { if (component) UnityEngine.Object.DestroyImmediate(component); });
            return component;
        }

        /// <summary>
        /// Replaces AnimalAI with MonsterAI and carries over shared settings. Does nothing when the
        /// object has no AnimalAI.
        /// </summary>
        private static void ReplaceAI(GameObject go)
        {
            AnimalAI animal = go.GetComponent<AnimalAI>();
            if (!animal) return;
            // Snapshot of every writable public instance field, including those AnimalAI inherits.
            // The undo step uses it to rebuild the removed component.
            var saved = typeof(AnimalAI).GetFields(Fields).Where(f => !f.IsStatic && !f.IsInitOnly).ToDictionary(f => f, f => f.GetValue(animal));
            UnityEngine.Object.DestroyImmediate(animal);
            // The undo step recreates AnimalAI only if the object still exists and has no AnimalAI
            // yet.
            changes.Push(() => {
                if (!go || go.GetComponent<AnimalAI>()) return;
                AnimalAI restored = go.AddComponent<AnimalAI>();
                foreach (KeyValuePair<FieldInfo, object> pair in saved) pair.Key.SetValue(restored, pair.Value);
            });
            // Get pushes the MonsterAI removal after the AnimalAI rebuild. Undo therefore removes
            // MonsterAI before AnimalAI is re-added.
            MonsterAI monster = Get<MonsterAI>(go);
            // Only fields declared on a type MonsterAI also inherits from are copied, so fields
            // specific to AnimalAI are skipped.
            foreach (KeyValuePair<FieldInfo, object> pair in saved)
                if (pair.Key.DeclaringType.IsAssignableFrom(typeof(MonsterAI))) pair.Key.SetValue(monster, pair.Value);
            monster.m_fleeIfHurtWhenTargetCantBeReached = false;
        }

        internal static void Prepare(ZNetScene scene)
        {
            // Clients wait until server settings have arrived and config is ready. The same scene
            // instance is never prepared twice.
            if (!scene || !ObjectDB.instance || !ZNet.instance || prepared == scene || ((!ZNet.instance.IsServer() && (!StandaloneSettings.Received || !Plugin.ConfigReady))))
                return;
            StandaloneSettings.StartServerSession(ZNet.instance);
            // Marked as prepared before the edits start. The donor check below clears it again so
            // a later call can retry.
            prepared = scene;
            Policy.LimitList(Providers.Tames);
            holder = new GameObject("Ellavex_TameTemplates");
            holder.SetActive(false);
            holder.transform.SetParent(scene.transform, false);
            // The Boar's Tameable serves as donor for missing effects. Without it Prepare rolls
            // back the holder and makes no changes.
            var donor = scene.GetPrefab("Boar")?.GetComponent<Tameable>();
            if (!donor)
            {
                prepared = null;
                UnityEngine.Object.Destroy(holder);
                holder = null;
                return;
            }

            // Rule-driven edits run only when no external taming provider is loaded.
            if (Providers.Taming == null) foreach (var pair in Providers.Tames)
            {
                GameObject go = scene.GetPrefab(pair.Key);
                TameRule rule = pair.Value;
                // Skips players, growing babies, non-characters, prefabs without AI, and rules
                // that remove taming.
                if (!go || go.GetComponent<Player>() || go.GetComponent<Growup>() || !go.GetComponent<Character>() || !go.GetComponent<BaseAI>() || rule.removeTameable)
                    continue;
                if (!go.GetComponent<MonsterAI>()) ReplaceAI(go);
                MonsterAI monster = go.GetComponent<MonsterAI>();
                if (!monster) continue;

                Tameable tame = Get<Tameable>(go);
                Remember(tame, "m_commandable", "m_tamingTime", "m_fedDuration", "m_petEffect", "m_sootheEffect", "m_tamedEffect");
                tame.m_commandable = rule.commandable;
                tame.m_tamingTime = rule.tamingTime;
                tame.m_fedDuration = rule.fedDuration;
                // Donor effects only fill in effect lists that are empty; existing effects are
                // kept.
                if (tame.m_petEffect.m_effectPrefabs.Length == 0) tame.m_petEffect = donor.m_petEffect;
                if (tame.m_sootheEffect.m_effectPrefabs.Length == 0) tame.m_sootheEffect = donor.m_sootheEffect;
                if (tame.m_tamedEffect.m_effectPrefabs.Length == 0) tame.m_tamedEffect = donor.m_tamedEffect;

                Remember(monster, "m_consumeItems", "m_consumeRange", "m_consumeSearchRange", "m_consumeSearchInterval", "m_enableHuntPlayer");
                monster.m_enableHuntPlayer = false;
                monster.m_consumeRange = rule.consumeRange;
                monster.m_consumeSearchRange = rule.consumeSearchRange;
                monster.m_consumeSearchInterval = rule.consumeSearchInterval;
                // The comma list is trimmed per name, and unknown names are dropped. For example,
                // "A, B ,X" with X unknown gives the items A and B; an empty string gives an empty
                // list.
                monster.m_consumeItems = rule.consumeItems.Split(',').Select(n => ObjectDB.instance.GetItemPrefab(n.Trim())?.GetComponent<ItemDrop>()).Where(item => item).ToList();

                Character character = go.GetComponent<Character>();
                Remember(character, "m_group");
                // A special group wins. Otherwise hostileToSelf gives an empty group, and any
                // other case uses the prefab name, so all members of the species share a group.
                character.m_group = rule.specialGroup.Length > 0 ? rule.specialGroup : rule.hostileToSelf ? "" : pair.Key;
                if (rule.procreation) Breed(scene, go, rule, donor.GetComponent<Procreation>());
            }

            // Each species named by either settings source is applied once, even when both sources
            // list it.
            foreach (string species in NaturalFoodSettings.ActiveSpecies.Concat(SpeciesActivitySettings.Entries.Select(e => e.Key)).Distinct(StringComparer.Ordinal))
                ApplySpecies(scene, species, donor);
            Policy.QueueRefresh();
            MountRegistry.Queue();
        }

        private static void ApplySpecies(ZNetScene scene, string species, Tameable donor)
        {
            // Undoes this species' earlier layer first so that reapplying does not stack edits. If
            // the prefab is not eligible, the method returns with the old layer already undone.
            if (overlays.TryGetValue(species, out Stack<Action> applied)) while (applied.Count > 0) applied.Pop()();
            activityOnlyTames.Remove(species);
            GameObject go = scene.GetPrefab(species);
            if (!NaturalFoodSettings.Eligible(go)) return;
            // From here until finally, Remember and Get record into this species' fresh stack.
            changes = overlays[species] = new Stack<Action>();
            try
            {
                NaturalFoodRule native = NaturalFoodSettings.Active(species);
                if (native != null)
                {
                    var items = NaturalFoodSettings.Items(native);
                    if (items != null)
                    {
                        if (!go.GetComponent<MonsterAI>()) ReplaceAI(go);
                        Tameable tame = go.GetComponent<Tameable>();
                        // Donor effects are copied only onto a Tameable added here. An existing
                        // one keeps its own effects.
                        if (!tame)
                        {
                            tame = Get<Tameable>(go);
                            tame.m_petEffect = donor.m_petEffect;
                            tame.m_sootheEffect = donor.m_sootheEffect;
                            tame.m_tamedEffect = donor.m_tamedEffect;
                        }
                        Remember(tame, "m_tamingTime");
                        Remember(go.GetComponent<MonsterAI>(), "m_consumeItems");
                        NaturalFoodSettings.Apply(tame, native, items);
                    }
                }

                if (!SpeciesActivitySettings.TryGet(species, out SpeciesActivities activity)) return;
                // Uses the provider's rule if there is one, otherwise a default rule for this
                // prefab name.
                TameRule rule = Providers.Tames.TryGetValue(species, out TameRule supplied) && supplied != null ? supplied : new TameRule { PrefabName = species };
                // Breed sets the partner range to 4 × size, so size = range / 4 makes it equal the
                // measured range. For example, a range of 12 gives size 3, partner range 12 and
                // total range 30.
                if (supplied == null && activity.breeding == true) rule.size = DefaultPartnerRange(go) / 4f;
                // The settings return nullable flags, so only an explicit true counts.
                if (SpeciesActivitySettings.Breeding(species) == true || SpeciesActivitySettings.Riding(species) == true)
                {
                    if (!go.GetComponent<MonsterAI>()) ReplaceAI(go);
                    // A Tameable added only for breeding or riding is tracked so that
                    // ProgressAllowed can block taming progress for this species.
                    if (!go.GetComponent<Tameable>())
                    {
                        activityOnlyTames.Add(species);
                        Tameable tame = Get<Tameable>(go);
                        tame.m_tamedEffect = donor.m_tamedEffect;
                        tame.m_petEffect = donor.m_petEffect;
                        tame.m_sootheEffect = donor.m_sootheEffect;
                    }
                    Procreation packaged = go.GetComponent<Procreation>();
                    // A breeding setup is added only when the prefab has no Procreation with an
                    // offspring already assigned.
                    if (SpeciesActivitySettings.Breeding(species) == true && (!packaged || !packaged.m_offspring))
                        Breed(scene, go, rule, donor.GetComponent<Procreation>());
                }
                if (activity.keepYoung && !scene.GetPrefab("Mini" + species)) Mini(scene, go, rule);
            }
            finally { changes = undo; }
        }

        /// <summary>
        /// Applies changed species to the prefabs, then updates live characters of those species to
        /// match.
        /// </summary>
        internal static void RefreshSpecies(IEnumerable<string> changed)
        {
            ZNetScene scene = ZNetScene.instance;
            // If the current scene has not been prepared, a full Prepare runs instead, and it
            // covers every species.
            if (!scene || prepared != scene)
            {
                if (scene) Prepare(scene);
                return;
            }
            HashSet<string> set = new HashSet<string>(changed, StringComparer.Ordinal);
            if (set.Count == 0) return;

            Tameable donor = scene.GetPrefab("Boar").GetComponent<Tameable>();
            foreach (string species in set) ApplySpecies(scene, species, donor);

            // Iterates over a snapshot because UnloadLocal can remove characters while the loop
            // runs.
            foreach (Character character in Character.GetAllCharacters().ToArray())
            {
                if (!character || character is Player || character.IsDead() || character.GetComponent<Growup>()) continue;
                string species = Utils.GetPrefabName(character.gameObject);
                if (!set.Contains(species)) continue;
                GameObject prefab = scene.GetPrefab(species);
                ZNetView view = character.GetComponent<ZNetView>();
                if (!view || !view.IsValid() || !prefab) continue;
                Tameable tame = character.GetComponent<Tameable>();
                Tameable source = prefab.GetComponent<Tameable>();
                bool flaggedSeal = species == "Seal" && SpeciesActivitySettings.Riding(species) == true &&
                                   prefab.GetComponent<MonsterAI>();
                // If an untamed character (or a rideable Seal whose prefab now has MonsterAI) has
                // a different AI type than its prefab, it is unloaded. Otherwise its components
                // are patched in place.
                if ((!character.IsTamed() || flaggedSeal) && (bool)character.GetComponent<AnimalAI>() != (bool)prefab.GetComponent<AnimalAI>())
                    // Destroy the local instance without authoritative deletion and let the newly applied native load path rebuild it.
                    UnloadLocal(scene, view.GetZDO());
                else
                {
                    if (source && !tame && character.GetComponent<MonsterAI>()) tame = AdministrativeTaming.Attach(character);
                    if (tame)
                    {
                        // Taming time comes from the prefab's Tameable, or from the donor when the
                        // prefab has none.
                        tame.m_tamingTime = source ? source.m_tamingTime : donor.m_tamingTime;
                        MonsterAI monster = character.GetComponent<MonsterAI>();
                        MonsterAI packaged = prefab.GetComponent<MonsterAI>();
                        // Each character gets its own copy of the prefab's food list, or an empty
                        // list when there is nothing to copy.
                        if (monster) monster.m_consumeItems = packaged && packaged.m_consumeItems != null ? new List<ItemDrop>(packaged.m_consumeItems) : new List<ItemDrop>();
                    }
                    // Only the owner writes to the ZDO, marking a tamed character whose prefab has
                    // no Tameable.
                    if (tame && !source && character.IsTamed() && view.IsOwner())
                        view.GetZDO().Set("zf_admin_tame_v1", true);
                    // An untamed character that still carries a Tameable its prefab lacks is
                    // unloaded rather than patched.
                    if (!source && !character.IsTamed() && tame)
                        UnloadLocal(scene, view.GetZDO());
                    else
                    {
                        Procreation loaded = character.GetComponent<Procreation>();
                        Procreation packaged = prefab.GetComponent<Procreation>();
                        if (packaged && packaged.m_offspring && tame)
                        {
                            if (!loaded) loaded = character.gameObject.AddComponent<Procreation>();
                            // When the offspring changes, the private m_offspringPrefab field is
                            // cleared before the prefab's values are copied over.
                            if (loaded.m_offspring != packaged.m_offspring)
                                AccessTools.Field(typeof(Procreation), "m_offspringPrefab").SetValue(loaded, null);
                            // Copies every writable public instance field from the prefab's
                            // Procreation onto the character's.
                            foreach (FieldInfo field in typeof(Procreation).GetFields(Fields))
                                if (!field.IsStatic && !field.IsInitOnly) field.SetValue(loaded, field.GetValue(packaged));
                            loaded.enabled = true;
                        }
                        else if (loaded) loaded.enabled = false;
                    }
                }
            }
        }

        /// <summary>
        /// Estimates the partner check range from body size. The horizontal half-extent is the
        /// larger of half the model footprint and the farthest reach of any body capsule, then
        /// scaled and padded.
        /// </summary>
        private static float DefaultPartnerRange(GameObject adult)
        {
            Vector3 model = MountMorphology.Reference(adult);
            float half = Mathf.Max(model.x, model.z) * 0.5f;
            Sadle saddle = adult.GetComponent<Tameable>()?.m_saddle;
            // Only enabled, non-trigger body capsules outside the saddle count; each is measured
            // horizontally from the creature's origin with its caps included.
            foreach (CapsuleCollider collider in adult.GetComponentsInChildren<CapsuleCollider>(true))
            {
                if (!collider.enabled || collider.isTrigger || saddle && collider.transform.IsChildOf(saddle.transform)) continue;
                Transform transform = collider.transform;
                // Capsule direction 0, 1 or 2 selects the x, y or z axis as the capsule's long
                // axis.
                int index = collider.direction;
                Vector3 axis = Vector3.zero;
                axis[index] = 1f;
                Vector3 global = transform.TransformVector(axis);
                Vector3 scale = transform.lossyScale;
                // The radius is scaled by the larger of the two scales across the long axis.
                float radius = collider.radius * Mathf.Max(Mathf.Abs(scale[(index + 1) % 3]), Mathf.Abs(scale[(index + 2) % 3]));
                // Half the length of the capsule's core segment: half the scaled height minus the
                // radius, never below zero.
                Vector3 globalHalf = global.normalized * Mathf.Max(0f, collider.height * global.magnitude * .5f - radius);
                Vector3 center = transform.TransformPoint(collider.center) - adult.transform.position;
                Vector3 a = center - globalHalf, b = center + globalHalf;
                // Horizontal distance from the origin to the farther end of the segment, plus the
                // radius for the rounded cap.
                float farthest = Mathf.Max(new Vector2(a.x, a.z).magnitude, new Vector2(b.x, b.z).magnitude) + radius;
                if (MovementMath.Finite(farthest)) half = Mathf.Max(half, farthest);
            }
            // Male/female species use 1 plus MaleFactor; any other sex mode uses 2.
            float scalar = AnimalSexState.SpeciesMode(adult.name) == SexMode.MaleFemale
                ? 1f + BearGenetics.MaleFactor.Value
                : 2f;
            // Example: a half-extent of 2 with scalar 2 gives 5. A half-extent of 1 gives 3, which
            // is raised to the minimum of 4.
            return Mathf.Max(4f, half * scalar + 1f);
        }

        /// <summary>
        /// Sets up breeding on the adult from the rule, chooses or builds an offspring (baby or
        /// egg), and applies the rule's grow time to whatever grows up from it.
        /// </summary>
        private static void Breed(ZNetScene scene, GameObject adult, TameRule rule, Procreation donor)
        {
            Procreation procreation = Get<Procreation>(adult);
            Remember(procreation, "m_offspring", "m_maxCreatures", "m_partnerCheckRange", "m_totalCheckRange", "m_pregnancyChance", "m_pregnancyDuration", "m_birthEffects", "m_loveEffects");
            procreation.m_maxCreatures = rule.maxCreatures;
            // Both ranges scale with size. For example, size 3 gives a partner range of 12 and a
            // total range of 30.
            procreation.m_partnerCheckRange = 4f * rule.size;
            procreation.m_totalCheckRange = 10f * rule.size;
            // Values above 1 are read as percentages. For example, 50 becomes 0.5, while 0.3 and 1
            // stay as they are; the result is clamped to 0–1.
            procreation.m_pregnancyChance = Mathf.Clamp01(rule.pregnancyChance > 1f ? rule.pregnancyChance * .01f : rule.pregnancyChance);
            procreation.m_pregnancyDuration = rule.pregnancyDuration;
            if (donor)
            {
                if (procreation.m_birthEffects.m_effectPrefabs.Length == 0) procreation.m_birthEffects = donor.m_birthEffects;
                if (procreation.m_loveEffects.m_effectPrefabs.Length == 0) procreation.m_loveEffects = donor.m_loveEffects;
            }
            // A named offspring prefab that exists in the scene wins. Otherwise the offspring is
            // rebuilt only when none is set, overwrite is requested, or an egg is configured.
            if (rule.offspringPrefab.Length > 0 && scene.GetPrefab(rule.offspringPrefab)) procreation.m_offspring = scene.GetPrefab(rule.offspringPrefab);
            else if (!procreation.m_offspring || rule.offspringOverwrite || rule.egg.Length > 0)
            {
                GameObject existing = procreation.m_offspring;
                // An existing offspring is kept when it grows up and overwrite is off; otherwise a
                // half-size baby is used.
                GameObject mini = existing && !rule.offspringOverwrite && existing.GetComponent<Growup>() ? existing : Mini(scene, adult, rule);
                procreation.m_offspring = mini;
                if (rule.egg.Length > 0 || (adult.name == "Hatchling" && StandaloneSettings.Flag("Hatchling Egg", false)))
                    procreation.m_offspring = Egg(scene, adult, mini, rule);
            }
            if (procreation.m_offspring)
            {
                // For an egg, the grow time is set on the Growup of the prefab it hatches into.
                Growup growup = procreation.m_offspring.GetComponent<Growup>() ?? procreation.m_offspring.GetComponent<EggGrow>()?.m_grownPrefab?.GetComponent<Growup>();
                if (growup)
                {
                    Remember(growup, "m_growTime");
                    growup.m_growTime = rule.growTime;
                }
            }
        }

        /// <summary>
        /// Builds a half-scale, non-tameable, non-breeding baby of the adult that grows back into
        /// the adult. An existing prefab with the same Mini name is reused.
        /// </summary>
        private static GameObject Mini(ZNetScene scene, GameObject adult, TameRule rule)
        {
            string name = "Mini" + adult.name;
            GameObject existing = scene.GetPrefab(name);
            if (existing) return existing;
            // Cloned under the inactive holder, so the template's scripts do not run in the world.
            GameObject mini = UnityEngine.Object.Instantiate(adult, holder.transform, false);
            mini.name = name;
            mini.transform.localScale *= .5f;
            MonsterAI monster = mini.GetComponent<MonsterAI>();
            AnimalAI animal = mini.GetComponent<AnimalAI>() ?? mini.AddComponent<AnimalAI>();
            // Copies the base AI settings from MonsterAI onto the baby's AnimalAI before MonsterAI
            // is removed.
            if (monster) foreach (FieldInfo field in typeof(BaseAI).GetFields(Fields)) if (!field.IsInitOnly) field.SetValue(animal, field.GetValue(monster));
            // Removes components the baby must not have. Null entries are skipped.
            foreach (Component component in new Component[] { monster, mini.GetComponent<Tameable>(), mini.GetComponent<Procreation>(), mini.GetComponent<CharacterDrop>(), Providers.Mount(mini.transform) })
                if (component) UnityEngine.Object.DestroyImmediate(component);
            Character character = mini.GetComponent<Character>();
            // Bjorn and Hare get fixed names. Otherwise a rule name has underscores turned into
            // spaces; with no rule name the adult's name is kept.
            character.m_name = adult.name == "Bjorn" ? "$zf_bear_cub" : adult.name == "Hare" ? "$zf_hare_baby" : rule.offspringName.Length > 0 ? rule.offspringName.Replace('_', ' ') : character.m_name;
            Growup growup = mini.AddComponent<Growup>();
            growup.m_grownPrefab = adult;
            growup.m_growTime = rule.growTime;
            // inheritTame passes the tame state on when the baby grows up.
            growup.m_inheritTame = true;
            Register(scene, mini);
            return mini;
        }

        private static void Register(ZNetScene scene, GameObject go)
        {
            // Prefabs are keyed by the stable hash of their name. The undo step below removes the
            // entry only if the same object is still registered under that hash.
            int id = go.name.GetStableHashCode();
            // A name whose hash is already in use throws, so a registered prefab is never replaced
            // silently.
            if (Prefabs(scene).ContainsKey(id)) throw new InvalidOperationException("Prefab collision: " + go.name);
            Prefabs(scene).Add(id, go);
            scene.m_prefabs.Add(go);
            go.SetActive(true);
            undo.Push(() => { if (scene && Prefabs(scene).TryGetValue(id, out GameObject registered) && registered == go) { Prefabs(scene).Remove(id); scene.m_prefabs.Remove(go); } });
        }

        /// <summary>
        /// Finds or builds an egg item that hatches, already tamed, into the baby. If no egg
        /// template exists, the baby itself is returned.
        /// </summary>
        private static GameObject Egg(ZNetScene scene, GameObject adult, GameObject mini, TameRule rule)
        {
            string source = adult.name == "Hatchling" && rule.egg.Length == 0 ? "DragonEgg" : adult.name + "Egg_LMTY";
            GameObject egg = scene.GetPrefab(source);
            // The descriptor has the form kind(time:color:scale). For example,
            // "chicken(600:#FF0000:1.5)" gives kind "chicken" and the values ["600", "#FF0000",
            // "1.5"].
            string[] descriptor = rule.egg.TrimEnd(')').Split('(');
            string[] values = descriptor.Length > 1 ? descriptor[1].Split(':') : Array.Empty<string>();
            // Returns the i-th value when it parses as a positive, finite number; otherwise it
            // returns the fallback.
            float Number(int i, float fallback) => i < values.Length && float.TryParse(values[i], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float v) && v > 0 && !float.IsInfinity(v) ? v : fallback;
            if (!egg)
            {
                // "drake" and "chicken" select their templates; any other kind falls back to the
                // Asksvin egg.
                string ingredient = descriptor[0].Equals("drake", StringComparison.OrdinalIgnoreCase) ? "DragonEgg" :
                    descriptor[0].Equals("chicken", StringComparison.OrdinalIgnoreCase) ? "ChickenEgg" : "AsksvinEgg";
                GameObject template = scene.GetPrefab(ingredient);
                if (!template) return mini;
                egg = UnityEngine.Object.Instantiate(template, holder.transform, false);
                egg.name = source;
                ItemDrop drop = egg.GetComponent<ItemDrop>();
                // Both the item data and its shared data are cloned so that renaming or reweighing
                // the egg leaves the template item untouched.
                drop.m_itemData = drop.m_itemData.Clone();
                ItemDrop.ItemData.SharedData data = (ItemDrop.ItemData.SharedData)AccessTools.Method(typeof(object), "MemberwiseClone").Invoke(drop.m_itemData.m_shared, null);
                drop.m_itemData.m_shared = data;
                drop.m_itemData.m_dropPrefab = egg;
                data.m_name = adult.GetComponent<Character>().m_name + " $item_chicken_egg";
                data.m_teleportable = true;
                Transform attach = egg.transform.Find("attach");
                float scale = Number(2, 1f);
                if (attach)
                {
                    attach.localScale *= scale;
                    // The colour is set per renderer through a property block, so shared materials
                    // are not modified.
                    if (values.Length > 1 && ColorUtility.TryParseHtmlString(values[1], out Color novelColor))
                    {
                        MaterialPropertyBlock block = new MaterialPropertyBlock();
                        foreach (Renderer renderer in attach.GetComponentsInChildren<Renderer>(true))
                        {
                            renderer.GetPropertyBlock(block);
                            block.SetColor("_Color", novelColor);
                            renderer.SetPropertyBlock(block);
                        }
                    }
                }
                // Weight grows with the square-ish of the scale above 1 and with its cube below 1.
                // For example, scale 2 multiplies weight by about 4.59, and scale 0.5 by 0.125.
                data.m_weight *= Mathf.Pow(scale, scale > 1f ? 2.2f : 3f);
                Register(scene, egg);
                ObjectDB db = ObjectDB.instance;
                db.m_items.Add(egg);
                UpdateItems(db);
                // The egg item is removed from ObjectDB on undo, and the registers are rebuilt
                // again.
                undo.Push(() => { if (db) { db.m_items.Remove(egg); UpdateItems(db); } });
            }
            EggGrow grow = Get<EggGrow>(egg);
            Remember(grow, "m_grownPrefab", "m_growTime", "m_tamed", "m_requireNearbyFire", "m_requireUnderRoof", "m_hatchEffect");
            grow.m_grownPrefab = mini;
            grow.m_tamed = true;
            // Hatching time comes from the first descriptor value, otherwise from the setting,
            // which defaults to 1800.
            grow.m_growTime = Number(0, StandaloneSettings.Number("Hatching Time", 1800f));
            if (grow.m_hatchEffect == null || grow.m_hatchEffect.m_effectPrefabs.Length == 0) grow.m_hatchEffect = scene.GetPrefab("ChickenEgg").GetComponent<EggGrow>().m_hatchEffect;
            // For creatures that avoid land, the fire and roof requirements for hatching are
            // turned off.
            if (adult.GetComponent<MonsterAI>().m_avoidLand) { grow.m_requireNearbyFire = false; grow.m_requireUnderRoof = false; }
            return egg;
        }

        /// <summary>
        /// A configured, active egg shows its own hover text when it produces any; otherwise the
        /// item's normal hover text is used.
        /// </summary>
        internal static string HoverText(Hoverable hovered)
        {
            if (hovered is ItemDrop item && item.TryGetComponent(out EggGrow egg) && egg.isActiveAndEnabled && egg.m_grownPrefab)
            {
                string text = egg.GetHoverText();
                if (!string.IsNullOrEmpty(text)) return text;
            }
            return hovered.GetHoverText();
        }

        /// <summary>
        /// Decides whether an untamed creature may make taming progress. Missing context allows it,
        /// and tamed characters are always allowed.
        /// </summary>
        internal static bool ProgressAllowed(Tameable tame)
        {
            if (!tame || !ZNet.instance) return true;
            // Clients block progress until server settings and config are ready.
            if (!ZNet.instance.IsServer() && (!StandaloneSettings.Received || !Plugin.ConfigReady)) return false;
            Character character = tame.GetComponent<Character>();
            if (!character || character.IsTamed()) return true;
            string species = Utils.GetPrefabName(character.gameObject);
            if (NaturalFoodSettings.BlocksTaming(species) || activityOnlyTames.Contains(species)) return false;
            // When an external taming provider is loaded, its settings remain authoritative.
            if (Providers.Taming != null) return true;
            // A level cap of zero or below means there is no cap. For example, with a limit of 2,
            // a level-3 creature is refused.
            int limit = (int)StandaloneSettings.Number("maxTamingLevel", -1f);
            if (limit > 0 && character.GetLevel() > limit) return false;
            if (!Providers.Tames.TryGetValue(Utils.GetPrefabName(character.gameObject), out TameRule rule)) return true;
            if (rule.removeTameable) return false;
            // Every listed world key must be set. An empty list always allows progress.
            return rule.requiredWorldKeys.Length == 0 || (ZoneSystem.instance && rule.requiredWorldKeys.Split(',').All(k => ZoneSystem.instance.GetGlobalKey(k.Trim())));
        }
    }
}
