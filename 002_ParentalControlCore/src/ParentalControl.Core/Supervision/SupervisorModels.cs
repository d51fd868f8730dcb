using System.Text.Json.Serialization;
using ParentalControl.Core.Hardening;
using ParentalControl.Core.Scheduling;
using ParentalControl.Core.Security;

namespace ParentalControl.Core.Supervision;

/// <summary>
/// Réglages de fonctionnement du superviseur. La politique parentale (horaires, quotas) vient
/// de <c>schedule.json</c> ; ceci ne couvre que les limites techniques.
/// </summary>
public sealed class SupervisorSettings
{
    /// <summary>
    /// Temps crédité à l'enfant par tic. Plafonné : un intervalle démesuré (réveil après
    /// suspension) ne doit pas créditer d'un coup toutes les minutes de la journée.
    /// </summary>
    public TimeSpan MaxCreditPerTick { get; init; } = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Durée maximale d'une demande d'accès accordée depuis l'enfant, en minutes. Pas de durée
    /// choisie par l'enfant : cette valeur plafonne ce qu'il peut solliciter, le parent décide.
    /// </summary>
    public int MaxGrantMinutes { get; init; } = 240;

    /// <summary>Longueur maximale du message joint à une demande par l'enfant.</summary>
    public int MaxRequestMessageLength { get; init; } = 200;

    /// <summary>
    /// Délai imposé entre deux demandes de l'enfant. Sans lui, un enfant qui essaie ouvre une
    /// demande par seconde et noie la file ; le parent ne peut plus ni répondre ni se
    /// reposer sur la file.
    /// </summary>
    public TimeSpan MinTimeBetweenRequests { get; init; } = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Durée d'affichage d'une réponse. Passé ce délai, la refusée disparaît (l'enfant recommence
    /// sa demande) ; l'accordée suit l'octroi, qui a sa propre échéance.
    /// </summary>
    public TimeSpan AnswerDisplayDuration { get; init; } = TimeSpan.FromMinutes(10);

    /// <summary>Conservation de l'historique d'usage quotidien.</summary>
    public int HistoryDays { get; init; } = 30;
}

/// <summary>État persistant du superviseur (chiffré sur disque).</summary>
public sealed class SupervisorState
{
    /// <summary>
    /// Initialised so that a new state starts with empty usage rather than null.
    /// </summary>
    public UsageState Usage { get; set; } = new();

    /// <summary>Octroi en cours, ou <c>null</c>.</summary>
    public DateTimeOffset? TemporaryGrantUntilUtc { get; set; }

    /// <summary>Suspension du filtrage en cours, ou <c>null</c>.</summary>
    public DateTimeOffset? FilterSuspendedUntilUtc { get; set; }

    /// <summary>
    /// Kept in the persisted state, so PIN lockout survives a service restart just like the parent
    /// lock.
    /// </summary>
    public PinLockoutState PinLockout { get; set; } = new();

    /// <summary>
    /// Verrouillage parental en vigueur, ou <c>null</c> si aucun ne l'est. Survit au redémarrage :
    /// un verrouillage qui céderait avec le service ne tiendrait pas.
    /// </summary>
    public DateTimeOffset? ParentLockUntilUtc { get; set; }

    /// <summary>
    /// Daily totals are kept apart from current usage. HistoryDays in the settings gives their
    /// retention period.
    /// </summary>
    public List<DailyUsage> UsageHistory { get; set; } = new();
}

/// <summary>
/// One day's consumed screen time, counted in whole minutes.
/// </summary>
public sealed class DailyUsage
{
    public DateOnly Day { get; set; }
    public int Minutes { get; set; }
}

/// <summary>
/// État du contrôle parental tel qu'exposé à l'interface. Immuable : produit par le superviseur,
/// consommé par l'UI/l'IPC sans pouvoir le modifier.
/// </summary>
public sealed record SupervisorStatus(
    SupervisorMode Mode,
    bool IsAllowed,
    AccessReason? Reason,
    TimeSpan? Remaining,
    TimeSpan? LockIn,
    TimeSpan ConsumedToday,
    WebFilterStatus? WebFilter = null,
    bool ChildIsActive = false)
{
    /// <summary>Aucune action parentale disponible : session normale sans contrôle.</summary>
    public static SupervisorStatus Unrestricted(SupervisorMode mode) =>
        new(mode, true, null, null, null, TimeSpan.Zero);
}

/// <summary>Résultat d'une demande d'octroi temporaire.</summary>
public sealed record GrantResult(GrantOutcome Outcome, string Message);

/// <summary>État du filtre web tel qu'affiché à l'interface locale.</summary>
public sealed record WebFilterStatus(bool IsActive, DateTimeOffset? SuspendedUntilUtc);

/// <summary>
/// Processus visés par l'agent enfant : ensemble des sessions à surveiller et besoins
/// optionnels de chaque session.
/// </summary>
public sealed record ChildProtectionTargets(
    IReadOnlyList<int> ChildSessionIds,
    IReadOnlyList<int> ActiveSessionIds,
    ApplicationGuard? ApplicationGuard)
{
    /// <summary>
    /// A single shared instance with empty, read-only session lists and no application guard,
    /// meaning there is nothing to watch.
    /// </summary>
    public static ChildProtectionTargets None { get; } = new([], [], null);
}
