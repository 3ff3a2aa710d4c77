// Small working replacement of the LetMeTameYou mod: makes creatures tameable (and breedable) per TameConfig.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;
using TameConfig = LetMeTameYou.LetMeTameYou.TameConfig;

namespace LetMeTameYou
{
    public static class TameManager
    {
        public class ModifiedTame
        {
            public GameObject gameObject;
            public TameConfig config;
        }

        public static List<ModifiedTame> modifiedTameList = new List<ModifiedTame>();
        public static ZNetScene zns;
        /// <summary>Inactive holder for templates made here (offspring prefabs, the heart donor).</summary>
        public static GameObject Root;
        public static GameObject heartEffectGO;
        /// <summary>A natively tameable creature (Wolf) whose effects new tames copy.</summary>
        public static Tameable wtame;

        const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>Applies every rule of the list to the prefab of that name. The list is read again
        /// from a copy, so every rule goes through AddTame once per load.</summary>
        public static void LoadInCreatures(Dictionary<string, TameConfig> tamesList)
        {
            zns = ZNetScene.instance;
            if (!zns) return;
            EnsureRoot();
            GameObject wolf = zns.GetPrefab("Wolf");
            if (wolf) wtame = wolf.GetComponent<Tameable>();
            if (!heartEffectGO) createHeartEffect();

            var wanted = tamesList.ToList();
            LetMeTameYou.customTamesList.Clear();
            modifiedTameList.Clear();
            foreach (var pair in wanted)
            {
                TameConfig config = pair.Value;
                if (string.IsNullOrEmpty(config.PrefabName)) config.PrefabName = pair.Key;
                GameObject prefab = zns.GetPrefab(pair.Key);
                if (!prefab || config.removeTameable && !prefab.GetComponent<Tameable>())
                {
                    LetMeTameYou.customTamesList[pair.Key] = config;
                    continue;
                }
                if (!config.removeTameable) Prepare(prefab);
                AddTame(prefab, config);
            }
        }

        public static void AddTame(GameObject go, TameConfig config)
        {
            LetMeTameYou.customTamesList[go.name] = config;
            modifiedTameList.RemoveAll(t => t == null || t.gameObject == go);
            if (config.removeTameable)
            {
                Tameable old = go.GetComponent<Tameable>();
                if (old) Object.DestroyImmediate(old);
                MonsterAI eater = go.GetComponent<MonsterAI>();
                if (eater) eater.m_consumeItems = new List<ItemDrop>();
                return;
            }
            MonsterAI ai = Prepare(go);
            Tameable tame = go.GetComponent<Tameable>();
            if (!ai || !tame) return;

            tame.m_tamingTime = config.tamingTime;
            tame.m_fedDuration = config.fedDuration;
            tame.m_commandable = config.commandable;
            if (config.fireChangeEffects == null) config.fireChangeEffects = Copy(tame.m_sootheEffect);

            ai.m_consumeItems = Foods(config.consumeItems);
            ai.m_consumeRange = config.consumeRange;
            ai.m_consumeSearchRange = config.consumeSearchRange;
            ai.m_consumeSearchInterval = config.consumeSearchInterval;

            if (config.procreation) Breeding(go, config);
            modifiedTameList.Add(new ModifiedTame { gameObject = go, config = config });
        }

        /// <summary>Makes a baby prefab "Mini" + name that grows into the given prefab.</summary>
        public static GameObject SpawnMini(GameObject go, float growTime)
        {
            EnsureRoot();
            string name = "Mini" + go.name;
            Transform kept = Root.transform.Find(name);
            GameObject mini = kept ? kept.gameObject : null;
            if (!mini)
            {
                mini = Object.Instantiate(go, Root.transform, false);
                mini.name = name;
                mini.transform.localScale = go.transform.localScale * 0.5f;
                foreach (Procreation p in mini.GetComponents<Procreation>()) Object.DestroyImmediate(p);
            }
            Growup grow = mini.GetComponent<Growup>();
            if (!grow) grow = mini.AddComponent<Growup>();
            grow.m_grownPrefab = go;
            grow.m_growTime = growTime;
            grow.m_inheritTame = true;
            Register(mini);
            return mini;
        }

        /// <summary>Keeps an inactive copy of the Wolf's soothe effect: the soothe effect of creatures made tameable here.</summary>
        public static void createHeartEffect()
        {
            EnsureRoot();
            GameObject source = null;
            if (wtame && wtame.m_sootheEffect != null && wtame.m_sootheEffect.m_effectPrefabs != null)
                source = wtame.m_sootheEffect.m_effectPrefabs.Where(e => e != null && e.m_prefab).Select(e => e.m_prefab).FirstOrDefault();
            if (source) heartEffectGO = Object.Instantiate(source, Root.transform, false);
            else
            {
                heartEffectGO = new GameObject();
                heartEffectGO.transform.SetParent(Root.transform, false);
            }
            heartEffectGO.name = "LMTY_HeartEffect";
            heartEffectGO.SetActive(false);
        }

