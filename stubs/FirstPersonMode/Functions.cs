// Small working replacement of the FirstPersonMode mod: the mouse wheel switches between first and third person.
using BepInEx;

namespace FirstPersonMode
{
    [BepInPlugin("FirstPersonMode", "FirstPersonMode", "1.0.0")]
    public class FirstPersonModePlugin : BaseUnityPlugin
    {
        void Update()
        {
            if (!Player.m_localPlayer) return;
            if (Util.Functions.IsFirstPerson) Util.Functions.HandleScrollOutDetection(GameCamera.instance, Player.m_localPlayer);
            else Util.Functions.HandleNotFirstPersonMode(GameCamera.instance, Player.m_localPlayer);
        }
    }
}

namespace FirstPersonMode.Util
{
    public static class Functions
    {
        public static bool IsFirstPerson;
        /// <summary>Wheel steps towards the player needed to enter first person.</summary>
        public static int StepsIn = 3;
        static int inSteps;

        /// <summary>In third person: enough scrolling in enters first person.</summary>
        public static void HandleNotFirstPersonMode(GameCamera camera, Player player)
        {
            float wheel = ZInput.GetMouseScrollWheel();
            if (wheel > 0f) inSteps++;
            else if (wheel < 0f) inSteps = 0;
            if (inSteps < StepsIn) return;
            inSteps = 0;
            IsFirstPerson = true;
        }

        /// <summary>In first person: scrolling out leaves it.</summary>
        public static void HandleScrollOutDetection(GameCamera camera, Player player)
        {
            if (ZInput.GetMouseScrollWheel() < 0f) IsFirstPerson = false;
        }
    }
}
