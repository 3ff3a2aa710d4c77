/*
 * Scales how much time comes off a creature's taming countdown, using a configured multiplier for
 * a few species. FasterAddedTaming multiplies the time passed to Tameable.DecreaseRemainingTime.
 * TamingSpeed.Multiplier decides whether this peer and this tame qualify, and TamingRate picks the
 * clamped value.
 */
namespace RenteNo
{
    using HarmonyLib;
    using UnityEngine;

    public static class TamingRate
    {
        public static bool Species(string name) => name == "Bjorn" || name == "Hare" || name == "Greyling" || name == "Greydwarf";
        /// <summary>
        /// Non-finite values give 1; other values clamp to 0.25..4, so 10 becomes 4 and 0.1 becomes
        /// 0.25.
        /// </summary>
        public static float Multiplier(string species, float configured) => Species(species) && !float.IsNaN(configured) && !float.IsInfinity(configured)
            ? Mathf.Clamp(configured, .25f, 4f) : 1f;
    }

    internal static class TamingSpeed
    {
        internal static float Multiplier(Tameable tame)
        {
            if (!MountRegistry.OwnTames || !tame || !tame.enabled || PlacementLifecycle.Ending || !Plugin.ConfigReady ||
                !ZNet.instance || !ZNetScene.instance || Plugin.AddedTameSpeed == null) return 1f;
            ZNetView tameView = tame.GetComponent<ZNetView>();
            Character animal = tame.GetComponent<Character>();
            // The cached private fields must match the components on the object, this peer must
            // own the view, and the animal must be alive and untamed; any failure returns 1 and
            // leaves the time unchanged.
            if (!tameView || !animal || TameView(tame) != tameView || Animal(tame) != animal ||
                AnimalView(animal) != tameView || !tameView.IsValid() || !tameView.IsOwner() ||
                animal.IsDead() || animal.IsTamed()) return 1f;
            return TamingRate.Multiplier(Utils.GetPrefabName(tame.gameObject), Plugin.AddedTameSpeed.Value);
        }

        private static readonly AccessTools.FieldRef<Tameable, ZNetView> TameView = AccessTools.FieldRefAccess<Tameable, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Tameable, Character> Animal = AccessTools.FieldRefAccess<Tameable, Character>("m_character");
        private static readonly AccessTools.FieldRef<Character, ZNetView> AnimalView = AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");
    }

    [HarmonyPatch(typeof(Tameable), "DecreaseRemainingTime"), HarmonyPriority(Priority.First)]
    internal static class FasterAddedTaming
    {
        [HarmonyPrefix]
        private static void Prefix(Tameable __instance, ref float time)
        {
            // Creatures that CreatureState.Is reports as Bjorn keep the native rate here.
            if (__instance && !CreatureState.Is(__instance, "Bjorn"))
                time *= TamingSpeed.Multiplier(__instance);
        }
    }
}
