/*
 * Rebuilds and checks the riding setup of a live, fully grown "Bjorn" tame, and reports whether it
 * is usable. It binds trampling, adds a missing MountUp.Mountable with a per-tame cooldown and a
 * guard against re-entry, and registers the saddle RPCs if they are absent. It then makes the
 * saddle's visibility match the saved saddle flag.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using static RenteNo.Plugin;

namespace RenteNo;

internal static class BjornMountSetup {
    /// <summary>
    /// Reflected accessors for private Tameable and ZNetView members, used to check the wiring and
    /// to register the RPCs.
    /// </summary>
    private static readonly AccessTools.FieldRef<Tameable, ZNetView> View = AccessTools.FieldRefAccess<Tameable, ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<Tameable, Character> Body = AccessTools.FieldRefAccess<Tameable, Character>("m_character");
    private static readonly FieldInfo Functions = AccessTools.Field(typeof(ZNetView), "m_functions");
    private static readonly MethodInfo Add = AccessTools.Method(typeof(Tameable), "RPC_AddSaddle");
    private static readonly MethodInfo Set = AccessTools.Method(typeof(Tameable), "RPC_SetSaddle");
    internal const string BonePath = "Armature/Root/CoG/Hip/Spine_01/Spine_02";
    private sealed class State { internal bool Creating; internal float Next; }
    /// <summary>
    /// Keyed weakly by tame, so an entry lives no longer than its Tameable.
    /// </summary>
    private static readonly ConditionalWeakTable<Tameable, State> States = new();

    internal static bool Repair(Tameable tame) {
        if (!tame || PlacementLifecycle.Ending || !ConfigReady || !ZNet.instance || !ZNetScene.instance || !CreatureState.Is(tame, "Bjorn") || tame.GetComponent<Growup>()) return false;
        Character bear = tame.GetComponent<Character>(); ZNetView view = tame.GetComponent<ZNetView>();
        // The Tameable's cached view and character must be this object's own components.
        if (!bear || bear.IsDead() || !view || !view.IsValid() || View.Invoke(tame) != view || Body.Invoke(tame) != bear) return false;
        BearTrample.Bind(bear);

        Transform visual = tame.transform.Find("Visual"); if (!visual || !visual.Find(BonePath)) return false;

        var state = States.GetValue(tame, _ => new());
        // Blocks a nested Repair on the same tame while AddComponent below is running.
        if (state.Creating) return false;
        MountUp.Mountable mount = tame.GetComponent<MountUp.Mountable>();
        if (!mount) {
            // The cooldown is 5 seconds. If an attempt sets Next to t + 5, a call at t + 3 returns
            // false without adding anything.
            if (!tame.gameObject.activeInHierarchy || Time.unscaledTime < state.Next
                || Setup.tieredSaddlePrefabs is not { Length: > 0 } tiers || !tiers[0] || tiers[0].transform.childCount == 0) return false;
            state.Next = Time.unscaledTime + 5;
            Policy.LimitMounts();
            // The finally block clears the flag even if adding the component throws.
            state.Creating = true; try { mount = tame.gameObject.AddComponent<MountUp.Mountable>(); } finally { state.Creating = false; }
            if (mount && mount.getSaddle()) Info($"BJORN MOUNT repaired missing runtime mount; ZDO={view.GetZDO().m_uid}; saved saddle/style retained.");
        }
        if (!mount || !mount.mountPoint || !mount.getSaddle() || !tame.m_saddle || !tame.m_saddle.m_attachPoint) return false;
        // Registered handlers are stored under the stable hash of their name, so checking first
        // avoids a second registration.
        var list = (IDictionary)Functions.GetValue(view);
        // Binds the private RPC methods to this tame instance.
        if (!list.Contains("AddSaddle".GetStableHashCode())) view.Register("AddSaddle", (Action<long>)Delegate.CreateDelegate(typeof(Action<long>), tame, Add));
        if (!list.Contains("SetSaddle".GetStableHashCode())) view.Register("SetSaddle", (Action<long, bool>)Delegate.CreateDelegate(typeof(Action<long, bool>), tame, Set));
        bool equipped = view.GetZDO().GetBool(ZDOVars.s_haveSaddleHash);
        // Only changes the saddle when it differs from the ZDO flag.
        if (tame.m_saddle.gameObject.activeSelf != equipped) tame.m_saddle.gameObject.SetActive(equipped);
        return true;
    }
}
