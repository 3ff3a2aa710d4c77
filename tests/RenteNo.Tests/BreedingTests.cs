/*
 * Drives the shared test world through the plugin's breeding features: sex assignment and
 * per-species sex modes, host-approved conception, pregnancy and growth timed on the saved world
 * clock, admin advances of a pregnancy, coat genetics, and sex-based size and stats. The helpers
 * spawn tamed, fed adults whose sex is preset in the ZDO. Settle waits out the plugin's real-time
 * once-a-second passes. Procreation.Procreate is called directly rather than waiting for the
 * game's own timer. Tests that change plugin settings put them back in finally blocks, because
 * every class in the World collection works on the same world.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static RenteNo.Tests.World;

namespace RenteNo.Tests;

/// <summary>Jobs 9-17: sexes, server-approved mating, pregnancy and growth on the world clock, genetics.</summary>
[Collection("World")]
public class BreedingTests
{
    private readonly World world;
    /// <summary>
    /// xUnit hands every class in the "World" collection the same fixture and runs those classes
    /// one after another, so state left by one test is seen by the next.
    /// </summary>
    public BreedingTests(World world) => this.world = world.For(this);

    /// <summary>A tamed, fed adult with the given sex, as the game leaves it after taming and a meal.</summary>
    private Character Tamed(string prefab, Vector3 at, int sex)
    {
        Character c = world.Spawn(prefab, at).GetComponent<Character>();
        // 1 is male and 2 female, as the hover-text test checks by colour and sprite.
        Zdo(c).Set("zf_sex_v1", sex);
        c.GetComponent<Tameable>().Tame();
        // The last feeding is stamped with the current network time so the game's hunger check
        // sees a tame that has just eaten.
        Zdo(c).Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks);
        return c;
    }

    /// <summary>Lets the plugin's once-a-second passes (sex, genes, body and stats) run: they pace on the real clock.</summary>
    private void Settle()
    {
        // Just over one real second makes each once-a-second pass due; the short world run that
        // follows lets them execute.
        Thread.Sleep(1050);
        world.Run(0.1);
    }

    /// <summary>The native breeding attempts (each one what Procreation's update timer runs) until the female conceives.</summary>
    private static bool Breed(Procreation mother, int attempts = 60)
    {
        // Each call is one native attempt, which can miss on the game's random chance, so the loop
        // stops at the first non-zero pregnant timestamp or after the given number of tries.
        for (int i = 0; i < attempts && Zdo(mother).GetLong(ZDOVars.s_pregnant, 0L) == 0L; i++) mother.Procreate();
        return Zdo(mother).GetLong(ZDOVars.s_pregnant, 0L) != 0L;
    }

    /// <summary>A tamed Bjorn pair next to the player; the female is pregnant.</summary>
    private (Character male, Character female) PregnantPair()
    {
        // A male and a female, a compatible pair under Bjorn's default male/female mode.
        Character male = Tamed("Bjorn", world.Near(2, 2), 1), female = Tamed("Bjorn", world.Near(3, 2), 2);
        Settle();
        Assert.True(Breed(female.GetComponent<Procreation>()));
        return (male, female);
    }

    /// <summary>
    /// Matches on prefab name, so cubs (MiniBjorn) and adults (Bjorn) are counted apart.
    /// </summary>
    private static IEnumerable<Character> Spawned(string prefab) => Character.GetAllCharacters().Where(c => Utils.GetPrefabName(c.gameObject) == prefab);

    // ------------------------------------------------------------------ job 9

    [Fact]
    public void EachBjornGetsASexShownInItsHoverTextAndOverItsHead()
    {
        world.Clear();
        Character bear = world.Spawn("Bjorn", world.Near(0, 3)).GetComponent<Character>();
        Settle();
        // This bear is wild and has no preset sex, so the value comes from the plugin's own 50/50
        // pass, which also logs it.
        int sex = Zdo(bear).GetInt("zf_sex_v1");
        Assert.Contains(sex, new[] { 1, 2 });
        Assert.Contains(world.Log, l => l.Contains("SEX initial 50/50 assignment species=Bjorn") && l.EndsWith("value=" + sex));
        // Male shows in blue with the male sprite and female in pink with the female one, both in
        // the tame's hover text and in the enemy HUD line on screen.
        string colour = sex == 1 ? "<color=#76BEFF>" : "<color=#FF91CB>", glyph = sex == 1 ? "zf_male_" : "zf_female_";
        Assert.Contains("$enemy_bjorn " + colour + "<sprite name=\"" + glyph, bear.GetComponent<Tameable>().GetHoverText());
        Assert.Contains("EnemyHud: $enemy_bjorn " + colour, Game.Boot.Screen());
    }

    [Fact]
    public void SexModesAndOverridesDecideWhoCanPairAndCarry()
    {
        // Under MaleFemale only opposite sexes pair; under Hermaphrodite two males pair only when
        // the last flag is true.
        Assert.True(BreedingMath.Compatible(SexMode.MaleFemale, AnimalSex.Female, AnimalSex.Male, true));
        Assert.False(BreedingMath.Compatible(SexMode.MaleFemale, AnimalSex.Male, AnimalSex.Male, true));
        Assert.True(BreedingMath.Compatible(SexMode.Hermaphrodite, AnimalSex.Male, AnimalSex.Male, true));
        Assert.False(BreedingMath.Compatible(SexMode.Hermaphrodite, AnimalSex.Male, AnimalSex.Male, false));
        Assert.False(BreedingMath.CanCarry(SexMode.MaleFemale, AnimalSex.Male));
        // With the second argument true, a value of 0.1 turns a male into a female; with it false,
        // 0.9 keeps the male; a disabled mode leaves the sex unknown.
        Assert.Equal(AnimalSex.Female, BreedingMath.Assignment(AnimalSex.Male, true, SexMode.MaleFemale, 0.1));
        Assert.Equal(AnimalSex.Male, BreedingMath.Assignment(AnimalSex.Male, false, SexMode.MaleFemale, 0.9));
        Assert.Equal(AnimalSex.Unknown, BreedingMath.Assignment(AnimalSex.Unknown, false, SexMode.Disabled, 0.1));
        // Asksvin is hermaphrodite with no override set.
        Assert.Equal(SexMode.Hermaphrodite, AnimalSexState.SpeciesMode("Asksvin"));
        // Greydwarf takes its override, while Deer, absent from the map, still resolves to
        // MaleFemale rather than the Disabled fallback passed in.
        var overrides = SpeciesSexRules.Parse("{\"Troll\":\"MaleFemale\",\"Greydwarf\":\"Hermaphrodite\"}");
        Assert.Equal(SexMode.Hermaphrodite, SpeciesSexRules.Resolve("Greydwarf", SexMode.Disabled, overrides));
        Assert.Equal(SexMode.MaleFemale, SpeciesSexRules.Resolve("Deer", SexMode.Disabled, overrides));
        // Parse throws for a Deer entry, for a mode written as a number and for a JSON array
        // instead of an object.
        Assert.Throws<ArgumentException>(() => SpeciesSexRules.Parse("{\"Deer\":\"Hermaphrodite\"}"));
        Assert.Throws<ArgumentException>(() => SpeciesSexRules.Parse("{\"Troll\":\"1\"}"));
        Assert.Throws<ArgumentException>(() => SpeciesSexRules.Parse("[]"));
    }

    [Fact]
    public void AnInvalidSexOverrideKeepsThePreviousRules()
    {
        // Assigning Value applies the rules at once, so the original text is kept and restored in
        // finally for the other tests.
        string old = AnimalSexState.SpeciesOverrides.Value;
        try
        {
            AnimalSexState.SpeciesOverrides.Value = "{\"Bjorn\":\"Hermaphrodite\"}";
            Assert.Equal(SexMode.Hermaphrodite, AnimalSexState.SpeciesMode("Bjorn"));
            // An unknown mode name is refused and logged, and the Hermaphrodite rule set just
            // before stays in force.
            AnimalSexState.SpeciesOverrides.Value = "{\"Bjorn\":\"Sometimes\"}";
            Assert.Equal(SexMode.Hermaphrodite, AnimalSexState.SpeciesMode("Bjorn"));
            Assert.Contains(world.Log, l => l.Contains("SEX configuration rejected; previous rules and individual data retained"));
        }
        finally { AnimalSexState.SpeciesOverrides.Value = old; }
        // With the original setting back, Bjorn returns to MaleFemale.
        Assert.Equal(SexMode.MaleFemale, AnimalSexState.SpeciesMode("Bjorn"));
    }

    // ------------------------------------------------------------------ job 10

    [Fact]
    public void AConceptionHappensOnlyAfterTheHostGrantsThePair()
    {
        world.Clear();
        // Both are sex 1.
        Character male = Tamed("Bjorn", world.Near(2, 2), 1), other = Tamed("Bjorn", world.Near(3, 2), 1);
        Settle();
        // Two males: no compatible partner, no love, no pregnancy.
        Assert.False(Breed(male.GetComponent<Procreation>(), 30));
        Assert.Equal(0, Zdo(male).GetInt(ZDOVars.s_lovePoints));
        ZNetScene.instance.Destroy(other.gameObject);
        // Through the native attempts the owner asks the host, the host reserves the pair and grants it.
        Character female = Tamed("Bjorn", world.Near(2, 3), 2), second = Tamed("Bjorn", world.Near(3, 3), 2);
        Settle();
        // A granted conception leaves the love points at 0.
        Assert.True(Breed(female.GetComponent<Procreation>()));
        Assert.Equal(0, Zdo(female).GetInt(ZDOVars.s_lovePoints));
        Assert.Contains(world.Log, l => l.Contains("BREEDING pregnancy START species=Bjorn ZDO=" + Zdo(female).m_uid));
        // The host refuses a second female while her partners are reserved: the conception waits,
        // the love points held one short.
        AccessTools.Method(typeof(Procreation), "MakePregnant").Invoke(second.GetComponent<Procreation>(), null);
        Assert.Equal(0L, Zdo(second).GetLong(ZDOVars.s_pregnant, 0L));
        Assert.Equal(3, Zdo(second).GetInt(ZDOVars.s_lovePoints));
    }

    // ------------------------------------------------------------------ job 11

    [Fact]
    public void APregnancyOnTheWorldClockEndsInACubThatGrowsUpKeepingItsSex()
    {
        world.Clear();
        // Pregnancy and growth are cut to one second so the 1.1 s sleeps below cross them; the
        // originals come back in finally.
        float pregnancy = Plugin.BearPregnancy.Value, growth = Plugin.BearGrowth.Value;
        try
        {
            Plugin.BearPregnancy.Value = 1f;
            Plugin.BearGrowth.Value = 1f;
            world.Run(0.1);
            var (_, female) = PregnantPair();
            Procreation p = female.GetComponent<Procreation>();
            // The plugin records its own world-clock start beside the game's pregnant timestamp.
            Assert.True(Zdo(female).GetLong("zf_pregnancy_start_v1", -1L) >= 0L);
            Assert.Contains("Pregnancy: ", female.GetComponent<Tameable>().GetHoverText());
            // An attempt inside the one-second pregnancy gives no cub; after 1.1 s the next
            // attempt gives birth and clears the pregnant timestamp.
            p.Procreate();
            Assert.Empty(Spawned("MiniBjorn"));
            Thread.Sleep(1100);
            p.Procreate();
            Character cub = Assert.Single(Spawned("MiniBjorn"));
            // The cub carries the plugin's own display name.
            Assert.Equal("$zf_bear_cub", cub.m_name);
            Assert.Equal(0L, Zdo(female).GetLong(ZDOVars.s_pregnant, 0L));
            // Settle lets the plugin's passes give the cub its sex and a growth start.
            Settle();
            int sex = Zdo(cub).GetInt("zf_sex_v1");
            Assert.Contains(sex, new[] { 1, 2 });
            Assert.True(Zdo(cub).GetLong("zf_growth_start_v1", -1L) >= 0L);
            Thread.Sleep(1100);
            // GrowUpdate is invoked through reflection so the cub grows now, without waiting for
            // the game's own growth timer.
            AccessTools.Method(typeof(Growup), "GrowUpdate").Invoke(cub.GetComponent<Growup>(), null);
            world.Run(0.1);
            Assert.Empty(Spawned("MiniBjorn"));
            // The Bjorn with the highest ZDO id is taken to be the one just grown from the cub.
            Character adult = Spawned("Bjorn").OrderBy(c => Zdo(c).m_uid.ID).Last();
            Assert.Equal(sex, Zdo(adult).GetInt("zf_sex_v1"));
        }
        finally { Plugin.BearPregnancy.Value = pregnancy; Plugin.BearGrowth.Value = growth; }
    }

    [Fact]
    public void APregnantFemaleMountShowsItsPregnancyAndItsExtraStaminaOnTheMountHud()
    {
        world.Clear();
        var (_, female) = PregnantPair();
        Player player = world.Player;
        Tameable tame = female.GetComponent<Tameable>();
        // A saddle item is added to the player's inventory and used on the pregnant female.
        tame.UseItem(player, player.GetInventory().AddItem("Ellavex_BjornSaddle", 1, 1, 0, player.GetPlayerID(), player.GetPlayerName()));
        // Polls up to 100 steps of 0.02 s, so 2 s of world time, until the saddle component is
        // active.
        for (int i = 0; i < 100 && !(tame.m_saddle && tame.m_saddle.isActiveAndEnabled); i++) world.Run(0.02);
        try
        {
            // Interacting with the saddle mounts the player; the finally block dismounts so later
            // tests do not start mounted.
            tame.m_saddle.Interact(player, false, false);
            world.Run(0.2);
            string hud = Game.Boot.Screen().Split('\n').Single(l => l.StartsWith("Hud mount: "));
            // A female gets 1.1 times the saddle's base stamina, shown full and with at most one
            // decimal; for example, a base of 100 prints 110/110.
            float stamina = tame.m_saddle.m_maxStamina * 1.1f;
            Assert.Contains(" stamina " + stamina.ToString("0.#") + "/" + stamina.ToString("0.#"), hud);
            Assert.Contains("Pregnancy: ", hud);
        }
        finally { if (player.GetDoodadController() != null) player.StopDoodadControl(); }
    }

    // ------------------------------------------------------------------ job 12

    [Fact]
    public void TheWorldClockIsSavedAndReloadedWithoutTheOfflineTime()
    {
        // TryNow gives the world clock in milliseconds and fails while the clock is not running.
        Assert.True(ServerClock.TryNow(out long running));
        world.Console("save");
        // The clock lives in its own ZDO, found by the stable hash of its prefab name.
        ZDO clock = ZDOMan.instance.GetAllZDOs().Single(z => z.GetPrefab() == ServerClock.Prefab.GetStableHashCode());
        long saved = clock.GetLong("zf_clock_ms_v1");
        // The saved total may run up to one second past the reading taken before the save.
        Assert.InRange(saved, running, running + 1000);
        // The world shuts down (the clock writes its total), stays offline a while, then starts again.
        ServerClock.Flush();
        ServerClock.Reset();
        Assert.False(ServerClock.TryNow(out _));
        // The world stays offline for 600 ms; after Begin, the clock must resume within 300 ms of
        // the stored total, which shows the offline time was not counted.
        Thread.Sleep(600);
        ServerClock.Begin(ZNet.instance);
        Assert.True(ServerClock.TryNow(out long resumed));
        Assert.InRange(resumed, clock.GetLong("zf_clock_ms_v1"), clock.GetLong("zf_clock_ms_v1") + 300);
        Assert.True(Plugin.ConfigReady);
    }

    // ------------------------------------------------------------------ job 13

    [Fact]
    public void AnAdminAdvancesAPregnancySoTheBirthComesOnTheNextAttempt()
    {
        world.Clear();
        var (_, female) = PregnantPair();
        ZDO z = Zdo(female);
        // The target is the ZDO written as UserID:ID; 8 h matches the default Bjorn pregnancy of
        // 28800 s that the install test expects.
        List<string> answer = world.Console("zf_pregnancy_advance " + z.m_uid.UserID + ":" + z.m_uid.ID + " 8h");
        Assert.Equal("Targeted request sent: " + z.m_uid + " +8h", answer.First());
        // The time left before the advance is just under or exactly 8 h, depending on how long the
        // pregnancy had already run; after it, the time left is zero.
        Assert.Contains(answer, l => (l.StartsWith("$enemy_bjorn ZDO=" + z.m_uid + " — remaining before 07:59:") || l.StartsWith("$enemy_bjorn ZDO=" + z.m_uid + " — remaining before 08:00:00")) && l.EndsWith("after 00:00:00. Birth left to the next native attempt, once."));
        // The birth comes on the very next attempt and yields one cub.
        female.GetComponent<Procreation>().Procreate();
        Assert.Single(Spawned("MiniBjorn"));
        Assert.Equal(0L, z.GetLong(ZDOVars.s_pregnant, 0L));
    }

    [Fact]
    public void PregnancyAdvancesAreRefusedWhenMalformedOrTooLong()
    {
        // 169h is an hour over the 168 h the parser accepts, and 1h60m has 60 in the minutes
        // field.
        Assert.Contains(world.Console("zf_pregnancy_advance target 169h"), l => l.StartsWith("Syntaxe / syntax: zf_pregnancy_advance"));
        Assert.Contains(world.Console("zf_pregnancy_advance target 1h60m"), l => l.StartsWith("Syntaxe / syntax: zf_pregnancy_advance"));
        // A species name in place of UserID:ID is refused as an ID.
        Assert.Contains(world.Console("zf_pregnancy_advance Bjorn 1h"), l => l.StartsWith("Invalid ID."));
        // 11h21m is (11 × 3600 + 21 × 60) × 1000 = 40 860 000 ms.
        Assert.True(PregnancyMath.Duration("11h21m", out long ms));
        Assert.Equal((11 * 3600 + 21 * 60) * 1000L, ms);
        Assert.True(PregnancyMath.Duration("168h", out _));
        // A zero duration, units in the wrong order and an empty text are all refused.
        Assert.False(PregnancyMath.Duration("0h0m0s", out _));
        Assert.False(PregnancyMath.Duration("21m11h", out _));
        Assert.False(PregnancyMath.Duration("", out _));
        Assert.Equal(200000L, PregnancyMath.Advance(1000000, 400000, 300000, 800));
        // The first argument is 500 s written in .NET ticks, at 10 000 000 per second.
        Assert.Equal(100000L, PregnancyMath.AdvanceCredit(500L * 10000000, 0, 0, 300000, 600));
    }
    // ------------------------------------------------------------------ job 14

    [Fact]
    public void ACubsCoatGenesComeFromItsParentsAndItsLineageReadsBack()
    {
        world.Clear();
        // Tracing makes the conception log the parents' gene ids; it is turned off in finally.
        Assert.Contains(world.Console("zf_genetics_trace on"), l => l == "Genetics/size trace: True");
        try
        {
            var (male, female) = PregnantPair();
            BearGenes father = BearGenetics.Read(male), mother = BearGenetics.Read(female);
            // At conception the cub's genes are stored on the mother under PendingKey.
            BearGenes pending = BearGenetics.Decode(Zdo(female).GetString(BearGenetics.PendingKey));
            Assert.Contains(world.Log, l => l.StartsWith("[Info: RenteNo] GENETICS conception parents=" + mother.id + "/" + father.id));
            // Advancing 8 h makes the next attempt give birth, as in job 13.
            world.Console("zf_pregnancy_advance " + Zdo(female).m_uid.UserID + ":" + Zdo(female).m_uid.ID + " 8h");
            female.GetComponent<Procreation>().Procreate();
            BearGenes cub = BearGenetics.Read(Assert.Single(Spawned("MiniBjorn")));
            // The cub is exactly the pending genes: its id, and its g1 list holding mother then
            // father with their coats.
            Assert.Equal(pending.id, cub.id);
            Assert.Equal(new[] { mother.id, father.id }, cub.g1.Select(a => a.id));
            Assert.Equal(new[] { mother.variant, father.variant }, cub.g1.Select(a => a.variant));
            Assert.Contains(cub.variant, BearInheritance.Variants);
            // The cub's birth values must sum to 1 within 8 decimals.
            Assert.Equal(1.0, cub.birth.Sum(), 8);
            // Birth clears the pending entry, so a later pregnancy cannot reuse it.
            Assert.Equal("", Zdo(female).GetString(BearGenetics.PendingKey));
        }
        finally { world.Console("zf_genetics_trace off"); }
    }

    [Fact]
    public void InheritanceWeighsParentsOverAncestorsAndRefusesInvalidWeights()
    {
        var grizzly = new BearGenes { id = "a", variant = "grizzly" };
        var black = new BearGenes { id = "b", variant = "black" };
        // The two parents have no recorded ancestors, so two of the four entries, the parents'
        // coats, get 0.5 each and the rest 0.
        BearGenes child = BearInheritance.Child(grizzly, black, "c");
        double[] odds = BearInheritance.Probabilities(child, BearInheritance.DefaultWeights);
        Assert.Equal(new[] { 0.5, 0, 0.5, 0 }, odds.Select(p => Math.Round(p, 6)));
        // Normalize divides by the sum: {2, 1, 1} over 4 gives 0.5, 0.25, 0.25; all-zero or
        // negative weights throw.
        Assert.Equal(new[] { 0.5, 0.25, 0.25 }, BearInheritance.Normalize(new double[] { 2, 1, 1 }, 3));
        Assert.Throws<ArgumentException>(() => BearInheritance.Normalize(new double[] { 0, 0, 0 }, 3));
        Assert.Throws<ArgumentException>(() => BearInheritance.Normalize(new double[] { -1, 1, 1 }, 3));
        // Genes with no parents or coat cannot be weighed.
        Assert.Throws<ArgumentException>(() => BearInheritance.Probabilities(new BearGenes(), BearInheritance.DefaultWeights));
        // The string seeds the draw, so the same seed repeats the same coat; with all weight on
        // the first entry the result is grizzly.
        Assert.Equal(BearInheritance.Draw(odds, "seed"), BearInheritance.Draw(odds, "seed"));
        Assert.Equal("grizzly", BearInheritance.Draw(new double[] { 1, 0, 0, 0 }, "any"));
        // Binding an existing section and key returns the plugin's own entry, so the changes below
        // reach the live G1 weight.
        var g1 = Plugin.Instance.Config.Bind("Server Rules", "Bjorn inheritance G1 weight", 0.5f);
        float old = g1.Value;
        try
        {
            // Validate puts a negative weight back to 0.5 and logs the refusal.
            g1.Value = -1f;
            BearGenetics.Validate();
            Assert.Equal(0.5f, g1.Value);
            Assert.Contains(world.Log, l => l.Contains("GENETICS invalid G1/G2/G3 weights"));
        }
        finally { g1.Value = old; }
    }

    // ------------------------------------------------------------------ job 15

    [Fact]
    public void MalesAreLargerAndStrongerAndFemalesCarryMoreMountStamina()
    {
        world.Clear();
        Character male = Tamed("Lox", world.Near(3, 3), 1), female = Tamed("Lox", world.Near(-3, 3), 2);
        Settle();
        // A male Lox has 1000 × 1.1 = 1100 health and the female 1000, and the male's scale is 1.3
        // times hers.
        Assert.Equal(1000f * 1.1f, male.GetMaxHealth(), 2);
        Assert.Equal(1000f, female.GetMaxHealth(), 2);
        Assert.Equal(1.3f, male.transform.localScale.x / female.transform.localScale.x, 3);
        Sadle maleSaddle = male.GetComponent<Tameable>().m_saddle, femaleSaddle = female.GetComponent<Tameable>().m_saddle;
        // A female's saddle gets 1.1 times its base stamina; a male's keeps the base.
        Assert.Equal(femaleSaddle.m_maxStamina * 1.1f, femaleSaddle.GetMaxStamina(), 2);
        Assert.Equal(maleSaddle.m_maxStamina, maleSaddle.GetMaxStamina(), 2);
        // The raised health cap is also written to the male's ZDO.
        Assert.Equal(1000f * 1.1f, Zdo(male).GetFloat(SexStats.HealthCap), 2);
    }

    [Fact]
    public void SexDifferencesScaleWithMaturityAndSpareHermaphrodites()
    {
        // With true, false and a maturity of 0.5, the difference is halfway, 1 + 0.30 × 0.5 =
        // 1.15; a maturity of 2 is capped at the full 1.30.
        Assert.Equal(1.15, SexScaleMath.Factor(true, false, 0.5, 1.30), 6);
        Assert.Equal(1.30, SexScaleMath.Factor(true, false, 2, 1.30), 6);
        Assert.Equal(1.0, SexScaleMath.Factor(false, false, 1, 1.30), 6);
        Assert.Equal(1.0, SexScaleMath.Factor(true, true, 1, 1.30), 6);
        // A requested factor of 5 still yields 1.30.
        Assert.Equal(1.30, SexScaleMath.Factor(true, false, 1, 5), 6);
        // The health bonus is 1.1 for a male Bjorn and none for a male Wolf, and a hermaphrodite
        // Lox gets no stamina bonus.
        Assert.Equal(1.1, SexStatMath.Health("Bjorn", AnimalSex.Male, SexMode.MaleFemale), 6);
        Assert.Equal(1.0, SexStatMath.Health("Wolf", AnimalSex.Male, SexMode.MaleFemale), 6);
        Assert.Equal(1.0, SexStatMath.Stamina("Lox", AnimalSex.Female, SexMode.Hermaphrodite), 6);
        // ResizePool keeps the fill ratio, so 50 of 100 becomes 55 of 110; an old maximum of zero
        // throws.
        Assert.Equal(55.0, SexStatMath.ResizePool(50, 100, 110), 6);
        Assert.Throws<ArgumentException>(() => SexStatMath.ResizePool(50, 0, 110));
    }

    // ------------------------------------------------------------------ job 16

    [Fact]
    public void DeerAreDoesOrStagsByLevelAndAnAsksvinKeepsItsCoatWhenGrown()
    {
        world.Clear();
        Character doe = world.Spawn("Deer", world.Near(3, 3)).GetComponent<Character>();
        Character stag = world.Spawn("Deer", world.Near(-3, 3)).GetComponent<Character>();
        // Level 2 makes a stag (sex 1), while the level-1 deer is a doe (sex 2).
        stag.SetLevel(2);
        Character young = world.Spawn("Asksvin_hatchling", world.Near(0, 4)).GetComponent<Character>();
        Settle();
        Assert.True(Plugin.ConfigReady);
        // Hover names come out as the localized doe and stag words.
        Assert.Equal(Texts.L("$zf_doe") + "/" + Texts.L("$zf_stag"), doe.GetHoverName() + "/" + stag.GetHoverName());
        Assert.Equal(2, Zdo(doe).GetInt("zf_sex_v1"));
        Assert.Equal(1, Zdo(stag).GetInt("zf_sex_v1"));
        int coat = Zdo(young).GetInt(AsksvinVariants.Key);
        // The hatchling gets a coat between 1 and 3 before it grows.
        Assert.InRange(coat, 1, 3);
        // Growth is cut to 1 s and the world runs past it; GrowUpdate is then forced so the adult
        // appears now.
        young.GetComponent<Growup>().m_growTime = 1f;
        world.Run(1.1);
        AccessTools.Method(typeof(Growup), "GrowUpdate").Invoke(young.GetComponent<Growup>(), null);
        Character adult = Spawned("Asksvin").Single();
        // The adult Asksvin keeps the hatchling's coat.
        Assert.Equal(coat, Zdo(adult).GetInt(AsksvinVariants.Key));
    }

    // ------------------------------------------------------------------ job 17

    [Fact]
    public void ASpeciesOverrideSwitchesBreedingAndRidingOff()
    {
        world.Clear();
        try
        {
            // As the Shift+F9 species editor saves it: written to the config and applied at once.
            MountAdministration.SaveServerSetting(SpeciesActivitySettings.Saved, "{\"Bjorn\":{\"breeding\":false},\"Lox\":{\"riding\":false}}");
            Character male = Tamed("Bjorn", world.Near(2, 2), 1), female = Tamed("Bjorn", world.Near(3, 2), 2);
            Settle();
            // With breeding off for Bjorn, a fed male/female pair neither conceives nor gains love
            // points.
            Assert.False(Breed(female.GetComponent<Procreation>(), 30));
            Assert.Equal(0, Zdo(female).GetInt(ZDOVars.s_lovePoints));
            Assert.False(MountRegistry.RidingPermitted("Lox"));
        }
        finally { MountAdministration.SaveServerSetting(SpeciesActivitySettings.Saved, "{}"); }
        // Saving an empty object lifts the override, so Lox riding is allowed again.
        Assert.True(MountRegistry.RidingPermitted("Lox"));
        // Parse refuses Player as a species, an unknown setting name such as spawnPairs, and an
        // array.
        Assert.Throws<ArgumentException>(() => SpeciesActivityRules.Parse("{\"Player\":{\"breeding\":true}}"));
        Assert.Throws<ArgumentException>(() => SpeciesActivityRules.Parse("{\"Bjorn\":{\"spawnPairs\":3}}"));
        Assert.Throws<ArgumentException>(() => SpeciesActivityRules.Parse("[]"));
    }
}
