namespace ParentalControl.Core.Hardening;

/// <summary>
/// Décide de relancer l'interface d'un enfant quand elle n'est plus là.
///
/// Le temps passe par <see cref="TimeProvider"/>, ce qui permet de le rejouer dans les tests
/// sans rien changer au moteur.
/// </summary>
public sealed class ChildUiWatchdogPolicy
{
    private readonly TimeProvider _time;
    /// <summary>
    /// One entry per session. It stays until Forget drops it.
    /// </summary>
    private readonly Dictionary<int, SessionWatch> _sessions = new();

    /// <summary>Délai avant de conclure à une disparition (laisse la place aux bascules d'écran et de session).</summary>
    public TimeSpan MissingDelay { get; init; } = TimeSpan.FromSeconds(20);
    /// <summary>Nombre maximal de relances pendant <see cref="LaunchWindow"/>, pour ne pas boucler.</summary>
    public int MaxLaunches { get; init; } = 5;
    public TimeSpan LaunchWindow { get; init; } = TimeSpan.FromMinutes(10);

    public ChildUiWatchdogPolicy(TimeProvider time)
    {
        _time = time;
    }

    public WatchdogAction Evaluate(int sessionId, bool isUiRunning)
    {
        var now = _time.GetTimestamp();
        if (!_sessions.TryGetValue(sessionId, out var watch))
        {
            watch = new SessionWatch();
            _sessions[sessionId] = watch;
        }

        if (isUiRunning)
        {
            // A running UI only clears the missing timer. The launch history and GaveUp are kept.
            watch.MissingSince = null;
            return WatchdogAction.None;
        }

        // The first missing report starts the delay, and later reports keep that start.
        watch.MissingSince ??= now;
        if (_time.GetElapsedTime(watch.MissingSince.Value, now) < MissingDelay)
        {
            return WatchdogAction.None;
        }

        // The window slides. With the defaults, a sixth relaunch inside 10 minutes returns GiveUp.
        // Relaunches resume once the oldest launch is 10 minutes old.
        watch.Launches.RemoveAll(t => _time.GetElapsedTime(t, now) >= LaunchWindow);
        if (watch.Launches.Count >= MaxLaunches)
        {
            // GiveUp is returned once per exhaustion. Only a new launch resets it.
            if (watch.GaveUp)
            {
                return WatchdogAction.None;
            }
            watch.GaveUp = true;
            return WatchdogAction.GiveUp;
        }

        watch.GaveUp = false;
        watch.Launches.Add(now);
        watch.MissingSince = now; // repart d'un nouveau délai pour la relance
        return WatchdogAction.Launch;
    }

    /// <summary>Oublie les sessions qui n'existent plus.</summary>
    public void Forget(IEnumerable<int> activeSessionIds)
    {
        var keep = activeSessionIds.ToHashSet();
        foreach (var sessionId in _sessions.Keys.Where(id => !keep.Contains(id)).ToList())
        {
            _sessions.Remove(sessionId);
        }
    }

    private sealed class SessionWatch
    {
        public long? MissingSince { get; set; }
        public bool GaveUp { get; set; }
        public List<long> Launches { get; } = [];
    }
}
