using System.Text.Json;
using System.Text.Json.Serialization;
using ParentalControl.Core.Filtering;
using ParentalControl.Core.Security;

namespace ParentalControl.Core.Configuration;
/// <summary>Validation métier du planning : les DTO restent libres/générés, la rigueur est ici.</summary>
public static class ScheduleConfigValidator
{
    /// <summary>Délai de grâce maximal avant verrouillage, en secondes.</summary>
    public const int MaxLockGraceSeconds = 300;

    /// <summary>
    /// Collects every error rather than stopping at the first; an empty list means the
    /// configuration is valid.
    /// </summary>
    public static IReadOnlyList<string> Validate(ScheduleConfig config)
    {
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(config.ChildAccount.UserName))
        {
            errors.Add("Le nom du compte enfant (childAccount.userName) est obligatoire.");
        }
        var grace = config.LockGraceSeconds;
        // Both bounds are inclusive: 5 and 300 pass, 4 and 301 fail.
        if (grace is < 5 or > MaxLockGraceSeconds)
        {
            errors.Add($"lockGraceSeconds doit être compris entre 5 et {MaxLockGraceSeconds} secondes.");
        }
        // A null id means the computer's own zone; only a non-null id that cannot be resolved is
        // an error.
        if (config.TimeZoneId is not null && ScheduleConfig.FindTimeZone(config.TimeZoneId) is null)
        {
            errors.Add($"Fuseau horaire inconnu : « {config.TimeZoneId} » (exemple : Romance Standard Time). " +
                       "Supprimez la ligne timeZoneId pour utiliser celui de l'ordinateur.");
        }
        foreach (var (day, rule) in config.Days)
        {
            // 1440 is a whole day in minutes; 0 is accepted.
            if (rule.DailyQuotaMinutes is < 0 or > 1440)
            {
                errors.Add($"{Editing.FrenchDays.Name(day)} : le quota doit être compris entre 0 et 1440 minutes.");
            }
            foreach (var range in rule.AllowedRanges)
            {
                // Zero-length and reversed ranges both fail, so an overnight range has to be split
                // in two, as the message tells the user.
                if (range.EndOffset <= range.StartOffset)
                {
                    errors.Add($"{Editing.FrenchDays.Name(day)} : la plage {range.Start:HH\\:mm}-{range.End:HH\\:mm} est invalide " +
                               "(la fin doit être après le début ; pour traverser minuit, créez deux plages).");
                }
            }
        }
        return errors;
    }
}

/// <summary>Configuration du service, lue depuis appsettings.json section « ParentalControl ».</summary>
public sealed class ServiceOptions
{
    public const string SectionName = "ParentalControl";

    public bool DevelopmentMode { get; set; }

    /// <summary>
    /// GetFullPath collapses the "..", giving an absolute path in the sibling ChildUI folder.
    /// </summary>
    private static string DefaultChildUiPath()
    {
        // ParentalControl.Service.exe est posé à côté du dossier ChildUI (même dossier racine).
        return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "ChildUI", "ParentalControl.ChildUI.exe"));
    }

    // ProgramData, pas Program Files : les données y survivent à une mise à jour de l'application.
    public string DataDirectory { get; set; } = @"C:\ProgramData\ParentalControl";
    public int TickIntervalSeconds { get; set; } = 15;

    /// <summary>Chemin de ParentalControl.ChildUI.exe lancée dans la session Windows de l'enfant.</summary>
    public string ChildUiPath { get; set; } = DefaultChildUiPath();

    /// <summary>URL publique de l'instance Supabase (<c>https://&lt;projet&gt;.supabase.co</c>). Vide = cloud désactivé.</summary>
    public string CloudUrl { get; set; } = string.Empty;

    /// <summary>Clé publique (« anon ») Supabase.</summary>
    public string CloudAnonKey { get; set; } = string.Empty;
}
