using System.Globalization;

namespace ParentalControl.Core.Editing;

/// <summary>
/// Heures telles qu'un parent les écrit (« 15:00 », « 24 », « 9h »). Une seule conversion partagée
/// évite que deux écrans ne comprennent pas la même chose par « 24:00 ».
/// </summary>
public static class TimeText
{
    /// <summary>
    /// Accepté : « 16:30 », « 8:05 », « 9h », « 9.30 », « 24 ».
    /// <paramref name="allowMidnightEnd"/> : la fin d'un créneau peut valoir 24:00 (« jusqu'à minuit »).
    /// </summary>
    public static bool TryParse(string? text, bool allowMidnightEnd, out TimeSpan value)
    {
        value = TimeSpan.Zero;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // "9h30", "9.30" and "9:30" all parse the same way. "9h" splits into ["9", ""].
        var cleaned = text.Trim().ToLowerInvariant().Replace('h', ':').Replace('.', ':');
        var parts = cleaned.Split(':');
        if (parts.Length > 2 || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var h))
        {
            return false;
        }

        var m = 0;
        // An empty minutes part, as in "9h" or "9:", counts as 0 minutes.
        if (parts.Length == 2 && parts[1].Length > 0)
        {
            // Les minutes s'écrivent toujours sur deux chiffres (« 08:05 »).
            if (parts[1].Length != 2 || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out m))
            {
                return false;
            }
        }

        // Hour 24 is accepted only as exactly 24:00.
        if (m > 59 || h > 24 || (h == 24 && m > 0))
        {
            return false;
        }

        value = new TimeSpan(h, m, 0);
        // For an end time, "0" and "00:00" become 24:00, so midnight means the end of the day, not
        // its start.
        if (allowMidnightEnd && value == TimeSpan.Zero)
        {
            value = TimeSpan.FromHours(24);
        }

        return allowMidnightEnd || h < 24;
    }

    /// <summary>
    /// TotalHours is used so that 24:00 formats as "24:00" and not as "00:00".
    /// </summary>
    public static string Format(TimeSpan value) => $"{(int)value.TotalHours:00}:{value.Minutes:00}";
}
