/*
 * Job 6, objective contributions: per-player scores of the live objective on the host, shown in the meter's objective
 * section while live and for ResultsHoldSeconds after it ends, and the scoring rules of herding, orders, sacrifice,
 * clean and push.
 */
using System.Collections.Generic;
using System.Linq;
using StandIn;
using Xunit;

namespace BrigadeDps.Tests;

public class ObjectiveTests
{
    /// <summary>
    /// Reads a player's score from the quest the meter is showing.
    /// </summary>
    private static double Value(ulong player) => GameBridge.DisplayQuest.Players.GetValueOrDefault(player).Value;

    [Fact]
    public void ObjectiveSectionShowsEachPlayersPartAndShare()
    {
        World.Start();
        Game.StartObjective(Objective.Capture);
        // The first argument is credited to each listed player: player 0 gets 2 and player 1 gets
        // 1, so the shares are 66.7 and 33.3.
        Game.Capture(1, new ulong[] { 0, 1 });
        Game.Capture(1, new ulong[] { 0 });
        World.Run(1);
        var rows = World.Rows("Meter");
        // Skipping to the objective header leaves only that section.
        Assert.Equal(new[] { "ЗАХВАТ | ВКЛАД | %", "Ann | 2.0 | 66.7", "Bob | 1.0 | 33.3" }, rows.SkipWhile(r => !r.StartsWith("ЗАХВАТ")));
    }

    [Fact]
    public void UnsupportedKindChangesNothing()
    {
        World.Start();
        Game.StartObjective(Objective.Survive);
        World.Run(1);
        Assert.Null(GameBridge.DisplayQuest);
        Assert.DoesNotContain(World.Rows("Meter"), r => r.Contains("ВКЛАД"));

        // Starting and ending an unsupported kind leaves the running capture in place, still shown
        // as not completed, with player 1's 2.
        Game.StartObjective(Objective.Capture);
        Game.Capture(2, new ulong[] { 1 });
        Game.StartObjective(Objective.Survive);
        Game.EndObjective();
        World.Run(1);
        Assert.Equal(Objective.Capture, GameBridge.DisplayQuest.Kind);
        Assert.False(GameBridge.DisplayQuest.Completed);
        Assert.Equal(2, Value(1));
    }

    [Fact]
    public void EventsAfterTheObjectiveEndedAreNotCounted()
    {
        World.Start();
        Game.StartObjective(Objective.Hunt);
        Game.Hunt(0, "Fireball", 100);
        Game.EndObjective();
        // Once the objective has ended, further hits are ignored: only player 0's 100 counts, and
        // player 1 never gets an entry.
        Game.Hunt(0, "Fireball", 50);
        Game.Hunt(1, "melee", 50);
        World.Run(1);
        Assert.True(GameBridge.DisplayQuest.Completed);
        Assert.Equal(new ulong[] { 0 }, GameBridge.DisplayQuest.Players.Keys);
        Assert.Contains("Ann | 100.0 | 100.0", World.Rows("Meter"));
    }

    [Fact]
    public void FinishedResultStaysForTheHoldThenGoes()
    {
        World.Start();
        // Longer than the ten seconds that QuestBridge keeps its own copy.
        EntryPoint.Settings.ResultsHoldSeconds.Value = 12;
        Game.StartObjective(Objective.Stock);
        Game.Collect(1);
        // Half a second lets the collection register before the end.
        World.Run(.5);
        Game.EndObjective();
        // Eleven seconds after the end is within the twelve-second hold; two more pass it.
        World.Run(11);
        Assert.Contains("Bob | 1.0 | 100.0", World.Rows("Meter"));
        World.Run(2);
        Assert.DoesNotContain(World.Rows("Meter"), r => r.Contains("ВКЛАД"));
    }

