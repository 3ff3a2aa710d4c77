/*
 * Exercises the taming plugin inside one booted game world that every test in the "World"
 * collection shares, plus a pure class that checks the rule arithmetic without a world. Most world
 * tests first clear creatures and drops, then change a setting through Hidden or load a creature
 * rule file through WithRuleFile. They spawn creatures and food near the player, advance time with
 * world.Run, and read the outcome from the creature's ZDO, the log or the console reply. Every
 * setting, server override, inventory and console toggle is put back in a finally block, because
 * later tests in the same world would otherwise inherit it.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;
using static RenteNo.Tests.World;

namespace RenteNo.Tests;

/// <summary>
/// The collection shares one World instance, so tests here run one at a time against the same game
/// state.
/// </summary>
[Collection("World")]
public class TamingTests
{
    private readonly World world;
    /// <summary>
    /// For re-enters a fresh world when the previous test belonged to another class, so state left
    /// by that class does not carry into this one.
    /// </summary>
    public TamingTests(World world) => this.world = world.For(this);

    /// <summary>Runs the body with the player hidden (the game's ghost mode) and a setting changed, then puts both back.</summary>
    private void Hidden<T>(ConfigEntry<T> entry, T value, Action body)
    {
        // Hidden restores the old value even when the body's assertions throw.
        T old = entry.Value;
        // Ghost mode keeps creatures from reacting to the player while they are watched eating and
        // taming.
        world.Player.SetGhostMode(true);
        // The short run lets the changed setting take effect before the body spawns anything.
        try { entry.Value = value; world.Run(0.1); body(); }
        finally { entry.Value = old; world.Player.SetGhostMode(false); world.Run(0.1); }
    }

    [Fact]
    public void Job1_AWildBjornEatsDroppedMeatAndIsTamedWithinItsBudget()
    {
        world.Clear();
        // With BearTime at 10 seconds, the 20 simulated seconds leave room for the bear to reach
        // the meat, eat it and finish taming.
        Hidden(Plugin.BearTime, 10f, () =>
        {
            GameObject bear = world.Spawn("Bjorn", world.Near(0f, 4f));
            world.Spawn("LoxMeat", world.Near(1f, 4f));
            world.Run(20);
            ZDO zdo = Zdo(bear.transform);
            // The log coefficient and the stored MealFactor must agree at 2 for LoxMeat.
            Assert.Contains(world.Log, line => line.Contains("Bjorn ate LoxMeat; coefficient 2,"));
            Assert.Equal(2f, zdo.GetFloat(CreatureState.MealFactor, 0f));
            // A recorded meal must have an end later than its start; the -1 defaults would make a
            // missing start or end fail this check.
            Assert.True(zdo.GetLong(CreatureState.MealEnd, -1L) > zdo.GetLong(CreatureState.MealStart, -1L));
            Assert.True(bear.GetComponent<Character>().IsTamed());
        });
    }

    [Fact]
    public void Job2_GreylingAndHareEatTheirDietAndAreTamed()
    {
        world.Clear();
        Hidden(Plugin.GreylingTime, 6f, () =>
        {
            // Hidden saves only one entry, so HareTime is saved and restored here by hand.
            float hare = Plugin.HareTime.Value;
            try
            {
                Plugin.HareTime.Value = 6f; world.Run(0.1);
                GameObject greyling = world.Spawn("Greyling", world.Near(-3f, 4f));
                GameObject rabbit = world.Spawn("Hare", world.Near(3f, 4f));
                world.Spawn("Dandelion", world.Near(-3f, 5f));
                world.Spawn("Carrot", world.Near(3f, 5f));
                world.Run(16);
                // Unity objects convert to false once destroyed, so this asserts that no live
                // dropped item remains, meaning both foods were eaten.
                Assert.DoesNotContain(ItemDrop.GetInstances(), i => i);
                Assert.True(greyling.GetComponent<Character>().IsTamed());
                Assert.True(rabbit.GetComponent<Character>().IsTamed());
            }
            finally { Plugin.HareTime.Value = hare; }
        });
    }

    [Fact]
    public void Job3_TheAddedSpeciesTameSpeedMultiplierScalesEachTamingTick()
    {
        world.Clear();
        Hidden(Plugin.AddedTameSpeed, 4f, () =>
        {
            GameObject greydwarf = world.Spawn("Greydwarf", world.Near(0f, 4f));
            world.Spawn("AncientSeed", world.Near(0f, 5f));
            // Fourteen seconds let the greydwarf eat the seed so that taming has started before
            // the first reading.
            world.Run(14);
            ZDO zdo = Zdo(greydwarf.transform);
            float before = zdo.GetFloat(ZDOVars.s_tameTimeLeft, -1f);
            world.Run(3.05);
            float after = zdo.GetFloat(ZDOVars.s_tameTimeLeft, -1f);
            // A time left below the full GreydwarfTime shows that taming was already under way
            // when the measurement began.
            Assert.True(before < Plugin.GreydwarfTime.Value);
            // Over the roughly 3 further seconds, a multiplier of 4 should remove 3 × 4 = 12
            // seconds of taming time, checked to two decimal places.
            Assert.Equal(12f, before - after, 2);
        });
    }

    [Fact]
    public void Job4_HeartsShowOnAnAnimalWhileItIsBeingTamed()
    {
        world.Clear();
        // An 1800-second taming time keeps the hare in the middle of taming for the whole wait, so
        // hearts are looked for during taming rather than after it.
        Hidden(Plugin.HareTime, 1800f, () =>
        {
            world.Spawn("Hare", world.Near(0f, 4f));
            world.Spawn("Turnip", world.Near(0f, 5f));
            bool hearts = false;
            // The loop polls at most 40 times at 0.5 seconds, about 20 simulated seconds, and
            // stops at the first sighting.
            for (int i = 0; i < 40 && !hearts; i++)
            {
                world.Run(0.5);
                // The v check skips views already destroyed before their prefab name is compared.
                hearts = UnityEngine.Object.FindObjectsOfType<ZNetView>().Any(v => v && Utils.GetPrefabName(v.gameObject) == TamingHearts.Prefab);
            }
            Assert.True(hearts);
        });
    }

    [Fact]
    public void Job5_NaturalTamingOverridesMakeATrollFoodTamable()
    {
        world.Clear();
        try
        {
            // The server override makes Troll tamable by RawMeat in 6 seconds; the finally block
            // resets it to an empty object.
            MountAdministration.SaveServerSetting(NaturalFoodSettings.Saved, "{\"Troll\":{\"foods\":\"RawMeat\",\"seconds\":6}}");
            Hidden(Plugin.AddedTameSpeed, 2f, () =>
            {
                GameObject troll = world.Spawn("Troll", world.Near(0f, 5f));
                world.Spawn("RawMeat", world.Near(1.5f, 5f));
                world.Run(16);
                Assert.True(troll.GetComponent<Character>().IsTamed());
                // The ZDO flag marks the troll as tamed through food under the override.
                Assert.True(Zdo(troll.transform).GetBool(RememberFoodTamedAnimal.Key, false));
            });
        }
        finally { MountAdministration.SaveServerSetting(NaturalFoodSettings.Saved, "{}"); }
    }

    /// <summary>Puts a creature rule file in the config folder and loads it as the plugin does when it starts and the world is entered; takes it away after.</summary>
    private void WithRuleFile(string yaml, Action body)
    {
        // The file is written into the BepInEx config folder that World pointed at its temporary
        // root.
        string file = Path.Combine(BepInEx.Paths.ConfigPath, "RenteNo_Tames_test.yml");
        try
        {
            File.WriteAllText(file, yaml);
            // Settings are configured before the tames are restored, so the restore reads the
            // newly written file.
            StandaloneSettings.Configure(Plugin.Instance.Config);
            StandaloneTames.Restore();
            world.Run(0.2);
            body();
        }
        finally
        {
            // Deleting the file and loading again undoes the rule for later tests, as Job8's last
            // assertion checks.
            File.Delete(file);
            StandaloneSettings.Configure(Plugin.Instance.Config);
            StandaloneTames.Restore();
            world.Run(0.2);
        }
    }

    /// <summary>
    /// The rule gives Neck a Raspberry diet, a 30-second taming time and a trade of exactly 3
    /// Resin.
    /// </summary>
    private const string NeckRule = "Neck:\n  consumeItems: Raspberry\n  tamingTime: 30\n  trade: Resin:3\n";

    [Fact]
    public void Job7_ACreatureWhoseRuleHasATradeIsTamedByExactlyThatStack()
    {
        world.Clear();
        WithRuleFile(NeckRule, () =>
        {
            Tameable neck = world.Spawn("Neck", world.Near(0f, 2f)).GetComponent<Tameable>();
            Inventory inventory = world.Player.GetInventory();
            // The 3 Resin are added as a single stack, which is the item handed to UseItem.
            ItemDrop.ItemData resin = inventory.AddItem("Resin", 3, 1, 0, 0L, "");
            try
            {
                // UseItem returns true when the trade is accepted.
                Assert.True(neck.UseItem(world.Player, resin));
                world.Run(1);
                Assert.True(neck.GetComponent<Character>().IsTamed());
                // The paid stack must leave the inventory and must not reappear as a drop on the
                // ground.
                Assert.Equal(0, inventory.CountItems("$item_resin"));
                Assert.DoesNotContain(ItemDrop.GetInstances(), i => i && Utils.GetPrefabName(i.gameObject) == "Resin");
            }
            finally { inventory.RemoveAll(); }
        });
    }

    [Fact]
    public void Job8_WithoutLetMeTameYouTheRuleFilesTheTamingToolAndItsRecipeApply()
    {
        world.Clear();
        // The recipe is found by its item name; the r and r.m_item checks skip null entries in the
        // ObjectDB list.
        Recipe tool = ObjectDB.instance.m_recipes.FirstOrDefault(r => r && r.m_item && r.m_item.name == "LMTY_TamingTool");
        Assert.NotNull(tool);
        Assert.Equal("RawMeat:1,Carrot:1,Mushroom:1,Resin:5", string.Join(",", tool.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount)));
        Assert.Equal("$piece_workbench", tool.m_craftingStation.m_name);
        // The base rule is extended with procreation and an egg entry whose number, 600, reappears
        // below as the egg's grow time.
        WithRuleFile(NeckRule + "  procreation: true\n  egg: chicken(600)\n", () =>
        {
            GameObject neck = world.Spawn("Neck", world.Near(0f, 3f));
            GameObject egg = ZNetScene.instance.GetPrefab("NeckEgg_LMTY");
            Assert.NotNull(egg);
            Assert.Same(egg, neck.GetComponent<Procreation>().m_offspring);
            Assert.Equal(600f, egg.GetComponent<EggGrow>().m_growTime);
            Assert.Equal("MiniNeck", egg.GetComponent<EggGrow>().m_grownPrefab.name);
            Tameable tame = neck.GetComponent<Tameable>();
            Assert.NotNull(tame);
            Assert.Equal(30f, tame.m_tamingTime);
            Assert.Equal(new[] { "Raspberry" }, neck.GetComponent<MonsterAI>().m_consumeItems.Select(i => i.name));
        });
        // This check runs after WithRuleFile has removed the rule, so the Neck prefab must have
        // lost the Tameable the rule gave it.
        Assert.Null(ZNetScene.instance.GetPrefab("Neck").GetComponent<Tameable>());
    }

    [Fact]
    public void WithLetMeTameYouTheOwnedRulesGoToItsListAsThePrioritySays()
    {
        // The table is connected by field name to the other mod's customTamesList, which is then
        // read directly.
        var table = new RuleTable<TameRule>();
        table.Connect(typeof(LetMeTameYou.LetMeTameYou), "customTamesList");
        var list = LetMeTameYou.LetMeTameYou.customTamesList;
        string priority = MountRegistry.TamePriority.Value;
        try
        {
            LetMeTameYou.LetMeTameYou.LoadDefaults();
            // Under "Dependencies" Greyling is expected to keep the list that LoadDefaults loaded,
            // while Bjorn's taming time still follows BearTime.
            MountRegistry.TamePriority.Value = "Dependencies";
            Policy.LimitList(table);
            Assert.Equal("Resin,Dandelion", list["Greyling"].consumeItems);
            Assert.Equal(Plugin.BearTime.Value, list["Bjorn"].tamingTime);
            // Under "Taming" the expected entries change to the plugin's own diets for Greyling,
            // Hare and Deer.
            MountRegistry.TamePriority.Value = "Taming";
            Policy.LimitList(table);
            Assert.Equal("Dandelion,AncientSeed", list["Greyling"].consumeItems);
            Assert.Equal("Carrot,Turnip,Cloudberry", list["Hare"].consumeItems);
            Assert.Equal("Raspberry,Blueberries", list["Deer"].consumeItems);
        }
        finally { MountRegistry.TamePriority.Value = priority; list.Clear(); }
    }

    [Fact]
    public void Job6_TheTameCommandTamesThroughTheServerCheckedFlow()
    {
        world.Clear();
        GameObject boar = world.Spawn("Boar", world.Near(0f, 3f));
        // The devcommands line toggles cheats on; the finally block sends it again to toggle them
        // off.
        world.Console("devcommands");
        try
        {
            var answer = world.Console("tame");
            // The reply reports one tamed creature and none skipped for the boar alone.
            Assert.Contains("Creatures tamed: 1; skipped (already tamed, forbidden, unavailable or unsupported): 0", answer);
            Assert.True(boar.GetComponent<Character>().IsTamed());
        }
        finally { world.Console("devcommands"); }
    }

    [Fact]
    public void MeatRulesThatDoNotParseFreezeBjornProgressWithTheErrorLogged()
    {
        world.Clear();
        string meats = Plugin.Meats.Value;
        try
        {
            // A weight of 9 is outside what ParseMeats accepts, as the rule tests show with 6
            // being rejected.
            Plugin.Meats.Value = "RawMeat:9";
            // A rejected value leaves ValidMeats null but keeps the typed text in the config
            // entry, and the error is logged.
            Assert.Null(Plugin.ValidMeats);
            Assert.Equal("RawMeat:9", Plugin.Meats.Value);
            Assert.Contains(world.Log, line => line.StartsWith("[Error: RenteNo] Invalid meat rules; Bjorn progression frozen."));
            Hidden(Plugin.BearTime, 10f, () =>
            {
                GameObject bear = world.Spawn("Bjorn", world.Near(0f, 4f));
                ZDO zdo = Zdo(bear.transform);
                // Setting the last feeding time to now makes the bear count as fed, so only the
                // invalid meat rules can stop its progress.
                zdo.Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks);
                world.Run(7);
                // With the rules frozen, the taming time left is never written and stays at the -1
                // default.
                Assert.Equal(-1f, zdo.GetFloat(ZDOVars.s_tameTimeLeft, -1f));
                Assert.False(bear.GetComponent<Character>().IsTamed());
            });
        }
        finally { Plugin.Meats.Value = meats; }
        // Restoring the config text must parse again, with Fish1 back to a weight of 4.
        Assert.Equal(4f, Plugin.ValidMeats["Fish1"]);
    }

    [Fact]
    public void ABjornEatsAWholeFishOnlyOnceItWasPickedUpAndDroppedFromTheInventory()
    {
        world.Clear();
        Hidden(Plugin.BearTime, 10800f, () =>
        {
            GameObject bear = world.Spawn("Bjorn", world.Player.transform.position + world.Player.transform.forward * 3f);
            ItemDrop live = world.Spawn("Fish1", bear.transform.position + Vector3.right).GetComponent<ItemDrop>();
            world.Run(12);
            // The freshly spawned fish is still alive after 12 seconds, and the log shows the bear
            // did not eat it.
            Assert.True(live);
            Assert.DoesNotContain(world.Log, line => line.Contains("Bjorn ate Fish1"));
            live.Pickup(world.Player);
            InventoryGui.instance.Show(null);
            try
            {
                // Clicking the fish in the inventory panel and then clicking outside it drops the
                // fish from the inventory.
                EngineLoop.Click("$animal_fish1");
                world.Run(0.04);
                EngineLoop.Click("Outside");
                world.Run(0.04);
            }
            finally { InventoryGui.instance.Hide(); }
            Assert.Equal(0, world.Player.GetInventory().CountItems("$animal_fish1"));
            // Single asserts that exactly one live drop exists, the fish just dropped.
            ItemDrop dropped = ItemDrop.GetInstances().Single(i => i);
            world.Run(12);
            // The dropped fish is destroyed within 12 seconds and logged as eaten with coefficient
            // 4.
            Assert.False(dropped);
            Assert.Contains(world.Log, line => line.Contains("Bjorn ate Fish1; coefficient 4,"));
            Assert.Equal(4f, Zdo(bear.transform).GetFloat(CreatureState.MealFactor, 0f));
        });
    }

    [Fact]
    public void TheTameCommandKeepsToAllowedSpeciesAndTwentyMetres()
    {
        world.Clear();
        world.Console("devcommands");
        try
        {
            // At 25 metres this boar lies beyond the command's reach and must stay wild in every
            // round.
            GameObject far = world.Spawn("Boar", world.Near(0f, 25f));
            GameObject wolf = world.Spawn("Wolf", world.Near(2f, 3f));
            GameObject boar = world.Spawn("Boar", world.Near(-2f, 3f));
            // With Boar forbidden, only the wolf is tamed, and the reply still counts no skipped
            // creatures.
            AdministrativeTaming.Forbidden.Value = "Boar";
            Assert.Contains("Creatures tamed: 1; skipped (already tamed, forbidden, unavailable or unsupported): 0", world.Console("tame"));
            Assert.True(wolf.GetComponent<Character>().IsTamed());
            Assert.False(boar.GetComponent<Character>().IsTamed());
            AdministrativeTaming.Forbidden.Value = "";
            // With the wolf already tamed and the boar not on the allowed list, nothing is left to
            // tame; the malformed ID is logged as invalid.
            AdministrativeTaming.Allowed.Value = "Wolf, Bad:Name";
            Assert.Contains("No nearby creature to tame.", world.Console("tame"));
            Assert.Contains(world.Log, line => line.Contains("Invalid administrative tame prefab ID"));
            // The wildcard allows every species again, so the near boar becomes tamable.
            AdministrativeTaming.Allowed.Value = "*";
            System.Threading.Thread.Sleep(600); // one request per sender each half second of real time
            world.Run(0.1);
            Assert.Contains("Creatures tamed: 1; skipped (already tamed, forbidden, unavailable or unsupported): 0", world.Console("tame"));
            Assert.True(boar.GetComponent<Character>().IsTamed());
            Assert.False(far.GetComponent<Character>().IsTamed());
        }
        finally { AdministrativeTaming.Allowed.Value = "*"; AdministrativeTaming.Forbidden.Value = ""; world.Console("devcommands"); }
    }

    [Fact]
    public void InvalidNaturalTamingOverridesAreRefusedAndTheRulesInForceStay()
    {
        world.Clear();
        try
        {
            // A valid 60-second Troll override is saved first, so the refused edits below can be
            // compared against the rule in force.
            MountAdministration.SaveServerSetting(NaturalFoodSettings.Saved, "{\"Troll\":{\"foods\":\"RawMeat\",\"seconds\":60}}");
            var edit = new NaturalFoodEdit { previous = NaturalFoodRules.Parse(NaturalFoodSettings.Saved.Value)["Troll"], replacement = new NaturalFoodRule { foods = "NoSuchFood", seconds = 60 } };
            // An unknown food and a zero-second time are both refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => NaturalFoodSettings.Edited("Troll", edit));
            edit.replacement = new NaturalFoodRule { foods = "RawMeat", seconds = 0 };
            Assert.Throws<ArgumentException>(() => NaturalFoodSettings.Edited("Troll", edit));
            // An edit without a previous rule is refused with InvalidOperationException, and the
            // 60-second rule stays active.
            Assert.Throws<InvalidOperationException>(() => NaturalFoodSettings.Edited("Troll", new NaturalFoodEdit { replacement = new NaturalFoodRule { foods = "RawMeat", seconds = 60 } }));
            Assert.Equal(60, NaturalFoodSettings.Active("Troll").seconds);
            // Parse refuses JSON that is not an object, a food listed twice, and a rule for
            // Player.
            Assert.Throws<ArgumentException>(() => NaturalFoodRules.Parse("[1]"));
            Assert.Throws<ArgumentException>(() => NaturalFoodRules.Parse("{\"Troll\":{\"foods\":\"RawMeat,RawMeat\",\"seconds\":60}}"));
            Assert.Throws<ArgumentException>(() => NaturalFoodRules.Parse("{\"Player\":{\"foods\":\"RawMeat\",\"seconds\":60}}"));
            // Forbidding the species hides its override, so Active returns null.
            AdministrativeTaming.Forbidden.Value = "Troll";
            Assert.Null(NaturalFoodSettings.Active("Troll"));
        }
        finally { AdministrativeTaming.Forbidden.Value = ""; MountAdministration.SaveServerSetting(NaturalFoodSettings.Saved, "{}"); }
    }

    [Fact]
    public void ATradeOfTheWrongCountIsRefusedAndThePaymentKept()
    {
        world.Clear();
        WithRuleFile(NeckRule, () =>
        {
            Tameable neck = world.Spawn("Neck", world.Near(0f, 2f)).GetComponent<Tameable>();
            Inventory inventory = world.Player.GetInventory();
            try
            {
                ItemDrop.ItemData resin = inventory.AddItem("Resin", 2, 1, 0, 0L, "");
                // Two Resin are the wrong count and Wood is the wrong item, so both offers are
                // refused.
                Assert.False(neck.UseItem(world.Player, resin));
                ItemDrop.ItemData wood = inventory.AddItem("Wood", 3, 1, 0, 0L, "");
                Assert.False(neck.UseItem(world.Player, wood));
                world.Run(1);
                Assert.False(neck.GetComponent<Character>().IsTamed());
                // Both refused payments stay whole in the inventory.
                Assert.Equal(2, inventory.CountItems("$item_resin"));
                Assert.Equal(3, inventory.CountItems("$item_wood"));
            }
            finally { inventory.RemoveAll(); }
        });
    }
}

/// <summary>
/// These checks call the parsing and rate functions directly and need no world.
/// </summary>
public class TamingRuleTests
{
    [Fact]
    public void BjornMealsParseWeighAndExtendByTheirRules()
    {
        Assert.Equal(2f, ProgressMath.ParseMeats("RawMeat:1,LoxMeat:2")["LoxMeat"]);
        // Each input is refused with FormatException: an empty string, a trailing comma, a
        // fractional, too large or non-numeric weight, a duplicate name, and a name with no
        // weight.
        foreach (string bad in new[] { "", "RawMeat:1,", "RawMeat:0.5", "RawMeat:6", "RawMeat:1,RawMeat:2", "RawMeat", "RawMeat:NaN" })
            Assert.Throws<FormatException>(() => ProgressMath.ParseMeats(bad));
        // With the same span and meal window, the expected result is 14 at factor 3 and 18 at
        // factor 9; a window from 20000 to 30000 at factor 5 is expected to give 10.
        Assert.Equal(14.0, ProgressMath.WeightedSeconds(0, 10000, 4000, 6000, 3), 6);
        Assert.Equal(10.0, ProgressMath.WeightedSeconds(0, 10000, 20000, 30000, 5), 6);
        Assert.Equal(18.0, ProgressMath.WeightedSeconds(0, 10000, 4000, 6000, 9), 6);
        // Extending the list is expected to raise Fish1 from 2 to 3, add Fish2 at 3, and end with
        // SerpentMeat at 5.
        string extended = ProgressMath.ExtendBearFoods("RawMeat:1,Fish1:2", 3f, 5f);
        Assert.StartsWith("RawMeat:1,Fish1:3,Fish2:3,", extended);
        Assert.EndsWith(",SerpentMeat:5", extended);
        // The expected values are 4 for Hare at 10 and 0.25 for Greyling at 0; Boar stays at 1,
        // and NaN falls back to 1.
        Assert.Equal(4f, TamingRate.Multiplier("Hare", 10f));
        Assert.Equal(0.25f, TamingRate.Multiplier("Greyling", 0f));
        Assert.Equal(1f, TamingRate.Multiplier("Boar", 4f));
        Assert.Equal(1f, TamingRate.Multiplier("Hare", float.NaN));
    }
}
