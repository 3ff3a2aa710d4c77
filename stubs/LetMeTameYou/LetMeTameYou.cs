// Small working replacement of the LetMeTameYou mod: the shared tame list and its rule type.
using System.Collections.Generic;

namespace LetMeTameYou
{
    public static class LetMeTameYou
    {
        /// <summary>Taming rules by prefab name; TameManager.LoadInCreatures applies them.</summary>
        public static Dictionary<string, TameConfig> customTamesList = new Dictionary<string, TameConfig>();
        public static bool usingLinkedConfigs;

        public class TameConfig
        {
            public string PrefabName { get; set; } = "";
            public bool removeTameable { get; set; }
            public bool commandable { get; set; } = true;
            public float tamingTime { get; set; } = 1800f;
            public float fedDuration { get; set; } = 600f;
            public float consumeRange { get; set; } = 2f;
            public float consumeSearchInterval { get; set; } = 10f;
            public float consumeSearchRange { get; set; } = 10f;
            public string consumeItems { get; set; } = "RawMeat";
            public bool procreation { get; set; } = true;
            public int maxCreatures { get; set; } = 5;
            public float pregnancyChance { get; set; } = 0.33f;
            public float pregnancyDuration { get; set; } = 60f;
            public float growTime { get; set; } = 3000f;
            public string offspringName { get; set; } = "";
            public string offspringPrefab { get; set; } = "";
            public bool offspringOverwrite { get; set; }
            public bool hostileToSelf { get; set; }
            public string requiredWorldKeys { get; set; } = "";
            public float size { get; set; } = 1f;
            public float followDistMulti { get; set; } = 1f;
            public string specialGroup { get; set; } = "";
            public string trade { get; set; } = "";
            public string egg { get; set; } = "";

            public float feedingDuration => fedDuration;
            /// <summary>Soothe effect used for creatures that avoid fire; filled by AddTame when empty.</summary>
            public EffectList fireChangeEffects;
        }

        /// <summary>The tames this mod ships with. Entries already in the list are kept.</summary>
        public static void LoadDefaults()
        {
            Add(new TameConfig { PrefabName = "Deer", consumeItems = "Raspberry,Blueberries", tamingTime = 1200f, maxCreatures = 4, offspringName = "Fawn" });
            Add(new TameConfig { PrefabName = "Neck", consumeItems = "Raspberry,Blueberries", tamingTime = 1200f, maxCreatures = 4 });
            Add(new TameConfig { PrefabName = "Greyling", consumeItems = "Resin,Dandelion", tamingTime = 1500f, procreation = false, consumeRange = 1.5f });
            Add(new TameConfig { PrefabName = "Greydwarf", consumeItems = "Resin,Dandelion", tamingTime = 2400f, procreation = false, consumeRange = 1.5f });
            Add(new TameConfig { PrefabName = "Volture", consumeItems = "RawMeat,SerpentMeat", tamingTime = 3000f, procreation = false });
            Add(new TameConfig { PrefabName = "Hare", consumeItems = "Carrot,Dandelion", tamingTime = 1800f, maxCreatures = 6, consumeRange = 1.5f });
        }

        static void Add(TameConfig config)
        {
            if (!customTamesList.ContainsKey(config.PrefabName)) customTamesList.Add(config.PrefabName, config);
        }
    }
}
