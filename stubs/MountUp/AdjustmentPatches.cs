// Small working replacement of the MountUp (MountUpRestored) mod: the mount-point adjustment hint on tamed mounts.
namespace MountUp
{
    public static class AdjustmentPatches
    {
        /// <summary>Postfix of Character.GetHoverText: while adjustment is on, tamed mounts say how to adjust them.</summary>
        public static void Char_GetHoverText(Character __instance, ref string __result)
        {
            if (Setup.adjustCustom == null || !Setup.adjustCustom.Value || !__instance || !__instance.IsTamed()) return;
            if (!__instance.GetComponent<Mountable>()) return;
            __result += "\n[MountUp] Ride, then use the keypad to adjust the mount point";
        }
    }
}
