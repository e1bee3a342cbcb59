/*
 * Hooks game events with Harmony so that, on the host, every damage hit is credited to a player
 * and a spell key in the ledger. Boss spawns and deaths open and close boss-fight windows, and
 * sacrifice damage is forwarded to QuestBridge. When the results panel opens, the host freezes the
 * clock, closes any open boss fight and builds a snapshot merged with the game's own damage totals
 * and DPS figures. It then sends that snapshot as JSON in a named Netcode message, and clients
 * check each field before replacing Current with it. A RunManager spawn resets all the shared
 * static state, and the ended flag stops native capture once results have been shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using BepInEx.Core.Logging.Interpolation;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace BrigadeDps;

[HarmonyPatch]
internal static class GameBridge
{
    private const string Channel = "belbevel.BrigadeDps/state/2";
    /// <summary>
    /// Negative spell keys for damage that carries no spell: explosions, infused tornadoes, and
    /// plain player damage, which keeps MiscSource.
    /// </summary>
    internal const int ExplosionSource = -10;
    internal const int TornadoSource = -20;
    internal const int MiscSource = -30;
    private static readonly BattleLedger ledger = new();
    private static readonly GameDamageTotals gameDamage = new();
    /// <summary>
    /// Every boss id seen this run, so each boss is counted once; livingBosses keeps only those not
    /// yet dead or despawned.
    /// </summary>
    private static readonly HashSet<ulong> observedBosses = [];
    private static readonly HashSet<ulong> livingBosses = [];
    private static ServerPlayerStatsTracker nativeDamageTracker;
    private static PlayerStats[] nativePlayerStats = Array.Empty<PlayerStats>();
    private static RunManager run;
    private static RunOverviewPanel results;
    private static CustomMessagingManager messaging;
    private static CustomMessagingManager.HandleNamedMessageDelegate receiver;
    /// <summary>
    /// Deadlines in Time.unscaledTime; nextError limits error logging to one entry every 10
    /// seconds.
    /// </summary>
    private static float nextRoster, nextSend, nextPanelLookup, nextError;
    private static double lastTime, lastBossDeath;
    /// <summary>
    /// Falls back to the last completed quest kept by ApplySnapshot when the current snapshot
    /// carries none.
    /// </summary>
    internal static QuestProgress DisplayQuest => Current.Quest ?? retainedQuest;
    private static bool ended;
    private static QuestProgress retainedQuest;
    internal static bool Received { get; private set; }
    internal static bool IsHost => NetworkManager.Singleton
        && NetworkManager.Singleton.IsServer;
    internal static bool Running => !ended && run && !run.WasCollected
        && run.IsSpawned && run.runHasStarted;
    internal static bool ResultsOpen => results && !results.WasCollected
        && results.IsOpen && results.gameObject.activeInHierarchy;
    /// <summary>
    /// True with no network manager at all, or on a host whose current snapshot lists at most one
    /// player.
    /// </summary>
    internal static bool Solo =>
        NetworkManager.Singleton == null
        || (NetworkManager.Singleton.IsServer
            && Current.Players.Count <= 1);
    internal static MeterSnapshot Current = new();

    /// <summary>
    /// Never goes backwards: with lastTime 120 and a run reporting 118 it gives 120; once the run
    /// object is gone it stays at lastTime.
    /// </summary>
    private static double Clock => run && !run.WasCollected
        ? Math.Max(lastTime, run.currentRunTimeInSeconds)
        : lastTime;

    /// <summary>
    /// Called on every redraw. Registers Receive again whenever the network manager changes, looks for the results
    /// panel once a second until one is known, and on the host refreshes the roster and the game's statistics objects
    /// once a second and, while the run runs, builds, applies and publishes a snapshot twice a second.
    /// </summary>
    internal static void Tick()
    {
        var manager = NetworkManager.Singleton;
        if (manager && manager.CustomMessagingManager != messaging)
        {
            messaging = manager.CustomMessagingManager;
            // Kept in receiver for as long as the handler is registered.
            receiver = DelegateSupport.ConvertDelegate<CustomMessagingManager.HandleNamedMessageDelegate>(
                new Action<ulong, FastBufferReader>(Receive));
            messaging?.RegisterNamedMessageHandler(Channel, receiver);
        }
        var now = Time.unscaledTime;
        if (!results && now >= nextPanelLookup)
        {
            nextPanelLookup = now + 1;
            results = UnityEngine.Object.FindObjectOfType<RunOverviewPanel>();
        }
        if (!IsHost) return;
        if (now >= nextRoster)
        {
            nextRoster = now + 1;
            nativeDamageTracker = UnityEngine.Object.FindObjectOfType<ServerPlayerStatsTracker>();
            nativePlayerStats = UnityEngine.Object.FindObjectsOfType<PlayerStats>();
            var players = UnityEngine.Object.FindObjectOfType<GameplayPlayerManager>();
            if (players)
                foreach (var identity in players.Identities)
                    if (identity) ledger.Name(identity.OwnerClientId, identity.PlayerName, ColorUtility.ToHtmlStringRGB(identity.PlayerColor));
        }
        if (Running && now >= nextSend)
        {
            lastTime = Clock;
            ApplySnapshot(CreateSnapshot());
            Publish();
        }
    }

    private static MeterSnapshot CreateSnapshot()
    {
        // Native totals are read first so that gameDamage.Apply merges fresh figures into the
        // ledger snapshot.
        CaptureGameDamage();
        var snapshot = ledger.Snapshot(lastTime, EntryPoint.Settings.Window.Value);
        snapshot.Quest = QuestBridge.Snapshot();
        gameDamage.Apply(snapshot);
        foreach (var player in snapshot.Players)
        {
            // Copies the game DPS from the previous Current first, so the last known figures
            // remain after the run ends or when a player's stats can't be found.
            var previous = Current.Players.FirstOrDefault(p => p.Id == player.Id);
            if (previous != null)
            {
                player.GameDps = previous.GameDps;
                foreach (var spell in player.Spells)
                    spell.GameDps = previous.Spells.FirstOrDefault(s => s.Spell == spell.Spell)?.GameDps;
            }
            // After results, only the carried-over values are used.
            if (ended)
                continue;
            // Finds the live PlayerStats owned by this client id, skipping collected or despawned
            // wrappers.
            var stats = nativePlayerStats.FirstOrDefault(p =>
                p != null && !p.WasCollected && p.IsSpawned
                && p.OwnerClientId == player.Id);
            if (stats == null)
                continue;
            try
            {
                var spells = new Dictionary<int, double?>();
                foreach (var kv in stats.GetEquippedSpellStats())
                {
                    var attributes = kv.Value;
                    if (attributes == null) continue;
                    // Keyed by the spell enum cast to int, the same key the ledger records under.
                    spells[(int)kv.Key] = DpsDisplay.NativeValue(
                        attributes.Dps, attributes.TotalPerformedDamage,
                        attributes.TotalTime);
                }
                player.GameDps = DpsDisplay.Sum(spells.Values);
                foreach (var spell in player.Spells)
                    spell.GameDps = spells.TryGetValue(spell.Spell, out var dps)
                        ? dps
                        : null;
            }
            catch (Exception ex)
            {
                // On failure, the player keeps whatever values were assigned before the throw.
                Error("Native spell DPS", ex);
            }
        }
        return snapshot;
    }

    private static void CaptureGameDamage()
    {
        // Needs a live, spawned tracker; nothing is captured after results have been shown.
        if (ended || !nativeDamageTracker || nativeDamageTracker.WasCollected
            || !nativeDamageTracker.IsSpawned)
            return;
        try
        {
            foreach (var player in nativeDamageTracker.playerStatsTrackers)
            {
                if (player == null) continue;
                var stats = player.GetStats();
                var spellStats = player.GetSpellStats();
                // Trackers with no Damage stat are skipped; a missing LethalRuneDamage stat leaves
                // lethal at its default of zero.
                if (stats == null || spellStats == null
                    || !stats.TryGetValue(GameplayStatType.Damage, out var damage))
                    continue;
                stats.TryGetValue(GameplayStatType.LethalRuneDamage, out var lethal);
                var spells = new Dictionary<int, double>();
                foreach (var spell in spellStats)
                {
                    // Throwing abandons the whole pass, so no player is given a partial spell map,
                    // though players before the throw are already updated.
                    if (spell.Value == null)
                        throw new InvalidOperationException(
                            "Incomplete native spell statistics");
                    spells[(int)spell.Key] = spell.Value.TotalPerformedDamage;
                }
                // The stored total is damage plus lethal rune damage, keyed by the tracker's
                // client id.
                gameDamage.Update(player.TrackerClientId, damage + lethal, spells);
            }
        }
        catch (Exception ex) { Error("Native damage totals", ex); }
    }

    private static void Publish()
    {
        // The next send deadline moves forward even when nothing is sent.
        nextSend = Time.unscaledTime + .5f;
        if (!IsHost || messaging == null) return;
        var json = JsonSerializer.Serialize(Current);
        // Two bytes per character plus room for the length header: a 1000-character JSON gets 2064
        // bytes.
        var writer = new FastBufferWriter(json.Length * 2 + 64, Allocator.Temp);
        try
        {
            writer.WriteValueSafe(json, false);
            // The fragmented delivery lets a snapshot larger than one packet arrive whole and in
            // order.
            messaging.SendNamedMessageToAll(Channel, writer,
                NetworkDelivery.ReliableFragmentedSequenced);
        }
        finally { writer.Dispose(); }
    }

    private static void Receive(ulong sender, FastBufferReader reader)
    {
        try
        {
            // Only clients accept snapshots, only from the server, and only up to 256 KiB before
            // anything is parsed.
            if (IsHost || sender != NetworkManager.ServerClientId || reader.Length > 256 * 1024)
                return;
            // The false flag must match the writer's two-byte character encoding.
            reader.ReadValueSafe(out string json, false);
            var snapshot = JsonSerializer.Deserialize<MeterSnapshot>(json);
            // Rejects unknown protocols, more than 16 players, a negative or non-finite clock, a
            // window outside 1 to 60, and a boss end outside 0 to Seconds.
            if (snapshot == null || snapshot.Protocol != 2 || snapshot.Players == null
                || snapshot.Players.Count > 16
                || !double.IsFinite(snapshot.Seconds) || snapshot.Seconds < 0
                || snapshot.Window < 1 || snapshot.Window > 60
                || (snapshot.BossEndedAt is { } serverEnd
                    && (!double.IsFinite(serverEnd) || serverEnd < 0
                        || serverEnd > snapshot.Seconds)))
                return;
            // One bad player or spell drops the whole snapshot, and Current stays as it was.
            foreach (var player in snapshot.Players)
            {
                if (player == null
                    || player.Spells == null || player.Spells.Count > 256
                    || !double.IsFinite(player.Damage)
                    || !double.IsFinite(player.Dps)
                    || !double.IsFinite(player.BossDamage)
                    || !double.IsFinite(player.BossDps)
                    || player.Damage < 0 || player.BossDamage < 0
                    || player.Spells.Any(s => s == null
                        || !double.IsFinite(s.Dps) || !double.IsFinite(s.Damage)
                        || s.Dps < 0 || s.Damage < 0)
                    || (player.GameDps is { } game
                        && (!double.IsFinite(game) || game < 0))
                    || player.Spells.Any(s => s.GameDps is { } spellGame
                        && (!double.IsFinite(spellGame) || spellGame < 0)))
                    return;
            }
            // An invalid quest is dropped on its own, and the rest of the snapshot is still used.
            if (snapshot.Quest != null && !snapshot.Quest.IsValid())
                snapshot.Quest = null;
            ApplySnapshot(snapshot);
            // Marks that at least one snapshot has been accepted since the last run reset.
            Received = true;
        }
        catch (Exception ex) { Error("Network snapshot", ex); }
    }

    /// <summary>
    /// A completed quest is kept with a local deadline, which also receives the previously kept
    /// quest. A quest still in progress clears the kept quest, and a missing quest leaves it
    /// untouched.
    /// </summary>
    private static void ApplySnapshot(MeterSnapshot snapshot)
    {
        var quest = snapshot.Quest;
        if (quest != null && quest.Completed)
        {
            quest.SetLocalDeadline(Time.unscaledTimeAsDouble, retainedQuest);
            retainedQuest = quest;
        }
        else if (quest != null) retainedQuest = null;
        Current = snapshot;
    }

    /// <summary>
    /// Clears all per-run state; the send and roster deadlines are set to zero, so they are already
    /// past.
    /// </summary>
    private static void NewRun(RunManager instance)
    {
        run = instance;
        ended = false;
        lastTime = lastBossDeath = 0;
        QuestBridge.Reset();
        retainedQuest = null;
        ledger.Clear();
        observedBosses.Clear();
        livingBosses.Clear();
        gameDamage.Clear();
        nativeDamageTracker = null;
        nativePlayerStats = Array.Empty<PlayerStats>();
        Current = new();
        Received = false;
        nextSend = nextRoster = 0;
    }

    [HarmonyPatch(typeof(RunManager), nameof(RunManager.OnNetworkSpawn))]
    [HarmonyPostfix]
    private static void Spawned(RunManager __instance) => NewRun(__instance);

    [HarmonyPatch(typeof(RunOverviewPanel), nameof(RunOverviewPanel.Open))]
    [HarmonyPostfix]
    private static void ResultsShown(RunOverviewPanel __instance)
    {
        // Stored for ResultsOpen.
        results = __instance;
        QuestBridge.FinishActive();
        // Whatever happens, the finally block sets ended, so native capture stops after results
        // even if the snapshot fails.
        try
        {
            if (IsHost && !ended)
            {
                // Freezes the time that the ledger snapshot and the boss end are measured against.
                lastTime = Clock;
                if (ledger.BossActive)
                    ledger.FinishBoss(livingBosses.Count == 0
                        ? lastBossDeath : lastTime);
                ApplySnapshot(CreateSnapshot());
                Publish();
            }
        }
        catch (Exception ex) { Error("Results snapshot", ex); }
        finally { ended = true; }
    }

    private static void ObserveBoss(EnemyHealthContainer enemy)
    {
        // Host only; a boss is counted from its first sighting, because any of three hooks may see
        // it first and observedBosses removes duplicates.
        if (!IsHost || !enemy.IsBoss || !enemy.IsSpawned)
            return;
        var id = enemy.NetworkObjectId;
        if (!observedBosses.Add(id))
            return;
        // A fight starts only when no tracked boss is alive, so bosses that overlap share one
        // fight.
        if (livingBosses.Count == 0)
            ledger.StartBoss(Clock);
        livingBosses.Add(id);
    }

    [HarmonyPatch(typeof(HealthContainer), nameof(HealthContainer.OnNetworkSpawn))]
    [HarmonyPostfix]
    private static void HealthSpawned(HealthContainer __instance)
    {
        try
        {
            // Non-enemy containers give null and are ignored.
            var enemy = __instance.TryCast<EnemyHealthContainer>();
            if (enemy != null)
                ObserveBoss(enemy);
        }
        catch (Exception ex) { Error("Boss spawn", ex); }
    }

    [HarmonyPatch(typeof(EnemyHealthContainer), nameof(EnemyHealthContainer.Initialize))]
    [HarmonyPostfix]
    private static void EnemyInitialized(EnemyHealthContainer __instance)
    {
        try { ObserveBoss(__instance); }
        catch (Exception ex) { Error("Boss initialization", ex); }
    }

    [HarmonyPatch(typeof(EnemyHealthContainer), nameof(EnemyHealthContainer.HealthDepleted))]
    [HarmonyPostfix]
    private static void BossDied(EnemyHealthContainer __instance) => RetireBoss(__instance);

    [HarmonyPatch(typeof(HealthContainer), nameof(HealthContainer.OnNetworkDespawn))]
    [HarmonyPrefix]
    private static void HealthDespawned(HealthContainer __instance) => RetireBoss(__instance);

    private static void RetireBoss(HealthContainer target)
    {
        try
        {
            // Only the removal that empties livingBosses records the time and closes the fight; a
            // despawn after a death finds the id already gone and changes nothing.
            if (IsHost && livingBosses.Remove(target.NetworkObjectId)
                && livingBosses.Count == 0)
                ledger.FinishBoss(lastBossDeath = Clock);
        }
        catch (Exception ex) { Error("Boss end", ex); }
    }

    [HarmonyPatch(typeof(EnemyHealthContainer), nameof(EnemyHealthContainer.RecordDamageDealtToEnemy))]
    [HarmonyPostfix]
    private static void DamageRecorded(EnemyHealthContainer __instance,
        float amount, DamageInfo damageSource)
    {
        try
        {
            // Ignores clients, a disabled meter, zero, negative or non-finite amounts, and damage
            // with no recognised player owner.
            if (!IsHost || !EntryPoint.Settings.Enabled.Value
                || !float.IsFinite(amount) || amount <= 0
                || !TryGetDamageOwner(damageSource, out var owner, out var spell))
                return;
            var boss = __instance.IsBoss;
            // A hit on a boss not yet observed opens its fight before the hit is recorded, so that
            // first hit counts toward the fight.
            if (boss) ObserveBoss(__instance);
            ledger.Record(owner, spell, amount, Clock, boss);
            QuestBridge.RecordSacrificeDamage(__instance, owner, amount);
        }
        catch (Exception ex) { Error("Damage event", ex); }
    }

    /// <summary>
    /// Tries each damage type in turn and returns on the first match; owner is 0 and spell is
    /// MiscSource whenever it returns false.
    /// </summary>
    internal static bool TryGetDamageOwner(DamageInfo damageSource, out ulong owner,
        out int spell)
    {
        owner = 0;
        spell = MiscSource;
        if (damageSource == null)
            return false;
        var spellSource = damageSource.TryCast<PlayerSpellDamageInfo>();
        if (spellSource is not null)
        {
            owner = spellSource.OwnerClientId;
            spell = (int)spellSource.Spell;
            return true;
        }
        var player = damageSource.TryCast<PlayerDamageInfo>();
        if (player is not null)
        {
            owner = player.OwnerClientId;
            return true;
        }
        var explosion = damageSource.TryCast<PlayerExplosionDamageInfo>();
        if (explosion is not null)
        {
            owner = explosion.OwnerClientId;
            spell = ExplosionSource;
            return true;
        }
        var tornado = damageSource.TryCast<InfusedTornadoDamageInfo>();
        if (tornado is null)
            return false;
        owner = tornado.InfusedByPlayerId;
        spell = TornadoSource;
        return true;
    }

    internal static void Error(string operation, Exception ex)
    {
        // All operations share one throttle, so errors within 10 seconds of the last logged one
        // are dropped.
        if (Time.unscaledTime < nextError) return;
        nextError = Time.unscaledTime + 10;
        EntryPoint.Instance.Log.LogError($"{operation}: {ex}");
    }
}
