// Small working replacement of the OdinHorse mod: its switch for attacking from a ridden horse.
using BepInEx;
using BepInEx.Configuration;

namespace OdinHorse
{
    [BepInPlugin("Raelaziel.OdinHorse", "OdinHorse", "1.0.0")]
    public class OdinHorsePlugin : BaseUnityPlugin
    {
        void Awake()
        {
            MountedAttacks.Enabled = Config.Bind("Mounted Attacks", "Enabled", true, "Let the rider attack while riding the horse.");
        }
    }

    public static class MountedAttacks
    {
        public const string HorsePrefab = "rae_OdinHorse";
        public static ConfigEntry<bool> Enabled;

        /// <summary>True while the player rides this mod's horse.</summary>
        public static bool IsRidingMount(Player player)
        {
            Sadle saddle = player ? player.GetDoodadController() as Sadle : null;
            Character mount = saddle ? saddle.GetCharacter() : null;
            return mount && Utils.GetPrefabName(mount.gameObject) == HorsePrefab;
        }
    }
}
