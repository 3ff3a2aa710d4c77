/*
 * Keeps a tamed mount guarding a spot while the player it was told to follow is offline, and hands
 * it back to normal follow or patrol when that player is online again or gives it a command. Read
 * classifies the mount into a Context from its live follow target, the follow name saved in its
 * ZDO and the online player list. Prepare acts on that only on the ZDO owner: it writes the guard
 * keys, saves the earlier patrol setting, changes the follow target, then re-reads. Restore ends a
 * guard, and the two Harmony prefixes call these before the native saved-follow update and command
 * RPC.
 */
using HarmonyLib;
using UnityEngine;

namespace RenteNo
{
    internal static class MountGuardOrders
    {
        /// <summary>
        /// Private field references let Ready confirm that the AI, the body and the Tameable all
        /// point at the same ZNetView and at each other.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, ZNetView> BodyView =
            AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<BaseAI, ZNetView> AIView =
            AccessTools.FieldRefAccess<BaseAI, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<BaseAI, Character> Body =
            AccessTools.FieldRefAccess<BaseAI, Character>("m_character");
        private static readonly AccessTools.FieldRef<Tameable, ZNetView> TameView =
            AccessTools.FieldRefAccess<Tameable, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Tameable, MonsterAI> TameAI =
            AccessTools.FieldRefAccess<Tameable, MonsterAI>("m_monsterAI");
        /// <summary>
        /// Order holds the follow name the guard was built for, so a guard set for one name is
        /// rebuilt when the saved name changes.
        /// </summary>
        internal const string Active = "zf_offline_guard_active_v1";
        internal const string Point = "zf_offline_guard_point_v1";
        private const string Order = "zf_offline_guard_order_v1";
        /// <summary>
        /// Patrol flag and point from before the guard began, kept so Restore can put them back.
        /// </summary>
        private const string PreviousPatrol = "zf_offline_guard_patrol_v1";
        private const string PreviousPoint = "zf_offline_guard_previous_point_v1";

        /// <summary>
        /// Following means an online owner, with Master null if that player's object is not loaded;
        /// Offline means guard mode around Centre; with both false the mount has no owner to follow
        /// and Centre is its patrol point or position.
        /// </summary>
        internal readonly struct Context
        {
            internal readonly bool Following;
            internal readonly bool Offline;
            internal readonly Player Master;
            internal readonly Vector3 Centre;
            internal readonly string SavedName;
            internal Context(bool following, bool offline, Player master, Vector3 centre, string name)
            {
                Following = following; Offline = offline; Master = master; Centre = centre; SavedName = name;
            }
        }

        private delegate bool Patrol(BaseAI ai, out Vector3 point);
        private static readonly Patrol GetPatrol = AccessTools.MethodDelegate<Patrol>(
            AccessTools.Method(typeof(BaseAI), "GetPatrolPoint"));
        private static readonly System.Action<BaseAI, Vector3> SetPatrol =
            AccessTools.MethodDelegate<System.Action<BaseAI, Vector3>>(
                AccessTools.Method(typeof(BaseAI), "SetPatrolPoint", new[] { typeof(Vector3) }));

        /// <summary>
        /// Needs a live player whose own ZNetView is the one its Character uses and is valid; a
        /// null player gives false.
        /// </summary>
        private static bool ValidPlayer(Player p)
        {
            ZNetView view = p ? p.GetComponent<ZNetView>() : null;
            return p && view && BodyView((Character)p) == view && view.IsValid() && !p.IsDead();
        }

        /// <summary>
        /// Every check must pass before any ZDO is touched; it also fails while
        /// PlacementLifecycle.Ending is set or before config is ready.
        /// </summary>
        private static bool Ready(MonsterAI ai, out ZNetView view)
        {
            view = ai ? ai.GetComponent<ZNetView>() : null;
            Character body = ai ? ai.GetComponent<Character>() : null;
            Tameable tame = body ? body.GetComponent<Tameable>() : null;
            return !PlacementLifecycle.Ending && Plugin.ConfigReady && ZNet.instance && ZNetScene.instance && ai && body
                && MountCapabilities.CompanionSupported(body) && view && AIView(ai) == view && Body(ai) == body
                && BodyView(body) == view && view.IsValid() && body.IsTamed() && !body.IsDead()
                && tame && tame.enabled && TameView(tame) == view && TameAI(tame) == ai;
        }

