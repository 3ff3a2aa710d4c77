/*
 * Stock Valheim methods are patched with Harmony to serve three mount features. Before a player
 * detaches from a saddle, their landing component is flagged, and fall hits on players whose
 * component protects them are dropped before the native Damage method runs. A tamed pet whose
 * saved follow master is absent switches to guarding: Read builds a Context from the network
 * object's data and the player list, and Prepare, on the owner only, writes the guard keys and
 * adjusts follow and patrol state. Restore undoes that state, and the patches on
 * UpdateSavedFollowTarget and RPC_Command route through these methods. World enemy HUDs of tamed,
 * saddled creatures gain a stamina strip that is created once per HUD entry.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace RenteNo
{
    // ---- §15.26 mounted stock landing immunity ----------------------------------
    // Player.AttachStop is the one normal detach leaf for mounted plugin exit bindings.
    [HarmonyPatch(typeof(Player), "AttachStop")]
    internal static class EndMountedLanding
    {
        /// <summary>
        /// Runs before the native detach. The landing component is flagged only when the player has
        /// a current mounted view or sits on a saddle point; other detaches are left untouched.
        /// </summary>
        [HarmonyPrefix]
        static void Prefix(Player __instance)
        {
            // Same owned confirmation as our visual/ownership path, while preserving
            // native no-seat/foreign detaches.
            if (MountedView.Current(__instance) != null
                || MountedLanding.SaddlePoint(__instance, __instance.GetAttachPoint()))
                MountedLanding.Bind(__instance).Detaching();
        }
    }

    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class NoSaddleFallDamage
    {
        [HarmonyPrefix]
        static bool Prefix(Character __instance, HitData hit)
        {
            // Returning false skips the whole native Damage call for a fall hit. A player without
            // a landing component falls back to false through the null-coalescing operator, so
            // damage applies normally.
            if (hit is not null && hit.m_hitType == HitData.HitType.Fall && __instance is Player rider
                && (rider.GetComponent<MountedLanding>()?.ProtectFall() ?? false)) return false;
            return true;
        }
    }

    // While the saved follow master is offline, the pet guards the spot where it was
    // left; the earlier patrol state comes back once the order is lifted.
    internal static class MountGuardOrders
    {
        /// <summary>
        /// Active marks a running guard and Point holds its centre. Order stores the saved follow
        /// name the guard was started for. The Previous keys keep the patrol flag and patrol point
        /// from before the guard, so Restore can put them back.
        /// </summary>
        internal const string Active = "zf_offline_guard_active_v1";
        internal const string Point = "zf_offline_guard_point_v1";
        const string Order = "zf_offline_guard_order_v1";
        const string PreviousPatrol = "zf_offline_guard_patrol_v1";
        const string PreviousPoint = "zf_offline_guard_previous_point_v1";

        /// <summary>
        /// The private network-view and link fields are read so Ready can confirm that the AI, body
        /// and Tameable all share one network view.
        /// </summary>
        static readonly AccessTools.FieldRef<Character, ZNetView> BodyView = AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");
        static readonly AccessTools.FieldRef<BaseAI, ZNetView> AIView = AccessTools.FieldRefAccess<BaseAI, ZNetView>("m_nview");
        static readonly AccessTools.FieldRef<BaseAI, Character> Body = AccessTools.FieldRefAccess<BaseAI, Character>("m_character");
        static readonly AccessTools.FieldRef<Tameable, ZNetView> TameView = AccessTools.FieldRefAccess<Tameable, ZNetView>("m_nview");
        static readonly AccessTools.FieldRef<Tameable, MonsterAI> TameAI = AccessTools.FieldRefAccess<Tameable, MonsterAI>("m_monsterAI");
        /// <summary>
        /// This wraps BaseAI's private GetPatrolPoint. The out parameter needs the custom Patrol
        /// delegate declared below.
        /// </summary>
        static readonly Patrol GetPatrol = AccessTools.MethodDelegate<Patrol>(
            AccessTools.Method(typeof(BaseAI), "GetPatrolPoint"));
        static readonly Action<BaseAI, Vector3> SetPatrol = AccessTools.MethodDelegate<Action<BaseAI, Vector3>>(
            AccessTools.Method(typeof(BaseAI), "SetPatrolPoint", new[] { typeof(Vector3) }));

        delegate bool Patrol(BaseAI ai, out Vector3 point);

        /// <summary>
        /// Following means a master is identified or listed as online, and Offline means guard
        /// mode. Master may be null even while Following when a listed player's instance is not
        /// found. Centre is the guard or patrol centre.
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

        static bool ValidPlayer(Player p)
        {
            ZNetView view = p ? p.GetComponent<ZNetView>() : null;
            return p && view && BodyView(p) == view && view.IsValid() && !p.IsDead();
        }

        /// <summary>
        /// Every link between the AI, body, Tameable and view must match and be valid, and the
        /// creature must be tamed, alive and supported. Any failed check makes Read return a
        /// default Context.
        /// </summary>
        static bool Ready(MonsterAI ai, out ZNetView view)
        {
            view = ai ? ai.GetComponent<ZNetView>() : null;
            Character body = ai ? ai.GetComponent<Character>() : null;
            Tameable tame = body ? body.GetComponent<Tameable>() : null;
            return !PlacementLifecycle.Ending && Plugin.ConfigReady && ZNet.instance && ZNetScene.instance
                && ai && body && MountCapabilities.CompanionSupported(body) && view
                && AIView(ai) == view && Body(ai) == body && BodyView(body) == view && view.IsValid()
                && body.IsTamed() && !body.IsDead() && tame && tame.enabled
                && TameView(tame) == view && TameAI(tame) == ai;
        }

        /// <summary>
        /// Cases are checked in order. A valid follow target that is local or in the player list
        /// means following. Otherwise a saved name that appears in the list means following with
        /// whatever instance is found. An unlisted saved name means offline guard. A target with no
        /// saved name means offline at the pet's position. With no target at all, the result is
        /// idle at the patrol point.
        /// </summary>
        internal static Context Read(MonsterAI ai)
        {
            if (!Ready(ai, out ZNetView view)) return default;
            ZDO zdo = view.GetZDO();
            string saved = zdo.GetString(ZDOVars.s_follow, "");
            GameObject target = ai.GetFollowTarget();
            Player player = target ? target.GetComponent<Player>() : null;
            List<ZNet.PlayerInfo> players = ZNet.instance.GetPlayerList();
            if (ValidPlayer(player) && (player == Player.m_localPlayer
                || players.Exists(p => p.m_characterID == player.GetZDOID())))
                return new Context(true, false, player, player.transform.position, saved);
            if (!string.IsNullOrEmpty(saved))
            {
                bool listed = false;
                Player online = null;
                foreach (ZNet.PlayerInfo info in players)
                {
                    if (!string.Equals(info.m_name, saved, StringComparison.Ordinal)) continue;
                    listed = true;
                    GameObject found = info.m_characterID == ZDOID.None ? null : ZNetScene.instance.FindInstance(info.m_characterID);
                    Player candidate = found ? found.GetComponent<Player>() : null;
                    // With duplicate names, the last matching valid instance in the list wins.
                    if (ValidPlayer(candidate)) online = candidate;
                }
                if (listed)
                    return new Context(true, false, online, online ? online.transform.position : ai.transform.position, saved);
                // The stored centre is reused only while a guard is active for this same name.
                // Otherwise the guard centres on the pet's current spot.
                Vector3 centre = zdo.GetBool(Active, false) && zdo.GetString(Order, "") == saved
                    ? zdo.GetVec3(Point, ai.transform.position) : ai.transform.position;
                return new Context(false, true, Nearest(ai, centre), centre, saved);
            }
            if (target)
                return new Context(false, true, Nearest(ai, ai.transform.position), ai.transform.position, "");
            return new Context(false, false, null, GetPatrol(ai, out Vector3 patrol) ? patrol : ai.transform.position, "");
        }

        /// <summary>
        /// Candidates must lie within GuardRadius of the centre, but they are ranked by squared
        /// distance to the pet. Ties go to the lower ZDOID string, so the choice does not depend on
        /// list order.
        /// </summary>
        static Player Nearest(MonsterAI ai, Vector3 centre)
        {
            Player best = null;
            float distance = float.MaxValue;
            void Consider(Player candidate)
            {
                if (!ValidPlayer(candidate) || candidate.InGhostMode() || candidate.IsDebugFlying()
                    || Vector3.Distance(candidate.transform.position, centre) > Plugin.GuardRadius.Value) return;
                float sqr = (candidate.transform.position - ai.transform.position).sqrMagnitude;
                // && binds tighter than ||, so the ZDOID comparison applies only to exact distance
                // ties with an existing best.
                if (sqr < distance || sqr == distance && best
                    && candidate.GetZDOID().ToString().CompareTo(best.GetZDOID().ToString()) < 0)
                {
                    best = candidate;
                    distance = sqr;
                }
            }
            if (Player.m_localPlayer) Consider(Player.m_localPlayer);
            foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
            {
                GameObject found = info.m_characterID == ZDOID.None ? null : ZNetScene.instance.FindInstance(info.m_characterID);
                Player candidate = found ? found.GetComponent<Player>() : null;
                if (candidate) Consider(candidate);
            }
            return best;
        }

        /// <summary>
        /// Non-owners only read. The owner changes state and then calls Read again, so the returned
        /// Context matches the data just written.
        /// </summary>
        internal static Context Prepare(MonsterAI ai)
        {
            if (!Ready(ai, out ZNetView view) || !view.IsOwner()) return Read(ai);
            Context context = Read(ai);
            ZDO zdo = view.GetZDO();
            if (context.Offline)
            {
                if (!zdo.GetBool(Active, false) || zdo.GetString(Order, "") != context.SavedName)
                {
                    // The old guard is undone first so that, when the saved name changes, the
                    // previous guard point is not captured as the patrol to return to.
                    Restore(ai, zdo);
                    zdo.Set(PreviousPatrol, zdo.GetBool(ZDOVars.s_patrol, false));
                    zdo.Set(PreviousPoint, zdo.GetVec3(ZDOVars.s_patrolPoint, ai.transform.position));
                    zdo.Set(Point, ai.transform.position);
                    zdo.Set(Order, context.SavedName);
                    zdo.Set(Active, true);
                    ai.SetPatrolPoint();
                }
                // Clearing the follow target keeps the pet at its guard spot instead of trailing a
                // stale object.
                if (ai.GetFollowTarget() is not null) ai.SetFollowTarget(null);
                return Read(ai);
            }
            Restore(ai, zdo);
            if (context.Master && ai.GetFollowTarget() != context.Master.gameObject)
                ai.SetFollowTarget(context.Master.gameObject);
            // A listed master without a found instance leaves the pet with no follow target until
            // that master can be found.
            if (context.Following && !context.Master && ai.GetFollowTarget() is not null)
                ai.SetFollowTarget(null);
            return Read(ai);
        }

        /// <summary>
        /// The patrol is reverted only when it still equals the guard point within 1 mm, so a
        /// patrol the player set meanwhile is kept. Active is cleared in every case.
        /// </summary>
        static void Restore(MonsterAI ai, ZDO zdo)
        {
            if (!zdo.GetBool(Active, false)) return;
            if (zdo.GetBool(ZDOVars.s_patrol, false)
                && Vector3.Distance(zdo.GetVec3(ZDOVars.s_patrolPoint, Vector3.zero), zdo.GetVec3(Point, Vector3.zero)) < 0.001f)
            {
                if (zdo.GetBool(PreviousPatrol, false))
                    SetPatrol(ai, zdo.GetVec3(PreviousPoint, ai.transform.position));
                else
                    ai.ResetPatrolPoint();
            }
            zdo.Set(Active, false);
        }

        /// <summary>
        /// The result decides whether the native UpdateSavedFollowTarget runs. It runs for
        /// non-owners and unready pets, and is skipped while guarding or while a listed master has
        /// no instance.
        /// </summary>
        internal static bool SavedFollow(Tameable tame)
        {
            MonsterAI ai = tame ? tame.GetComponent<MonsterAI>() : null;
            if (!Ready(ai, out ZNetView view) || !view.IsOwner()) return true;
            Context context = Prepare(ai);
            return !context.Offline && (!context.Following || context.Master);
        }

        /// <summary>
        /// When a guard is active and a valid player commands the pet, the guard is lifted. A pet
        /// with a saved follow name and no target is then attached to the commanding player before
        /// the native command runs.
        /// </summary>
        internal static void BeforeCommand(Tameable tame, ZDOID userId)
        {
            MonsterAI ai = tame ? tame.GetComponent<MonsterAI>() : null;
            if (!Ready(ai, out ZNetView view) || !view.IsOwner()) return;
            ZDO zdo = view.GetZDO();
            if (!zdo.GetBool(Active, false)) return;
            GameObject found = ZNetScene.instance.FindInstance(userId);
            Player user = found ? found.GetComponent<Player>() : null;
            if (!ValidPlayer(user)) return;
            bool following = !string.IsNullOrEmpty(zdo.GetString(ZDOVars.s_follow, ""));
            Restore(ai, zdo);
            if (following && !ai.GetFollowTarget())
                ai.SetFollowTarget(user.gameObject);
        }
    }

    [HarmonyPatch(typeof(Tameable), "UpdateSavedFollowTarget")]
    internal static class PreserveOfflineMountGuard
    {
        [HarmonyPrefix]
        static bool Prefix(Tameable __instance) => MountGuardOrders.SavedFollow(__instance);
    }

    [HarmonyPatch(typeof(Tameable), "RPC_Command")]
    internal static class OfflineMountCommand
    {
        [HarmonyPrefix]
        static void Prefix(Tameable __instance, ZDOID characterID) => MountGuardOrders.BeforeCommand(__instance, characterID);
    }

    [HarmonyPatch(typeof(EnemyHud), "ShowHud")]
    internal static class WorldMountStamina
    {
        /// <summary>
        /// Meters are keyed weakly to the native HudData objects, so entries go away once those
        /// objects are collected.
        /// </summary>
        static readonly ConditionalWeakTable<object, Meter> meters = new();
        static readonly FieldInfo gui = AccessTools.Field(AccessTools.Inner(typeof(EnemyHud), "HudData"), "m_gui");
        sealed class Meter { internal RectTransform Row, Fill; }

        [HarmonyPostfix]
        static void Postfix(Character c, bool isMount,
            System.Collections.IDictionary ___m_huds)
        {
            // Player HUDs and the mount's own HUD are skipped.
            if (c == null || c.IsPlayer() || isMount) return;
            object data = ___m_huds[c]; if (data == null) return;
            meters.TryGetValue(data, out var meter);
            Sadle s = c.IsTamed() ? c.GetComponent<Tameable>()?.m_saddle : null;
            // The negated comparison also hides the strip when max stamina is NaN.
            if (s == null || !s.isActiveAndEnabled || !(s.GetMaxStamina() > 0f)) {
                if (meter?.Row != null && meter.Row.gameObject.activeSelf)
                    meter.Row.gameObject.SetActive(false);
                return;
            }
            if (meter == null) {
                GameObject gui = (GameObject)WorldMountStamina.gui.GetValue(data);
                if (gui == null || !(gui.transform.Find("Health") is RectTransform health)) return;
                RectTransform row = Bar("Ellavex_MountStamina", health,
                    new Color(.15f, .1f, .035f, .93f));
                // The strip hangs from the health bar's bottom edge, one unit below it, at full
                // width. Its height is 52% of the health bar's height but at least 3, so a 10-unit
                // bar gives 5.2.
                row.anchorMin = Vector2.zero; row.anchorMax = Vector2.right;
                row.pivot = new Vector2(.5f, 1); row.anchoredPosition = Vector2.down;
                row.sizeDelta = new Vector2(0, Mathf.Max(3, health.rect.height * .52f));
                meter = new Meter { Row = row,
                    Fill = Bar("Fill", row, new Color(.96f, .72f, .18f)) };
                meters.Add(data, meter);
            }
            if (!meter.Row.gameObject.activeSelf) meter.Row.gameObject.SetActive(true);
            // The fill's width follows its right anchor, so 30 stamina out of 120 fills a quarter
            // of the strip.
            meter.Fill.anchorMax = new Vector2(Mathf.Clamp01(s.GetStamina() / s.GetMaxStamina()), 1);
        }

        /// <summary>
        /// The new image stretches over its parent with zero offsets and ignores raycasts.
        /// </summary>
        static RectTransform Bar(string name, RectTransform parent, Color color)
        {
            GameObject o = new(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            RectTransform r = (RectTransform)o.transform;
            r.SetParent(parent, false); r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one;
            r.offsetMin = r.offsetMax = Vector2.zero;
            Image img = o.GetComponent<Image>(); img.color = color; img.raycastTarget = false;
            return r;
        }
    }

}
