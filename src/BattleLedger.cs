/*
 * The host's damage ledger and the snapshot it publishes. BattleLedger adds up each player's damage
 * per spell key, keeps the last minute of hits for the rolling DPS window and the boss damage of
 * the current or last fight. GameDamageTotals merges the game's own totals into a snapshot, and
 * DpsDisplay picks between the rolling and the game's native DPS figures.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrigadeDps;

internal sealed class BattleLedger
{
    /// <summary>
    /// One player's totals. Boss holds only the damage of the current or last fight.
    /// </summary>
    private sealed class Account
    {
        internal string Name, Color;
        internal double Damage, Boss;
        internal readonly Dictionary<int, double> Spells = new();
    }

    private readonly Dictionary<ulong, Account> players = new();
    /// <summary>
    /// Hits of the last 60 seconds in time order; the DPS window is never longer.
    /// </summary>
    private readonly Queue<(ulong Owner, int Spell, double Amount, double Time)> hits = new();
    /// <summary>
    /// Start of the current or last fight, null before the first; end is null while it lasts.
    /// </summary>
    private double? bossStart, bossEnd;

    internal bool BossActive => bossStart != null && bossEnd == null;

    private Account Get(ulong id)
    {
        if (!players.TryGetValue(id, out var account)) players[id] = account = new Account();
        return account;
    }

    /// <summary>
    /// Registers a player of the session with a colour "RRGGBB", so that every snapshot lists
    /// them, with zero damage if they dealt none.
    /// </summary>
    internal void Name(ulong id, string name, string color)
    {
        var account = Get(id);
        account.Name = name;
        account.Color = color;
    }

    /// <summary>
    /// A boss hit counts as boss damage only while a fight is open.
    /// </summary>
    internal void Record(ulong owner, int spell, double amount, double time, bool boss)
    {
        var account = Get(owner);
        account.Damage += amount;
        account.Spells.TryGetValue(spell, out var total);
        account.Spells[spell] = total + amount;
        if (boss && BossActive) account.Boss += amount;
        hits.Enqueue((owner, spell, amount, time));
        while (hits.Peek().Time <= time - 60) hits.Dequeue();
    }

    /// <summary>
    /// Opens a new fight; the boss damage of the previous one is dropped.
    /// </summary>
    internal void StartBoss(double time)
    {
        bossStart = time;
        bossEnd = null;
        foreach (var account in players.Values) account.Boss = 0;
    }

    internal void FinishBoss(double time)
    {
        if (BossActive) bossEnd = time;
    }

    internal void Clear()
    {
        players.Clear();
        hits.Clear();
        bossStart = bossEnd = null;
    }

    /// <summary>
    /// DPS counts the hits in (time - window, time] over window seconds; boss DPS spreads the
    /// fight's damage over its duration, up to time while it lasts.
    /// </summary>
    internal MeterSnapshot Snapshot(double time, int window)
    {
        var recent = new Dictionary<(ulong, int), double>();
        foreach (var hit in hits)
            if (hit.Time > time - window && hit.Time <= time)
            {
                recent.TryGetValue((hit.Owner, hit.Spell), out var sum);
                recent[(hit.Owner, hit.Spell)] = sum + hit.Amount;
            }
        var duration = (bossEnd ?? time) - (bossStart ?? time);
        var snapshot = new MeterSnapshot
        {
            Seconds = time, Window = window, BossActive = BossActive, BossEndedAt = bossEnd,
        };
        foreach (var (id, account) in players)
        {
            var player = new PlayerScore
            {
                Id = id, Name = account.Name, Color = account.Color, Damage = account.Damage,
                BossDamage = account.Boss, BossDps = duration > 0 ? account.Boss / duration : 0,
            };
            var windowed = 0d;
            foreach (var (spell, damage) in account.Spells)
            {
                recent.TryGetValue((id, spell), out var sum);
                windowed += sum;
                player.Spells.Add(new SpellScore { Spell = spell, Damage = damage, Dps = sum / window });
            }
            player.Dps = windowed / window;
            snapshot.Players.Add(player);
        }
        Sort(snapshot);
        return snapshot;
    }

    /// <summary>
    /// Orders the players, and each player's spells, by damage, highest first; ties keep their
    /// order.
    /// </summary>
    internal static void Sort(MeterSnapshot snapshot)
    {
        snapshot.Players = snapshot.Players.OrderByDescending(p => p.Damage).ToList();
        foreach (var player in snapshot.Players)
            player.Spells = player.Spells.OrderByDescending(s => s.Damage).ToList();
    }
}

/// <summary>
/// What the meter shows, sent from the host to clients as JSON. Protocol 2 is the only one
/// accepted.
/// </summary>
internal sealed class MeterSnapshot
{
    public int Protocol { get; set; } = 2;
    public double Seconds { get; set; }
    public int Window { get; set; }
    public bool BossActive { get; set; }
    /// <summary>
    /// End of the last finished fight; null while none has ended or one is open.
    /// </summary>
    public double? BossEndedAt { get; set; }
    public List<PlayerScore> Players { get; set; } = new();
    public QuestProgress? Quest { get; set; }
}

internal sealed class PlayerScore
{
    public ulong Id { get; set; }
    public string Name { get; set; }
    /// <summary>Hex "RRGGBB".</summary>
    public string Color { get; set; }
    public double Damage { get; set; }
    public double Dps { get; set; }
    public double BossDamage { get; set; }
    public double BossDps { get; set; }
    /// <summary>The game's own DPS: the sum over the equipped spells; null when unknown.</summary>
    public double? GameDps { get; set; }
    public List<SpellScore> Spells { get; set; } = new();
}

internal sealed class SpellScore
{
    public int Spell { get; set; }
    public double Damage { get; set; }
    public double Dps { get; set; }
    public double? GameDps { get; set; }
}

/// <summary>
/// The game's own damage totals per client, which also count damage that never passes the hit
/// hook (lethal runes).
/// </summary>
internal sealed class GameDamageTotals
{
    private readonly Dictionary<ulong, (double Total, Dictionary<int, double> Spells)> totals = new();

    /// <summary>
    /// Replaces the client's total and per-spell totals.
    /// </summary>
    internal void Update(ulong client, double total, Dictionary<int, double> spells) =>
        totals[client] = (total, spells);

    /// <summary>
    /// Raises each player's and spell's damage to the game's figure when that is higher, adding
    /// missing players and the missing spells that dealt damage, then sorts again.
    /// </summary>
    internal void Apply(MeterSnapshot snapshot)
    {
        foreach (var (client, (total, spells)) in totals)
        {
            var player = snapshot.Players.Find(p => p.Id == client);
            if (player == null) snapshot.Players.Add(player = new PlayerScore { Id = client });
            player.Damage = Math.Max(player.Damage, total);
            foreach (var (spell, damage) in spells)
            {
                var score = player.Spells.Find(s => s.Spell == spell);
                if (score == null)
                {
                    if (damage > 0) player.Spells.Add(new SpellScore { Spell = spell, Damage = damage });
                }
                else score.Damage = Math.Max(score.Damage, damage);
            }
        }
        BattleLedger.Sort(snapshot);
    }

    internal void Clear() => totals.Clear();
}

/// <summary>
/// Rolling and Interval both show the ledger's rolling DPS; Game shows the game's own figures.
/// </summary>
internal enum DpsDisplayMode
{
    Rolling,
    Game,
    Interval,
}

internal static class DpsDisplay
{
    /// <summary>
    /// The game's DPS of one equipped spell: its reported DPS when finite and positive, else total
    /// damage over time equipped, else null.
    /// </summary>
    internal static double? NativeValue(double? dps, double totalPerformedDamage, double totalTime) =>
        dps is { } value && double.IsFinite(value) && value > 0 ? value
        : totalTime > 0 ? totalPerformedDamage / totalTime : null;

    /// <summary>
    /// Null when no value is known, else the sum of the known values.
    /// </summary>
    internal static double? Sum(IEnumerable<double?> values)
    {
        double? sum = null;
        foreach (var value in values)
            if (value is { } known) sum = (sum ?? 0) + known;
        return sum;
    }

    internal static double? Select(DpsDisplayMode mode, double rolling, double? game) =>
        mode == DpsDisplayMode.Game ? game : rolling;
}
