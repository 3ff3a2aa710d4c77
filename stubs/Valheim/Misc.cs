// Stand-in of the game Valheim: small shared helpers (StringExtensionMethods, Utils, Vector2i, Version,
// FileHelpers, World, PlayerProfile, Localization) and the Splatform platform user.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A string hash that is the same on every run and platform.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int a = 5381, b = 5381;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                a = ((a << 5) + a) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                b = ((b << 5) + b) ^ str[i + 1];
            }
            return a + b * 1566083941;
        }
    }
}

public struct Vector2i : IEquatable<Vector2i>
{
    public static readonly Vector2i zero = new Vector2i(0, 0);
    public int x;
    public int y;

    public Vector2i(int x, int y) { this.x = x; this.y = y; }

    public bool Equals(Vector2i other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2i v && Equals(v);
    public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2);
    public override string ToString() => "(" + x + ", " + y + ")";
}

public static class Utils
{
    private static readonly System.Random s_random = new System.Random();

    public static long GenerateUID()
    {
        byte[] b = new byte[8];
        lock (s_random) s_random.NextBytes(b);
        long v = BitConverter.ToInt64(b, 0) & long.MaxValue;
        return v == 0L ? 1L : v;
    }

    /// <summary>The prefab name of an object: its name without the "(Clone)" suffix.</summary>
    public static string GetPrefabName(this GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int i = name.IndexOf("(Clone)", StringComparison.Ordinal);
        if (i >= 0) name = name.Substring(0, i);
        int space = name.IndexOf(" (", StringComparison.Ordinal);
        if (space >= 0) name = name.Substring(0, space);
        return name.TrimEnd();
    }

    public static Transform GetBoneTransform(Animator animator, HumanBodyBones humanBone)
    {
        if (animator == null) return null;
        return animator.GetBoneTransform(humanBone);
    }

    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x, dz = v1.z - v0.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    public static Transform FindChild(Transform parent, string name)
    {
        if (parent == null) return null;
        for (int i = 0; i < parent.childCount; i++)
        {
            Transform child = parent.GetChild(i);
            if (child.name == name) return child;
            Transform found = FindChild(child, name);
            if (found) return found;
        }
        return null;
    }
}

public class Version
{
    /// <summary>Save format versions of an inventory item.</summary>
    public enum Item
    {
        E1 = 102, E2 = 103, E3 = 104, E4 = 105, E5 = 106, E6 = 107, E7 = 108, E8 = 109,
        CurrentVersion = E8
    }

    public const Item E8 = Item.E8;
    public const Item CurrentVersion = Item.CurrentVersion;

    public const int m_major = 0;
    public const int m_minor = 221;
    public const int m_patch = 4;

    public static string GetVersionString(bool includeMercurialHash = false) => m_major + "." + m_minor + "." + m_patch;
}

public static class FileHelpers
{
    public enum FileSource { Auto, Local, Legacy, Cloud, SteamCloud }
}

public class World
{
    public string m_name = "";
    public long m_uid;
    /// <summary>The world's save file (worlds_local/&lt;name&gt;.db); null for a world that is never written to disk.</summary>
    internal string m_dbPath;

    public World() { }

    public World(string name, string seed)
    {
        m_name = name;
        // The saved world carries a fixed id; here the id follows from the name so a world keeps it across runs.
        m_uid = ((long)(uint)name.GetStableHashCode() << 16) | (uint)(ushort)seed.GetStableHashCode();
    }
}

public class PlayerProfile
{
    public string m_filename;
    private string m_playerName = "";
    private long m_playerID;
    private readonly Dictionary<PlayerStatType, float> m_stats = new Dictionary<PlayerStatType, float>();

    public PlayerProfile(string filename = null, FileHelpers.FileSource fileSource = FileHelpers.FileSource.Auto)
    {
        m_filename = filename ?? "";
        m_playerName = m_filename;
        m_playerID = Utils.GenerateUID();
    }

    public string GetName() => m_playerName;
    public void SetName(string name) => m_playerName = name;
    public long GetPlayerID() => m_playerID;
    public void IncrementStat(PlayerStatType stat, float amount = 1f) { m_stats.TryGetValue(stat, out float v); m_stats[stat] = v + amount; }
}

