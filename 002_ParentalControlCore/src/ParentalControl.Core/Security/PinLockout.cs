namespace ParentalControl.Core.Security;

/// <summary>
/// Failed-attempt tracking for PIN verification: after N failures the
/// verifier refuses further attempts until a lockout window elapses, and
/// each successive lockout lasts longer than the last.
/// </summary>
public sealed class PinLockoutState
{
    /// <summary>Consecutive failures since the last success or lockout.</summary>
    public int FailedAttempts { get; set; }

    /// <summary>Number of lockouts since the last success, for backoff growth.</summary>
    public int LockoutCount { get; set; }

    /// <summary>When the current lockout ends, or null if not locked.</summary>
    public DateTimeOffset? LockedUntilUtc { get; set; }
}

/// <summary>Tunable lockout parameters.</summary>
public sealed class PinLockoutPolicy
{
    /// <summary>Failures allowed before the first lockout.</summary>
    public int MaxAttempts { get; init; } = 5;

    /// <summary>Duration of the first lockout; doubles on each subsequent one.</summary>
    public TimeSpan BaseLockout { get; init; } = TimeSpan.FromMinutes(1);

    /// <summary>Hard cap on lockout duration.</summary>
    public TimeSpan MaxLockout { get; init; } = TimeSpan.FromHours(1);
}

/// <summary>
/// Pure state machine around <see cref="PinLockoutState"/> — callers own
/// persistence and pass the current UTC time in, which keeps this
/// straightforwardly testable.
/// </summary>
public sealed class PinAttemptLimiter
{
    private readonly PinLockoutPolicy _policy;

    public PinAttemptLimiter(PinLockoutPolicy? policy = null)
    {
        _policy = policy ?? new PinLockoutPolicy();
    }

    /// <summary>True while a lockout window is still running.</summary>
    public bool IsLocked(PinLockoutState state, DateTimeOffset utcNow, out TimeSpan remaining)
    {
        // The lockout ends exactly at LockedUntilUtc. The past value stays in the state until a
        // success clears it.
        if (state.LockedUntilUtc is { } until && until > utcNow)
        {
            remaining = until - utcNow;
            return true;
        }

        remaining = TimeSpan.Zero;
        return false;
    }

    /// <summary>Records a failed attempt, starting a lockout once the threshold is reached.</summary>
    public void RegisterFailure(PinLockoutState state, DateTimeOffset utcNow)
    {
        state.FailedAttempts++;
        if (state.FailedAttempts < _policy.MaxAttempts)
        {
            return;
        }

        // The duration uses the count before the increment, so the first lockout lasts
        // BaseLockout.
        state.LockedUntilUtc = utcNow + LockoutDuration(state.LockoutCount);
        state.LockoutCount++;
        // Resetting the counter gives MaxAttempts fresh tries after each lockout.
        state.FailedAttempts = 0;
    }

    /// <summary>Clears all failure history after a verified success.</summary>
    public void RegisterSuccess(PinLockoutState state)
    {
        state.FailedAttempts = 0;
        state.LockoutCount = 0;
        state.LockedUntilUtc = null;
    }

    /// <summary>
    /// With the defaults: 1, 2, 4, 8, 16, 32 min, then capped at 60 min from the seventh lockout
    /// on.
    /// </summary>
    internal TimeSpan LockoutDuration(int previousLockouts)
    {
        // The exponent is clamped at 20 and the product is computed in double, so Ticks times 2^n
        // cannot overflow a long before the cap applies.
        var exponent = Math.Pow(2, Math.Min(previousLockouts, 20));
        var ticks = Math.Min(_policy.BaseLockout.Ticks * exponent, _policy.MaxLockout.Ticks);
        return TimeSpan.FromTicks((long)ticks);
    }
}
