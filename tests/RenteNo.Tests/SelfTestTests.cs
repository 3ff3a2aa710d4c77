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
        Assert.Matches(@"ISOLATED 030 \d+ native clock checks passed", log);
        Assert.Matches(@"ISOLATED 049 \d+ mounted-control checks passed", log);
        Assert.Matches(@"ISOLATED 041 \d+ native companion-defense checks passed", log);
        // LetMeTameYou's AddTame makes a creature without a Tameable tameable (037 spawns such a Bjorn).
        Assert.DoesNotContain("at RenteNo.LetMeTameYouConfigPatch.Prefix", log);
        Assert.Matches(@"ISOLATED FOOD \d+ actual prefab/quality cases", log);
        // Every numbered check of the Release018-050 chain ends in its summary line.
        foreach (string n in new[] { "018", "019", "020", "021", "022", "023", "029", "031", "032", "034", "035", "036", "037", "038", "040", "041", "042", "043", "044", "045", "046", "048", "050" })
            Assert.Matches($@"ISOLATED {n} (\d+ .*passed|.*FAILED)", log);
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
        Assert.Matches(@"EDITOR052 (PASS \d+|FAILED)", log);
        Assert.DoesNotContain("ISOLATED 0", log);
        Assert.DoesNotContain("PREFAB Bjorn: present", log);
        Directory.Delete(game, true);
    }
}
