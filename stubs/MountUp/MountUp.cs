// Small working replacement of the MountUp (MountUpRestored) mod: the BepInEx plugin and its game patches
// (flight thrust, saddle interaction, mount-point adjustment, flight stamina).
using System;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace MountUp
{
    [BepInPlugin(Guid, "MountUpRestored", Version)]
    public class MountUp : BaseUnityPlugin
    {
        public const string Guid = "meldurson.MountUpRestored";
        public const string Version = "3.4.5";
        /// <summary>Force pushing a flying mount up (Jump) or down (Crouch).</summary>
        public static float FlightLift = 30f;
        const float Step = 0.02f;

        static bool keybindsShown;
        static readonly MethodInfo UseStamina = typeof(Sadle).GetMethod("UseStamina", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        Harmony harmony;
        ZNetScene latePassScene;

        void Awake()
        {
            Setup.MountPointAdjustment = Config.Bind("General", "Mount point adjustment", Vector3.zero,
                "Offset added to every mount's rider point.");
            Setup.adjustCustom = Config.Bind("General", "Adjust custom mounts", false,
                "Allow adjusting the rider point of custom mounts in game (keypad while riding).");
            Setup.LoadBuiltInMounts();
            harmony = new Harmony(Guid);
            Patch(typeof(ZNetScene), "Awake", nameof(SceneAwake), false);
            Patch(typeof(Player), "SetControls", nameof(PrefixSetControls), true);
            Patch(typeof(Sadle), "Interact", nameof(Sadle_Interact_Patch), true);
            Patch(typeof(Player), "Update", nameof(PlayerUpdate_Patch), false);
            Patch(typeof(Sadle), "UpdateStamina", nameof(SadleUpdateStamina_Patch), true);
            try
            {
                harmony.Patch(AccessTools.Method(typeof(Character), "GetHoverText"),
                    postfix: new HarmonyMethod(typeof(AdjustmentPatches), nameof(AdjustmentPatches.Char_GetHoverText)));
            }
            catch (Exception e) { Logger.LogWarning("MountUp: Character.GetHoverText not patched: " + e.Message); }
            Logger.LogInfo("MountUpRestored loaded " + Setup.customMounts.Count + " mounts");
        }

        void Patch(Type type, string method, string patch, bool prefix)
        {
            try
            {
                var call = new HarmonyMethod(typeof(MountUp), patch);
                harmony.Patch(AccessTools.Method(type, method), prefix: prefix ? call : null, postfix: prefix ? null : call);
            }
            catch (Exception e) { Logger.LogWarning("MountUp: " + type.Name + "." + method + " not patched: " + e.Message); }
        }

        /// <summary>The late pass runs once per scene, on the first frame after it started.</summary>
        void Update()
        {
            ZNetScene scene = ZNetScene.instance;
            if (!scene || scene == latePassScene) return;
            latePassScene = scene;
            Setup.SetupMountable(true);
        }

        void OnGUI()
        {
            if (!keybindsShown) return;
            GUI.Label(new Rect(10f, 10f, 520f, 60f),
                "MountUp adjust: Keypad 8/2 up/down, 4/6 back/forward, 7/9 left/right, 5 reset");
        }

        void OnDestroy() => harmony?.UnpatchAll(harmony.Id);

        static void SceneAwake()
        {
            Setup.LoadBuiltInMounts();
            Setup.SetupMountable(false);
        }

        static Mountable Riding(Player player, out Sadle saddle)
        {
            saddle = player ? player.GetDoodadController() as Sadle : null;
            Character mount = saddle ? saddle.GetCharacter() : null;
            return mount ? mount.GetComponent<Mountable>() : null;
        }

        /// <summary>Prefix of Player.SetControls: Jump lifts a flying-capable mount (taking off first),
        /// Crouch pushes a flying one down and lands it on the ground.</summary>
        public static void PrefixSetControls(Player __instance, bool jump, bool crouch)
        {
            if (!__instance || __instance != Player.m_localPlayer) return;
            Mountable mountable = Riding(__instance, out Sadle saddle);
            if (!mountable || !mountable.canfly) return;
            Character mount = saddle.GetCharacter();
            Rigidbody body = mount.GetComponent<Rigidbody>();
            if (!body) return;
            if (jump)
            {
                if (!mount.IsFlying()) mount.TakeOff();
                body.AddForce(Vector3.up * FlightLift);
            }
            if (crouch && mount.IsFlying())
            {
                body.AddForce(Vector3.down * FlightLift);
                if (mount.IsOnGround()) mount.Land();
            }
        }

        /// <summary>Prefix of Sadle.Interact: seats the rider point again before someone mounts.</summary>
        public static void Sadle_Interact_Patch(Sadle __instance, bool repeat)
        {
            if (repeat || !__instance) return;
            Character mount = __instance.GetCharacter();
            Mountable mountable = mount ? mount.GetComponent<Mountable>() : null;
            if (mountable) mountable.ResetMountPoint();
        }

        /// <summary>Postfix of Player.Update: with adjustment on, the keypad moves the rider point of the
        /// ridden mount and the key help is shown.</summary>
        public static void PlayerUpdate_Patch(Player __instance)
        {
            if (!__instance || __instance != Player.m_localPlayer) return;
            Mountable mountable = Riding(__instance, out _);
            bool editing = mountable && Setup.adjustCustom != null && Setup.adjustCustom.Value;
            displayKeybinds(editing);
            Mount mount = editing ? mountable.Declaration() : null;
            if (mount == null) return;
            Vector3 move = Vector3.zero;
            if (Input.GetKeyDown(KeyCode.Keypad8)) move.y += Step;
            if (Input.GetKeyDown(KeyCode.Keypad2)) move.y -= Step;
            if (Input.GetKeyDown(KeyCode.Keypad4)) move.z -= Step;
            if (Input.GetKeyDown(KeyCode.Keypad6)) move.z += Step;
            if (Input.GetKeyDown(KeyCode.Keypad7)) move.x -= Step;
            if (Input.GetKeyDown(KeyCode.Keypad9)) move.x += Step;
            bool reset = Input.GetKeyDown(KeyCode.Keypad5);
            if (move == Vector3.zero && !reset) return;
            mount.mountPoint = reset ? Setup.posDefault : mount.mountPoint + move;
            mountable.ResetMountPoint();
            __instance.Message(MessageHud.MessageType.Center, "Mount point " + mount.mountPoint.ToString("F3"));
        }

        static void displayKeybinds(bool show) => keybindsShown = show;

        /// <summary>Prefix of Sadle.UpdateStamina: a flying mount pays its flight drain per second.</summary>
        public static void SadleUpdateStamina_Patch(Sadle __instance, float dt)
        {
            Character mount = __instance ? __instance.GetCharacter() : null;
            Mountable mountable = mount ? mount.GetComponent<Mountable>() : null;
            if (!mountable || !mountable.canfly || !mount.IsFlying() || !__instance.HaveValidUser()) return;
            float drain = mountable.getFlyStaminaDrain() * dt;
            if (drain > 0f) UseStamina?.Invoke(__instance, new object[] { drain });
        }
    }
}
