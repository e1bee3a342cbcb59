/*
 * Job 1, load: EntryPoint.Load as the loader calls it, and the legacy hold-time migration of Options.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using StandIn;
using UnityEngine;
using Xunit;

namespace BrigadeDps.Tests;

/// <summary>
/// Runs the plug-in's load path as the loader would, and checks the one-time move of the old hold
/// setting into ResultsHoldSeconds.
/// </summary>
public class LoadTests
{
    [Fact]
    public void LoadBindsOptionsAppliesBothPatchSetsAddsTheViewAndLogs()
    {
        World.Start();
        Assert.Contains("[Info   :Brigade DPS] Brigade DPS 1.1.4 loaded", World.Log.ToString());
        var file = File.ReadAllText("BepInEx/config/belbevel.BrigadeDps.cfg");
        foreach (var key in new[] { "Enabled", "DpsSeconds", "ResultsHoldSeconds", "DpsMode", "MaxHeight", "EdgeMarginY", "Meter", "Settings" })
            Assert.Contains(key + " = ", file);
        Assert.DoesNotContain("BossHoldSeconds", file);
        // The two patch sets carry separate Harmony owners, the base id and the id with ".Quests",
        // so each is checked on its own.
        Assert.Contains(Harmony.GetPatchInfo(typeof(EnemyHealthContainer).GetMethod("RecordDamageDealtToEnemy")).Postfixes, p => p.owner == EntryPoint.Id);
        Assert.Contains(Harmony.GetPatchInfo(typeof(ObjectiveDirector).GetMethod("NotifyObjectiveStarted")).Postfixes, p => p.owner == EntryPoint.Id + ".Quests");
        Assert.Single(Object.FindObjectsOfType<MeterView>());
        // One hit of 100 reads as 10.0 DPS over the ten-second window and 100.0 percent as the
        // only damage.
        Game.Hit(0, "Fireball", 100);
        World.Run(1);
        Assert.Contains("Ann | 10.0 | 100.0 | 100.0", World.Rows("Meter"));
    }

    [Fact]
    public void LegacyBossHoldSecondsIsMigratedOnceAndRemoved()
    {
        // Each case is the legacy value, the current value or null, and the expected result: 10
        // rises to 30, 5000 falls to 3600, 45 stays, and an existing 7 wins even below 30.
        foreach (var (legacy, current, expected) in new[] { ("10", null, 30), ("45", null, 45), ("5000", null, 3600), ("10", "7", 7) })
        {
            var path = Path.GetFullPath($"legacy-{legacy}-{current}.cfg");
            File.WriteAllText(path, $"[Display]\nBossHoldSeconds = {legacy}\n" + (current == null ? "" : $"ResultsHoldSeconds = {current}\n"));
            // Saving on creation is off, so the rewritten file can only come from Options.
            var options = new Options(new ConfigFile(path, false));
            Assert.Equal(expected, options.ResultsHoldSeconds.Value);
            var saved = File.ReadAllText(path);
            Assert.DoesNotContain("BossHoldSeconds", saved);
            Assert.Contains($"ResultsHoldSeconds = {expected}", saved);
        }
    }
}
