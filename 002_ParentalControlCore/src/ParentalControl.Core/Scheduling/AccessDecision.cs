namespace ParentalControl.Core.Scheduling;

/// <summary>Whether the child may stay in the session, for how long, and why.</summary>
public sealed record AccessDecision(bool IsAllowed, TimeSpan Remaining, AccessReason Reason);

/// <summary>Accounting state persisted across agent ticks and reboots.</summary>
public sealed class UsageState
{
    /// <summary>The day this state belongs to; reset to zero on rollover.</summary>
    public DateOnly Day { get; set; }

    /// <summary>Active time consumed so far today.</summary>
    public TimeSpan Consumed { get; set; }
}

/// <summary>
/// ForDay compares calendar days only, so any other day, earlier or later, starts from zero. The
/// same instance is returned on a match, so callers that mutate it change their own state.
/// </summary>
public static class UsageAccounting
{
    /// <summary>
    /// Returns <paramref name="state"/> as-is if it is for
    /// <paramref name="today"/>, otherwise a fresh zero-consumption state
    /// for <paramref name="today"/> — the daily reset.
    /// </summary>
    public static UsageState ForDay(UsageState state, DateOnly today) =>
        state.Day == today
            ? state
            : new UsageState { Day = today, Consumed = TimeSpan.Zero };

    /// <summary>
    /// Clamps elapsed time since the last accounting tick to
    /// <paramref name="maxCreditPerTick"/>, so a stalled agent (or a
    /// laptop waking from sleep) cannot credit a huge gap as one lump of
    /// consumed time.
    /// </summary>
    public static TimeSpan CreditableElapsed(TimeSpan elapsed, TimeSpan maxCreditPerTick)
    {
        // Zero or negative elapsed time credits nothing, for example after the clock is set back.
        if (elapsed <= TimeSpan.Zero)
        {
            return TimeSpan.Zero;
        }

        // Example: a 5 min gap with a 1 min cap credits 1 min, and a 30 s gap credits 30 s.
        return elapsed > maxCreditPerTick ? maxCreditPerTick : elapsed;
    }
}
