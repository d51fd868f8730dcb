/*
 * Checks the edit models between the settings screens and the saved configuration:
 * ScheduleEditModel and DayEditModel turn typed text into a ScheduleConfig, WebFilterEditModel
 * does the same for a WebFilterConfig, and TimeText parses hour strings. ToConfig takes the
 * previously saved config, or null, and returns either a config or French error messages for the
 * screen. Round-trip tests going through FromConfig and then ToConfig confirm nothing is lost; the
 * others pin the starter week, exact error texts, and helpers such as CopyDay, AddRange,
 * TryAddDomain and ApplyStatuses.
 */
using ParentalControl.Core.Blocklists;
using ParentalControl.Core.Configuration;
using ParentalControl.Core.Editing;
using ParentalControl.Core.Filtering;

namespace ParentalControl.Core.Tests;

public sealed class EditingTests
{
    /// <summary>
    /// TimeOnly cannot hold 24:00, so an end hour of 24 becomes 00:00 through % 24; such an end is
    /// read back as an offset of 24 hours.
    /// </summary>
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

        // The saved config is passed as the base; the assertions then check that the account,
        // grace period, time zone and both days come back unchanged.
        var result = ScheduleEditModel.FromConfig(saved).ToConfig(saved);

        Assert.True(result.IsValid, string.Join(" ", result.Errors));
        var config = result.Config!;
        Assert.Equal(("Lea", "S-1-5-21-1", 90, "UTC"), (config.ChildAccount.UserName, config.ChildAccount.Sid, config.LockGraceSeconds, config.TimeZoneId));
        // Only Monday and Saturday were set, and the other days stay absent rather than being
        // filled in.
        Assert.Equal([DayOfWeek.Monday, DayOfWeek.Saturday], config.Days.Keys.Order());
        Assert.Equal(90, config.Days[DayOfWeek.Monday].DailyQuotaMinutes);
        // A day without a quota keeps a null quota, not zero.
        Assert.Null(config.Days[DayOfWeek.Saturday].DailyQuotaMinutes);
        // The 20:00–00:00 range comes back with an end offset of 24 hours, so it ends after it
        // starts.
        Assert.Equal(
            [(TimeSpan.FromHours(9), TimeSpan.FromHours(12)), (TimeSpan.FromHours(20), TimeSpan.FromHours(24))],
            config.Days[DayOfWeek.Saturday].AllowedRanges.Select(r => (r.StartOffset, r.EndOffset)));
    }

    [Fact]
    public void WithoutScheduleTheStarterRulesGiveAValidWeek()
    {
        // A null config gives the starter rules; only the child's user name must still be
        // supplied.
        var model = ScheduleEditModel.FromConfig(null);
        model.ChildUserName = "Lea";

        var config = model.ToConfig(null).Config!;

        // Starter week: all seven days, 120 minutes on Wednesday, two ranges on Sunday, and Monday
        // 17:00–19:30 with 60 minutes.
        Assert.Equal(7, config.Days.Count);
        Assert.Equal(120, config.Days[DayOfWeek.Wednesday].DailyQuotaMinutes);
        Assert.Equal(2, config.Days[DayOfWeek.Sunday].AllowedRanges.Count);
        var monday = Assert.Single(config.Days[DayOfWeek.Monday].AllowedRanges);
        Assert.Equal((new TimeOnly(17, 0), new TimeOnly(19, 30), 60), (monday.Start, monday.End, config.Days[DayOfWeek.Monday].DailyQuotaMinutes));
        // The grace period falls back to the ScheduleConfig default, and Sid stays null because
        // only a user name was typed.
        Assert.Equal(new ScheduleConfig().LockGraceSeconds, config.LockGraceSeconds);
        Assert.Null(config.ChildAccount.Sid);
    }

    [Fact]
    public void TypingMistakesGiveFrenchErrorsAndNoConfig()
    {
        // No user name is set, so the account error comes first.
        var model = ScheduleEditModel.FromConfig(new ScheduleConfig());
        model[DayOfWeek.Monday].IsAllowed = true;
        // Minute 61 is out of range, so this start is invalid.
        model[DayOfWeek.Monday].Ranges.Add(new TimeRangeEditModel("8h61", "10:00"));
        model[DayOfWeek.Tuesday].IsAllowed = true;
        model[DayOfWeek.Tuesday].Ranges.Add(new TimeRangeEditModel("18:00", "17:00"));
        model[DayOfWeek.Tuesday].Ranges.Add(new TimeRangeEditModel("19:00", "25"));
        model[DayOfWeek.Wednesday].IsAllowed = true;
        // Wednesday's range is valid; its error comes from the quota alone.
        model[DayOfWeek.Wednesday].Ranges.Add(new TimeRangeEditModel("9:00", "24"));
        model[DayOfWeek.Wednesday].HasQuota = true;
        // 75 is outside the 0–59 range of the minutes field, which is separate from the hours
        // field.
        model[DayOfWeek.Wednesday].QuotaMinutes = "75";
        // Allowed with no range at all is its own error.
        model[DayOfWeek.Thursday].IsAllowed = true;

        var result = model.ToConfig(null);

        Assert.Null(result.Config);
        // Errors follow the account error, then Monday to Thursday; a day with several ranges
        // names them "plage 1", "plage 2", while a day with one range gives only the day name.
        Assert.Equal(
        [
            "Choisissez le compte Windows de l'enfant.",
            "Lundi : heure de début « 8h61 » invalide (exemple : 16:30).",
            "Mardi, plage 1 : la fin (17:00) doit être après le début (18:00). Pour aller après minuit, ajoutez une plage le lendemain matin.",
            "Mardi, plage 2 : heure de fin « 25 » invalide (exemple : 19:30, ou 24:00 pour minuit).",
            "Mercredi : temps d'écran invalide (heures de 0 à 24, minutes de 0 à 59).",
            "Jeudi : ajoutez au moins une plage horaire, ou décochez « Autorisé ».",
        ], result.Errors);
    }

    [Fact]
    public void QuotaOverADayIsRefusedAndSharedRulesReachTheValidator()
    {
        var model = ScheduleEditModel.FromConfig(null);
        model.ChildUserName = "Lea";
        // 24 hours plus 30 minutes exceeds one day.
        model[DayOfWeek.Monday].QuotaHours = "24";
        model[DayOfWeek.Monday].QuotaMinutes = "30";

        Assert.Equal(["Lundi : le temps d'écran ne peut pas dépasser 24 heures."], model.ToConfig(null).Errors);

        model[DayOfWeek.Monday].QuotaHours = "1";
        // With a valid quota of 1 h 30, the only error comes from the base config's grace of 1000
        // s, outside 5–300, which shows the base goes through the shared validator.
        var errors = model.ToConfig(new ScheduleConfig { LockGraceSeconds = 1000 }).Errors;
        Assert.Equal(["lockGraceSeconds doit être compris entre 5 et 300 secondes."], errors);
    }

    [Fact]
    public void CopyDayCopiesOnlyOntoOtherDaysAndIndependently()
    {
        var model = ScheduleEditModel.FromConfig(null);
        model[DayOfWeek.Monday].HasQuota = false;

        // Monday in its own target list is skipped, so only Wednesday is overwritten.
        model.CopyDay(DayOfWeek.Monday, [DayOfWeek.Monday, DayOfWeek.Wednesday]);
        // Editing Monday after the copy leaves Wednesday at 19:30: the copy shares no range
        // objects with the source.
        model[DayOfWeek.Monday].Ranges[0].End = "18:00";

        var wednesday = model[DayOfWeek.Wednesday];
        Assert.False(wednesday.HasQuota);
        Assert.Equal([("17:00", "19:30")], wednesday.Ranges.Select(r => (r.Start, r.End)));
        // Saturday was not a target and keeps its two starter ranges.
        Assert.Equal(2, model[DayOfWeek.Saturday].Ranges.Count);
    }

    [Fact]
    public void AddRangeFollowsTheLastRangeOrStartsAtFourPm()
    {
        var day = new DayEditModel(DayOfWeek.Friday);
        day.AddRange();
        day.AddRange();
        day.Ranges.Add(new TimeRangeEditModel("21:00", "24:00"));
        day.AddRange();

        // Trace: an empty day gets 16:00–18:00; after an end of 18:00 the next starts an hour
        // later, 19:00–20:00; after a range ending at 24:00 it falls back to 16:00–18:00.
        Assert.Equal([("16:00", "18:00"), ("19:00", "20:00"), ("21:00", "24:00"), ("16:00", "18:00")], day.Ranges.Select(r => (r.Start, r.End)));
    }

    [Fact]
    public void TimeTextReadsWhatParentsTypeAndMidnightOnlyAsAnEnd()
    {
        // Accepted forms: a colon, a one-digit hour, an "h" suffix, a dot as separator, and
        // surrounding spaces; 8:05 is 8 hours plus 5/60.
        foreach (var (text, expected) in new[] { ("16:30", 16.5), ("8:05", 8 + 5 / 60.0), ("9h", 9), ("9.30", 9.5), (" 7 ", 7) })
        {
            Assert.True(TimeText.TryParse(text, allowMidnightEnd: false, out var value), text);
            Assert.Equal(TimeSpan.FromHours(expected), value);
        }

        Assert.True(TimeText.TryParse("24", allowMidnightEnd: true, out var end));
        Assert.True(TimeText.TryParse("0:00", allowMidnightEnd: true, out var midnight));
        // With allowMidnightEnd, both "24" and "0:00" mean 24 hours, the end of the day.
        Assert.Equal((TimeSpan.FromHours(24), TimeSpan.FromHours(24)), (end, midnight));
        // Rejected without that flag: 24, one-digit minutes, minute 60, 24:30, three parts, words,
        // empty and null.
        Assert.All(new[] { "24", "8:5", "12:60", "24:30", "1:2:3", "midi", "", null },
            text => Assert.False(TimeText.TryParse(text, allowMidnightEnd: false, out _), text));
        // 24 hours is written as "24:00".
        Assert.Equal("24:00", TimeText.Format(TimeSpan.FromHours(24)));
    }

    [Fact]
    public void WebFilterRoundTripsThroughTheEditModel()
    {
        var saved = new WebFilterConfig
        {
            Mode = FilterMode.Allowlist,
            BlockedDomains = ["jeux.test"],
            AllowedDomains = ["ecole.test", "wikipedia.org"],
            Categories = ["adult", "vpn"],
            UpstreamDnsServers = ["9.9.9.9"],
            AntiBypass = new AntiBypassOptions
            {
                BlockVpn = false,
                CloseUnmanagedBrowsers = false,
                AllowedExtensions = ["cjpalhdlnbpafiamejdnhcphjbkeiagm"],
                ExtraBlockedApplications = ["jeu.exe", "autre.exe"],
            },
        };

        // disabled is false because a filter config was supplied.
        var config = WebFilterEditModel.FromConfig(saved).ToConfig(saved, out var disabled).Config!;

        Assert.False(disabled);
        Assert.Equal(FilterMode.Allowlist, config.Mode);
        Assert.Equal(saved.BlockedDomains, config.BlockedDomains);
        Assert.Equal(saved.AllowedDomains, config.AllowedDomains);
        Assert.Equal(saved.Categories, config.Categories);
        Assert.Equal(["9.9.9.9"], config.UpstreamDnsServers);
        // Options not set in saved come back true, and the two turned off stay false.
        Assert.Equal(
            (true, true, false, true, false, true),
            (config.AntiBypass.BlockDnsOverHttps, config.AntiBypass.DisablePrivateBrowsing, config.AntiBypass.BlockVpn,
                config.AntiBypass.LockProxySettings, config.AntiBypass.CloseUnmanagedBrowsers, config.AntiBypass.BlockExtensions));
        Assert.Equal(saved.AntiBypass.AllowedExtensions, config.AntiBypass.AllowedExtensions);
        Assert.Equal(saved.AntiBypass.ExtraBlockedApplications, config.AntiBypass.ExtraBlockedApplications);
    }

    [Fact]
    public void WebFilterOffGivesNoConfigAndInvalidSettingsGiveScreenErrors()
    {
        var model = WebFilterEditModel.FromConfig(null);

        var off = model.ToConfig(null, out var disabled);
        Assert.True(disabled);
        // A model built from null is off: no config, no errors and disabled set, unlike invalid
        // settings, which give a null config with errors.
        Assert.Equal((null, 0), (off.Config, off.Errors.Count));

        model.IsEnabled = true;
        model.IsAllowlistMode = true;
        // A full path instead of a bare program name is refused.
        model.ExtraBlockedApplicationsText = "C:\\jeu.exe";
        var invalid = model.ToConfig(null, out _);
        Assert.Null(invalid.Config);
        Assert.Equal(
        [
            "En mode liste blanche, indiquez au moins un domaine autorisé (« Sites autorisés »).",
            "« C:\\jeu.exe » n'est pas un nom de programme valide (exemple attendu : jeu.exe, sans dossier).",
        ], invalid.Errors);
        // Setting IsAllowlistMode makes IsBlocklistMode read false.
        Assert.False(model.IsBlocklistMode);
    }

    [Fact]
    public void TryAddDomainNormalisesPastedAddressesAndRefusesDuplicatesAndInvalidNames()
    {
        var list = new System.Collections.ObjectModel.ObservableCollection<string>();

        // A null result means the entry was added; the scheme, www, path, query, upper case and
        // spaces are stripped, leaving youtube.com.
        Assert.Null(WebFilterEditModel.TryAddDomain(list, " https://www.YouTube.com/watch?v=1 "));
        // "*.youtube.com" normalises to the same name, so it is refused as a duplicate.
        Assert.Equal("« youtube.com » est déjà dans la liste.", WebFilterEditModel.TryAddDomain(list, "*.youtube.com"));
        Assert.Equal("« pas un site » n'est pas une adresse de site valide (exemple : youtube.com).", WebFilterEditModel.TryAddDomain(list, "pas un site"));
        Assert.Equal(["youtube.com"], list);
    }

    [Fact]
    public void ApplyStatusesFillsTheMatchingCategories()
    {
        var model = WebFilterEditModel.FromConfig(null);

        model.ApplyStatuses([new BlocklistStatusItem("vpn", "VPN", "", "À jour.", 3), new BlocklistStatusItem("inconnue", "", "", "x", 0)]);

        Assert.Equal("À jour.", model.Categories.Single(c => c.Key == "vpn").Status);
        // The unknown key "inconnue" matches no category and is ignored; every other category
        // keeps an empty status.
        Assert.All(model.Categories.Where(c => c.Key != "vpn"), c => Assert.Equal(string.Empty, c.Status));
    }
}
