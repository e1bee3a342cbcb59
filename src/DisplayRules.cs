/*
 * When the meter and its boss section are shown: BossDisplayLifetime keeps the boss section up
 * during a fight and for a hold time after it, and VisibilityPolicy decides whether the meter shows
 * at all.
 */
namespace BrigadeDps;

internal sealed class BossDisplayLifetime
{
    private bool fight;
    /// <summary>
    /// The last fight end seen, and the local time its hold started; holdFrom is null when
    /// nothing is held.
    /// </summary>
    private double? endedAt, holdFrom;

    /// <summary>
    /// A fight that is seen ending, or a new end time, starts the hold at now; a snapshot with no
    /// fight at all clears it.
    /// </summary>
    internal void Observe(MeterSnapshot snapshot, double now)
    {
        if (snapshot.BossActive)
        {
            fight = true;
            holdFrom = null;
        }
        else if (snapshot.BossEndedAt is { } end)
        {
            if (fight || end != endedAt) holdFrom = now;
            fight = false;
            endedAt = end;
        }
        else
        {
            fight = false;
            endedAt = holdFrom = null;
        }
    }

    /// <summary>
    /// True during a fight and for holdSeconds after it; 0 hides at once.
    /// </summary>
    internal bool Show(double now, int holdSeconds) =>
        fight || holdFrom is { } from && now < from + holdSeconds;
}

internal static class VisibilityPolicy
{
    /// <summary>
    /// Never when disabled; while a run runs; on the results screen when the Results option is on.
    /// </summary>
    internal static bool Show(bool enabled, bool running, bool resultsOpen, bool resultsOption) =>
        enabled && (running || resultsOpen && resultsOption);
}
