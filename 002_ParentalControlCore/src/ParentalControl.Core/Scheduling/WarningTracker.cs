namespace ParentalControl.Core.Scheduling;

/// <summary>
/// Decides <em>when</em> to warn the child that their time is running out.
///
/// Given a series of remaining-time readings, it reports at most one <em>new</em> threshold
/// each time remaining time crosses one, so the caller warns **once** per crossing — at 5 min
/// and again at 1 min — rather than on every tick.
///
/// Pure policy: no I/O, no clock, no UI, no process. The caller owns when readings happen and
/// how the warning is shown.
/// </summary>
public sealed class WarningTracker
{
    /// <summary>
    /// The child's two warning points: five minutes left, then one minute left. Both are
    /// configurable via <see cref="WarningTracker(System.Collections.Generic.IEnumerable{System.TimeSpan})"/>.
    /// </summary>
    public static readonly IReadOnlyList<TimeSpan> DefaultThresholds =
    [
        TimeSpan.FromMinutes(5),
        TimeSpan.FromMinutes(1),
    ];

    private readonly List<TimeSpan> _thresholds;
    private readonly HashSet<TimeSpan> _alreadyWarned = [];

    public WarningTracker() : this(DefaultThresholds) { }

    public WarningTracker(IEnumerable<TimeSpan> thresholds)
    {
        // Sorting ascending puts the most urgent threshold first in newlyCrossed. Duplicate
        // thresholds still warn only once, through the set.
        _thresholds = thresholds.OrderBy(t => t).ToList();
    }

    /// <summary>
    /// Feed one remaining-time reading.
    /// </summary>
    /// <returns>
    /// The threshold that warrants a warning <em>now</em>, or <c>null</c> if none is new.
    /// When several are newly crossed at once (a large jump), only the smallest — the most
    /// urgent — is returned.
    /// </returns>
    public TimeSpan? Update(bool isAllowed, TimeSpan remaining)
    {
        // Any disallowed reading clears every warning, even if time remains.
        if (!isAllowed)
        {
            // Off the allowed timeframe: reset, so the next session warns again.
            _alreadyWarned.Clear();
            return null;
        }

        // Remaining time moved back above a threshold: re-arm it, so reaching it again later
        // warns again.
        _alreadyWarned.RemoveWhere(threshold => remaining > threshold);

        // For example, a jump from 6 minutes to 30 s crosses both 5 and 1. Both are marked, and
        // only 1 minute is returned.
        var newlyCrossed = _thresholds.Where(t => remaining <= t && !_alreadyWarned.Contains(t)).ToList();
        if (newlyCrossed.Count == 0)
        {
            return null;
        }

        foreach (var threshold in newlyCrossed)
        {
            // Every crossed threshold is marked, including the larger ones not returned, so they
            // stay silent until re-armed.
            _alreadyWarned.Add(threshold);
        }

        var smallestCrossed = newlyCrossed[0]; // ordered ascending

        // Only warn for the most urgent crossing. If a smaller threshold was already warned
        // about, this one is redundant — skip it.
        if (_alreadyWarned.Any(t => t < smallestCrossed))
        {
            return null;
        }

        return smallestCrossed;
    }
}