        internal static Context Read(MonsterAI ai)
        {
            // A default Context has both flags false, no Master, a zero Centre and a null
            // SavedName.
            if (!Ready(ai, out ZNetView view)) return default;
            ZDO z = view.GetZDO();
            string savedName = z.GetString(ZDOVars.s_follow, "");
            GameObject followObject = ai.GetFollowTarget();
            Player player = followObject ? followObject.GetComponent<Player>() : null;
            var players = ZNet.instance.GetPlayerList();
            // A live follow target counts as online if it is the local player or its character
            // ZDOID is in the player list.
            if (ValidPlayer(player) && (player == Player.m_localPlayer
                || players.Exists(p => p.m_characterID == player.GetZDOID())))
                return new Context(true, false, player, player.transform.position, savedName);
            if (!string.IsNullOrEmpty(savedName))
            {
                bool known = false;
                Player master = null;
                // Names match ordinally, so a case difference is no match. A listed name with no
                // loaded character still marks the owner as known, and the last loaded valid match
                // wins.
                foreach (ZNet.PlayerInfo p in players)
                    if (string.Equals(p.m_name, savedName, System.StringComparison.Ordinal))
                    {
                        known = true;
                        GameObject o = p.m_characterID == ZDOID.None ? null
                            : ZNetScene.instance.FindInstance(p.m_characterID);
                        Player candidate = o ? o.GetComponent<Player>() : null;
                        if (ValidPlayer(candidate)) master = candidate;
                    }
                // The owner is online but may not be loaded nearby, so the mount keeps its own
                // position as centre.
                if (known) return new Context(true, false, master,
                    master ? master.transform.position : ai.transform.position, savedName);
                // The stored guard point is reused only while an active guard belongs to this same
                // name; otherwise the current position becomes the centre.
                Vector3 offlineCentre = z.GetBool(Active, false) && z.GetString(Order, "") == savedName
                    ? z.GetVec3(Point, ai.transform.position) : ai.transform.position;
                // Master here is only the nearest eligible player, and may be null.
                return new Context(false, true, Nearest(ai, offlineCentre), offlineCentre, savedName);
            }
            // A follow target with no saved name and no online match is handled as a guard around
            // the current position with an empty name.
            if (followObject) return new Context(false, true, Nearest(ai, ai.transform.position),
                ai.transform.position, "");
            return new Context(false, false, null,
                GetPatrol(ai, out Vector3 p) ? p : ai.transform.position, "");
        }

        /// <summary>
        /// Candidates must lie within GuardRadius of the centre but are ranked by squared distance
        /// to the mount; ties go to the smaller ZDOID string. The local player may be visited
        /// twice, and that second visit only ties with itself and changes nothing.
        /// </summary>
        private static Player Nearest(MonsterAI ai, Vector3 centre)
        {
            Player best = null;
            float distance = float.MaxValue;
            void Consider(Player candidate)
            {
                if (!ValidPlayer(candidate) || candidate.InGhostMode() || candidate.IsDebugFlying()
                    || Vector3.Distance(candidate.transform.position, centre) > Plugin.GuardRadius.Value) return;
                float d = (candidate.transform.position - ai.transform.position).sqrMagnitude;
                // && binds tighter than ||, so the ZDOID comparison applies only on an exact
                // distance tie with a current best.
                if (d < distance || d == distance && best && candidate.GetZDOID().ToString()
                    .CompareTo(best.GetZDOID().ToString()) < 0) { best = candidate; distance = d; }
            }
            if (Player.m_localPlayer) Consider(Player.m_localPlayer);
            foreach (ZNet.PlayerInfo p in ZNet.instance.GetPlayerList())
            {
                GameObject o = p.m_characterID == ZDOID.None ? null : ZNetScene.instance.FindInstance(p.m_characterID);
                Player player = o ? o.GetComponent<Player>() : null;
                if (player) Consider(player);
            }
            return best;
        }

