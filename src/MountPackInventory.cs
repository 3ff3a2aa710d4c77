/*
 * Harmony prefixes send InventoryGui input and hiding to MountPacks, and make MountPackContainer
 * skip the base Container's Awake, Save, Load, SetInUse and Interact, handing each to its Storage
 * when one exists.
 */
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
namespace RenteNo;

[HarmonyPatch(typeof(InventoryGui),"Update"),HarmonyPriority(Priority.First)]
internal static class PackInventoryInput { private static void Prefix(InventoryGui __instance)=>MountPacks.Input(__instance); }
[HarmonyPatch(typeof(InventoryGui),nameof(InventoryGui.Hide))]
internal static class CancelPendingPackInventory { private static void Prefix(InventoryGui __instance)=>MountPacks.CancelGui(__instance); }
[HarmonyPatch(typeof(Container),"Awake")]
internal static class PackContainerAwake { private static bool Prefix(Container __instance)=>!(__instance is MountPackContainer); }
[HarmonyPatch(typeof(Container),"Save")]
internal static class PackContainerSave {
  private static bool Prefix(Container __instance) {
    if (!(__instance is MountPackContainer pack)) return true;
    if (pack.Storage) pack.Storage.Save(); return false;
  }
}
[HarmonyPatch(typeof(Container),"Load")]
internal static class PackContainerLoad {
  private static bool Prefix(Container __instance,ref bool __result) {
    if (!(__instance is MountPackContainer pack)) return true;
    // Load reports false when no Storage is attached.
    __result = pack.Storage && pack.Storage.Load(); return false;
  }
}
[HarmonyPatch(typeof(Container),nameof(Container.SetInUse))]
internal static class PackContainerUse {
  private static bool Prefix(Container __instance,bool inUse) {
    if (!(__instance is MountPackContainer pack)) return true;
    if (pack.Storage) pack.Storage.SetInUse(inUse); return false;
  }
}
[HarmonyPatch(typeof(Container),nameof(Container.Interact))]
internal static class PackContainerInteract {
  private static bool Prefix(Container __instance,Humanoid character,bool hold,ref bool __result) {
    if (!(__instance is MountPackContainer pack)) return true;
    // Succeeds only for a tap, not a hold, by the local player; if the inventory is not yet
    // visible, the GUI opens with no container and Storage is asked to open the bag.
    __result = !hold && character==Player.m_localPlayer && pack.Storage && InventoryGui.instance;
    if (__result && !InventoryGui.IsVisible()) { InventoryGui.instance.Show((Container)null); pack.Storage.RequestOpen(InventoryGui.instance); }
    return false;
  }
}
