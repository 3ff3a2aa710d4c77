/*
 * Tests tamed creatures as companions in one shared World fixture. Each test clears the world,
 * spawns creatures near the player, tames them or orders them to follow, advances game time with
 * world.Run, and then checks distances, hover text, eaten food and the diagnostic console output.
 * Tamed and Following build the companion, and Fought drives a fight frame by frame. Settings and
 * diagnostics switched on inside a test are switched back in finally blocks, because the player,
 * the console and server settings carry over to later tests.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace RenteNo.Tests;

/// <summary>
/// xUnit runs classes of one collection one after another rather than in parallel, which these
/// tests rely on because they all move the same player and read the same console.
/// </summary>
[Collection("World")]
public class CompanionTests
{
    private readonly World world;
    public CompanionTests(World world) => this.world = world.For(this);

    /// <summary>Spawns a creature in front of the player and tames it with the game's own call.</summary>
    private Character Tamed(string prefab, float ahead = 3f)
    {
        // The offset is along world +Z, not the player's facing, so with the default the creature
        // stands 3 m along +Z from the player whichever way the player looks.
        Character c = world.Spawn(prefab, world.Player.transform.position + new Vector3(0, 0, ahead)).GetComponent<Character>();
        c.GetComponent<Tameable>().Tame();
        // A tenth of a second of frames lets the taming take effect before the caller inspects the
        // creature.
        world.Run(0.1);
        return c;
    }

    /// <summary>A tamed creature told to follow with Use, as the player does (Use is refused within 1 s of game start).</summary>
    private Character Following(string prefab)
    {
        // For example, at Time.time 0.4 this runs 0.8 s to reach 1.2 s, which leaves a 0.2 s
        // margin past the refusal window; later in a run it does nothing.
        if (Time.time < 1.2f) world.Run(1.2 - Time.time);
        // Healing first keeps damage left by an earlier test from affecting this one; the assert
        // fails early if the player is already dead.
        world.Player.Heal(world.Player.GetMaxHealth(), false);
        Assert.False(world.Player.IsDead(), "the player is alive");
        Character c = Tamed(prefab);
        // An Interact with hold and alt both false is the plain Use press; the follow target check
        // confirms the order was actually taken.
        Assert.True(c.GetComponent<Tameable>().Interact(world.Player, false, false));
        Assert.Equal(world.Player.gameObject, c.GetComponent<MonsterAI>().GetFollowTarget());
        return c;
    }

    /// <summary>Plays frames until a fight is over, for at most the given game time; the player is healed
    /// each frame, since a dead player (25 health) is no longer defended and stays dead for the later tests.</summary>
    private bool Fought(Func<bool> over, double seconds)
    {
        // The loop checks the condition before each 0.02 s step, so a 10 s limit plays at most 500
        // frames and stops as soon as the fight is over.
        for (double t = 0; t < seconds && !over(); t += 0.02)
        {
            world.Player.Heal(world.Player.GetMaxHealth(), false);
            world.Run(0.02);
        }
        // The condition is checked once more so that a fight ending on the last frame still
        // counts.
        return over();
    }

    /// <summary>
    /// Only the horizontal distance counts, so differences in ground height do not change the
    /// measured gap.
    /// </summary>
    private float Gap(Character c) => Utils.DistanceXZ(c.transform.position, world.Player.transform.position);

    [Fact]
    public void Job32_ABjornFollowsKeepingTheGapAndResumesPastTheMargin()
    {
        world.Clear();
        Character bear = Following("Bjorn");
        // Moving the player 15 m back along -Z makes the bear walk after the player for the next 6
        // s.
        world.Player.transform.position += new Vector3(0, 0, -15);
        world.Run(6);
        float held = Gap(bear);
        // The lower bound matches the collisionStop of 3.000 that the console line reports; the
        // upper bound leaves slack for where the bear stops.
        Assert.InRange(held, 3f, 4.5f);
        Vector3 stopped = bear.transform.position;
        // A 1 m step is meant to stay inside the stop distance plus the reported resume margin, 3
        // + 1.25 = 4.25 m, so the bear must move less than 0.01 m.
        world.Player.transform.position += new Vector3(0, 0, -1);
        world.Run(2);
        Assert.True(Vector3.Distance(stopped, bear.transform.position) < 0.01f, "within the resume margin the bear stays");
        // A further 4 m clearly passes that margin, so the bear has to start again and close back
        // into the 3 to 4.5 m band.
        world.Player.transform.position += new Vector3(0, 0, -4);
        world.Run(4);
        Assert.InRange(Gap(bear), 3f, 4.5f);
        Assert.Contains(world.Console("zf_follow"), line => line.StartsWith("FOLLOW species=Bjorn level=1 distanceXZ=") && line.Contains("collisionStop=3.000 resumeMargin=1.250") && line.Contains("followingLocal=True ridden=False"));
    }

    [Fact]
    public void Job33_AMountDefendsItsOwnerAndKeepsGuardWhileTheOwnerIsOffline()
    {
        world.Clear();
        // A fixed seed makes the random choices in the fight repeat from run to run.
        UnityEngine.Random.InitState(33);
        Character bear = Following("Bjorn");
        // Beyond the bear, so it walks into the bear: between bear and player it may circle behind the
        // player, who then blocks the bear's way.
        Character greydwarf = world.Spawn("Greydwarf", world.Player.transform.position + new Vector3(0, 0, 6)).GetComponent<Character>();
        // The negation uses Unity's destroyed-object check, so the fight ends once the Greydwarf's
        // object is gone.
        Assert.True(Fought(() => !greydwarf, 10), "the bear killed the Greydwarf that attacked");
        // While its player is present, the defence line shows the live follow target and
        // offlineGuard=False.
        Assert.Contains(world.Console("zf_defense"), line => line.StartsWith("$enemy_bjorn ") && line.Contains("follow=Player(Clone) savedFollow=Viking offlineGuard=False"));

        // The player it followed is no longer in the world: the bear guards where it stands.
        bear.GetComponent<MonsterAI>().SetFollowTarget(null);
        bear.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_follow, "Absent");
        world.Run(0.5);
        Assert.Contains(world.Console("zf_guard"), line => line.Contains("savedFollow=Absent offlineGuard=True"));
        Assert.True(bear.GetComponent<ZNetView>().GetZDO().GetBool(MountGuardOrders.Active, false));
        // The Neck is placed 3 m from the bear rather than near the player, so only the guard
        // behaviour accounts for the kill.
        Character neck = world.Spawn("Neck", bear.transform.position + new Vector3(3, 0, 0)).GetComponent<Character>();
        Assert.True(Fought(() => !neck, 10), "the guarding bear killed the Neck");
    }

    [Fact]
    public void Job35_ATamedLoxShowsThePluginHintsAndFollowsOrStaysOnUse()
    {
        world.Clear();
        Character lox = Following("Lox");
        Tameable tame = lox.GetComponent<Tameable>();
        string hover = tame.GetHoverText();
        Assert.Contains("] Stay", hover);
        Assert.Contains("[<color=yellow>Shift + E</color>] Rename", hover);
        Assert.Contains("[F9] Presets, saddle and rider", hover);
        // The second Use comes after more than a second of game time and turns following off, so
        // the follow target becomes null and the hint offers Follow.
        world.Run(1.1);
        Assert.True(tame.Interact(world.Player, false, false));
        Assert.Null(lox.GetComponent<MonsterAI>().GetFollowTarget());
        Assert.Contains("] Follow", tame.GetHoverText());
        try
        {
            // The finally block switches the AI diagnostic off again even if an assertion fails.
            Assert.Equal(new[] { "AI diagnostic: True" }, world.Console("zf_ai on"));
            world.Run(2.1);
            Assert.Contains(world.Log, line => line.Contains(" species=Lox tamed=True zdoTamed=True"));
        }
        finally { world.Console("zf_ai off"); }
    }

    [Fact]
    public void Job36_AHareAndADeerThatAreNoHumanoidsEatAndChooseNoAttackWithMonsterAI()
    {
        world.Clear();
        try
        {
            // A Deer has an AnimalAI, as in the game; a taming rule for it gives it a MonsterAI.
            MountAdministration.SaveServerSetting(NaturalFoodSettings.Saved, "{\"Deer\":{\"foods\":\"Carrot\",\"seconds\":5}}");
            Character hare = world.Spawn("Hare", world.Player.transform.position + new Vector3(0, 0, 8)).GetComponent<Character>();
            Character deer = world.Spawn("Deer", world.Player.transform.position + new Vector3(0, 0, -8)).GetComponent<Character>();
            Assert.False(hare is Humanoid || deer is Humanoid);
            Assert.True(deer.GetComponent<MonsterAI>());
            Assert.True(hare.GetComponent<Tameable>().IsHungry());
            ItemDrop carrot = world.Spawn("Carrot", hare.transform.position + new Vector3(1, 0, 0)).GetComponent<ItemDrop>();
            ItemDrop other = world.Spawn("Carrot", deer.transform.position + new Vector3(1, 0, 0)).GetComponent<ItemDrop>();
            // Each carrot lies 1 m from its animal, and 14 s gives both animals time to reach it
            // and eat.
            world.Run(14);
            Assert.False(carrot, "the hare ate the carrot");
            Assert.False(other, "the deer ate the carrot");
            // With no target and a 1 s argument, the hare's MonsterAI picks no attack at all.
            Assert.Null(hare.GetComponent<MonsterAI>().SelectBestAttack(null, 1f));
        }
        finally { MountAdministration.SaveServerSetting(NaturalFoodSettings.Saved, "{}"); }
    }

    [Fact]
    public void Job34_AGreylingCompanionDefendsItsPlayer()
    {
        world.Clear();
        UnityEngine.Random.InitState(34);
        Character greyling = Following("Greyling");
        // The Neck is spawned about 2.8 m from the player, close enough that the player is its
        // target.
        Character neck = world.Spawn("Neck", world.Player.transform.position + new Vector3(2, 0, 2)).GetComponent<Character>();
        world.Run(0.3);
        // The defence component is checked only after 0.3 s, because it is attached while frames
        // run rather than at spawn.
        Assert.True(greyling.GetComponent<SmallTameDefense>(), "the companion's defence is bound");
        Assert.True(Fought(() => !neck, 10), "the greyling killed the Neck that went for its player");
        Assert.Contains(world.Console("zf_companion"), line => line.StartsWith("COMPANION name=$enemy_greyling species=Greyling") && line.Contains("tamed=True") && line.Contains("follow=Player(Clone)"));
    }
}