    [Fact]
    public void HerdingDeliveryGoesWholeToThePlayerWithTheMostProgress()
    {
        World.Start();
        Game.StartObjective(Objective.Herding);
        // Ann pushes straight at the pen from behind, Bob from the side; then the other way round.
        Game.Move(0, 5, 0);
        Game.Move(1, 5, 4);
        Game.Herd(7, 4, 0);
        World.Run(4);
        // A delivery goes whole, 1, to one player and none to the other; the second delivery goes
        // to player 1.
        Assert.Equal(1, Value(0));
        Assert.Equal(0, Value(1));
        Game.Move(0, 4, 5);
        Game.Move(1, 0, 5);
        Game.Herd(8, 0, 4);
        World.Run(4);
        Assert.Equal(1, Value(0));
        Assert.Equal(1, Value(1));
    }

    [Fact]
    public void OrdersCountEachSendersSuccessesAndErrors()
    {
        World.Start();
        Game.StartObjective(Objective.Orders);
        // Player 0 has one success and one error, and player 1 one error before the sequence.
        Game.Order(0, true);
        Game.Order(0, false);
        Game.Order(1, false);
        // In a sequence only its last order succeeds; the Check of the first one is not credited.
        ((OrderObjective)Game.Objective).currentOrderDeterminer = new SimonSaysOrderDeterminer();
        // The two orders of the sequence credit player 1 with one success, so both players have
        // 1.0 and 50.0 percent.
        Game.Order(1, true);
        Game.Order(1, true);
        World.Run(1);
        var rows = World.Rows("Meter");
        Assert.Contains("Ann | ошибок: 1 | 1.0 | 50.0", rows);
        Assert.Contains("Bob | ошибок: 1 | 1.0 | 50.0", rows);
    }

    [Fact]
    public void SacrificeCountsLuredEnemiesOnlyCappedAtTheirHealthBeforeTheHit()
    {
        World.Start();
        Game.StartObjective(Objective.Sacrifice);
        Game.Spawn(5, 50, false);
        Game.Spawn(6, 100, false);
        // Only enemy 5 is lured: player 0's 30 counts in full, player 1's 80 is capped at the 20
        // health left, and the hit on enemy 6 and the untargeted melee count nothing.
        Game.Lure(5);
        Game.Hit(0, "Fireball", 30, 5);
        Game.Hit(1, "Fireball", 80, 5);
        Game.Hit(1, "Fireball", 40, 6);
        Game.Hit(1, "melee", 40);
        World.Run(1);
        Assert.Equal(30, Value(0));
        Assert.Equal(20, Value(1));
    }

    [Fact]
    public void CleanIsEachPlayersPercentageOfTheArea()
    {
        World.Start();
        Game.StartObjective(Objective.Clean);
        Game.Sludge(0, "Fireball");
        Game.Sludge(0, "ChainLightning");
        Game.Sludge(1, "Fireball");
        World.Run(1.5);
        var rows = World.Rows("Meter");
        // Two blasts give 25.0 percent and one gives 12.5, so each blast here paints an eighth of
        // the area; shares are 25/37.5 = 66.7 and 33.3.
        Assert.Contains("Ann | 25.0% | 66.7", rows);
        Assert.Contains("Bob | 12.5% | 33.3", rows);
        // A blast that no player's spell set off paints in the cleaner's own colour, not the last player's.
        Game.Sludge(0, "melee");
        Game.Sludge(1, "Fireball");
        Game.EndObjective();
        World.Run(1);
        Assert.Equal(25, Value(0));
        Assert.Equal(25, Value(1));
    }

    [Fact]
    public void PushCountsSpheresInTheZoneByLastPusherAndNobodysForNoOne()
    {
        World.Start();
        Game.StartObjective(Objective.Push);
        Game.Push(0);
        Game.Push(1);
        Game.Push(1);
        // A sphere pushed by nobody counts for no player and stays out of the total, so player 0's
        // share is 1/(1+2) = 33.3.
        Game.Push(null);
        World.Run(1);
        Assert.Equal(1, Value(0));
        Assert.Equal(2, Value(1));
        Assert.Contains("Ann | 1.0 | 33.3", World.Rows("Meter"));
    }
}
