using ParentalControl.Core.Supervision;

namespace ParentalControl.Windows;

/// <summary>Issue d'une opération d'administration et ses messages, écrits pour un parent.</summary>
public sealed record AdminResult(bool Success, IReadOnlyList<string> Messages)
{
    /// <summary>
    /// Called with no arguments, it gives a success with an empty message list.
    /// </summary>
    public static AdminResult Ok(params string[] messages) => new(true, messages);

    public static AdminResult Fail(IReadOnlyList<string> messages) => new(false, messages);
}

/// <summary>Temps d'écran du jour et des derniers jours, pour l'accueil.</summary>
public sealed record UsageOverview(TimeSpan ConsumedToday, TimeSpan? QuotaToday, IReadOnlyList<DailyUsage> LastDays);

/// <summary>État du service Windows de protection.</summary>
public enum ServiceState
{
    Running,
    Stopped,
    StartPending,
    StopPending,
    /// <summary>
    /// Other covers paused and the pause/continue pending states that GetServiceState doesn't map
    /// individually.
    /// </summary>
    Other,
    NotInstalled,
}
