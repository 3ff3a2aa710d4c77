/*
 * Makes some tamed small creatures defend an area. When an enemy hits the creature, or a player
 * near its follow target or patrol point, the creature remembers the attacker for 12 seconds and
 * targets it. Damage is the entry point on the victim's owner: it scans characters within 60
 * units, binds a SmallTameDefense to each eligible MonsterAI, and calls Receive directly or sends
 * ThreatRpc to the creature's owner. Receive stores the threat in the creature's ZDO and sets
 * MonsterAI's private target fields. Reconcile clears targets that Allowed rejects, and Bound lets
 * End unregister every instance.
 */
using HarmonyLib;
using LetMeTameYou;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Random = UnityEngine.Random;

namespace RenteNo
{
    sealed class SmallTameDefense : MonoBehaviour
    {
        internal const string ThreatRpc = "ZF_SmallTameThreat_v1";
        /// <summary>
        /// ZDO keys for the remembered attacker's ZDOID and its expiry in network-time ticks.
        /// </summary>
        private const string Threat = "zf_small_threat_v1", Until = "zf_small_threat_until_v1";
        Character animal;
        MonsterAI ai;
        ZNetView view;
        bool registered;
        /// <summary>
        /// Every registered instance, so End can release them all.
        /// </summary>
        static readonly HashSet<SmallTameDefense> Bound = new HashSet<SmallTameDefense>();
        /// <summary>
        /// Accessors for private AI and animation fields. Ready compares them with the GameObject's
        /// own components.
        /// </summary>
        static readonly AccessTools.FieldRef<BaseAI, Character> NativeBody = AccessTools.FieldRefAccess<BaseAI, Character>("m_character");
        static readonly AccessTools.FieldRef<BaseAI, ZNetView> NativeView = AccessTools.FieldRefAccess<BaseAI, ZNetView>("m_nview");
        static readonly AccessTools.FieldRef<BaseAI, ZSyncAnimation> Animator = AccessTools.FieldRefAccess<BaseAI, ZSyncAnimation>("m_animator");
        static readonly AccessTools.FieldRef<ZSyncAnimation, UnityEngine.Animator> NativeAnimator = AccessTools.FieldRefAccess<ZSyncAnimation, UnityEngine.Animator>("m_animator");
        static readonly AccessTools.FieldRef<ZSyncAnimation, ZNetView> AnimationView = AccessTools.FieldRefAccess<ZSyncAnimation, ZNetView>("m_nview");
        static readonly AccessTools.FieldRef<Character, ZNetView> BodyView = AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");

        static bool Valid(Character c)
        {
            if (!c) return false;
            var view = c.GetComponent<ZNetView>();
            // The character's cached network view must be the one on its GameObject, that view
            // must be valid, and the character must be alive.
            return view && BodyView(c) == view && view.IsValid() && !c.IsDead();
        }

        internal static bool Applies(Character c)
        {
            // Requires a species listed in SmallTameFood, a tamed character with an enabled
            // Tameable, and a tame rule that does not remove Tameable.
            if (!c || !SmallTameFood.Species(Utils.GetPrefabName(c.gameObject)) || !c.IsTamed() ||
                !c.GetComponent<Tameable>() || !c.GetComponent<Tameable>().enabled ||
                !Providers.Tames.TryGetValue(Utils.GetPrefabName(c.gameObject), out TameRule config) ||
                config == null || config.removeTameable) return false;
            return true;
        }

        static bool Ready(MonsterAI value)
        {
            // Fails during shutdown or before config, and whenever the AI's cached character, view
            // or animator differs from the object's own. This keeps a partly initialised or
            // rebound AI out.
            if (!value || PlacementLifecycle.Ending || !Plugin.ConfigReady || !ZNet.instance || !ZNetScene.instance ||
                !Valid(value.GetComponent<Character>()) || NativeBody(value) != value.GetComponent<Character>() ||
                NativeView(value) != value.GetComponent<ZNetView>() || !Animator(value) ||
                !NativeAnimator(Animator(value)) || AnimationView(Animator(value)) != NativeView(value)) return false;
            return Applies(value.GetComponent<Character>());
        }
        /// <summary>
        /// Reuses an existing component. If it was registered against another view or AI, it is
        /// released and registered again, so the RPC handler points at the current view.
        /// </summary>
        internal static SmallTameDefense Bind(MonsterAI value)
        {
            if (!Ready(value)) return null;
            var defense = value.GetComponent<SmallTameDefense>() ?? value.gameObject.AddComponent<SmallTameDefense>();
            var view = value.GetComponent<ZNetView>();
            if (defense.registered && (defense.view != view || defense.ai != value)) defense.Release();
            if (!defense.registered)
            {
                defense.animal = value.GetComponent<Character>(); defense.ai = value; defense.view = view;
                view.Register<ZDOID, ZDOID>(ThreatRpc, defense.Receive); defense.registered = true; Bound.Add(defense);
            }
            return defense;
        }
        /// <summary>
        /// Only the owner of the creature's ZDO changes AI state.
        /// </summary>
        private bool Owned { get { return registered && animal && view && Ready(ai) && view == NativeView(ai) && view.IsOwner(); } }
        /// <summary>
        /// Example: an alert range of 0 becomes 1, and 80 becomes 50.
        /// </summary>
        float Radius { get { return Mathf.Clamp(ai.m_alertRange, 1f, 50f); } }
        /// <summary>
        /// Uses the follow target's position, otherwise the patrol point, otherwise the creature's
        /// own position.
        /// </summary>
        Vector3 Centre()
        {
            var follow = ai.GetFollowTarget();
            if (follow) return follow.transform.position;
            return GetPatrol(ai, out Vector3 patrol) ? patrol : animal.transform.position;
        }

