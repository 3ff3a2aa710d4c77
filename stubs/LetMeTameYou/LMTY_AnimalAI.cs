// Small working replacement of the LetMeTameYou mod: the eating AI given to creatures that had an AnimalAI,
// the base-AI marker type and the per-companion choice of control method.
using System;
using System.Reflection;
using UnityEngine;

namespace LetMeTameYou
{
    public class LMTY_AnimalAI : MonsterAI
    {
        const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        static readonly FieldInfo SinceHurt = typeof(BaseAI).GetField("m_timeSinceHurt", All);
        static readonly MethodInfo Regeneration = typeof(BaseAI).GetMethod("UpdateRegeneration", All);
        static readonly MethodInfo FollowMethod = typeof(BaseAI).GetMethod("Follow", All);
        static readonly MethodInfo FleeMethod = typeof(BaseAI).GetMethod("Flee", All);
        static readonly MethodInfo Idle = typeof(BaseAI).GetMethod("IdleMovement", All);

        /// <summary>An animal's day: follow its owner when tamed, eat when hungry, flee what hunts it,
        /// otherwise wander.</summary>
        public override bool UpdateAI(float dt)
        {
            ZNetView view = GetComponent<ZNetView>();
            if (!view || !view.IsValid() || !view.IsOwner()) return false;
            float hurt = (float)SinceHurt.GetValue(this) + dt;
            SinceHurt.SetValue(this, hurt);
            Regeneration?.Invoke(this, new object[] { dt });

            Character self = GetComponent<Character>();
            bool tamed = self && self.IsTamed();
            GameObject leader = tamed ? GetFollowTarget() : null;
            if (leader)
            {
                FollowMethod.Invoke(this, new object[] { leader, dt });
                return true;
            }
            Humanoid body = GetComponent<Humanoid>();
            if (body && UpdateConsumeItem(body, dt)) return true;
            if (!tamed)
            {
                Character threat = FindEnemy();
                if (threat && (hurt < m_fleeTimeSinceHurt || Vector3.Distance(threat.transform.position, transform.position) < m_alertRange))
                {
                    FleeMethod.Invoke(this, new object[] { dt, threat.transform.position });
                    return true;
                }
            }
            Idle.Invoke(this, new object[] { dt });
            return true;
        }
    }

    /// <summary>Names the game's own AI as the control method of a companion.</summary>
    public class LMTY_BaseAI : MonsterAI
    {
    }

    /// <summary>Marks a companion whose AI the caller chose; this replacement has no other control method to switch to.</summary>
    public class CompanionAI : MonoBehaviour
    {
        public static void SetControlMethod(GameObject go, string method, bool campfire)
        {
            if (!go.GetComponent<CompanionAI>()) go.AddComponent<CompanionAI>();
        }
    }
}
