/*
 * Drives riding end to end in the shared "World" collection. Each test mounts a tamed creature
 * through Mount, holds simulated keys with Hold or Tap while the world runs in fixed steps, and
 * then checks positions, stamina, ZDO values and lines in world.Log. The world is shared by every
 * test in the collection, so Mount clears it and puts the player on foot first, and Dispose
 * dismounts and clears again. Hold always releases the keys it pressed and runs one more short
 * step, so the release lands before the next call.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace RenteNo.Tests;

/// <summary>Riding (jobs 25-31): a tamed, saddled mount with the local player on it, steered by keys.</summary>
[Collection("World")]
public class RidingTests : System.IDisposable
{
    /// <summary>
    /// The shared world as returned by world.For(this); every spawn, step, key and console command
    /// in these tests goes through it.
    /// </summary>
    private readonly World world;
    public RidingTests(World world) => this.world = world.For(this);

    /// <summary>Each test ends on foot, so the tests after it find the player as the world left it.</summary>
    public void Dispose()
    {
        // Leaving the saddle before clearing means the next test's Mount never starts with the
        // player still under a controller.
        if (world.Player.GetDoodadController() != null) world.Player.StopDoodadControl();
        world.Clear();
    }

    /// <summary>
    /// Spawns the creature in front of the player, tames it, puts on its saddle with the item the
    /// player carries (Tameable.UseItem, as the hotbar does) and mounts it with Sadle.Interact
    /// (MountingIsUseOnTheSaddleTheViewPointsAt takes the player's own way: look up, press E).
    /// </summary>
    private Sadle Mount(string prefab, string saddleItem)
    {
        // Clearing first keeps the spawned creature the only one, which later lookups rely on.
        world.Clear();
        Player player = world.Player;
        // Input reaches the player only with no game window open (another test may have left one).
        if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
        // Ends any ride left over, so the final assert proves that this mount was taken.
        if (player.GetDoodadController() != null) player.StopDoodadControl();
        // Puts the player at height 32 and keeps x and z; Job29 and the fall test measure their
        // drops against this height.
        player.transform.position = new Vector3(player.transform.position.x, 32f, player.transform.position.z);
        GameObject go = world.Spawn(prefab, player.transform.position + player.transform.forward * 2f);
        go.GetComponent<Tameable>().Tame();
        // One short run after taming, before the saddle item is used on the creature.
        world.Run(0.1);
        // One saddle item at quality 1, variant 0, made under the player's id and name, as a
        // crafted one would be.
        ItemDrop.ItemData saddle = player.GetInventory().AddItem(saddleItem, 1, 1, 0, player.GetPlayerID(), player.GetPlayerName());
        go.GetComponent<Tameable>().UseItem(player, saddle);
        Tameable tame = go.GetComponent<Tameable>();
        // Polls in 0.02 s steps for at most 100 rounds (2 s of world time) until the saddle exists
        // and is active; Unity's bool conversion covers both a null and a destroyed component.
        for (int i = 0; i < 100 && !(tame.m_saddle && tame.m_saddle.isActiveAndEnabled); i++) world.Run(0.02);
        Sadle sadle = tame.m_saddle;
        // Mounting goes through the saddle's own Interact; after 0.2 s the assert fails the test
        // at once if the player is not under a controller.
        sadle.Interact(player, false, false);
        world.Run(0.2);
        Assert.NotNull(player.GetDoodadController());
        return sadle;
    }

    /// <summary>
    /// Presses all keys together, so Hold(1, W, LeftShift) sprints forward for one second; the
    /// extra 0.04 s run lets the release take effect.
    /// </summary>
    private void Hold(double seconds, params KeyCode[] keys)
    {
        foreach (KeyCode key in keys) Input.SetKey(key, true);
        world.Run(seconds);
        foreach (KeyCode key in keys) Input.SetKey(key, false);
        world.Run(0.04);
    }

    /// <summary>
    /// A one-step press; two Taps in a row start 0.06 s apart (0.02 held plus 0.04 after release),
    /// which is how the tests below make a double tap.
    /// </summary>
    private void Tap(KeyCode key) => Hold(0.02, key);

    /// <summary>
    /// Returns the newest matching line, or "" when there is none, so Assert.Contains fails with a
    /// message instead of throwing on null.
    /// </summary>
    private string LastLog(string start) => world.Log.LastOrDefault(line => line.Contains(start)) ?? "";

    // ---------------------------------------------------------------- one test per job

    [Fact]
    public void Job25_MovementKeysSteerTheRiddenMountAndTheTraceShowsThem()
    {
        Sadle saddle = Mount("Lox", "SaddleLox");
        Character lox = saddle.GetCharacter();
        // The 5-second trace request is inside the 1..120 range; its reply must list the Lox's two
        // native attacks.
        Assert.Contains(world.Console("zf_input 5"), line => line.StartsWith("Native attacks: 1:lox_attack/attack; 2:lox_stomp/stomp"));
        Vector3 start = lox.transform.position;
        Hold(1, KeyCode.W);
        Player p = world.Player;
        // One second of W must move the Lox more than 2 m along the look direction; the message
        // dumps every state that could keep the key from reaching the mount.
        Assert.True(Vector3.Dot(lox.transform.position - start, world.Player.GetLookDir()) > 2f, $"moved={lox.transform.position - start} take={p.TakeInput()} panel={MountPanel.Blocked} console={(global::Console.IsVisible())} inv={InventoryGui.IsVisible()} menu={(global::Menu.IsVisible())} text={TextInput.IsVisible()} dead={p.IsDead()} tele={p.IsTeleporting()} state={lox.GetComponent<MountRiding>()?.LastState} common={Plugin.CommonControls.Value}");
        // W alone reads as raw (0,1), no strafe and full forward, and the trace must report the
        // same axes.
        Assert.Contains("axes=(0.00,1.00)", LastLog("INPUT Lox raw=(0.000,1.000)"));
    }

    [Fact]
    public void Job26_JumpTappedTwiceChargesTheChargeDistanceAndAttacks()
    {
        Sadle saddle = Mount("Lox", "SaddleLox");
        Character lox = saddle.GetCharacter();
        Vector3 start = lox.transform.position;
        float stamina = saddle.GetStamina();
        // Two Taps 0.06 s apart count as one double tap, which spends DashCost once (compared to
        // one decimal).
        Tap(KeyCode.Space);
        Tap(KeyCode.Space);
        Assert.Equal(stamina - Plugin.DashCost.Value, saddle.GetStamina(), 1);
        // The charge leaves a non-zero ready time in the mount's ZDO.
        Assert.True(lox.GetComponent<ZNetView>().GetZDO().GetLong("zf_charge_ready_ms_v2", 0) > 0);
        // Two seconds let the charge run out; the result line must name distance as the reason and
        // report a started attack.
        world.Run(2);
        Assert.Contains("reason=distance", LastLog("CHARGE RESULT Lox"));
        Assert.Contains("attackStarted=True", LastLog("CHARGE RESULT Lox"));
        // The distance covered must lie between ChargeDistance - 0.5 and ChargeDistance + 1.
        Assert.InRange(Vector3.Distance(start, lox.transform.position), Plugin.ChargeDistance.Value - 0.5f, Plugin.ChargeDistance.Value + 1f);
    }

    [Fact]
    public void Job27_SprintingSpendsMountStaminaThatTheHudShowsAndRestRecovers()
    {
        Sadle saddle = Mount("Lox", "SaddleLox");
        Hold(1, KeyCode.W, KeyCode.LeftShift);
        float tired = saddle.GetStamina();
        Assert.True(tired < saddle.GetMaxStamina());
        // One more step before reading the screen, so the HUD shows the stamina measured now.
        world.Run(0.02);
        // "0.#" drops a trailing zero, so 100 prints as "100" and 42.5 as "42.5".
        Assert.Contains("stamina " + saddle.GetStamina().ToString("0.#") + "/" + saddle.GetMaxStamina().ToString("0.#"), Game.Boot.Screen());
        // Two seconds without input must give some stamina back.
        world.Run(2);
        Assert.True(saddle.GetStamina() > tired);
    }

    [Fact]
    public void Job28_ABowDrawnFromTheSaddleShootsWhereTheCameraLooks()
    {
        Sadle saddle = Mount("Lox", "SaddleLox");
        Player player = world.Player;
        ItemDrop.ItemData bow = player.GetInventory().AddItem("Bow", 1, 1, 0, player.GetPlayerID(), player.GetPlayerName());
        // Arrows are equipped before the bow, so the bow has ammunition when it is drawn.
        player.EquipItem(player.GetInventory().AddItem("ArrowWood", 20, 1, 0, player.GetPlayerID(), player.GetPlayerName()));
        player.EquipItem(bow);
        int arrows = player.GetInventory().CountItems("$item_arrow_wood");
        int mountAttacks = world.Log.Count(line => line.Contains("MOUNT ATTACK EXEC"));
        // Holding the left button 1.5 s draws and looses the bow; exactly one arrow gone and no
        // new mount attack line show the click went to the bow, not the mount.
        Hold(1.5, KeyCode.Mouse0);
        world.Run(0.5);
        Assert.Equal(arrows - 1, player.GetInventory().CountItems("$item_arrow_wood"));
        Assert.Equal(mountAttacks, world.Log.Count(line => line.Contains("MOUNT ATTACK EXEC")));
    }

    [Fact]
    public void Job29_RiderAndMountDoNotCollideTheCameraStaysUprightAndDismountingLeavesNoFallDamage()
    {
        Sadle saddle = Mount("Lox", "SaddleLox");
        Player player = world.Player;
        Assert.True(Physics.GetIgnoreCollision(player.GetCollider(), saddle.GetCharacter().GetCollider()));
        Hold(0.5, KeyCode.W);
        Transform camera = GameCamera.instance.transform;
        // The camera's right axis must stay level within 0.01, meaning no roll while riding.
        Assert.InRange(Vector3.Dot(camera.right, Vector3.up), -0.01f, 0.01f);
        Assert.InRange(Vector3.Distance(camera.position, player.transform.position), 0.5f, GameCamera.instance.m_maxDistance + 2f);
        float health = player.GetHealth();
        // E while riding dismounts.
        Tap(KeyCode.E);
        Assert.Null(player.GetDoodadController());
        // Lifts the player 12 m and sideways 6 m, then allows 3 s to fall back below 33 with
        // unchanged health.
        player.transform.position += Vector3.up * 12f + Vector3.right * 6f;
        world.Run(3);
        Assert.True(player.transform.position.y < 33f, $"pos={player.transform.position} attached={player.IsAttached()} doodad={player.GetDoodadController()} dead={player.IsDead()} debugfly={player.IsDebugFlying()}");
        Assert.Equal(health, player.GetHealth());
    }

    [Fact]
    public void FallProtectionAfterDismountingIsUsedUpByTheFirstLanding()
    {
        Mount("Lox", "SaddleLox");
        Player player = world.Player;
        Tap(KeyCode.E);
        // The first drop of 8 m is taken by the protection, so health is read only after it.
        player.transform.position += Vector3.up * 8f + Vector3.right * 6f;
        world.Run(2);
        float health = player.GetHealth();
        // A second 6 m drop must hurt; the finally block heals the player so later tests in the
        // shared world start at full health.
        player.transform.position += Vector3.up * 6f;
        world.Run(2);
        try { Assert.True(player.GetHealth() < health); }
        finally { player.Heal(player.GetMaxHealth()); }
    }

    [Fact]
    public void Job30_ARiddenMountPublishesItsGaitAndStepsBackOnItsLegs()
    {
        Sadle saddle = Mount("Lox", "SaddleLox");
        ZDO zdo = saddle.GetCharacter().GetComponent<ZNetView>().GetZDO();
        Hold(0.5, KeyCode.W);
        // While moving forward the ridden mount publishes the gait flag in its ZDO.
        Assert.True(zdo.GetBool("zf_gait_safe_v2"));
        Hold(0.5, KeyCode.S);
        // Backing up must leave the sampler child on the mount.
        Assert.NotNull(saddle.GetCharacter().transform.Find("Ellavex_PrivateGaitSampler"));
        Tap(KeyCode.E);
        world.Run(0.1);
        // Dismounting clears the gait flag within 0.1 s.
        Assert.False(zdo.GetBool("zf_gait_safe_v2"));
    }

    [Fact]
    public void Job31_ARunningTamedBjornDamagesALogInItsWay()
    {
        Sadle saddle = Mount("Bjorn", "Ellavex_BjornSaddle");
        Character bjorn = saddle.GetCharacter();
        // The log is placed 2.4 m ahead along the look direction, in the bear's path.
        GameObject log = world.Spawn("beech_log", bjorn.transform.position + world.Player.GetLookDir() * 2.4f);
        ZDO zdo = log.GetComponent<ZNetView>().GetZDO();
        Hold(1.5, KeyCode.W, KeyCode.LeftShift);
        Assert.NotNull(bjorn.transform.Find("Ellavex bear running damage/Ellavex_BearRunDamage"));
        // Passes if the log is gone or its stored health fell under 60, the default read when none
        // is stored.
        Assert.True(!log || zdo.GetFloat(ZDOVars.s_health, 60f) < 60f, $"bjorn={bjorn.transform.position} log={log.transform.position} running={bjorn.IsRunning()} vel={bjorn.GetVelocity()} area={bjorn.transform.Find("Ellavex bear running damage/Ellavex_BearRunDamage")?.gameObject.activeSelf} state={bjorn.GetComponent<MountRiding>()?.LastState}");
    }

    [Fact]
    public void MountingIsUseOnTheSaddleTheViewPointsAt()
    {
        world.Clear();
        Player player = world.Player;
        if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
        // Toggles dev commands on; the finally block toggles them off again even if spawn or tame
        // fails.
        world.Console("devcommands");
        try
        {
            world.Console("spawn Lox");
            world.Console("tame");
        }
        finally { world.Console("devcommands"); }
        // E on the tamed, unsaddled Lox makes it follow the player.
        Tap(KeyCode.E);
        // Single relies on the earlier Clear leaving exactly one tamed creature.
        Tameable tame = Object.FindObjectsByType<Tameable>(FindObjectsSortMode.None).Single();
        Assert.Equal(player.gameObject, tame.GetComponent<MonsterAI>().GetFollowTarget());
        world.Run(1);
        tame.UseItem(player, player.GetInventory().AddItem("SaddleLox", 1, 1, 0, player.GetPlayerID(), player.GetPlayerName()));
        world.Run(0.5);
        // A saddled mount's health bar carries the stamina meter (job 27).
        Assert.Contains("| Ellavex_MountStamina 100%", Game.Boot.Screen());
        // Moves the view up for one step so E hits the saddle, then back down.
        Input.SetMouseMotion(new Vector2(0f, 40f));
        world.Run(0.04);
        Tap(KeyCode.E);
        Input.SetMouseMotion(new Vector2(0f, -40f));
        world.Run(0.1);
        // The controller the player ends under is this Lox's saddle itself.
        Assert.Same(tame.m_saddle, player.GetDoodadController());
        Assert.True(player.IsAttached());
    }

    // ---------------------------------------------------------------- rules and error paths

    [Fact]
    public void AttackKeysMakeTheMountAttackAndAnInvalidTraceDurationIsRefused()
    {
        Sadle saddle = Mount("Lox", "SaddleLox");
        Tap(KeyCode.Mouse0);
        world.Run(0.1);
        // A left click while riding makes the mount run attack slot 1.
        Assert.Contains("slot=1 animation=attack started=True", LastLog("MOUNT ATTACK EXEC Lox"));
        Assert.True(saddle.GetCharacter().InAttack());
        // An out-of-range and a non-numeric duration both get the same range reply.
        Assert.Equal(new[] { "Duration: 1..120 seconds." }, world.Console("zf_input 500"));
        Assert.Equal(new[] { "Duration: 1..120 seconds." }, world.Console("zf_input x"));
    }

    [Fact]
    public void WalkingBackwardsIsLimitedToTheReverseFraction()
    {
        Sadle saddle = Mount("Lox", "SaddleLox");
        Character lox = saddle.GetCharacter();
        Vector3 start = lox.transform.position;
        Hold(1, KeyCode.W);
        float forward = Vector3.Distance(start, lox.transform.position);
        // One idle second between the runs.
        world.Run(1);
        start = lox.transform.position;
        Hold(1.2, KeyCode.S);
        // Backward travel is measured against the look direction, so sideways drift does not
        // count.
        float backward = Vector3.Dot(start - lox.transform.position, world.Player.GetLookDir());
        // For example, 5 m forward with a ReverseLimit of 0.3 allows from 0.2 m up to 1.7 m back.
        Assert.InRange(backward, 0.2f, forward * Plugin.ReverseLimit.Value + 0.2f);
    }

    [Fact]
    public void ASingleJumpTapJumpsAndAChargeWaitsForItsCooldown()
    {
        Sadle saddle = Mount("Lox", "SaddleLox");
        Character lox = saddle.GetCharacter();
        int charges = world.Log.Count(line => line.Contains("CHARGE START"));
        float ground = lox.transform.position.y;
        Tap(KeyCode.Space);
        float top = ground;
        // Samples the height over 25 steps (0.5 s) and keeps the highest value.
        for (int i = 0; i < 25; i++) { world.Run(0.02); top = Mathf.Max(top, lox.transform.position.y); }
        Assert.True(top > ground + 0.1f);
        // A single tap jumps without starting a charge.
        Assert.Equal(charges, world.Log.Count(line => line.Contains("CHARGE START")));
        // A 2.5 s wait clears the cooldown, so the next double tap starts exactly one charge.
        world.Run(2.5);
        Tap(KeyCode.Space); Tap(KeyCode.Space);
        world.Run(2);
        Assert.Equal(charges + 1, world.Log.Count(line => line.Contains("CHARGE START")));
        float stamina = saddle.GetStamina();
        // A double tap right after that charge must not start another one.
        Tap(KeyCode.Space); Tap(KeyCode.Space);
        world.Run(0.1);
        Assert.Equal(charges + 1, world.Log.Count(line => line.Contains("CHARGE START")));
    }
}