        static void EnsureRoot()
        {
            if (Root) return;
            Root = new GameObject("LMTY_Root");
            Root.SetActive(false);
            Object.DontDestroyOnLoad(Root);
        }

        /// <summary>Gives the creature a Tameable and an AI able to eat: an AnimalAI is replaced by
        /// LMTY_AnimalAI with the same settings.</summary>
        static MonsterAI Prepare(GameObject go)
        {
            MonsterAI ai = go.GetComponent<MonsterAI>();
            if (!ai)
            {
                AnimalAI animal = go.GetComponent<AnimalAI>();
                if (!animal) return null;
                ai = go.AddComponent<LMTY_AnimalAI>();
                foreach (FieldInfo field in typeof(BaseAI).GetFields(BindingFlags.Instance | BindingFlags.Public))
                    field.SetValue(ai, field.GetValue(animal));
                ai.m_consumeItems = new List<ItemDrop>();
                Object.DestroyImmediate(animal);
            }
            Tameable tame = go.GetComponent<Tameable>();
            if (!tame)
            {
                tame = go.AddComponent<Tameable>();
                if (wtame)
                {
                    tame.m_petEffect = Copy(wtame.m_petEffect);
                    tame.m_sootheEffect = Copy(wtame.m_sootheEffect);
                    tame.m_tamedEffect = Copy(wtame.m_tamedEffect);
                }
                // A new tame is soothed with the (inactive) heart donor.
                if (heartEffectGO) tame.m_sootheEffect = new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = heartEffectGO } } };
            }
            if (tame.m_petEffect == null) tame.m_petEffect = new EffectList();
            if (tame.m_sootheEffect == null) tame.m_sootheEffect = new EffectList();
            if (tame.m_tamedEffect == null) tame.m_tamedEffect = new EffectList();
            typeof(Tameable).GetField("m_monsterAI", All)?.SetValue(tame, ai);
            return ai;
        }

        static void Breeding(GameObject go, TameConfig config)
        {
            Procreation proc = go.GetComponent<Procreation>();
            if (!proc)
            {
                proc = go.AddComponent<Procreation>();
                proc.m_partnerCheckRange = 4f;
                proc.m_totalCheckRange = 10f;
                proc.m_requiredLovePoints = 4;
                Procreation donor = wtame ? wtame.GetComponent<Procreation>() : null;
                proc.m_loveEffects = donor ? Copy(donor.m_loveEffects) : new EffectList();
                proc.m_birthEffects = donor ? Copy(donor.m_birthEffects) : new EffectList();
            }
            proc.m_maxCreatures = config.maxCreatures;
            proc.m_pregnancyChance = config.pregnancyChance;
            proc.m_pregnancyDuration = config.pregnancyDuration;

            GameObject named = string.IsNullOrEmpty(config.offspringPrefab) || !zns ? null : zns.GetPrefab(config.offspringPrefab);
            if (named) proc.m_offspring = named;
            else if (!proc.m_offspring || config.offspringOverwrite) proc.m_offspring = SpawnMini(go, config.growTime);
            // A baby made in an earlier world is kept under Root; the new scene must know it too.
            if (proc.m_offspring && Root && proc.m_offspring.transform.parent == Root.transform) Register(proc.m_offspring);
            Growup grow = proc.m_offspring ? proc.m_offspring.GetComponent<Growup>() : null;
            if (grow && grow.m_grownPrefab == go) grow.m_growTime = config.growTime;
            Character baby = proc.m_offspring ? proc.m_offspring.GetComponent<Character>() : null;
            if (baby && grow && grow.m_grownPrefab == go && !string.IsNullOrEmpty(config.offspringName)) baby.m_name = config.offspringName;
        }

        static List<ItemDrop> Foods(string names)
        {
            var foods = new List<ItemDrop>();
            foreach (string raw in (names ?? "").Split(','))
            {
                string name = raw.Trim();
                if (name.Length == 0) continue;
                GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
                if (!prefab && zns) prefab = zns.GetPrefab(name);
                ItemDrop item = prefab ? prefab.GetComponent<ItemDrop>() : null;
                if (item) foods.Add(item);
                else Debug.LogWarning("LetMeTameYou: unknown food " + name);
            }
            return foods;
        }

        static EffectList Copy(EffectList source)
        {
            var copy = new EffectList();
            if (source?.m_effectPrefabs != null) copy.m_effectPrefabs = (EffectList.EffectData[])source.m_effectPrefabs.Clone();
            return copy;
        }

        /// <summary>Adds a made-up prefab to the scene's prefab tables so it can be spawned and saved.</summary>
        static void Register(GameObject prefab)
        {
            if (!zns) return;
            if (!zns.m_prefabs.Contains(prefab)) zns.m_prefabs.Add(prefab);
            if (typeof(ZNetScene).GetField("m_namedPrefabs", All)?.GetValue(zns) is Dictionary<int, GameObject> named)
                named[prefab.name.GetStableHashCode()] = prefab;
        }
    }
}
