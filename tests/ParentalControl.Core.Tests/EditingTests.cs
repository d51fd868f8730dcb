using ParentalControl.Core.Configuration;
using ParentalControl.Core.Editing;

namespace ParentalControl.Core.Tests;

public sealed class EditingTests
{
    private static TimeRange Range(int startHour, int endHour) =>
        new() { Start = new TimeOnly(startHour, 0), End = new TimeOnly(endHour % 24, 0) };

    [Fact]
    public void ScheduleRoundTripsThroughTheEditModel()
    {
        var saved = new ScheduleConfig
        {
            ChildAccount = new ChildAccountConfig { UserName = "Lea", Sid = "S-1-5-21-1" },
            LockGraceSeconds = 90,
            TimeZoneId = "UTC",
            Days =
            {
                [DayOfWeek.Monday] = new DayRule { AllowedRanges = [Range(17, 19)], DailyQuotaMinutes = 90 },
                [DayOfWeek.Saturday] = new DayRule { AllowedRanges = [Range(9, 12), Range(20, 24)] },
            },
        };

        var result = ScheduleEditModel.FromConfig(saved).ToConfig(saved);

        Assert.True(result.IsValid, string.Join(" ", result.Errors));
        var config = result.Config!;
        Assert.Equal(("Lea", "S-1-5-21-1", 90, "UTC"), (config.ChildAccount.UserName, config.ChildAccount.Sid, config.LockGraceSeconds, config.TimeZoneId));
        Assert.Equal([DayOfWeek.Monday, DayOfWeek.Saturday], config.Days.Keys.Order());
        Assert.Equal(90, config.Days[DayOfWeek.Monday].DailyQuotaMinutes);
        Assert.Null(config.Days[DayOfWeek.Saturday].DailyQuotaMinutes);
        Assert.Equal(
            [(TimeSpan.FromHours(9), TimeSpan.FromHours(12)), (TimeSpan.FromHours(20), TimeSpan.FromHours(24))],
            config.Days[DayOfWeek.Saturday].AllowedRanges.Select(r => (r.StartOffset, r.EndOffset)));
    }
}
