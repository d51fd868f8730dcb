/*
 * Converts between a saved ScheduleConfig and a per-day editing model that a parent fills in on
 * screen. FromConfig builds the seven day models in Monday-first order and fills them from the
 * saved rules, or from a starter proposal when there is no config. ToConfig goes the other way: it
 * builds a fresh config from the allowed days and gathers errors written for a parent. The shared
 * ScheduleConfigValidator runs only once the local input checks have passed, and a config is
 * returned only when no errors remain.
 */
using System.Collections.ObjectModel;
using ParentalControl.Core.Configuration;

namespace ParentalControl.Core.Editing;

/// <summary>
/// Planning de l'écran, écrit par un parent. Les jours suivent le standard .NET : dimanche = 0.
/// </summary>
public sealed class ScheduleEditModel : ObservableObject
{
    /// <summary>Toujours dans cet ordre, peu importe la culture : la semaine commence le lundi.</summary>
    public static readonly IReadOnlyList<DayOfWeek> WeekOrder = new[]
    {
        DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday,
        DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday,
    };

    /// <summary>
    /// The constructor is private, so every instance comes from FromConfig and Days always holds
    /// exactly one DayEditModel per day, in WeekOrder.
    /// </summary>
    private ScheduleEditModel()
    {
        Days = new ReadOnlyCollection<DayEditModel>(WeekOrder.Select(d => new DayEditModel(d)).ToList());
    }

    public string ChildUserName { get => _childUserName; set => Set(ref _childUserName, value); }
    private string _childUserName = string.Empty;

    public IReadOnlyList<DayEditModel> Days { get; }

    /// <summary>
    /// First finds a match for any defined DayOfWeek because Days covers all seven; an out-of-range
    /// cast value would throw.
    /// </summary>
    public DayEditModel this[DayOfWeek day] => Days.First(d => d.Day == day);

