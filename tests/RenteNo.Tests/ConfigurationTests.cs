/*
 * Checks the plugin's configuration end to end: setting changes re-validated on assignment,
 * zf_reload reading an edited file, and which sections sync as admin-only. It also covers the
 * diagnostic console commands, the return of the local taming rules when a world is left, and the
 * start-up log lines. ConfigurationRulesTests checks the meat-list rules and backups on helpers
 * and a temporary folder. InstallTests runs a separate host process with its own .cfg to observe
 * start-up migration, the split of rules with another taming mod, and a bad meat rule.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using Jotunn.Extensions;
using UnityEngine;
using Xunit;

namespace RenteNo.Tests;

/// <summary>Jobs 46, 48, 49 and 50: settings, the local rules after a world, console diagnostics and start-up lines in the shared world.</summary>
[Collection("World")]
public class ConfigurationTests
{
    private readonly World world;
    public ConfigurationTests(World world) => this.world = world.For(this);

    [Fact]
    public void Job46_AChangedSettingIsValidatedAndZfReloadAppliesTheFile()
    {
        world.Clear();
        ConfigFile config = Plugin.Instance.Config;
        // The file text and the meat setting are kept for finally, where the original file is
        // rewritten and reloaded.
        string path = config.ConfigFilePath, original = File.ReadAllText(path), meats = Plugin.Meats.Value;
        try
        {
            // The server's own setting change runs ValidateRules: the fish and serpent foods come back.
            Plugin.Meats.Value = "RawMeat:1";
            // RawMeat:1 alone is extended with every fish and serpent food, and the parsed map
            // gives Fish1 a factor of 4.
            Assert.EndsWith("Fish12:4,SerpentMeat:5", Plugin.Meats.Value);
            Assert.Equal(4f, Plugin.ValidMeats["Fish1"]);
            // The admin edits the file and reloads it; the refreshed rules reach the game's prefabs.
            File.WriteAllText(path, Regex.Replace(File.ReadAllText(path), @"(?m)^Bjorn tame budget seconds = .*$", "Bjorn tame budget seconds = 9000"));
            Assert.Contains(world.Console("zf_reload"), line => line.StartsWith("Ellavex CFG reloaded."));
            world.Run(0.1);
            Assert.Equal(9000f, Plugin.BearTime.Value);
            Assert.Contains(world.Console("zf_status"), line => line.StartsWith("Bjorn: tame=True") && line.Contains("tameSeconds=9000"));
            // The library's synchronisation sees the server rules as admin-only, the client settings not.
            Assert.True(Plugin.ConfigReady);
            // Each definition comes with its entry, and IsAdminOnly comes from the Jotunn
            // extensions.
            foreach (var entry in config)
            {
                string section = entry.Key.Section;
                if (section is "Server Rules" or "Mount Controls" or "Bjorn Placement" or "Lox Placement" or "Mount Bridge")
                    Assert.True(entry.Value.IsAdminOnly(), entry.Key.ToString());
                if (section == "Client") Assert.False(entry.Value.IsAdminOnly(), entry.Key.ToString());
            }
        }
        finally
        {
            File.WriteAllText(path, original);
            world.Console("zf_reload");
            Plugin.Meats.Value = meats;
            world.Run(0.1);
        }
    }

    [Fact]
    public void Job49_TheDiagnosticCommandsAnswerFromTheWorld()
    {
        world.Clear();
        Vector3 near = world.Player.transform.position;
        Character bear = world.Spawn("Bjorn", near + new Vector3(3f, 0f, 3f)).GetComponent<Character>();
        // Tamed too, so the guarding bear does not hunt it down before zf_companion reads it.
        world.Spawn("Greyling", near + new Vector3(-3f, 0f, 3f)).GetComponent<Character>().SetTamed(true);
        bear.SetTamed(true);
        world.Run(0.5);
        // The ZDO id as text, which each command's output is matched against.
        string id = bear.GetComponent<ZNetView>().GetZDO().m_uid.ToString();
        // The three trace settings are saved because the toggles below change them.
        bool ai = Plugin.AiTrace.Value, saddle = Plugin.SaddleTrace.Value, genetics = BearGenetics.Trace.Value;
        try
        {
            Assert.Contains(world.Console("zf_status"), line => line.StartsWith($"Animal Bjorn {id}: owner="));
            Assert.Contains(world.Console("zf_mount show"), line => line.StartsWith("BJORN PLACEMENT enabled="));
            Assert.Contains(world.Console("zf_follow"), line => line.StartsWith("FOLLOW species=Bjorn"));
            Assert.Contains(world.Console("zf_guard"), line => line.Contains($"ZDO={id} tame=True"));
            Assert.Contains(world.Console("zf_defense"), line => line.Contains($"ZDO={id} tame=True"));
            System.Threading.Thread.Sleep(1100); // the server takes one owner query a (real) second from an admin
            Assert.Contains(world.Console("zf_breeding"), line => line.Contains($"ZDO={id}") && line.Contains("tamed=True"));
            Assert.Contains(world.Console("zf_bear_food"), line => line.StartsWith("BEAR FOOD") && line.Contains($"zdo={id}"));
            Assert.Contains(world.Console("zf_companion"), line => line.StartsWith("COMPANION") && line.Contains("species=Greyling"));
            Assert.Contains(world.Console("zf_input"), line => line == "Jump = Space");
            // Each toggle answers with one line giving the new state.
            Assert.Equal("AI diagnostic: True", world.Console("zf_ai on").Single());
            Assert.Equal("Saddle diagnostic: False", world.Console("zf_saddle_trace off").Single());
            Assert.Equal("Genetics/size trace: True", world.Console("zf_genetics_trace on").Single());
        }
        finally
        {
            Plugin.AiTrace.Value = ai; Plugin.SaddleTrace.Value = saddle; BearGenetics.Trace.Value = genetics;
        }
    }

    [Fact]
    public void Job48_TheLocalRulesComeBackWhenTheWorldIsLeft()
    {
        world.Clear();
        GameObject bjorn = ZNetScene.instance.GetPrefab("Bjorn");
        // The other taming mod's static rule list, keyed by prefab name.
        var tames = LetMeTameYou.LetMeTameYou.customTamesList;
        var local = new LetMeTameYou.LetMeTameYou.TameConfig { PrefabName = "Hare" };
        // The player's own Hare rule, checked by identity after leaving.
        tames["Hare"] = local;
        try
        {
            // A server's registry replaces the player's own Hare rule while the player plays there.
            DependencyRegistrySession.Before();
            tames["Hare"] = new LetMeTameYou.LetMeTameYou.TameConfig { PrefabName = "Hare", tamingTime = 60f };
            DependencyRegistrySession.After();
            // In a world, the Bjorn prefab carries a Tameable; leaving removes it and puts the
            // local Hare rule back as the same object.
            Assert.True(bjorn.GetComponent<Tameable>());
            Game.Boot.Leave();
            Assert.Same(local, tames["Hare"]);
            Assert.False(bjorn.GetComponent<Tameable>());
            // The next world applies the rules again.
            Game.Boot.World();
            world.Run(0.5);
            Assert.True(bjorn.GetComponent<Tameable>());
        }
        finally
        {
            tames.Remove("Hare");
            // If the test failed between Leave and World, a world is started again for later
            // tests.
            if (!Game.Boot.InWorld) { Game.Boot.World(); world.Run(0.5); }
        }
    }

    [Fact]
    public void Job50_TheStartUpInspectionIsLogged()
    {
        // The log is copied to an array before being searched.
        string[] log = world.Log.ToArray();
        // The build line must end with a 64-digit uppercase hexadecimal SHA-256.
        Assert.Contains(log, line => Regex.IsMatch(line, @"PLUGIN BUILD version=0\.1\.66 .* SHA256=[0-9A-F]{64}$"));
        Assert.Contains(log, line => line.Contains("MOUNT TEMPLATE Bjorn ") && line.Contains("Spine_02"));
        Assert.Contains(log, line => line.Contains("CLIENT LOCALIZATION language=English") && line.Contains("panelKey=F9"));
        Assert.Contains(log, line => line.EndsWith("PREFAB Bjorn: present"));
        Assert.Contains(log, line => line.EndsWith("BJORN BONE (read only, no seat calibration): Visual/Armature/Root/CoG/Hip/Spine_01/Spine_02"));
        Assert.Contains(log, line => line.Contains("BJORN NATIVE: HP="));
    }
}

/// <summary>The rules the configuration jobs rest on: meat lists, backups.</summary>
public class ConfigurationRulesTests
{
    [Fact]
    public void TheFishAndSerpentFoodsAreAddedOrSetToTheirFactorsAndBadListsAreRefused()
    {
        // Existing entries keep their places and Fish1:1 is raised to the fish factor 3; the
        // missing fish follow in order, then SerpentMeat at 5.
        Assert.Equal("RawMeat:1,Fish1:3,LoxMeat:2,Fish2:3,Fish3:3,Fish4_cave:3,Fish5:3,Fish6:3,Fish7:3,Fish8:3,Fish9:3,Fish10:3,Fish11:3,Fish12:3,SerpentMeat:5",
            ProgressMath.ExtendBearFoods("RawMeat:1,Fish1:1,LoxMeat:2", 3f, 5f));
        string full = ProgressMath.ExtendBearFoods("RawMeat:1");
        // Extending an already full list leaves it unchanged.
        Assert.Equal(full, ProgressMath.ExtendBearFoods(full));
        // Refused lists: an empty text, a trailing comma, a repeated food, a 0.5 factor, a missing
        // factor and a non-numeric one.
        foreach (string bad in new[] { "", "RawMeat:1,", "RawMeat:1,RawMeat:2", "RawMeat:0.5", "RawMeat", "RawMeat:x" })
            Assert.Throws<FormatException>(() => ProgressMath.ParseMeats(bad));
    }

    [Fact]
    public void AFileIsBackedUpOnlyWhenItExistsAndBefore053OnlyWhenOneOfItsKeysIsMissing()
    {
        // A fresh temporary folder per run, so the backup count sees only this test's files.
        string folder = Path.Combine(Path.GetTempPath(), "RenteNo.Tests." + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var config = new ConfigFile(Path.Combine(folder, "RenteNo.cfg"), false);
        // With no file on disk yet, Backup returns null.
        Assert.Null(ConfigMigrations.Backup(config));
        // Holds every key Prepare053 checks, so the first call makes no backup.
        const string current = "Allowed riding prefabs = *\nForbidden mounted prefabs = \nExternal mounted controls prefabs = \nPrefer external mounted combat = true\nNatural taming overrides = {}\n";
        File.WriteAllText(config.ConfigFilePath, current);
        ConfigMigrations.Prepare053(config);
        Assert.Empty(Directory.GetFiles(folder, "*.bak"));
        // Dropping one key makes Prepare053 back the file up.
        File.WriteAllText(config.ConfigFilePath, current.Replace("Natural taming overrides = {}\n", ""));
        ConfigMigrations.Prepare053(config);
        string backup = Assert.Single(Directory.GetFiles(folder, "*.bak"));
        // The backup is named after the cfg, followed by 21 digits and .bak.
        Assert.Matches(@"RenteNo\.cfg\.\d{21}\.bak$", backup);
        Assert.Equal(File.ReadAllText(config.ConfigFilePath), File.ReadAllText(backup));
    }
}

/// <summary>
/// Jobs 47 and 48 need the plugin started again (on an older .cfg, or beside the other mods): each test runs
/// the host (example/) as a child process in a game folder of its own, so the shared world is left alone.
/// </summary>
public class InstallTests
{
    [Fact]
    public void Job47_AnOlderCfgIsBackedUpThenMigratedAtStart()
    {
        var game = new Install();
        const string old = "[Client]\nCalibration panel shortcut = F7\nMount minimap icon pixels = 22\nMount large map icon pixels = 40\nOpen saddlebags shortcut = G\n"
            + "Remove empty saddlebags shortcut = G + LeftShift\n\n[Mount Storage]\nColumns = 4\nRows = 2\n\n[Server Rules]\nBjorn tame budget seconds = 7200\n"
            + "Bjorn pregnancy seconds = 3600\nBjorn meats = RawMeat:1,DeerMeat:1,WolfMeat:1.3333333,LoxMeat:2\n";
        // An old-style file: F7 panel key, 22-pixel minimap icon, G shortcuts, 4 columns and a
        // 3600 s pregnancy, beside the custom 40-pixel map icon and 7200 s budget.
        File.WriteAllText(game.Config, old);
        string output = game.Run("quit", "-batchmode");
        // Old defaults and keys change; custom values (the 40-pixel map icon, the 7200 s budget) stay.
        Assert.Contains("MIGRATION 020 requested running-time durations", output);
        string cfg = File.ReadAllText(game.Config);
        // Old defaults move to the current ones (F7 to F9, 22 to 16, G to Tab, 4 to 3 columns,
        // 3600 to 28800 s), custom values stay, and Fish1:4 joins the meats.
        foreach (string line in new[] { "Calibration panel shortcut = F9", "Mount minimap icon pixels = 16", "Mount large map icon pixels = 40", "Open saddlebags shortcut = Tab",
            "Remove empty saddlebags shortcut = Tab + LeftShift", "Columns = 3", "Bjorn tame budget seconds = 7200", "Bjorn pregnancy seconds = 28800",
            "Bjorn meats = RawMeat:1,DeerMeat:1,WolfMeat:1.3333333,LoxMeat:2,Fish1:4", "Duration policy revision = 20", "Saddlebags policy revision = 26" })
            Assert.Contains(line, cfg);
        // The first backup in ordinal name order must hold the untouched old text.
        string first = Directory.GetFiles(Path.GetDirectoryName(game.Config), "RenteNo.cfg.*.bak").OrderBy(f => f, StringComparer.Ordinal).First();
        Assert.Matches(@"RenteNo\.cfg\.\d{21}\.bak$", first);
        Assert.Equal(old, File.ReadAllText(first));
    }

    [Fact]
    public void Job48_BesideTheOtherModsEachRuleGoesWhereThePrioritySays()
    {
        var game = new Install();
        File.WriteAllText(game.Config, "[Mount Bridge]\nOwned breeding rule priority = Dependencies\n\n[Server Rules]\nHare tame seconds = 1700\n");
        // The host's output is split into lines for matching.
        string[] output = game.Run("zf_status\nquit", "-mods").Split('\n');
        Assert.Contains(output, line => line.Contains("Taming 0.1.66 initialized;") && line.EndsWith("food=LetMeTameYou, saddles=MountUp."));
        // Hare: taming stays this plugin's (1700 s), breeding is left to LetMeTameYou (its 6 a place, not 8).
        Assert.Contains(output, line => line.StartsWith("Hare: tame=True, breeding=True, saddle=none, tameSeconds=1700,") && line.EndsWith("localThreshold=6"));
        // Bjorn is not in LetMeTameYou's list: its rules and saddle are this plugin's.
        Assert.Contains(output, line => line.StartsWith("Bjorn: tame=True, breeding=True, saddle=Ellavex_BjornSaddle, tameSeconds=10800, pregnancySeconds=28800"));
    }

    [Fact]
    public void AnInvalidMeatRuleInTheCfgFreezesBjornProgressionAndThePluginStillStarts()
    {
        var game = new Install();
        File.WriteAllText(game.Config, "[Server Rules]\nBjorn meats = RawMeat:9\n");
        string[] output = game.Run("zf_status\nquit").Split('\n');
        // The bad rule is logged as an error, yet start-up finishes without a policy failure.
        Assert.Contains(output, line => line.StartsWith("[Error: RenteNo] Invalid meat rules; Bjorn progression frozen. Foods must be unique Prefab:factor pairs"));
        Assert.Contains(output, line => line.Contains("Taming 0.1.66 initialized;"));
        Assert.DoesNotContain(output, line => line.Contains("Policy application failed"));
        Assert.Contains(output, line => line.StartsWith("Bjorn: tame=True, breeding=True, saddle=Ellavex_BjornSaddle,"));
        // The invalid value stays in the file as written, not replaced by a default.
        Assert.Contains("Bjorn meats = RawMeat:9", File.ReadAllText(game.Config));
    }
}
