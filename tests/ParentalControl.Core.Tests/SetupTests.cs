/*
 * Tests the parts of the first-run wizard. These are the per-age presets for schedule, categories
 * and web filter, and the plan that merges presets with saved settings. They also cover the French
 * summary of choices, validation of the child's account name, and argument lists for the service
 * control tool. Each test calls static helpers with literal inputs and compares the result with
 * exact values, so any change of wording or preset values must be copied here.
 */
using ParentalControl.Core.Configuration;
using ParentalControl.Core.Filtering;
using ParentalControl.Core.Setup;

namespace ParentalControl.Core.Tests;

public sealed class SetupTests
{
    [Fact]
    public void EachAgeGroupHasItsQuotasLatestEndAndCategories()
    {
        // For each age group: quota minutes on a school day (Thursday), on Wednesday and at the
        // weekend (Sunday); the end of Monday's last allowed range; and whether the social-network
        // and dating categories are blocked.
        var expected = new Dictionary<AgeGroup, (int School, int Wednesday, int Weekend, TimeOnly SchoolEnd, bool SocialBlocked, bool DatingBlocked)>
        {
            [AgeGroup.Under8] = (30, 60, 60, new TimeOnly(19, 0), true, true),
            [AgeGroup.From8To11] = (60, 90, 120, new TimeOnly(19, 30), true, true),
            [AgeGroup.From12To14] = (90, 120, 180, new TimeOnly(21, 0), false, true),
            [AgeGroup.From15] = (120, 180, 240, new TimeOnly(22, 0), false, false),
        };

        foreach (var (group, values) in expected)
        {
            var days = SetupPresets.Schedule(group);
            var categories = SetupPresets.Categories(group);
            // All seven days must be present, even for days that share a rule.
            Assert.Equal(7, days.Count);
            Assert.Equal(values.School, days[DayOfWeek.Thursday].DailyQuotaMinutes);
            Assert.Equal(values.Wednesday, days[DayOfWeek.Wednesday].DailyQuotaMinutes);
            Assert.Equal(values.Weekend, days[DayOfWeek.Sunday].DailyQuotaMinutes);
            // [^1] takes the last of Monday's allowed ranges, so its end is the latest time
            // allowed on a school day.
            Assert.Equal(values.SchoolEnd, days[DayOfWeek.Monday].AllowedRanges[^1].End);
            Assert.Equal(values.SocialBlocked, categories.Contains("social_networks"));
            Assert.Equal(values.DatingBlocked, categories.Contains("dating"));
            Assert.Contains("adult", categories);
            // Every preset web filter must pass the validator with no errors.
            Assert.Empty(WebFilterValidator.Validate(SetupPresets.WebFilter(group)));
        }

        // Two days of one preset must be separate objects, so editing one day's rule cannot change
        // another day.
        Assert.NotSame(SetupPresets.Schedule(AgeGroup.Under8)[DayOfWeek.Monday], SetupPresets.Schedule(AgeGroup.Under8)[DayOfWeek.Tuesday]);
    }

    [Fact]
    public void SetupPlanKeepsWhatIsAlreadySaved()
    {
        // The presets do not set these values, so the plan must carry them over from what is
        // saved.
        var existingSchedule = new ScheduleConfig { LockGraceSeconds = 120, TimeZoneId = "Europe/Paris" };
        var existingFilter = new WebFilterConfig
        {
            BlockedDomains = ["jeux.test"],
            AllowedDomains = ["ecole.test"],
            UpstreamDnsServers = ["9.9.9.9"],
            AntiBypass = new AntiBypassOptions { BlockVpn = false },
        };

        var schedule = SetupPlan.BuildSchedule(" Lea ", AgeGroup.From12To14, existingSchedule);
        var filter = SetupPlan.BuildWebFilter(AgeGroup.From12To14, existingFilter);
        var fresh = SetupPlan.BuildSchedule("Tom", AgeGroup.Under8, null);

        Assert.Equal(("Lea", 120, "Europe/Paris"), (schedule.ChildAccount.UserName, schedule.LockGraceSeconds, schedule.TimeZoneId));
        Assert.Equal(180, schedule.Days[DayOfWeek.Saturday].DailyQuotaMinutes);
        Assert.Equal(["jeux.test", "ecole.test", "9.9.9.9"], filter.BlockedDomains.Concat(filter.AllowedDomains).Concat(filter.UpstreamDnsServers));
        Assert.False(filter.AntiBypass.BlockVpn);
        Assert.Equal(SetupPresets.Categories(AgeGroup.From12To14), filter.Categories);
        Assert.Equal((new ScheduleConfig().LockGraceSeconds, null), (fresh.LockGraceSeconds, fresh.TimeZoneId));
        Assert.Empty(ScheduleConfigValidator.Validate(fresh));
    }