    /// <summary>Édition d'un planning enregistré ; sans planning, la proposition de départ.</summary>
    public static ScheduleEditModel FromConfig(ScheduleConfig? config)
    {
        // With no config the name stays empty, so ToConfig reports a missing child account until
        // one is chosen.
        var model = new ScheduleEditModel { ChildUserName = config?.ChildAccount.UserName ?? string.Empty };
        foreach (var day in model.Days)
        {
            if (config is null)
            {
                ApplyStarterRules(day);
                continue;
            }

            // A day that is missing, or has no ranges, is not marked allowed here, and any quota
            // on such a rule is not loaded.
            if (!config.Days.TryGetValue(day.Day, out var rule) || rule.AllowedRanges.Count == 0)
            {
                continue;
            }

            day.IsAllowed = true;
            foreach (var range in rule.AllowedRanges)
            {
                day.Ranges.Add(new TimeRangeEditModel(TimeText.Format(range.StartOffset), TimeText.Format(range.EndOffset)));
            }

            day.HasQuota = rule.DailyQuotaMinutes is not null;
            if (rule.DailyQuotaMinutes is { } quota)
            {
                // Splits the quota for the two text boxes using invariant digits, e.g. 150 minutes
                // gives "2" hours and "30" minutes.
                day.QuotaHours = (quota / 60).ToString(System.Globalization.CultureInfo.InvariantCulture);
                day.QuotaMinutes = (quota % 60).ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        return model;
    }

    /// <summary>Recopie un jour (typiquement le lundi) sur les autres jours cochés.</summary>
    public void CopyDay(DayOfWeek source, IEnumerable<DayOfWeek> targets)
    {
        // The source is skipped so that a day is never copied onto itself.
        foreach (var day in targets.Where(t => t != source))
        {
            this[day].CopyFrom(this[source]);
        }
    }

    /// <summary>
    /// Construit la configuration à partir de l'écran. Ne touche pas à l'écran.
    /// Les contrôles de saisie (format d'heure, ordre, durée maximale) sont ici ; le reste vient du
    /// validateur partagé, pour que l'écran et le service soient d'accord.
    /// </summary>
    public EditResult<ScheduleConfig> ToConfig(ScheduleConfig? existing)
    {
        var errors = new List<string>();
        var child = ChildUserName.Trim();
        if (child.Length == 0)
        {
            errors.Add("Choisissez le compte Windows de l'enfant.");
        }

        // A new config is built instead of editing the existing one. From the existing config it
        // keeps the SID (only if the user name matches, ignoring case), the lock grace and the
        // time zone.
        var config = new ScheduleConfig
        {
            ChildAccount = new ChildAccountConfig
            {
                UserName = child,
                // Le SID suit le compte : il n'est repris que si l'enfant reste le même.
                Sid = existing is not null && string.Equals(existing.ChildAccount.UserName, child, StringComparison.OrdinalIgnoreCase)
                    ? existing.ChildAccount.Sid
                    : null,
            },
            LockGraceSeconds = existing?.LockGraceSeconds ?? new ScheduleConfig().LockGraceSeconds,
            TimeZoneId = existing?.TimeZoneId,
        };

        // Unchecked days get no entry in config.Days at all. A day whose BuildDay call fails is
        // also left out, and its errors go into the shared list.
        foreach (var day in Days.Where(d => d.IsAllowed))
        {
            var rule = BuildDay(day, errors);
            if (rule is not null)
            {
                config.Days[day.Day] = rule;
            }
        }

        // The shared validator only runs on input that parsed cleanly, so its messages never mix
        // with the input errors.
        if (errors.Count == 0)
        {
            errors.AddRange(ScheduleConfigValidator.Validate(config));
        }

        return new EditResult<ScheduleConfig>(errors.Count == 0 ? config : null, errors);
    }

    private static DayRule? BuildDay(DayEditModel day, List<string> errors)
    {
        // The error list is shared by all days, so the count taken here lets the method tell
        // whether this day added any errors.
        var before = errors.Count;

        if (day.Ranges.Count == 0)
        {
            errors.Add($"{day.DayName} : ajoutez au moins une plage horaire, ou décochez « Autorisé ».");
            return null;
        }

        var rule = new DayRule();
        for (var i = 0; i < day.Ranges.Count; i++)
        {
            var line = day.Ranges[i];
            // The range number is added only when the day has more than one range.
            var place = day.Ranges.Count > 1 ? $"{day.DayName}, plage {i + 1}" : day.DayName;
            // The start cannot be 24:00 here, but an end of "0:00" is read as 24:00, so 22:00–0:00
            // means until midnight.
            if (!TimeText.TryParse(line.Start, allowMidnightEnd: false, out var start))
            {
                errors.Add($"{place} : heure de début « {line.Start} » invalide (exemple : 16:30).");
                continue;
            }

            if (!TimeText.TryParse(line.End, allowMidnightEnd: true, out var end))
            {
                errors.Add($"{place} : heure de fin « {line.End} » invalide (exemple : 19:30, ou 24:00 pour minuit).");
                continue;
            }

            // Ranges that cross midnight are rejected, e.g. 22:00–02:00, because the end is not
            // after the start.
            if (end <= start)
            {
                errors.Add($"{place} : la fin ({TimeText.Format(end)}) doit être après le début ({TimeText.Format(start)}). " +
                           "Pour aller après minuit, ajoutez une plage le lendemain matin.");
                continue;
            }

            // An end of 24:00 is stored as TimeOnly.MinValue (00:00) because TimeOnly cannot hold
            // 24:00.
            rule.AllowedRanges.Add(new TimeRange
            {
                Start = TimeOnly.FromTimeSpan(start),
                End = end >= TimeSpan.FromHours(24) ? TimeOnly.MinValue : TimeOnly.FromTimeSpan(end),
            });
        }

        if (day.HasQuota)
        {
            // NumberStyles.None rejects signs and inner spaces. 24 h 30 m passes this check but
            // fails the total check below (1470 > 1440).
            if (!int.TryParse(day.QuotaHours.Trim(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var h) || h > 24 ||
                !int.TryParse(day.QuotaMinutes.Trim(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var m) || m > 59)
            {
                errors.Add($"{day.DayName} : temps d'écran invalide (heures de 0 à 24, minutes de 0 à 59).");
            }
            else if (h * 60 + m > 1440)
            {
                errors.Add($"{day.DayName} : le temps d'écran ne peut pas dépasser 24 heures.");
            }
            else
            {
                rule.DailyQuotaMinutes = h * 60 + m;
            }
        }

        // One bad range or quota drops the whole day, even if its other ranges were valid.
        return errors.Count == before ? rule : null;
    }

    /// <summary>
    /// Proposition de départ : plus de temps le mercredi et le week-end, une plage en fin de journée
    /// les autres jours.
    /// </summary>
    private static void ApplyStarterRules(DayEditModel day)
    {
        // The starter proposal allows every day with a quota. Wednesday and the weekend get
        // 10:00–12:00 and 14:00–19:00 with 2 h; the other days get 17:00–19:30 with 1 h.
        day.IsAllowed = true;
        day.HasQuota = true;
        if (day.Day is DayOfWeek.Wednesday or DayOfWeek.Saturday or DayOfWeek.Sunday)
        {
            day.Ranges.Add(new TimeRangeEditModel("10:00", "12:00"));
            day.Ranges.Add(new TimeRangeEditModel("14:00", "19:00"));
            day.QuotaHours = "2";
        }
        else
        {
            day.Ranges.Add(new TimeRangeEditModel("17:00", "19:30"));
            day.QuotaHours = "1";
        }

        day.QuotaMinutes = "0";
    }
}
