// Exemple : les réglages proposés pour un âge, appliqués maintenant et à quelques sites.
// dotnet run --project examples/ParentalControl.Example -- From8To11 youtube.com dns.google
using System.Globalization;
using ParentalControl.Core.Filtering;
using ParentalControl.Core.Scheduling;
using ParentalControl.Core.Setup;

if (args.Length == 0 || !Enum.TryParse<AgeGroup>(args[0], ignoreCase: true, out var age) || !Enum.IsDefined(age))
{
    Console.Error.WriteLine($"Usage : <{string.Join('|', Enum.GetNames<AgeGroup>())}> [site…]");
    return 1;
}

var french = CultureInfo.GetCultureInfo("fr-FR");
var schedule = SetupPlan.BuildSchedule("enfant", age, existing: null);
var now = DateTimeOffset.Now;
var decision = SchedulePolicy.Evaluate(schedule, now.LocalDateTime, TimeSpan.Zero, now.ToUniversalTime(), null);
Console.WriteLine($"{SetupPresets.AgeGroups.First(a => a.Group == age).Label}, {now.ToString("dddd HH:mm", french)} : "
    + (decision.IsAllowed
        ? $"autorisé encore {decision.Remaining.ToString(@"h\:mm", french)}"
        : $"refusé ({AccessReasonText.ToFrench(decision.Reason)})"));

// Sans les listes téléchargées par le service, seuls les sites fixes du filtre s'appliquent.
var filter = new CompiledWebFilter(SetupPlan.BuildWebFilter(age, existing: null));
foreach (var site in args.Skip(1))
{
    var verdict = filter.Decide(site);
    Console.WriteLine($"  {site} : {(verdict.Verdict == FilterVerdict.Blocked ? "bloqué" : "autorisé")}"
        + (verdict.ListLabel is null ? string.Empty : $" ({verdict.ListLabel})"));
}

return 0;
