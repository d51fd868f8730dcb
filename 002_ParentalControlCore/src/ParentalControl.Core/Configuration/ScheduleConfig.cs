using System.Text.Json.Serialization;

namespace ParentalControl.Core.Configuration;

/// <summary>Planning du compte enfant : un jour absent n'est pas autorisé.</summary>
public sealed class ScheduleConfig
{
    public ChildAccountConfig ChildAccount { get; set; } = new();

    public Dictionary<DayOfWeek, DayRule> Days { get; set; } = new();

    /// <summary>Délai entre la fin du temps autorisé et le verrouillage (entre 5 et 300 secondes).</summary>
    public int LockGraceSeconds { get; set; } = 60;

    /// <summary>Fuseau des horaires (identifiant Windows) ; absent : celui de l'ordinateur.</summary>
    public string? TimeZoneId { get; set; }

    /// <summary>Le fuseau horaire désigné, ou <c>null</c> s'il est absent ou inconnu.</summary>
    public static TimeZoneInfo? FindTimeZone(string? id)
    {
        if (string.IsNullOrWhiteSpace(id))
            return null;
        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById(id);
        }
        catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            return null;
        }
    }
}

/// <summary>Compte Windows de l'enfant ; le SID est résolu à l'enregistrement.</summary>
public sealed class ChildAccountConfig
{
    public string UserName { get; set; } = string.Empty;

    public string? Sid { get; set; }
}

/// <summary>Règle d'un jour : plages autorisées et temps d'écran maximal facultatif.</summary>
public sealed class DayRule
{
    public List<TimeRange> AllowedRanges { get; set; } = [];

    public int? DailyQuotaMinutes { get; set; }
}

/// <summary>Plage horaire ; une fin à 00:00 désigne minuit en fin de journée (24:00).</summary>
public sealed class TimeRange
{
    public TimeOnly Start { get; set; }

    public TimeOnly End { get; set; }

    [JsonIgnore]
    public TimeSpan StartOffset => Start.ToTimeSpan();

    [JsonIgnore]
    public TimeSpan EndOffset => End == TimeOnly.MinValue ? TimeSpan.FromHours(24) : End.ToTimeSpan();
}
