namespace ParentalControl.Core.Scheduling;

/// <summary>Pourquoi l'accès est accordé ou refusé.</summary>
public enum AccessReason
{
    Allowed,
    TemporaryGrant,
    OutsideSchedule,
    QuotaExhausted,
    NoRuleForToday,
    LockedByParent,
}