        bool InRange(Character c)
        {
            // The creature itself must also be within Radius+6 of the centre, so it does not
            // engage after wandering off. With a radius of 20, a creature 25 away still engages
            // but one 27 away does not.
            return Vector3.Distance(Centre(), c.transform.position) <= Radius &&
                Vector3.Distance(Centre(), animal.transform.position) <= Radius + 6f;
        }
        bool Enemy(Character c)
        {
            // Excludes players, tamed creatures, player-spawned and training-dummy factions, and
            // creatures marked to be skipped as targets.
            return Valid(c) && c != animal && !(c is Player) && !c.IsTamed() && c.GetFaction() != Character.Faction.PlayerSpawned &&
                c.GetFaction() != Character.Faction.TrainingDummy && !c.m_aiSkipTarget && BaseAI.IsEnemy(animal, c);
        }
        /// <summary>
        /// The creature always protects itself. A player is protected only when in range and, if
        /// the creature follows someone, only when that player is the follow target. Ghost-mode or
        /// debug-flying players count only for an actual hit.
        /// </summary>
        bool Protects(Character victim, bool actualHit)
        {
            if (!Valid(victim)) return false;
            if (victim == animal) return true;
            var player = victim as Player;
            if (player == null || !InRange(victim)) return false;
            if (!actualHit && (player.InGhostMode() || player.IsDebugFlying())) return false;
            var follow = ai.GetFollowTarget();
            return !follow || follow == victim.gameObject;
        }
        /// <summary>
        /// Another creature is a threat when it is alerted, awake and targeting a protected victim.
        /// </summary>
        bool ActiveThreat(Character c)
        {
            var other = c.GetComponent<MonsterAI>();
            if (!other || !other.IsAlerted() || other.IsSleeping()) return false;
            var target = other.GetTargetCreature();
            return target && Protects(target, false);
        }
        internal bool Allowed(Character c)
        {
            if (!Owned || !Enemy(c) || !InRange(c)) return false;
            var z = view.GetZDO();
            // The memory holds only for the same attacker before the stored tick expiry.
            bool remembered = z.GetZDOID(Threat) == c.GetZDOID() && z.GetLong(Until, 0) > ZNet.instance.GetTime().Ticks;
            return DefenseRules.CanEngage(ai.GetFollowTarget() != null, remembered, ActiveThreat(c), true);
        }
        /// <summary>
        /// Picks the closest allowed character that is awake and that the AI can sense.
        /// </summary>
        internal Character Find()
        {
            if (!Owned) return null;
            Character nearest = null; float distance = float.MaxValue;
            foreach (var c in Character.GetAllCharacters())
            {
                if (!Allowed(c) || c.GetBaseAI() && c.GetBaseAI().IsSleeping() || !ai.CanSenseTarget(c)) continue;
                float d = Vector3.Distance(animal.transform.position, c.transform.position);
                if (d < distance) { nearest = c; distance = d; }
            }
            return nearest;
        }
        internal void Reconcile()
        {
            if (!Owned) return;
            // A creature target that is no longer Allowed is cleared along with the target update
            // timer and target info. Any static target is dropped, and the alert is removed when
            // no creature target remains.
            var current = ai.GetTargetCreature(); bool suppress = Target.GetValue(ai) != null && !Allowed(current);
            bool resumePatrol = Static.GetValue(ai) != null;
            if (suppress) { Target.SetValue(ai, null); TargetTimer.SetValue(ai, 0f); TargetInfo.Invoke(ai, ZDOID.None); }
            if (resumePatrol) Static.SetValue(ai, null);
            if ((suppress || resumePatrol) && !ai.GetTargetCreature())
                Alert.Invoke(ai, false);
        }
        /// <summary>
        /// Runs on the owner of the creature. The sender must own the victim's ZDO, so only the
        /// victim's owner can report the hit.
        /// </summary>
        internal void Receive(long sender, ZDOID victimId, ZDOID attackerId)
        {
            if (!Owned) return;
            var victimObject = ZNetScene.instance.FindInstance(victimId); var attackerObject = ZNetScene.instance.FindInstance(attackerId);
            Character victim = victimObject ? victimObject.GetComponent<Character>() : null; Character attacker = attackerObject ? attackerObject.GetComponent<Character>() : null;
            if (!victim || !attacker || !Protects(victim, true) || !Enemy(attacker) || !InRange(attacker)) return;
            if (victim.GetComponent<ZNetView>().GetZDO().GetOwner() != sender) return;
            // The threat is remembered for 12 seconds, which is 120,000,000 ticks.
            var z = view.GetZDO(); z.Set(Threat, attackerId); z.Set(Until, ZNet.instance.GetTime().Ticks + TimeSpan.TicksPerSecond * 12);
            // Forces the attacker as the target, drops any static target, and records the
            // attacker's position before alerting.
            Target.SetValue(ai, attacker); Static.SetValue(ai, null);
            LastPosition.SetValue(ai, attacker.transform.position);
            Alert.Invoke(ai, true);
        }

