// Small working replacement of the Jotunn library (Jotunn.Main): Jotunn is itself a BepInEx plugin
// ("com.jotunn.jotunn"); the host loads its assembly with the others, e.g.
// Chainloader.Load(typeof(Jotunn.Main).Assembly, typeof(Plugin).Assembly). Its Awake hooks the game with
// Harmony, as the real library does:
//   - ObjectDB.Awake (postfix): an ObjectDB waking without a ZNetScene is the start menu's database; there
//     (and at the first world start if no menu came first) the static event
//     PrefabManager.OnVanillaPrefabsAvailable is raised, as Jotunn does at each start menu. Then items and
//     recipes added through ItemManager go into this ObjectDB (m_items, m_recipes).
//   - ZNetScene.Awake (postfix): prefabs added through PrefabManager/ItemManager go into ZNetScene.
//   - Localization.SetupLanguage (postfix): the translations given to LocalizationManager are added.
//   - Player.TakeInput (postfix, if the game has it): false while GUIManager.BlockInput(true) holds.
// No other host call is needed. SynchronizationManager.OnConfigurationSynchronized is raised in the first
// frame (Update) in which a ZNet that is a server exists, i.e. once the local world has started.
using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn
{
    [BepInPlugin(ModGuid, ModName, Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "2.30.2";

        internal static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource(ModName);
        private static Harmony harmony;
        private static bool vanillaRaised;

        private void Awake()
        {
            if (harmony != null) return;
            harmony = new Harmony(ModGuid);
            Postfix(typeof(ZNetScene), "Awake", nameof(ZNetSceneAwake));
            Postfix(typeof(ObjectDB), "Awake", nameof(ObjectDBAwake));
            Postfix(typeof(Localization), "SetupLanguage", nameof(LanguageSetUp));
            Postfix(typeof(Player), "TakeInput", nameof(TakeInput));
        }

        private void Update() => SynchronizationManager.Instance.Tick();

        private static void Postfix(Type type, string method, string patch)
        {
            var original = AccessTools.DeclaredMethod(type, method);
            if (original == null)
            {
                Log.LogWarning($"{type.Name}.{method} not found; that hook is off.");
                return;
            }
            try { harmony.Patch(original, postfix: new HarmonyMethod(AccessTools.Method(typeof(Main), patch))); }
            catch (Exception ex) { Log.LogError($"Hooking {type.Name}.{method} failed: {ex.Message}"); }
        }

        private static void ObjectDBAwake(ObjectDB __instance)
        {
            if (!ZNetScene.instance || !vanillaRaised) RaiseVanillaPrefabsAvailable();
            ItemManager.Instance.RegisterTo(__instance);
        }

        private static void ZNetSceneAwake(ZNetScene __instance)
        {
            if (!vanillaRaised && ObjectDB.instance) RaiseVanillaPrefabsAvailable();
            PrefabManager.Instance.RegisterTo(__instance);
        }

        private static void RaiseVanillaPrefabsAvailable()
        {
            vanillaRaised = true;
            PrefabManager.RaiseVanillaPrefabsAvailable();
        }

        private static void LanguageSetUp(Localization __instance) => LocalizationManager.Instance.ApplyTo(__instance);

        private static void TakeInput(ref bool __result)
        {
            if (GUIManager.IsInputBlocked) __result = false;
        }

        /// <summary>Invokes each handler on its own, logging a failure instead of passing it to the game.</summary>
        internal static void SafeInvoke(Delegate handlers, params object[] args)
        {
            if (handlers == null) return;
            foreach (Delegate handler in handlers.GetInvocationList())
            {
                try { handler.DynamicInvoke(args); }
                catch (Exception ex) { Log.LogError($"Exception in {handler.Method.DeclaringType?.Name}.{handler.Method.Name}: {ex.InnerException ?? ex}"); }
            }
        }
    }
}