    [Fact]
    public void SummaryListsTheWizardChoices()
    {
        var created = SetupPlan.Summary(" Lea ", createAccount: true, AgeGroup.From8To11, setsPin: true);
        var kept = SetupPlan.Summary("Tom", createAccount: false, AgeGroup.From15, setsPin: false);

        Assert.Equal(
        [
            new("Compte de l'enfant", "Lea (nouveau compte créé)"),
            new("Âge", "8 à 11 ans"),
            new("Temps d'écran", "1 h les jours d'école, 1 h 30 le mercredi, 2 h le week-end."),
            new("Sites bloqués", "Adulte, Jeux d'argent, Drogue, VPN, Proxys de contournement, Logiciels malveillants, Hameçonnage, Réseaux sociaux, Rencontres, Violence et haine, Téléchargement illégal."),
            new("Code parent", "Nouveau code enregistré"),
        ], created);
        // Without account creation or a new code, the values are the bare name and the text saying
        // the current code is kept.
        Assert.Equal(("Tom", "Code actuel conservé"), (kept[0].Value, kept[4].Value));
    }

    [Fact]
    public void ChildAccountNameRefusesWhatWindowsRefusesAndExistingAccounts()
    {
        string[] existing = ["Papa", "lea"];

        // Null means the name is accepted; surrounding spaces do not make it invalid.
        Assert.Null(ChildAccountName.Validate(" Tom ", existing));
        Assert.Equal("Indiquez le prénom de l'enfant (il sera le nom du compte).", ChildAccountName.Validate("  ", existing));
        // Twenty-one characters is one past the limit.
        Assert.Equal("Le nom du compte doit faire 20 caractères au plus.", ChildAccountName.Validate(new string('a', 21), existing));
        Assert.StartsWith("Le nom ne peut pas contenir ces caractères", ChildAccountName.Validate("Tom@maison", existing));
        // A tab is refused as well as punctuation such as @.
        Assert.StartsWith("Le nom ne peut pas contenir ces caractères", ChildAccountName.Validate("To\tm", existing));
        Assert.Equal("Le nom ne peut pas être composé seulement de points ou d'espaces.", ChildAccountName.Validate(". .", existing));
        // The existing list holds this name only in a different letter case, so the duplicate
        // check ignores case. The message tells the parent to pick the existing account instead.
        Assert.Equal("Un compte « Lea » existe déjà : choisissez-le dans la liste au lieu de le créer.", ChildAccountName.Validate("Lea", existing));
    }

    [Fact]
    public void ServiceRegistrationLinesAreReadyForScExe()
    {
        Assert.Equal(
            ["create", "ParentalControl", "binPath=", "\"C:\\Program Files\\PC\\Service.exe\"", "start=", "auto", "DisplayName=", "Drarotec – Protection"],
            ServiceRegistration.Create("\"C:\\Program Files\\PC\\Service.exe\""));
        Assert.Equal(["config", "ParentalControl", "binPath=", "\"C:\\S.exe\""], ServiceRegistration.Update("C:\\S.exe")[..4]);
        // In sc.exe terms, the failure counter resets after 86400 seconds, and the service
        // restarts after 5000, 5000 and then 30000 milliseconds.
        Assert.Equal(["failure", "ParentalControl", "reset=", "86400", "actions=", "restart/5000/restart/5000/restart/30000"], ServiceRegistration.Recovery());
        // Only the verb and the service name are pinned; the description text may change freely.
        Assert.Equal(["description", "ParentalControl"], ServiceRegistration.Description()[..2]);
        Assert.Equal(["delete", "ParentalControl"], ServiceRegistration.Delete());
    }
}
