using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
namespace RenteNo
{
    internal static class Release049Diagnostics
    {
        internal static void Invoke(object target, string method, params object[] args)
        { AccessTools.Method(target.GetType(), method).Invoke(target, args); }
        internal static void Receive(MountRiding riding, long sender, Vector3 axes, bool run = false)
        { AccessTools.Method(typeof(MountRiding), "Receive").Invoke(riding, new object[] { sender, axes, Vector3.forward, run, 0f }); }
        private static bool occupied = true; private static bool live = true; private static Humanoid selected; private static Sadle shell; private static int attacks;
        /// <summary>
        /// Harmony prefix: returning true lets the real method run for every character except the
        /// selected one; for that one the result is computed here and the original is skipped.
        /// </summary>
        private static bool Live(Character c, ref bool __result) { if (c != selected) return true; __result = live && !PlacementLifecycle.Ending && MountCapabilities.RidingSupported(c) && CreatureState.Owner(c, out _) && !c.IsDead(); return false; }
        /// <summary>
        /// Only the fixture saddle gets the forced occupancy flag; any other saddle falls through
        /// to the real check.
        /// </summary>
        private static bool Occupied(Sadle saddle, ref bool __result) { if (saddle != shell) return true; __result = occupied; return false; }
        /// <summary>
        /// Writes the right-hand slot directly and reports success, so the selected humanoid holds
        /// the item without the game's equip path.
        /// </summary>
        private static bool Equip(Humanoid __instance, ItemDrop.ItemData item, ref bool __result) { if (__instance != selected) return true; AccessTools.Field(typeof(Humanoid), "m_rightItem").SetValue(__instance, item); __result = true; return false; }
        /// <summary>
        /// Counts attack requests instead of performing them, so tests can assert how many attacks
        /// were triggered.
        /// </summary>
        private static bool Attack(Humanoid __instance, ref bool __result) { if (__instance != selected) return true; attacks++; __result = true; return false; }
    }
}