        /// <summary>
        /// Private MonsterAI and BaseAI members, reached through reflection and delegates.
        /// </summary>
        static readonly FieldInfo Target = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
        static readonly FieldInfo Static = AccessTools.Field(typeof(MonsterAI), "m_targetStatic");
        static readonly FieldInfo TargetTimer = AccessTools.Field(typeof(MonsterAI), "m_updateTargetTimer");
        static readonly FieldInfo LastPosition = AccessTools.Field(typeof(MonsterAI), "m_lastKnownTargetPos");
        static readonly Action<MonsterAI, bool> Alert = AccessTools.MethodDelegate<Action<MonsterAI, bool>>(AccessTools.Method(typeof(MonsterAI), "SetAlerted"));
        static readonly Action<BaseAI, ZDOID> TargetInfo = AccessTools.MethodDelegate<Action<BaseAI, ZDOID>>(AccessTools.Method(typeof(BaseAI), "SetTargetInfo"));
        /// <summary>
        /// A custom delegate because the patrol lookup returns its point through an out parameter.
        /// </summary>
        delegate bool Patrol(BaseAI ai, out Vector3 point);
        static readonly Patrol GetPatrol = AccessTools.MethodDelegate<Patrol>(AccessTools.Method(typeof(BaseAI), "GetPatrolPoint"));

        /// <summary>
        /// Runs only on the victim's owner. The 60-unit distance check is a cheap filter before
        /// Bind and the finer range checks.
        /// </summary>
        internal static void Damage(Character victim, Character attacker)
        {
            if (!Valid(victim) || !attacker || PlacementLifecycle.Ending || !Plugin.ConfigReady || !ZNetScene.instance ||
                !victim.GetComponent<ZNetView>().IsOwner()) return;
            foreach (var animal in Character.GetAllCharacters())
            {
                if (!animal || !Applies(animal) || Vector3.Distance(animal.transform.position, victim.transform.position) > 60f) continue;
                var defense = Bind(animal.GetComponent<MonsterAI>());
                if (!defense || !defense.Enemy(attacker) || !defense.Protects(victim, true) || !defense.InRange(attacker)) continue;
                // The creature's owner handles the threat locally. Otherwise the RPC is sent to
                // the owner's session.
                if (defense.view.IsOwner()) defense.Receive(ZDOMan.GetSessionID(), victim.GetZDOID(), attacker.GetZDOID());
                else defense.view.InvokeRPC(defense.view.GetZDO().GetOwner(), ThreatRpc, victim.GetZDOID(), attacker.GetZDOID());
            }
        }
        /// <summary>
        /// Unregisters the RPC, drops references and leaves Bound, so a later Bind registers again
        /// from scratch.
        /// </summary>
        internal void Release() { if (registered && view) view.Unregister(ThreatRpc); registered = false; Bound.Remove(this); animal = null; ai = null; view = null; }
        void OnDestroy() { Release(); }
        /// <summary>
        /// Loops over a copy because Release removes entries from Bound.
        /// </summary>
        internal static void End() { foreach (var defense in Bound.ToArray()) if (defense) defense.Release(); Bound.Clear(); }
    }
}
