/*
 * Tests for SchedulePolicy.Evaluate and ScheduleConfigValidator. Evaluate decides access from the
 * schedule, the local time, the time already used today, the current UTC instant and an optional
 * grant expiry. Config builds a schedule with a single Monday rule, and Monday gives local times
 * on that day, so any other day has no rule.
 */
using ParentalControl.Core.Configuration;
using ParentalControl.Core.Scheduling;

namespace ParentalControl.Core.Tests;

public sealed class SchedulingTests
{
    private static readonly DateTimeOffset Utc = new(2026, 12, 7, 12, 0, 0, TimeSpan.Zero);

    // Lundi 7 décembre 2026.
    private static DateTime Monday(int hour, int minute = 0) => new(2026, 12, 7, hour, minute, 0);

    /// <summary>
    /// End hours are taken modulo 24, so Range(16, 24) ends at midnight, stored as 00:00.
    /// </summary>
    private static TimeRange Range(int startHour, int endHour) =>
        new() { Start = new TimeOnly(startHour, 0), End = new TimeOnly(endHour % 24, 0) };

    private static ScheduleConfig Config(int? quota, params TimeRange[] ranges) => new()
    {
        ChildAccount = new ChildAccountConfig { UserName = "Lea" },
        Days = { [DayOfWeek.Monday] = new DayRule { AllowedRanges = [.. ranges], DailyQuotaMinutes = quota } },
    };

    [Fact]
    public void AllowedWithTheSmallerOfRemainingQuotaAndRemainingWindow()
    {
        var config = Config(60, Range(16, 20));

        // At 17:00 with 30 of 60 minutes used, the quota leaves 30 minutes and the window 3 hours,
        // so 30 wins. At 19:50 the window leaves 10 minutes against an unused 60-minute quota.
        var quotaFirst = SchedulePolicy.Evaluate(config, Monday(17), TimeSpan.FromMinutes(30), Utc, null);
        var windowFirst = SchedulePolicy.Evaluate(config, Monday(19, 50), TimeSpan.Zero, Utc, null);

        Assert.Equal(new AccessDecision(true, TimeSpan.FromMinutes(30), AccessReason.Allowed), quotaFirst);
        Assert.Equal(new AccessDecision(true, TimeSpan.FromMinutes(10), AccessReason.Allowed), windowFirst);
    }

    [Fact]
    public void RefusedOutsideTheRangesWhenTheQuotaIsUsedUpAndOnDaysWithoutRule()
    {
        var config = Config(60, Range(16, 20));

        Assert.Equal(AccessReason.OutsideSchedule, SchedulePolicy.Evaluate(config, Monday(15), TimeSpan.Zero, Utc, null).Reason);
        Assert.Equal(AccessReason.QuotaExhausted, SchedulePolicy.Evaluate(config, Monday(17), TimeSpan.FromMinutes(60), Utc, null).Reason);
        // Six days after Monday is Sunday, which has no rule.
        var sunday = SchedulePolicy.Evaluate(config, Monday(17).AddDays(6), TimeSpan.Zero, Utc, null);
        Assert.Equal(new AccessDecision(false, TimeSpan.Zero, AccessReason.NoRuleForToday), sunday);
    }

    [Fact]
    public void ParentGrantAppliesOnlyWhileItOutlastsTheRules()
    {
        var config = Config(null, Range(16, 20));

        // At 22:00, outside the window, a 15-minute grant applies. At 17:00, with no quota, the
        // window leaves 3 hours, which outlasts the grant, so the ordinary rule wins. A grant that
        // expired a minute ago is ignored.
        var outside = SchedulePolicy.Evaluate(config, Monday(22), TimeSpan.Zero, Utc, Utc.AddMinutes(15));
        var shorter = SchedulePolicy.Evaluate(config, Monday(17), TimeSpan.Zero, Utc, Utc.AddMinutes(15));
        var expired = SchedulePolicy.Evaluate(config, Monday(22), TimeSpan.Zero, Utc, Utc.AddMinutes(-1));

        Assert.Equal(new AccessDecision(true, TimeSpan.FromMinutes(15), AccessReason.TemporaryGrant), outside);
        Assert.Equal(new AccessDecision(true, TimeSpan.FromHours(3), AccessReason.Allowed), shorter);
        Assert.Equal(AccessReason.OutsideSchedule, expired.Reason);
    }

    [Fact]
    public void BackToBackRangesCountAsOneStretchUpToMidnight()
    {
        // Ranges are sorted and joined: 17-19, 19-22 and 22-midnight form one stretch, so six
        // hours remain at 18:00.
        var config = Config(null, Range(22, 24), Range(17, 19), Range(19, 22));

        var decision = SchedulePolicy.Evaluate(config, Monday(18), TimeSpan.Zero, Utc, null);

        Assert.Equal(TimeSpan.FromHours(6), decision.Remaining);
    }

    [Fact]
    public void ValidatorNamesEachFaultInFrench()
    {
        // Five faults are set up, each giving one message: a blank user name, a grace of 2
        // seconds, an unknown time zone, a quota above 1440 and a range that ends before it
        // starts.
        var config = Config(2000, Range(20, 18));
        config.ChildAccount.UserName = " ";
        config.LockGraceSeconds = 2;
        config.TimeZoneId = "Fuseau/Inconnu";

        var errors = ScheduleConfigValidator.Validate(config);

        Assert.Equal(5, errors.Count);
        Assert.Contains(errors, e => e.Contains("childAccount.userName"));
        Assert.Contains(errors, e => e.StartsWith("lockGraceSeconds doit être compris entre 5 et 300"));
        Assert.Contains(errors, e => e.Contains("Fuseau horaire inconnu : « Fuseau/Inconnu »"));
        Assert.Contains("Lundi : le quota doit être compris entre 0 et 1440 minutes.", errors);
        Assert.Contains(errors, e => e.StartsWith("Lundi : la plage 20:00-18:00 est invalide"));
        // A range ending at midnight is valid, unlike the 20-18 range above.
        Assert.Empty(ScheduleConfigValidator.Validate(Config(60, Range(16, 24))));
    }
}
