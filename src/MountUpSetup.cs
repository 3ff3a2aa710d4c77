/*
 * Initialize resolves MountUp's Setup and CfgPackage types and binds Setup's static members to
 * delegates. Until then, or when Providers.Mounts is null, the delegates stay null, each property
 * returns its fallback, and LateLoadMounts returns an empty local list. The rule tables connect to
 * Setup's customMounts and removeMounts fields.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace RenteNo
{
    /// <summary>Reflection access to the MountUp mod's setup; without it, standalone mounts and
    /// settings are used.</summary>
    static class MountUpSetup
    {
        internal static Type RuntimeType;
        internal static Type PackageType;
        internal static readonly RuleTable<MountRule> customMounts = new RuleTable<MountRule>();
        internal static readonly RuleTable<MountRule> removeMounts = new RuleTable<MountRule>();
        static readonly List<string> localLate = new List<string>();
        /// <summary>
        /// Starts out returning the empty local list, so LateLoadMounts is not null before binding.
        /// </summary>
        static Func<List<string>> late = () => localLate;
        static Func<GameObject> generic;
        static Func<GameObject[]> tiers;
        static Func<Vector3> rotation, position;
        static Func<ConfigEntry<Vector3>> adjustment;
        static Func<ConfigEntry<bool>> adjust;
        static Action<Tameable> make;
        static FieldInfo flight;

        /// <summary>
        /// A species listed for removal still counts as present when it also has a custom rule.
        /// </summary>
        internal static bool Removed(string species) => removeMounts.ContainsKey(species) && !customMounts.ContainsKey(species);
        internal static List<string> LateLoadMounts => late();
        internal static GameObject genericSaddlePrefab => generic?.Invoke();
        internal static GameObject[] tieredSaddlePrefabs => tiers?.Invoke() ?? Array.Empty<GameObject>();
        internal static Vector3 rotationAdjust => rotation?.Invoke() ?? new Vector3(0f, -90f, 180f);
        internal static Vector3 posDefault => position?.Invoke() ?? new Vector3(0f, 0.01f, 0f);
        /// <summary>
        /// Falls back to the standalone value both when no delegate is bound and when the bound
        /// entry is null.
        /// </summary>
        internal static Vector3 Adjustment => adjustment?.Invoke()?.Value ?? StandaloneSettings.MountAdjustment;
        internal static bool AdjustCustom => adjust?.Invoke()?.Value ?? false;
        internal static void MakeMountable(Tameable tame)
        {
            if (make != null) make(tame);
            else StandaloneMounts.Ensure(tame);
        }
        /// <summary>
        /// RuntimeType stays null until Initialize finds MountUp, so lookups made earlier pass a
        /// null type.
        /// </summary>
        internal static MethodInfo Method(string name, params Type[] parameters) => DependencyRuntime.Method(RuntimeType, name, parameters);

        internal static bool CanFly(Character c)
        {
            // Without the Mountable provider, a species can fly only if its standalone rule has a
            // flying stamina of zero or more. A negative value such as -1, or having no rule at
            // all, means it cannot fly.
            if (Providers.Mountable == null)
                return customMounts.TryGetValue(Utils.GetPrefabName(c.gameObject), out MountRule standalone) && standalone.flyingStamina >= 0f;
            // flight is bound only in Initialize, so Initialize must have run before this path is
            // used; a missing component returns false.
            Component component = Providers.Mount(c);
            return component && (bool)flight.GetValue(component);
        }

        internal static void Initialize()
        {
            // Returning here leaves every type and delegate at its standalone fallback.
            if (Providers.Mounts == null) return;
            RuntimeType = DependencyRuntime.RequiredType(Providers.Mounts, "MountUp.Setup", "Setup");
            PackageType = DependencyRuntime.RequiredType(Providers.Mounts, "MountUp.CfgPackage", "CfgPackage");
            customMounts.Connect(RuntimeType, "customMounts");
            removeMounts.Connect(RuntimeType, "removeMounts");
            late = DependencyRuntime.Field<List<string>>(RuntimeType, "LateLoadMounts");
            generic = DependencyRuntime.Field<GameObject>(RuntimeType, "genericSaddlePrefab");
            tiers = DependencyRuntime.Field<GameObject[]>(RuntimeType, "tieredSaddlePrefabs");
            rotation = DependencyRuntime.Field<Vector3>(RuntimeType, "rotationAdjust");
            position = DependencyRuntime.Field<Vector3>(RuntimeType, "posDefault");
            adjustment = DependencyRuntime.Field<ConfigEntry<Vector3>>(RuntimeType, "MountPointAdjustment");
            adjust = DependencyRuntime.Field<ConfigEntry<bool>>(RuntimeType, "adjustCustom");
            make = DependencyRuntime.Action<Tameable>(RuntimeType, "MakeMountable");
            flight = AccessTools.Field(Providers.Mountable, "canfly");
        }
    }
}
