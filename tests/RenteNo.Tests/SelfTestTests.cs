using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static RenteNo.Tests.Install;

namespace RenteNo.Tests;

/// <summary>
/// The batch self-tests (jobs 51-52) read the game's command line (-batchmode, -zf-*), so each runs the host
/// itself, as an admin starts it, from a copy of the host's build folder (the game folder, with its own BepInEx).
/// </summary>
public class SelfTestTests
{
    [Fact]
    public void ClockRegressionRunsTheIsolatedChainAtTheMenu()
    {
        (string log, string game) = Host(closeInput: true, "-batchmode", "-mods", "-zf-clock-regression");
        Assert.DoesNotContain("EDITOR052", log);
        // The checks that pass on the stand-ins keep passing (README "I." names the others and why they fail).
        foreach (string n in new[] { "019", "024", "030", "039", "041", "044", "049" })
            Assert.Matches($@"ISOLATED {n} \d+ .*checks passed", log);
        Assert.Matches(@"ISOLATED FOOD \d+ actual prefab/quality cases, \d+ .*checks passed", log);
        Assert.Contains("ISOLATED PRESETS Managed JSON/save/reload/atomic-backup passed", log);
        // LetMeTameYou's AddTame makes a creature without a Tameable tameable (037 spawns such a Bjorn).
        Assert.DoesNotContain("at RenteNo.LetMeTameYouConfigPatch.Prefix", log);
        string folder = Path.Combine(game, "BepInEx", "config", "RenteNo", "diagnostics");
        foreach (string map in new[] { "map-bear-017.png", "map-lox-017.png" })
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(Path.Combine(folder, map)).Take(4));
        Assert.True(File.Exists(Path.Combine(folder, "catalogue-roundtrip-016.json")));
        Directory.Delete(game, true);
    }

    [Fact]
    public void EditorRegressionReplacesTheInspectionAndQuitsAfter()
    {
        // The input stays open: only the exit flag ends the run.
        (string log, string game) = Host(closeInput: false, "-batchmode", "-mods", "-zf-clock-regression", "-zf-editor-regression", "-zf-exit-after-editor-regression");
        // Past the species loop and the FirstPersonMode checks: the run passes, or stops inside one of the chained
        // *NativeRegression checks, not in EditorNativeRegression's own.
        Assert.Matches(@"EDITOR052 (PASS \d+|FAILED .*(\r?\n\s+at .*)*?\r?\n\s+at RenteNo\.(?!EditorNativeRegression\.)\w+NativeRegression\.Inspect)", log);
        Assert.DoesNotContain("ISOLATED 0", log);
        Assert.DoesNotContain("PREFAB Bjorn: present", log);
        Directory.Delete(game, true);
    }
}
