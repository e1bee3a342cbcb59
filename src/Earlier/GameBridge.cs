/*
 * Measures player damage on the host through Harmony hooks on the game's damage, boss spawn and
 * death, run start and results screen, and turns it into a MeterSnapshot that clients receive as
 * JSON over a named network message. Damage events go into the ledger, tagged with the run clock
 * and whether the target was a boss. Boss ids are tracked so the ledger's boss window opens with
 * the first living boss and closes at the last boss's death. NewRun resets all static state when a
 * RunManager spawns, and ResultsShown freezes a final snapshot and sets ended, which stops further
 * reads of native game objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Core.Logging.Interpolation;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace BrigadeDps.Earlier;

[HarmonyPatch]
static class GameBridge {
    /// <summary>
    /// Named-message channel that Publish sends snapshots on.
    /// </summary>
    const string Channel = "belbevel.BrigadeDps/state/2";
    /// <summary>
    /// Negative source ids mark damage not tied to a spell; spell damage uses the spell enum value
    /// cast to int instead.
    /// </summary>
    internal const int ExplosionSource = -10;
    internal const int TornadoSource = -20;
    internal const int MiscSource = -30;
    static readonly BattleLedger ledger = new();
    static readonly GameDamageTotals gameDamage = new();
    /// <summary>
    /// Every boss network id seen this run, so each boss starts the boss window at most once.
    /// </summary>
    static readonly HashSet<ulong> observedBosses = new();
    /// <summary>
    /// Bosses seen but not yet retired; the boss window opens when this goes from empty to one
    /// entry.
    /// </summary>
    static readonly HashSet<ulong> livingBosses = new();
    static ServerPlayerStatsTracker nativeDamageTracker;
    static RunManager run;
    static RunOverviewPanel results;
    static CustomMessagingManager messaging;
    static CustomMessagingManager.HandleNamedMessageDelegate receiver;
    static float nextRoster, nextSend, nextPanelLookup, nextError;
    static double lastTime, lastBossDeath;
    static bool ended;
    static PlayerStats[] nativePlayerStats = Array.Empty<PlayerStats>();
    internal static MeterSnapshot Current = new();
    internal static bool Received { get; private set; }
    internal static bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
    internal static bool Running => !ended && run != null && !run.WasCollected && run.IsSpawned && run.runHasStarted;
    internal static bool ResultsOpen => results != null && !results.WasCollected && results.IsOpen && results.gameObject.activeInHierarchy;
    internal static bool Solo {
        get {
            var manager = NetworkManager.Singleton;
            // A client never counts as solo here; a host does only while the current snapshot
            // lists at most one player.
            return manager == null || manager.IsServer && Current.Players.Count <= 1;
        }
    }
    /// <summary>
    /// Never runs backwards: with lastTime at 120 and a run timer reading 0, this gives 120, and
    /// after the run object is collected it stays at lastTime.
    /// </summary>
    static double Clock => run != null && !run.WasCollected ? Math.Max(lastTime, run.currentRunTimeInSeconds) : lastTime;

    static MeterSnapshot CreateSnapshot() {
        CaptureGameDamage();
        // Built at lastTime, not Clock, so callers must update lastTime first, as ResultsShown
        // does.
        var snapshot = ledger.Snapshot(lastTime, EntryPoint.Settings.Window.Value);
        gameDamage.Apply(snapshot);
        foreach (var player in snapshot.Players) {
            var native = Current.Players.FirstOrDefault(p => p.Id == player.Id);
            if (native != null) {
                // Game DPS is first carried over from the previous snapshot, so it survives once
                // native objects are no longer read.
                player.GameDps = native.GameDps;
                foreach (var spell in player.Spells)
                    spell.GameDps = native.Spells.FirstOrDefault(s => s.Spell == spell.Spell)?.GameDps;
            }
            // After the results screen has opened, live native stats are not read and the carried
            // values stay.
            if (ended) continue;
            var stats = nativePlayerStats.FirstOrDefault(p => p != null && !p.WasCollected && p.IsSpawned && p.OwnerClientId == player.Id);
            if (stats == null) continue;
            try {
                var equipped = stats.GetEquippedSpellStats();
                var values = new Dictionary<int, double?>();
                var gameplaySpells = equipped.GetEnumerator();
                while (gameplaySpells.MoveNext()) {
                    var pair = gameplaySpells.Current;
                    var value = pair.Value;
                    // Null entries are skipped; the remaining values are keyed by the spell's int
                    // value, which matches how ledger spell sources are numbered.
                    if (value != null) values[(int)pair.Key] = DpsDisplay.NativeValue(value.Dps, value.TotalPerformedDamage, value.TotalTime);
                }
                player.GameDps = DpsDisplay.Sum(values.Values);
                // A spell with no native entry gets null here, replacing any value carried over
                // above.
                foreach (var spell in player.Spells) spell.GameDps = values.TryGetValue(spell.Spell, out var value) ? value : null;
            } catch (Exception ex) { Error("Native spell DPS", ex); }
        }
        return snapshot;
    }

    static void CaptureGameDamage() {
        if (ended || nativeDamageTracker == null || nativeDamageTracker.WasCollected || !nativeDamageTracker.IsSpawned) return;
        try {
            var trackers = nativeDamageTracker.playerStatsTrackers.GetEnumerator();
            while (trackers.MoveNext()) {
                var tracker = trackers.Current;
                if (tracker is null) continue;
                var totals = tracker.GetStats();
                var spells = tracker.GetSpellStats();
                // A tracker without a damage total is skipped; a missing area-damage total leaves
                // areaDamage at its default of zero.
                if (totals is null || spells is null || !totals.TryGetValue(GameplayStatType.PlayerDamageDealt, out var damage)) continue;
                totals.TryGetValue(GameplayStatType.AOECountedAsPlayerDamage, out var areaDamage);
                var spellDamage = new Dictionary<int, double>();
                var values = spells.GetEnumerator();
                while (values.MoveNext()) {
                    var pair = values.Current;
                    // Throwing abandons the rest of this capture, so no partial spell map is
                    // stored; trackers already handled keep their update.
                    if (pair.Value == null) throw new InvalidOperationException("Incomplete native spell statistics");
                    spellDamage[(int)pair.Key] = pair.Value.TotalPerformedDamage;
                }
                gameDamage.Update(tracker.TrackerClientId, damage + areaDamage, spellDamage);
            }
        } catch (Exception ex) { Error("Native damage totals", ex); }
    }

    static void Publish() {
        // The next send time moves 0.5 seconds ahead even when nothing is sent.
        nextSend = Time.unscaledTime + 0.5f;
        if (!IsHost || messaging == null) return;
        var json = System.Text.Json.JsonSerializer.Serialize(Current);
        // Sized for two bytes per character plus 64 bytes of slack, since the string is written
        // without the one-byte-character option; a 1000-character JSON gets 2064 bytes.
        var buffer = new FastBufferWriter(json.Length * 2 + 64, Allocator.Temp);
        // Fragmented delivery lets snapshots larger than one packet arrive whole and in order.
        try { buffer.WriteValueSafe(json, false); messaging.SendNamedMessageToAll(Channel, buffer, NetworkDelivery.ReliableFragmentedSequenced); }
        finally { buffer.Dispose(); }
    }

    static void Receive(ulong sender, FastBufferReader reader) {
        try {
            // Only clients accept, only from the server, and only payloads up to 256 KiB.
            if (IsHost || sender != NetworkManager.ServerClientId || reader.Length > 262144) return;
            // The false flag must match the one Publish writes with, or the string is misread.
            reader.ReadValueSafe(out string json, false);
            var value = System.Text.Json.JsonSerializer.Deserialize<MeterSnapshot>(json);
            // Any failed bound rejects the whole snapshot, and Current keeps its previous value.
            if (value == null || value.Protocol != 2 || value.Players == null || value.Players.Count > 16 || !double.IsFinite(value.Seconds) || value.Seconds < 0 || value.Window < 1 || value.Window > 60 || value.BossEndedAt is { } ended && (!double.IsFinite(ended) || ended < 0 || ended > value.Seconds)) return;
            foreach (var player in value.Players) {
                // Every player and spell value must be finite and non-negative, with at most 256
                // spells per player.
                if (player == null || player.Spells == null || player.Spells.Count > 256 || !double.IsFinite(player.Damage) || !double.IsFinite(player.Dps) || !double.IsFinite(player.BossDamage) || !double.IsFinite(player.BossDps) || player.Damage < 0 || player.BossDamage < 0 || player.Spells.Any(static s => s == null || !double.IsFinite(s.Dps) || !double.IsFinite(s.Damage) || s.Dps < 0 || s.Damage < 0) || player.GameDps is { } d && (!double.IsFinite(d) || d < 0) || player.Spells.Any(static s => s.GameDps is { } dps && (!double.IsFinite(dps) || dps < 0))) return;
            }
            Current = value; Received = true;
        }
        catch (Exception ex) { Error("Network snapshot", ex); }
    }

    static void NewRun(RunManager instance) {
        // Clearing ended here reopens recording for the new run after a previous results screen.
        run = instance; ended = false; lastTime = lastBossDeath = 0;
        ledger.Clear(); observedBosses.Clear(); livingBosses.Clear();
        gameDamage.Clear(); nativeDamageTracker = null;
        nativePlayerStats = Array.Empty<PlayerStats>(); Current = new(); Received = false;
        nextSend = nextRoster = 0;
    }
    [HarmonyPatch(typeof(RunManager), nameof(RunManager.OnNetworkSpawn)), HarmonyPostfix]
    static void Spawned(RunManager __instance) => NewRun(__instance);
    [HarmonyPatch(typeof(RunOverviewPanel), nameof(RunOverviewPanel.Open)), HarmonyPostfix]
    static void ResultsShown(RunOverviewPanel __instance) {
        // The panel is stored on clients too, so ResultsOpen works everywhere; ended is set in the
        // finally block even if the snapshot fails.
        results = __instance;
        try {
            if (IsHost && !ended) {
                lastTime = Clock;
                // With all bosses dead, the window closes at the last death: a boss killed at 300
                // seconds with results at 310 ends at 300.
                if (ledger.BossActive) ledger.FinishBoss(livingBosses.Count == 0 ? lastBossDeath : lastTime);
                Current = CreateSnapshot();
                Publish();
            }
        }
        catch (Exception ex) { Error("Results snapshot", ex); }
        finally { ended = true; }
    }

    /// <summary>
    /// Both the spawn and initialization hooks call this; the set add makes repeats do nothing.
    /// </summary>
    static void ObserveBoss(EnemyHealthContainer enemy) {
        if (!IsHost || !enemy.IsBoss || !enemy.IsSpawned) return;
        var id = enemy.NetworkObjectId;
        if (!observedBosses.Add(id)) return;
        if (livingBosses.Count == 0) ledger.StartBoss(Clock);
        livingBosses.Add(id);
    }

    [HarmonyPatch(typeof(HealthContainer), nameof(HealthContainer.OnNetworkSpawn)), HarmonyPostfix]
    static void HealthSpawned(HealthContainer __instance) {
        try {
            // Health containers that are not enemies cast to null and are ignored.
            var enemy = __instance.TryCast<EnemyHealthContainer>();
            if (enemy != null) ObserveBoss(enemy);
        } catch (Exception ex) { Error("Boss spawn", ex); }
    }
    [HarmonyPatch(typeof(EnemyHealthContainer), nameof(EnemyHealthContainer.Initialize)), HarmonyPostfix]
    static void EnemyInitialized(EnemyHealthContainer __instance) {
        try { ObserveBoss(__instance); }
        catch (Exception ex) { Error("Boss initialization", ex); }
    }
    [HarmonyPatch(typeof(EnemyHealthContainer), nameof(EnemyHealthContainer.HealthDepleted)), HarmonyPostfix]
    static void BossDied(EnemyHealthContainer __instance) => RetireBoss(__instance);
    [HarmonyPatch(typeof(HealthContainer), nameof(HealthContainer.OnNetworkDespawn)), HarmonyPrefix]
    static void HealthDespawned(HealthContainer __instance) => RetireBoss(__instance);
    static void RetireBoss(HealthContainer target) {
        // Removing an unknown or already retired id does nothing, so a death followed by a despawn
        // records the time once.
        try { if (IsHost && livingBosses.Remove(target.NetworkObjectId) && livingBosses.Count == 0) lastBossDeath = Clock; }
        catch (Exception ex) { Error("Boss end", ex); }
    }

    [HarmonyPatch(typeof(EnemyHealthContainer), nameof(EnemyHealthContainer.RecordDamageDealtToEnemy)), HarmonyPostfix]
    static void DamageRecorded(EnemyHealthContainer __instance, float amount, DamageInfo damageSource) {
        try {
            if (!IsHost || !EntryPoint.Settings.Enabled.Value || !float.IsFinite(amount) || amount <= 0 || damageSource == null) return;
            ulong owner; int source;
            // Spell damage is tested first; tornado damage is credited to the player who infused
            // it, and any other damage type is not recorded.
            if (damageSource.TryCast<PlayerSpellDamageInfo>() is { } spell) { owner = spell.OwnerClientId; source = (int)spell.Spell; }
            else if (damageSource.TryCast<PlayerDamageInfo>() is { } melee) { owner = melee.OwnerClientId; source = MiscSource; }
            else if (damageSource.TryCast<PlayerExplosionDamageInfo>() is { } explosion) { owner = explosion.OwnerClientId; source = ExplosionSource; }
            else if (damageSource.TryCast<InfusedTornadoDamageInfo>() is { } tornado) { owner = tornado.InfusedByPlayerId; source = TornadoSource; }
            else return;
            // Damage to a boss that has not yet been seen opens the boss window before this hit is
            // recorded.
            var boss = __instance.IsBoss; if (boss) ObserveBoss(__instance);
            ledger.Record(owner, source, amount, Clock, boss);
        } catch (Exception ex) { Error("Damage event", ex); }
    }

    internal static void Error(string operation, Exception ex) {
        // At most one error is logged every ten seconds; errors in between are dropped.
        if (Time.unscaledTime < nextError) return;
        nextError = Time.unscaledTime + 10;
        EntryPoint.Instance.Log.LogError($"{operation}: {ex}");
    }
}
