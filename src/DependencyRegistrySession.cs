/*
 * On clients, wraps every static Unpack* method of CfgPackage types in the two dependency
 * assemblies. Before snapshots the local late-load mount set and calls Before on both registries;
 * After records the imported set and queues MountRegistry. Restore then puts the local state back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using LetMeTameYou;
using UnityEngine;

namespace RenteNo;

internal static class DependencyRegistrySession
{
    static readonly ImportedRegistry<MountUp.Mount> mounts = new();
    static readonly ImportedRegistry<LetMeTameYou.LetMeTameYou.TameConfig> tames = new();
    static HashSet<string> localLate;
    static HashSet<string> importedLate;

    internal static void Before()
    {
        // ??= keeps the first snapshot across several unpack calls until Restore clears it.
        localLate ??= new HashSet<string>(Setup.LateLoadMounts);
        mounts.Before(Setup.customMounts);
        tames.Before(LetMeTameYou.LetMeTameYou.customTamesList);
    }

    internal static void After()
    {
        importedLate = new HashSet<string>(Setup.LateLoadMounts);
        mounts.After(Setup.customMounts);
        tames.After(LetMeTameYou.LetMeTameYou.customTamesList);
        MountRegistry.Queue();
    }

    internal static void Restore()
    {
        // Without both snapshots the late-load set is left as is, but both fields are still
        // cleared and the registries restored.
        if (localLate != null && importedLate != null)
        {
            // Drops keys the import added, then re-adds local keys it removed.
            foreach (string key in importedLate.Except(localLate).ToArray()) Setup.LateLoadMounts.Remove(key);
            foreach (string key in localLate) if (!Setup.LateLoadMounts.Contains(key)) Setup.LateLoadMounts.Add(key);
        }
        importedLate = localLate = null;
        mounts.Restore(Setup.customMounts);
        tames.Restore(LetMeTameYou.LetMeTameYou.customTamesList);
    }
}

[HarmonyPatch]
internal static class TrackDependencyNetworkRegistries
{
    [HarmonyTargetMethods]
    static IEnumerable<MethodBase> Targets()
    {
        foreach (Assembly assembly in new[] { typeof(Setup).Assembly, typeof(TameManager).Assembly })
        foreach (Type type in assembly.GetTypes().Where(t => t.Name == "CfgPackage"))
        foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Where(m => m.Name.StartsWith("Unpack", StringComparison.Ordinal))) yield return method;
    }

    [HarmonyPrefix]
    static void Prefix() { if (ZNet.instance && !ZNet.instance.IsServer()) DependencyRegistrySession.Before(); }

    [HarmonyPostfix]
    static void Postfix() { if (ZNet.instance && !ZNet.instance.IsServer()) DependencyRegistrySession.After(); }
}
