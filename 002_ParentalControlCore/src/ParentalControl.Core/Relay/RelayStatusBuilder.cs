using ParentalControl.Core.Scheduling;
using ParentalControl.Core.Supervision;

namespace ParentalControl.Core.Relay;

/// <summary>
/// Résumé du <see cref="SupervisorStatus"/> pour la télécommande : juste ce dont
/// l'affichage a besoin (on transmet l'état résolu, pas la politique elle-même).
/// </summary>
public static class RelayStatusBuilder
{
    /// <summary>
    /// Durations are rounded to whole seconds, so 299.6 s becomes 300. IsEnforced is true only in
    /// SupervisorMode.Normal. IsLockedByParent is derived from the reason rather than a separate
    /// flag.
    /// </summary>
    public static PcStatusPayload From(SupervisorStatus status) =>
        new()
        {
            IsEnforced = status.Mode == SupervisorMode.Normal,
            IsAllowed = status.IsAllowed,
            IsChildActive = status.ChildIsActive,
            ReasonText = status.Reason is { } reason ? AccessReasonText.ToFrench(reason) : null,
            RemainingSeconds = status.Remaining is { } remaining ? Math.Round(remaining.TotalSeconds) : null,
            ConsumedTodaySeconds = Math.Round(status.ConsumedToday.TotalSeconds),
            WebFilterActive = status.WebFilter?.IsActive,
            WebFilterSuspendedUntilUtc = status.WebFilter?.SuspendedUntilUtc,
            IsLockedByParent = status.Reason == AccessReason.LockedByParent,
        };
}
