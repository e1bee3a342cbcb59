/*
 * Per-player contributions to the live or last objective, sent to clients with the snapshot.
 * QuestKind names the objective kinds that QuestBridge samples from game state.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace BrigadeDps;

internal static class QuestKind
{
    public const Objective Push = Objective.Push, Clean = Objective.Clean;
}

/// <summary>
/// A value type: change a copy, then write it back.
/// </summary>
internal struct QuestPlayerScore
{
    public double Value { get; set; }
    /// <summary>Failed attempts, such as a wrong order.</summary>
    public int Errors { get; set; }
}

internal sealed class QuestProgress
{
    public Objective Kind { get; set; }
    public Dictionary<ulong, QuestPlayerScore> Players { get; set; } = new();
    public bool Completed { get; set; }
    /// <summary>Host's unscaled time when the quest ended.</summary>
    public double EndedAt { get; set; }
    public double RemainingSeconds { get; set; }

    /// <summary>
    /// This machine's unscaled time when it first saw the quest completed; clocks differ between
    /// host and clients, so the results hold is measured from this. NaN until set; not sent.
    /// </summary>
    [JsonIgnore]
    public double LocalEndedAt { get; private set; } = double.NaN;

    /// <summary>
    /// Keeps the first time this quest was seen completed: previous's when previous is the same
    /// quest (same Kind and EndedAt), else the time already set, else now.
    /// </summary>
    public void SetLocalDeadline(double now, QuestProgress? previous) =>
        LocalEndedAt = previous != null && previous.Kind == Kind && previous.EndedAt == EndedAt
            ? previous.LocalEndedAt
            : double.IsNaN(LocalEndedAt) ? now : LocalEndedAt;

    /// <summary>
    /// A supported kind, at most 16 players, finite non-negative values and times.
    /// </summary>
    public bool IsValid() =>
        Supports(Kind) && Players != null && Players.Count <= 16
        && Players.Values.All(p => double.IsFinite(p.Value) && p.Value >= 0 && p.Errors >= 0)
        && double.IsFinite(EndedAt) && EndedAt >= 0
        && double.IsFinite(RemainingSeconds) && RemainingSeconds >= 0;

    public static bool Supports(Objective kind) => kind is Objective.Capture or Objective.Hunt
        or Objective.Statues or Objective.Stock or Objective.Herding or Objective.Orders
        or Objective.Push or Objective.Clean or Objective.Sacrifice;
}