        internal static Context Prepare(MonsterAI ai)
        {
            // Non-owners only read; every ZDO write below happens on the owner.
            if (!Ready(ai, out ZNetView view) || !view.IsOwner()) return Read(ai);
            Context c = Read(ai);
            ZDO z = view.GetZDO();
            if (c.Offline)
            {
                // Setup runs when no guard is active or the owner name changed, not on every call.
                if (!z.GetBool(Active, false) || z.GetString(Order, "") != c.SavedName)
                {
                    // Ending any older guard first stops PreviousPoint from recording the old
                    // guard point as the earlier patrol point.
                    Restore(ai, z);
                    z.Set(PreviousPatrol, z.GetBool(ZDOVars.s_patrol, false));
                    z.Set(PreviousPoint, z.GetVec3(ZDOVars.s_patrolPoint, ai.transform.position));
                    z.Set(Point, ai.transform.position);
                    z.Set(Order, c.SavedName);
                    z.Set(Active, true);
                    ai.SetPatrolPoint();
                }
                // Clearing the follow target keeps the mount at its guard point.
                if (ai.GetFollowTarget() is object) ai.SetFollowTarget(null);
                return Read(ai);
            }
            Restore(ai, z);
            if (c.Master && ai.GetFollowTarget() != c.Master.gameObject)
                ai.SetFollowTarget(c.Master.gameObject);
            // The owner is online but not loaded, so any leftover follow target is dropped.
            if (c.Following && !c.Master && ai.GetFollowTarget() is object) ai.SetFollowTarget(null);
            return Read(ai);
        }

        private static void Restore(MonsterAI ai, ZDO z)
        {
            if (!z.GetBool(Active, false)) return;
            // Only a patrol point still within 0.001 of Point is reverted, so a patrol point set
            // elsewhere during the guard is kept; Active is cleared either way so the guard is not
            // undone twice.
            if (z.GetBool(ZDOVars.s_patrol, false)
                && Vector3.Distance(z.GetVec3(ZDOVars.s_patrolPoint, Vector3.zero),
                    z.GetVec3(Point, Vector3.zero)) < 0.001f)
            {
                if (z.GetBool(PreviousPatrol, false))
                    SetPatrol(ai, z.GetVec3(PreviousPoint, ai.transform.position));
                else ai.ResetPatrolPoint();
            }
            z.Set(Active, false);
        }

        internal static bool SavedFollow(Tameable tame)
        {
            MonsterAI ai = tame ? tame.GetComponent<MonsterAI>() : null;
            if (!Ready(ai, out ZNetView view) || !view.IsOwner()) return true;
            Context c = Prepare(ai);
            // Result is the prefix's continue flag: the native update runs only when not guarding
            // and either there is no online owner or that owner's object is loaded.
            return !c.Offline && (!c.Following || c.Master);
        }

        /// <summary>
        /// A command from a loaded, valid player ends an active guard on the owner. If a follow
        /// name was saved and nothing is followed, that player becomes the follow target before the
        /// native handler runs.
        /// </summary>
        internal static void BeforeCommand(Tameable tame, ZDOID userId)
        {
            MonsterAI ai = tame ? tame.GetComponent<MonsterAI>() : null;
            if (!Ready(ai, out ZNetView view) || !view.IsOwner()) return;
            ZDO z = view.GetZDO();
            if (!z.GetBool(Active, false)) return;
            GameObject o = ZNetScene.instance.FindInstance(userId);
            Player p = o ? o.GetComponent<Player>() : null;
            if (!ValidPlayer(p)) return;
            bool standard = !string.IsNullOrEmpty(z.GetString(ZDOVars.s_follow, ""));
            Restore(ai, z);
            if (standard && !ai.GetFollowTarget()) ai.SetFollowTarget(p.gameObject);
        }
    }

    [HarmonyPatch(typeof(Tameable), "UpdateSavedFollowTarget")]
    internal static class PreserveOfflineMountGuard
    {
        /// <summary>
        /// Returning false skips the native UpdateSavedFollowTarget.
        /// </summary>
        [HarmonyPrefix] private static bool Prefix(Tameable __instance) =>
            MountGuardOrders.SavedFollow(__instance);
    }

    [HarmonyPatch(typeof(Tameable), "RPC_Command")]
    internal static class OfflineMountCommand
    {
        [HarmonyPrefix] private static void Prefix(Tameable __instance, ZDOID characterID) =>
            MountGuardOrders.BeforeCommand(__instance, characterID);
    }
}
