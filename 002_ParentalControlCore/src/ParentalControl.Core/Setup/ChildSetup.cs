using ParentalControl.Core.Configuration;
using ParentalControl.Core.Filtering;

namespace ParentalControl.Core.Setup;

/// <summary>A choice offered when linking the first child computer.</summary>
public sealed record AgeGroupChoice(AgeGroup Group, string Label, string Summary);

public static class SetupPresets
{
    /// <summary>
    /// Wednesday is left out here because it gets its own rule in Schedule.
    /// </summary>
    private static readonly DayOfWeek[] SchoolDays =
    [
        DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Thursday, DayOfWeek.Friday,
    ];

    private static readonly DayOfWeek[] Weekend = [DayOfWeek.Saturday, DayOfWeek.Sunday];

    /// <summary>
    /// These summaries are shown to parents and are kept in step with the numbers in Schedule by
    /// hand.
    /// </summary>
    public static readonly IReadOnlyList<AgeGroupChoice> AgeGroups =
    [
        new(AgeGroup.Under8, // wiki/65 : 30 min jours d'école.
            "Moins de 8 ans",
            "30 min les jours d'école, 1 h le mercredi et le week-end ; presque toutes les catégories de sites bloquées."),
        new(AgeGroup.From8To11, // wiki/65 : 1 h jours d'école.
            "8 à 11 ans",
            "1 h les jours d'école, 1 h 30 le mercredi, 2 h le week-end ; réseaux sociaux bloqués."),
        new(AgeGroup.From12To14, // wiki/65 : 1 h 30.
            "12 à 14 ans",
            "1 h 30 les jours d'école, 2 h le mercredi, 3 h le week-end ; jusqu'à 21 h en semaine."),
        new(AgeGroup.From15, // wiki/65 : 2 h jours d'école, jusqu'à 22 h.
            "15 ans et plus",
            "2 h les jours d'école, 3 h le mercredi, 4 h le week-end ; jusqu'à 22 h en semaine."),
    ];

    /// <summary>
    /// Returns a factory so each day gets its own DayRule and range list. A shared instance would
    /// make editing one day change every day that uses it. Hour 24 maps to 0 because TimeOnly only
    /// accepts 0 to 23.
    /// </summary>
    private static Func<DayRule> Day(int quotaMinutes, params (int, int, int, int)[] ranges) =>
        () => new DayRule
        {
            DailyQuotaMinutes = quotaMinutes,
            AllowedRanges = [.. ranges.Select(r => new TimeRange
            {
                Start = new TimeOnly(r.Item1, r.Item2),
                End = new TimeOnly(r.Item3 % 24, r.Item4),
            })],
        };

    /// <summary>
    /// School-week limits for a child computer, derived from the guidance
    /// on the wiki (max 30 min per day under 8, 1h / 1h30 / 2h from
    /// 8 to 11, 12 to 14 and 15 and over).
    /// <para>
    /// School days get one window in the late afternoon or evening;
    /// Wednesday gets a larger quota and longer windows, and weekends
    /// extend into the day. Everything stays editable afterwards.
    /// </para>
    /// </summary>
    public static Dictionary<DayOfWeek, DayRule> Schedule(AgeGroup group)
    {
        // Each tuple is (school days, Wednesday, weekend). Day takes a quota in minutes, then
        // (startHour, startMinute, endHour, endMinute) windows. Any group not listed, From15
        // included, gets the last row.
        var (school, wednesday, weekend) = group switch
        {
            AgeGroup.Under8 => (
                Day(30, (17, 0, 19, 0)),
                Day(60, (10, 0, 12, 0), (14, 0, 18, 0)),
                Day(60, (9, 0, 12, 0), (14, 0, 18, 0))),
            AgeGroup.From8To11 => (
                Day(60, (16, 30, 19, 30)),
                Day(90, (9, 0, 12, 0), (14, 0, 19, 0)),
                Day(120, (9, 0, 12, 0), (14, 0, 20, 0))),
            AgeGroup.From12To14 => (
                Day(90, (16, 30, 21, 0)),
                Day(120, (9, 0, 21, 0)),
                Day(180, (9, 0, 22, 0))),
            _ => (
                Day(120, (16, 0, 22, 0)),
                Day(180, (9, 0, 22, 0)),
                Day(240, (9, 0, 23, 0))),
        };

        // All seven days get a rule, so no preset day falls through to NoRuleForToday.
        var days = new Dictionary<DayOfWeek, DayRule>();
        foreach (var day in SchoolDays)
        {
            days[day] = school();
        }

        days[DayOfWeek.Wednesday] = wednesday();

        foreach (var day in Weekend)
        {
            days[day] = weekend();
        }

        return days;
    }

    /// <summary>
    /// Blocked website categories for a child computer of the given age group.
    /// </summary>
    public static List<string> Categories(AgeGroup group)
    {
        // Always blocked, every age.
        var categories = new List<string>
        {
            "adult", "gambling", "drogue", "vpn", "redirector", "malware", "phishing",
        };

        // Younger groups add to the always-blocked list; 15 and over adds nothing.
        var extra = group switch
        {
            AgeGroup.Under8 or AgeGroup.From8To11 =>
                new[] { "social_networks", "dating", "agressif", "warez" },
            AgeGroup.From12To14 =>
                new[] { "dating", "agressif", "warez" },
            _ => Array.Empty<string>(),
        };
        categories.AddRange(extra);
        return categories;
    }

    public static WebFilterConfig WebFilter(AgeGroup group) =>
        new()
        {
            Mode = FilterMode.Blocklist,
            Categories = Categories(group),
        };
}
