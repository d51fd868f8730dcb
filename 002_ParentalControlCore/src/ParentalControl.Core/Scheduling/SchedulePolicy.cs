using ParentalControl.Core.Configuration;

namespace ParentalControl.Core.Scheduling;

/// <summary>
/// Values not listed get a generic label instead of throwing.
/// </summary>
public static class AccessReasonText
{
    /// <summary>Reformulates an <see cref="AccessReason"/> in French.</summary>
    public static string ToFrench(AccessReason reason) => reason switch
    {
        AccessReason.Allowed => "Temps autorisé",
        AccessReason.TemporaryGrant => "Temps supplémentaire accordé par un parent",
        AccessReason.OutsideSchedule => "En dehors des horaires autorisés",
        AccessReason.QuotaExhausted => "Le temps d'écran de la journée est épuisé",
        AccessReason.NoRuleForToday => "L'ordinateur n'est pas autorisé aujourd'hui",
        AccessReason.LockedByParent => "Verrouillé par ton parent",
        _ => "Inconnu",
    };
}

/// <summary>
/// Pure logic - no IO, no clock, no persistence: given the config, local
/// "now", usage consumed so far today, UTC "now", and any active
/// temporary grant, decide whether and for how long the child may stay
/// in the session.
/// </summary>
public static class SchedulePolicy
{
    /// <summary>
    /// A temporary grant applies whenever it outlasts the time the
    /// regular rules allow; its remaining time is then returned with
    /// <see cref="AccessReason.TemporaryGrant"/>. Otherwise the regular
    /// rules decide.
    /// </summary>
    public static AccessDecision Evaluate(
        ScheduleConfig config,
        DateTime localNow,
        TimeSpan consumedToday,
        DateTimeOffset utcNow,
        DateTimeOffset? temporaryGrantUntilUtc)
    {
        // A missing or already expired grant counts as zero, so it can never beat a positive
        // regular allowance.
        var grantRemaining = temporaryGrantUntilUtc is { } grantUntil && grantUntil > utcNow
            ? grantUntil - utcNow
            : TimeSpan.Zero;

        var (regularRemaining, regularReason) = EvaluateRegularRules(config, localNow, consumedToday);

        // Strictly greater, so when both are equal the regular rules decide and report Allowed.
        // NoRuleForToday, OutsideSchedule and QuotaExhausted all yield zero regular time, so any
        // live grant overrides them.
        if (grantRemaining > regularRemaining)
        {
            return new AccessDecision(true, grantRemaining, AccessReason.TemporaryGrant);
        }

        if (regularRemaining <= TimeSpan.Zero)
        {
            return new AccessDecision(false, TimeSpan.Zero, regularReason);
        }

        return new AccessDecision(true, regularRemaining, AccessReason.Allowed);
    }

    private static (TimeSpan Remaining, AccessReason Reason) EvaluateRegularRules(
        ScheduleConfig config,
        DateTime localNow,
        TimeSpan consumedToday)
    {
        // A missing day and a day with no ranges both mean the computer is not allowed that day.
        if (!config.Days.TryGetValue(localNow.DayOfWeek, out var rule) || rule.AllowedRanges.Count == 0)
        {
            return (TimeSpan.Zero, AccessReason.NoRuleForToday);
        }

        var sessionRemaining = RemainingInWindow(rule.AllowedRanges, localNow.TimeOfDay);
        if (sessionRemaining is null)
        {
            return (TimeSpan.Zero, AccessReason.OutsideSchedule);
        }

        // Without a quota, only the end of the window limits the session.
        if (rule.DailyQuotaMinutes is not { } quotaMinutes)
        {
            return (sessionRemaining.Value, AccessReason.Allowed);
        }

        var quotaRemaining = TimeSpan.FromMinutes(quotaMinutes) - consumedToday;
        if (quotaRemaining <= TimeSpan.Zero)
        {
            return (TimeSpan.Zero, AccessReason.QuotaExhausted);
        }

        // The shorter limit wins. Example: 20 min of quota left at 18:30 in a window ending 19:00
        // gives 20 min.
        return (quotaRemaining < sessionRemaining.Value ? quotaRemaining : sessionRemaining.Value, AccessReason.Allowed);
    }

    /// <summary>
    /// How long remains inside the window containing
    /// <paramref name="timeOfDay"/>, or null if no window contains it.
    /// </summary>
    internal static TimeSpan? RemainingInWindow(IEnumerable<TimeRange> ranges, TimeSpan timeOfDay)
    {
        var windows = ranges.OrderBy(r => r.StartOffset).ToList();
        // Start is inclusive and end is exclusive, so at exactly the end time the window no longer
        // applies.
        var current = windows.FirstOrDefault(r => r.StartOffset <= timeOfDay && timeOfDay < r.EndOffset);
        if (current is null)
        {
            return null;
        }

        var end = current.EndOffset;

        // Back-to-back or overlapping windows extend coverage as one
        // continuous stretch.
        var extended = true;
        // Repeats until a full pass extends nothing. The end only grows, so the loop stops.
        // Example: 17:00–18:00 and 18:00–19:00 at 17:30 give 1 h 30.
        while (extended)
        {
            extended = false;
            foreach (var r in windows)
            {
                if (r.StartOffset <= end && r.EndOffset > end)
                {
                    end = r.EndOffset;
                    extended = true;
                }
            }
        }

        return end - timeOfDay;
    }
}
