/*
 * Starts the plugin inside the shared test world and checks two things. Every Harmony patch class
 * it declares is applied under the plugin's Harmony id, unless its Prepare method declines. Its
 * status console command also answers.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Xunit;

namespace RenteNo.Tests;

/// <summary>
/// The "World" collection shares one game world fixture across test classes, so these tests run
/// against the same running host.
/// </summary>
[Collection("World")]
public class HostTests
{
    private readonly World world;
    public HostTests(World world) => this.world = world.For(this);

    [Fact]
    public void ThePluginStartsAndAppliesEveryPatchClass()
    {
        // The startup log line must report the plugin version and the food and saddle modes.
        Assert.Contains(world.Log, line => line.StartsWith("[Info: RenteNo] Taming 0.1.66 initialized; runtime Valheim ") && line.Contains("food=Taming, saddles=Taming."));
        // This collects the declaring type of every prefix, postfix, transpiler and finalizer
        // registered under the plugin's id, whatever method it patches.
        var applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
            .SelectMany(info => info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers))
            .Where(patch => patch.owner == Plugin.Id).Select(patch => patch.PatchMethod.DeclaringType).ToHashSet();
        var expected = typeof(Plugin).Assembly.GetTypes().Where(type => type.GetCustomAttributes<HarmonyPatch>().Any()).Where(Prepared).ToList();
        // The count floor stops the test from passing vacuously if the reflection query finds
        // almost no patch classes.
        Assert.True(expected.Count > 150);
        Assert.Empty(expected.Where(type => !applied.Contains(type)).Select(type => type.Name));
    }

    /// <summary>A patch class whose Prepare declines (an optional mod is absent) is not applied.</summary>
    private static bool Prepared(Type type)
    {
        MethodInfo prepare = type.GetMethods(AccessTools.all).FirstOrDefault(m => m.IsStatic && (m.Name == "Prepare" || m.GetCustomAttributes<HarmonyPrepare>().Any()));
        // A Prepare that takes parameters is not invoked here, and its class is counted as
        // expected; a parameterless one decides by its boolean result.
        return prepare == null || prepare.GetParameters().Length > 0 || (bool)prepare.Invoke(null, null);
    }

    [Fact]
    public void TheStatusCommandAnswers()
    {
        // The test checks that the answer includes the Bjorn line reporting taming and breeding as
        // enabled.
        var answer = world.Console("zf_status");
        Assert.Contains(answer, line => line.StartsWith("Bjorn: tame=True, breeding=True"));
    }
}
