// Small working replacement of the BetterMap mod: map pins that follow tamed creatures.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace BetterMap
{
    [BepInPlugin("xtav1m.BetterMap", "BetterMap", "1.0.0")]
    public class BetterMapPlugin : BaseUnityPlugin
    {
        float next;

        void Update()
        {
            if (Time.time < next) return;
            next = Time.time + 1f;
            Scripts.Creatures.CreatureTracker.Tick();
        }
    }
}

namespace BetterMap.Scripts.Creatures
{
    public static class CreatureTracker
    {
        static readonly Dictionary<Character, Minimap.PinData> pins = new Dictionary<Character, Minimap.PinData>();

        /// <summary>Tamed, living creatures get a pin.</summary>
        public static bool ShouldTrack(Character creature) =>
            creature && !creature.IsPlayer() && !creature.IsDead() && creature.IsTamed();

        public static void Remove(Character creature)
        {
            if ((object)creature == null || !pins.TryGetValue(creature, out Minimap.PinData pin)) return;
            pins.Remove(creature);
            if (Minimap.instance) Minimap.instance.RemovePin(pin);
        }

        /// <summary>Adds, moves and drops pins so they match the tracked creatures.</summary>
        public static void Tick()
        {
            Minimap map = Minimap.instance;
            if (!map) return;
            foreach (Character gone in pins.Keys.Where(c => !c || !ShouldTrack(c)).ToList()) Remove(gone);
            foreach (Character c in Character.GetAllCharacters().ToList())
            {
                if (!ShouldTrack(c)) continue;
                if (pins.TryGetValue(c, out Minimap.PinData pin)) pin.m_pos = c.transform.position;
                else pins[c] = map.AddPin(c.transform.position, Minimap.PinType.Icon3, c.GetHoverName(), false, false, 0L);
            }
        }
    }
}
