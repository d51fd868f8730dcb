using ParentalControl.Core.Configuration;
using ParentalControl.Core.Filtering;

namespace ParentalControl.Core.Setup;

/// <summary>
/// Assemble le paramétrage à partir des choix de l'assistant. Les réglages déjà là
/// (délai de grâce, fuseau horaire, domaines ajoutés à la main, DNS) sont repris, pas écrasés.
/// </summary>
public static class SetupPlan
{
    /// <summary>Horaires de l'âge choisi ; le délai de grâce et le fuseau déjà réglés sont repris.</summary>
    public static ScheduleConfig BuildSchedule(string childUserName, AgeGroup age, ScheduleConfig? existing)
    {
        // The name is trimmed as in validation, so the stored account matches the one checked.
        // Without an existing config, the grace delay falls back to ScheduleConfig's default and
        // the time zone stays null.
        return new ScheduleConfig
        {
            ChildAccount = new ChildAccountConfig { UserName = childUserName.Trim() },
            Days = SetupPresets.Schedule(age),
            LockGraceSeconds = existing?.LockGraceSeconds ?? new ScheduleConfig().LockGraceSeconds,
            TimeZoneId = existing?.TimeZoneId,
        };
    }

    /// <summary>
    /// Filtrage web de l'âge choisi, avec les domaines personnalisés, les exceptions, les
    /// serveurs DNS et l'anti-contournement déjà enregistrés.
    /// </summary>
    public static WebFilterConfig BuildWebFilter(AgeGroup age, WebFilterConfig? existing)
    {
        // Categories always come from the preset for the new age. Only domain lists, DNS servers
        // and anti-bypass are carried over.
        var filter = SetupPresets.WebFilter(age);
        if (existing is not null)
        {
            // ToList builds new lists, so the returned filter shares no list instance with the
            // existing one.
            filter.BlockedDomains = existing.BlockedDomains.ToList();
            filter.AllowedDomains = existing.AllowedDomains.ToList();
            filter.UpstreamDnsServers = existing.UpstreamDnsServers.ToList();
            filter.AntiBypass = existing.AntiBypass;
        }
        return filter;
    }

    /// <summary>Récapitulatif lisible, ligne par ligne, pour l'écran de confirmation.</summary>
    public static List<KeyValuePair<string, string>> Summary(string childUserName, bool createAccount, AgeGroup age, bool setsPin)
    {
        // First throws if the age has no entry in AgeGroups.
        var group = SetupPresets.AgeGroups.First(a => a.Group == age);
        var categories = SetupPresets.Categories(age).Select(ParentalControl.Core.Blocklists.BlocklistCatalog.LabelOf);
        // Screen time shows only the text before the first ';' of the group summary. Without a
        // ';', the whole summary is used.
        return [
            new KeyValuePair<string, string>("Compte de l'enfant", createAccount ? $"{childUserName.Trim()} (nouveau compte créé)" : childUserName.Trim()),
            new KeyValuePair<string, string>("Âge", group.Label),
            new KeyValuePair<string, string>("Temps d'écran", group.Summary.Split(';')[0].Trim() + "."),
            new KeyValuePair<string, string>("Sites bloqués", string.Join(", ", categories) + "."),
            new KeyValuePair<string, string>("Code parent", setsPin ? "Nouveau code enregistré" : "Code actuel conservé"),
        ];
    }
}
