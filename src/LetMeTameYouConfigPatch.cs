using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;
using LetMeTameYou;
using static LetMeTameYou.LetMeTameYou;
namespace RenteNo
{
    [HarmonyPatch]
    static class LetMeTameYouConfigPatch
    {
        // Found by name, so Prepare skips the patch when LetMeTameYou is not installed.
        static MethodBase TargetMethod() => AccessTools.Method(AccessTools.TypeByName("LetMeTameYou.TameManager"), nameof(LetMeTameYou.TameManager.AddTame));
        static bool Prepare() => TargetMethod() != null;
        static readonly HashSet<string> Applied = new HashSet<string>();
        // LMTY's Tameable.Tame transpiler cannot handle Ellavex's nav path (it removes
        // MonsterAI.Follow while the transpiled Tame/Update still expects it). Keep the
        // chain AI responsible for every pet instead of enabling LMTY's campfire variants.
        static void ForceEllavexTameAi(Tameable pet)
        {
            CompanionAI.SetControlMethod(pet.m_monsterAI.gameObject,
                typeof(LMTY_BaseAI).AssemblyQualifiedName, false);
        }
        /// <summary>
        /// A name already in customTamesList only has its stored config replaced; returning false
        /// skips the native AddTame and the Tameable timer writes, so a repeat add never reapplies
        /// them.
        /// </summary>
        static bool Prefix(GameObject go, TameConfig config)
        {
            if (!customTamesList.ContainsKey(go.name))
                customTamesList[go.name] = config;
            else
            {
                customTamesList[go.name] = config;
                return false;
            }
            var pet = go.GetComponent<Tameable>();
            // First registration copies the config's taming time and fed duration onto the
            // prefab's Tameable before AddTame runs; a creature without one gets it from AddTame.
            if (!pet) return true;
            pet.m_tamingTime = config.tamingTime;
            pet.m_fedDuration = config.feedingDuration;
            return true;
        }
        public static void Postfix()
        {
            // With linked configs and synchronized rules ready, each object name is handled once
            // per process through Applied; the else branch revisits every entry on each call.
            if (usingLinkedConfigs && Plugin.ConfigReady)
            {
                foreach (LetMeTameYou.TameManager.ModifiedTame tame in LetMeTameYou.TameManager.modifiedTameList
                    .Where(b => !Applied.Contains(b.gameObject.name)).ToList())
                {
                    Applied.Add(tame.gameObject.name);
                    var pet = tame.gameObject.GetComponent<Tameable>();
                    // The soothe effect is swapped only for creatures whose BaseAI has m_avoidFire
                    // set, read by reflection.
                    if (pet != null && pet.m_monsterAI != null && (bool)AccessTools.Field(typeof(BaseAI), "m_avoidFire").GetValue(pet.m_monsterAI))
                    {
                        AccessTools.Field(typeof(Tameable), "m_sootheEffect")
                            .SetValue(pet, tame.config.fireChangeEffects);
                    }
                    // Creatures whose config Policy.Blocks rejects keep their current control
                    // method.
                    if (pet != null && pet.m_monsterAI != null && !Policy.Blocks(tame.config))
                        ForceEllavexTameAi(pet);
                }
            }
            else
            {
                foreach (LetMeTameYou.TameManager.ModifiedTame tame in LetMeTameYou.TameManager.modifiedTameList)
                {
                    Tameable pet = tame.gameObject.GetComponent<Tameable>();
                    if (pet != null && pet.m_monsterAI != null && (bool)AccessTools.Field(typeof(BaseAI), "m_avoidFire").GetValue(pet.m_monsterAI))
                    {
                        AccessTools.Field(typeof(Tameable), "m_sootheEffect")
                            .SetValue(pet, tame.config.fireChangeEffects);
                    }
                    if (tame != null && tame.gameObject.GetComponent<Tameable>() != null
                        && tame.gameObject.GetComponent<Tameable>().m_monsterAI != null
                        && !Policy.Blocks(tame.config))
                        ForceEllavexTameAi(tame.gameObject.GetComponent<Tameable>());
                }
            }
        }
    }
}
