namespace ParentalControl.Core.Editing;

/// <summary>Noms de jours écrits en dur, indépendants de la culture du système.</summary>
public static class FrenchDays
{
    /// <summary>
    /// Sunday falls through to the default, and so does any value outside Monday..Saturday.
    /// </summary>
    public static string Name(DayOfWeek day) => day switch
    {
        DayOfWeek.Monday => "Lundi",
        DayOfWeek.Tuesday => "Mardi",
        DayOfWeek.Wednesday => "Mercredi",
        DayOfWeek.Thursday => "Jeudi",
        DayOfWeek.Friday => "Vendredi",
        DayOfWeek.Saturday => "Samedi",
        _ => "Dimanche",
    };
}
