using Jotunn.Extensions;
using HarmonyLib;

namespace RenteNo;

/// <summary>Keep the pause menu from opening while the placement panel suppresses it.</summary>
[HarmonyPatch(typeof(Menu), "Update")]
internal static class NoPauseThroughMountPanel
{
  /// <summary>
  /// Runs first and returns false while suppression is on, which skips Menu.Update and any later
  /// prefixes, so the pause menu can't open.
  /// </summary>
  [HarmonyPrefix, HarmonyPriority(Priority.First)]
  private static bool Prefix() => !MountPanel.SuppressPause;
}

/// <summary>While the panel blocks input, the scroll wheel doesn't zoom the camera.</summary>
[HarmonyPatch(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel))]
internal static class NoCameraScrollThroughMountPanel
{
  /// <summary>
  /// Runs last so the zero overrides any scroll value other postfixes produced.
  /// </summary>
  [HarmonyPostfix, HarmonyPriority(Priority.Last)]
  private static void Postfix(ref float __result)
  {
    if (MountPanel.Blocked) __result = 0f;
  }
}
