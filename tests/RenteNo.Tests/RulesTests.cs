/*
 * Checks the plugin's pure rule helpers and PairReservations without a world, each case a fixed
 * input against its expected result.
 */
using RenteNo;
using Xunit;

namespace RenteNo.Tests;

public class RulesTests
{
    [Fact]
    public void ChargeAcceleratesByRateAndNeverOvershootsTheTarget()
    {
        // Both expected speeds must match to 6 decimals: 1.0 here and 5.0 in the next case.
        Assert.Equal(1.0, ChargeMath.Speed(0, 10, 1, 0.02), 6);
        Assert.Equal(5.0, ChargeMath.Speed(9, 10, 0.1, 0.02), 6);
        // Only the first argument differs, 2.5 against 2.6, so the limit lies between them.
        Assert.True(ChargeMath.Offensive(2.5, 8, 0.3, 0.25));
        Assert.False(ChargeMath.Offensive(2.6, 8, 0.3, 0.25));
    }

    [Fact]
    public void SelfTestsRunOnlyInBatchModeOfflineWithTheirFlag()
    {
        string[] args = { "valheim", "-batchmode", "-zf-clock-regression" };
        // Allowed only when the first flag is true, the third is false and the
        // -zf-clock-regression flag is present; -batchmode alone is refused.
        Assert.True(DiagnosticLaunch.Allowed(true, args, false));
        Assert.False(DiagnosticLaunch.Allowed(false, args, false));
        Assert.False(DiagnosticLaunch.Allowed(true, args, true));
        Assert.False(DiagnosticLaunch.Allowed(true, new[] { "-batchmode" }, false));
    }

    [Fact]
    public void FollowStopsAtTheGapAndResumesOnlyPastTheMargin()
    {
        // At 2.5 the first flag decides; at 3.1, past 2 + 1, a stop ends.
        Assert.False(MovementMath.ShouldStop(false, 2.5, 2, 1));
        Assert.True(MovementMath.ShouldStop(true, 2.5, 2, 1));
        Assert.False(MovementMath.ShouldStop(true, 3.1, 2, 1));
        double settled = 0;
        // The same settled variable is passed each time: 0, 0, then -1, so the state it carries
        // decides when reverse is given.
        Assert.Equal(0, MovementMath.BrakeBeforeReverse(-1, 0.5, 0.2, ref settled));
        Assert.Equal(0, MovementMath.BrakeBeforeReverse(-1, 0.1, 0.2, ref settled));
        Assert.Equal(-1, MovementMath.BrakeBeforeReverse(-1, 0.1, 0.2, ref settled));
    }

    [Fact]
    public void AnAnimalJoinsOnlyOnePairUntilItsReservationEnds()
    {
        var pairs = new PairReservations();
        // A reservation made at 10 for 30 blocks "a" at 20 and allows it at 40; an animal paired
        // with itself is refused.
        Assert.True(pairs.Reserve("a", "b", 10, 30));
        Assert.False(pairs.Reserve("a", "c", 20, 30));
        Assert.False(pairs.Reserve("c", "c", 20, 30));
        Assert.True(pairs.Reserve("a", "c", 40, 30));
    }

    [Fact]
    public void GuardsFightHostileWildCreaturesOnly()
    {
        // Dverger count as hostile only with the last flag set; the fourth flag clears hostility.
        Assert.True(DefenseRules.Hostile("ForestMonsters", false, false, false, false, false, false));
        Assert.False(DefenseRules.Hostile("Dverger", false, false, false, false, false, false));
        Assert.True(DefenseRules.Hostile("Dverger", false, false, false, false, false, true));
        Assert.False(DefenseRules.Hostile("ForestMonsters", false, false, true, false, false, false));
        Assert.False(DefenseRules.CanEngage(true, false, false, true));
        Assert.True(DefenseRules.CanEngage(true, true, false, true));
    }
}
