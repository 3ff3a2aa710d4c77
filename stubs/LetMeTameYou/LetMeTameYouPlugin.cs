// Small working replacement of the LetMeTameYou mod: the BepInEx plugin that loads the tame list into each world.
using BepInEx;
using HarmonyLib;

namespace LetMeTameYou
{
    [BepInPlugin(Guid, "LetMeTameYou", Version)]
    public class LetMeTameYouPlugin : BaseUnityPlugin
    {
        public const string Guid = "meldurson.LetMeTameYou";
        public const string Version = "0.1.0";
        Harmony harmony;

        void Awake()
        {
            LetMeTameYou.usingLinkedConfigs = Config.Bind("General", "Use linked configs", false,
                "Apply each tame's companion settings once per creature instead of on every load.").Value;
            LetMeTameYou.LoadDefaults();
            harmony = new Harmony(Guid);
            harmony.Patch(AccessTools.Method(typeof(ZNetScene), "Awake"),
                postfix: new HarmonyMethod(typeof(LetMeTameYouPlugin), nameof(SceneReady)) { priority = Priority.High });
            Logger.LogInfo("LetMeTameYou loaded " + LetMeTameYou.customTamesList.Count + " tames");
        }

        void OnDestroy() => harmony?.UnpatchAll(harmony.Id);

        static void SceneReady() => TameManager.LoadInCreatures(LetMeTameYou.customTamesList);
    }
}
