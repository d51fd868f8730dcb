namespace ParentalControl.Core.Hardening;

/// <summary>
/// Détecte un changement de l'horloge murale : les calendriers, les plages horaires, le
/// couvre-feu et la durée des pauses se basent tous sur cette même horloge. On compare le temps
/// qui s'est réellement écoulé entre deux lectures à ce que l'horloge murale a affiché.
///
/// Limite : le premier contrôle est consigné sans être comparé.
/// </summary>
public sealed class ClockJumpDetector
{
    private readonly TimeProvider _time;
    private readonly TimeSpan _threshold;
    private DateTimeOffset? _lastWall;
    private long _lastTimestamp;

    public ClockJumpDetector(TimeProvider time, TimeSpan? threshold = null)
    {
        _time = time;
        // La marge tolère de petits écarts entre les deux horloges.
        _threshold = threshold ?? TimeSpan.FromMinutes(2);
    }

    /// <summary>Saut de l'horloge (négatif pour un retour en arrière), ou <c>null</c> si rien d'anormal.</summary>
    public TimeSpan? Check()
    {
        var wall = _time.GetUtcNow();
        var timestamp = _time.GetTimestamp();
        TimeSpan? jump = null;

        if (_lastWall is { } previousWall)
        {
            // Wall delta minus real elapsed time. For example, the wall clock moves back 55
            // minutes while 5 minutes really pass: -55 - 5 = -60 minutes.
            var adjusted = (wall - previousWall) - _time.GetElapsedTime(_lastTimestamp, timestamp);
            // Duration() applies the threshold in both directions. A gap exactly equal to the
            // threshold is not reported.
            if (adjusted.Duration() > _threshold)
            {
                jump = adjusted;
            }
        }

        // The baseline moves even after a jump, so each change is reported once.
        _lastWall = wall;
        _lastTimestamp = timestamp;
        return jump;
    }
}