public enum PlayerStatType
{
    Deaths, CraftsOrUpgrades, Builds, Jumps, Cheats, EnemyHits, EnemyKills, PlayerHits, PlayerKills, HitsTakenEnemies,
    ItemsPickedUp, Crafts, Upgrades, PortalsUsed, DistanceTraveled, DistanceWalk, DistanceRun, DistanceSail, DistanceAir,
    TimeInBase, TimeOutOfBase, Sleep, ItemStandUses, ArmorStandUses, WorldLoads, TreeChops, Tree, TreeTier0, TreeTier1,
    TamedAnimals, SkeletonSummons, ArrowsShot, TombstonesOpenedOwn, TombstonesOpenedOther, TombstonesFit, DeathByUndefined,
    RavenTalk, RavenHits, RavenInteract, CreatureTamed, FoodEaten
}

/// <summary>Translates "$key" tokens from the table of the selected language.</summary>
public class Localization
{
    private static Localization m_instance;
    public static Localization instance
    {
        get
        {
            if (m_instance == null) Initialize();
            return m_instance;
        }
    }

    public static void Initialize()
    {
        if (m_instance != null) return;
        m_instance = new Localization();
        m_instance.SetupLanguage("English");
        // The language the player chose in the game's settings, which the game keeps in its stored preferences.
        string language = PlayerPrefs.GetString("language", "");
        if (language != "") m_instance.SetupLanguage(language);
    }

    public static Action OnLanguageChange;

    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private string m_language = "English";
    private static readonly Regex s_words = new Regex(@"\$[A-Za-z0-9_]+");

    private Localization() { }

    // A few of the game's own English words; the rest stay as "$key" tokens.
    private static readonly Dictionary<string, string> s_english = new Dictionary<string, string>
    {
        { "KEY_Use", "E" }, { "KEY_AltPlace", "Shift" }, { "hud_tamedone", "is now tamed" }, { "hud_tameness", "Tameness" },
        { "hud_tamehungry", "Hungry" }, { "hud_tamehappy", "Happy" }, { "hud_tamefrightened", "Frightened" }, { "hud_rename", "Rename" },
        { "hud_pet", "Pet" }, { "hud_ride", "Ride" }, { "hud_saddle_remove", "Remove saddle" }, { "hud_saddle_ready", "Saddle ready" },
        { "hud_saddle_already", "Already has a saddle" }, { "msg_cantopen", "You can't open this" }, { "msg_inuse", "In use" },
        { "msg_blocked", "Blocked" }, { "msg_noteleport", "You can't teleport with these items" }, { "inventory_pickup", "Pick up" },
        { "piece_container_open", "Open" }, { "piece_container_empty", "Empty" }, { "item_weight", "Weight" },
        { "item_quality", "Quality" }, { "item_crafter", "Crafted by" },
        { "item_noteleport", "Cannot be teleported" }
    };

    public bool SetupLanguage(string language)
    {
        m_language = language;
        Clear();
        // Only "English" fills the table, and then only with the few words in s_english. Any other
        // language leaves the table empty, so Localize returns every "$key" token unchanged,
        // whereas the game loads full translation tables for each language it offers.
        if (language == "English") foreach (KeyValuePair<string, string> kv in s_english) m_translations[kv.Key] = kv.Value;
        OnLanguageChange?.Invoke();
        return true;
    }

    private void Clear() => m_translations.Clear();

    public string GetSelectedLanguage() => m_language;

    public void AddWord(string key, string value) => m_translations[key.TrimStart('$')] = value;

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        return s_words.Replace(text, m => m_translations.TryGetValue(m.Value.Substring(1), out string t) ? t : m.Value);
    }
}

namespace Splatform
{
    public readonly struct PlatformUserID
    {
        public readonly string m_platform;
        public readonly string m_userID;
        public PlatformUserID(string platform, string userID) { m_platform = platform; m_userID = userID; }
        public override string ToString() => m_platform + "_" + m_userID;
    }

    public class PlatformUser
    {
        public PlatformUserID PlatformUserID { get; }
        public string DisplayName { get; }
        public PlatformUser(PlatformUserID id, string name) { PlatformUserID = id; DisplayName = name; }
    }

    public class DistributionPlatform
    {
        public PlatformUser LocalUser { get; set; }
    }

    public static class PlatformManager
    {
        /// <summary>The local user; the id follows from the machine's user name.</summary>
        public static DistributionPlatform DistributionPlatform { get; set; } = new DistributionPlatform
        {
            LocalUser = new PlatformUser(new PlatformUserID("Steam", ((uint)Environment.UserName.GetStableHashCode()).ToString()), Environment.UserName)
        };
    }
}
