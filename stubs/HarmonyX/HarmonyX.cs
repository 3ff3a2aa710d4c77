// Stand-in of the HarmonyX additions to Harmony that the plugin calls. The mod loader ships HarmonyX;
// NuGet serves Lib.Harmony, which lacks these, so they are added here on top of it.

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Removes every patch this Harmony instance applied.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}

namespace HarmonyLib.Tools
{
    /// <summary>HarmonyX's logging namespace, imported by MountStamina.cs.</summary>
    public static class Logger { }
}
