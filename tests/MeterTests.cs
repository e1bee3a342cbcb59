/*
 * Jobs 2 to 4, the host's damage meter, boss statistics and the results screen, and the rules of the ledger,
 * the game-totals merge, the DPS figures, the boss section's lifetime and the meter's visibility.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using StandIn;
using Xunit;

namespace BrigadeDps.Tests;

public class MeterTests
{
    [Fact]
    public void HostCreditsHitsShowsTheBossFightAndTheFinalTotals()
    {
        World.Start();
        // A five-second hold lets the boss result show after Run(4) and be gone after two more
        // seconds.
        EntryPoint.Settings.ResultsHoldSeconds.Value = 5;
        // The hit with source "none" and the zero hit add nothing: player 0 totals 100+20+300 =
        // 420 and player 1 totals 50+30+100 = 180.
        Game.Hit(0, "Fireball", 100);
        Game.Hit(0, "explosion", 20);
        Game.Hit(1, "melee", 50);
        Game.Hit(1, "tornado", 30);
        Game.Hit(1, "none", 500);
        Game.Hit(0, "Fireball", 0);
        Game.Spawn(7, 300, true);
        Game.Spawn(8, 1000, true);
        Game.Hit(0, "Fireball", 300, 7);
        Game.Hit(1, "ChainLightning", 100, 8);
        World.Run(2);
        var rows = World.Rows("Meter");
        // Rows 0 to 2 are the boss section and row 3 heads the team section; player 0's 300 of the
        // 400 boss damage is 75.0 percent.
        Assert.Equal(("БОСС · БОЙ | УВС | УРОН | %", "КОМАНДА | УВС | УРОН | %"), (rows[0], rows[3]));
        Assert.EndsWith("| 300.0 | 75.0", rows[1]);
        // Team shares are 420/600 = 70.0 and 180/600 = 30.0, and DPS is the total over ten
        // seconds; each spell row's share is of its own player, so 400/420 = 95.2 and 100/180 =
        // 55.6.
        Assert.Equal(new[]
        {
            "Ann | 42.0 | 420.0 | 70.0", "[icon] | Огненный шар | 40.0 | 400.0 | 95.2",
            "Bob | 18.0 | 180.0 | 30.0", "[icon] | Цепная молния | 10.0 | 100.0 | 55.6",
        }, rows[4..]);

        // Boss 7 already took its full 300 health; removing boss 8 ends the fight after two
        // seconds, so the result averages 300/2 = 150.0 and 100/2 = 50.0.
        Game.Despawn(8);
        World.Run(4);
        Assert.Equal(new[] { "БОСС · ИТОГ | УВС | УРОН | %", "Ann | 150.0 | 300.0 | 75.0", "Bob | 50.0 | 100.0 | 25.0" }, World.Rows("Meter")[..3]);
        World.Run(2);
        Assert.Equal("КОМАНДА | УВС | УРОН | %", World.Rows("Meter")[0]);

        // The rune damage reaches player 1 only through the game's totals, so the results screen
        // shows 180+80 = 260, and shares 420/680 = 61.8 and 260/680 = 38.2.
        Game.Rune(1, 80);
        EntryPoint.Settings.DpsMode.Value = DpsDisplayMode.Game;
        Game.Results();
        World.Run(1);
        string GameDps(int player) => GameBridge.Current.Players[player].GameDps.Value.ToString("0.0", CultureInfo.InvariantCulture);
        // Dropping rows that start with '[' or end with '%' leaves only the player rows.
        Assert.Equal(new[] { $"Ann | {GameDps(0)} | 420.0 | 61.8", $"Bob | {GameDps(1)} | 260.0 | 38.2" },
            World.Rows("Meter").Where(row => !row.StartsWith('[') && !row.EndsWith('%')));

        EntryPoint.Settings.Results.Value = false;
        World.Run(1);
        Assert.Empty(World.Rows("Meter"));
    }

    [Fact]
    public void RollingDpsCountsOnlyTheWindowWhileTotalsKeepEveryHit()
    {
        // Record takes player, spell, damage, time and whether the target is a boss; Snapshot
        // takes the current time and the window.
        var ledger = new BattleLedger();
        ledger.Record(0, 1, 100, 1, false);
        ledger.Record(0, 1, 50, 8, false);
        ledger.Record(0, GameBridge.MiscSource, 30, 9, false);
        var player = ledger.Snapshot(10, 5).Players.Single();
        // All 180 count as damage, but only the hits at 8 and 9 fall in the window after time 5:
        // (50+30)/5 = 16, and per spell 50/5 = 10 and 30/5 = 6.
        Assert.Equal((180d, 16d), (player.Damage, player.Dps));
        Assert.Equal(new[] { (1, 150d, 10d), (GameBridge.MiscSource, 30d, 6d) }, player.Spells.Select(s => (s.Spell, s.Damage, s.Dps)));
    }

    [Fact]
    public void BossDamageCountsOnlyInsideAFightAndAveragesOverIt()
    {
        var ledger = new BattleLedger();
        // Boss damage before StartBoss and non-boss damage during the fight are left out, so the
        // live figure is 200/(20-10) = 20.
        ledger.Record(0, 1, 100, 1, true);
        ledger.StartBoss(10);
        ledger.Record(0, 1, 200, 12, true);
        ledger.Record(0, 1, 50, 12, false);
        var live = ledger.Snapshot(20, 10);
        Assert.Equal((true, (double?)null, 200d, 20d), (live.BossActive, live.BossEndedAt, live.Players[0].BossDamage, live.Players[0].BossDps));
        // After FinishBoss the hit at 31 is ignored and the average freezes over the fight,
        // 200/(30-10) = 10; a new StartBoss clears it.
        ledger.FinishBoss(30);
        ledger.Record(0, 1, 70, 31, true);
        var done = ledger.Snapshot(40, 10);
        Assert.Equal((false, (double?)30, 200d, 10d), (done.BossActive, done.BossEndedAt, done.Players[0].BossDamage, done.Players[0].BossDps));
        ledger.StartBoss(50);
        Assert.Equal(0, ledger.Snapshot(50, 10).Players[0].BossDamage);
    }

    [Fact]
    public void GameTotalsRaiseLowerFiguresAndAddWhatTheLedgerMissed()
    {
        var ledger = new BattleLedger();
        ledger.Record(0, 1, 100, 1, false);
        var totals = new GameDamageTotals();
        // Game totals of 90 and 80 are below the ledger's 100, so the ledger's figures stay; the
        // zero spell is not added, and player 1, never recorded, arrives with 40 and one spell.
        totals.Update(0, 90, new Dictionary<int, double> { [1] = 80, [2] = 0 });
        totals.Update(1, 40, new Dictionary<int, double> { [3] = 40 });
        var snapshot = ledger.Snapshot(2, 10);
        totals.Apply(snapshot);
        Assert.Equal(new[] { (0UL, 100d, 1), (1UL, 40d, 1) }, snapshot.Players.Select(p => (p.Id, p.Damage, p.Spells.Count)));
        Assert.Equal(100d, snapshot.Players[0].Spells[0].Damage);
    }

    [Fact]
    public void DpsFiguresPickTheGameOrTheRollingValue()
    {
        // A game figure of 0 falls back to damage over seconds, 100/4 = 25; with no figure and no
        // seconds the result is null, and Select returns the game value in Game mode and the
        // rolling one in Interval mode.
        Assert.Equal(12, DpsDisplay.NativeValue(12, 100, 4));
        Assert.Equal(25, DpsDisplay.NativeValue(0, 100, 4));
        Assert.Null(DpsDisplay.NativeValue(null, 100, 0));
        Assert.Null(DpsDisplay.Sum(new double?[] { null }));
        Assert.Equal(5, DpsDisplay.Sum(new double?[] { 2, null, 3 }));
        Assert.Null(DpsDisplay.Select(DpsDisplayMode.Game, 7, null));
        Assert.Equal(7, DpsDisplay.Select(DpsDisplayMode.Interval, 7, 9));
    }

    [Fact]
    public void BossSectionShowsDuringTheFightAndForTheHoldAfter()
    {
        var lifetime = new BossDisplayLifetime();
        // Show takes the current time and the hold; while the fight is active it shows whatever
        // the hold.
        lifetime.Observe(new MeterSnapshot { BossActive = true }, 0);
        Assert.True(lifetime.Show(100, 0));
        // The hold runs from the first time the ended fight is observed, 10, not from BossEndedAt
        // or the later observation: shown at 14, gone at 10+5 = 15.
        lifetime.Observe(new MeterSnapshot { BossEndedAt = 5 }, 10);
        lifetime.Observe(new MeterSnapshot { BossEndedAt = 5 }, 12);
        Assert.Equal((true, false, false), (lifetime.Show(14, 5), lifetime.Show(15, 5), lifetime.Show(10, 0)));
        // A snapshot with no active or ended fight clears the section at once.
        lifetime.Observe(new MeterSnapshot(), 13);
        Assert.False(lifetime.Show(13, 30));
    }

    [Fact]
    public void MeterShowsWhileRunningOrOnResultsWhenAsked()
    {
        // With the first flag off the meter never shows; with the second on it shows, otherwise
        // the third and fourth must both be on.
        Assert.False(VisibilityPolicy.Show(false, true, true, true));
        Assert.True(VisibilityPolicy.Show(true, true, false, false));
        Assert.True(VisibilityPolicy.Show(true, false, true, true));
        Assert.False(VisibilityPolicy.Show(true, false, true, false));
    }
}
