namespace ParentalControl.Core.Relay;

/// <summary>
/// Croissance du délai entre deux tentatives de reconnexion au serveur relais : 5 s, 10 s, 20 s,
/// 40 s… puis plafond à 5 min, pour ne pas spammer un serveur en panne. Un peu d'aléatoire est
/// ajouté pour ne pas synchroniser toutes les machines.
/// </summary>
public sealed class ReconnectBackoff
{
    public static TimeSpan Initial { get; } = TimeSpan.FromSeconds(5);

    public static TimeSpan Maximum { get; } = TimeSpan.FromMinutes(5);

    private readonly Random _random;
    private int _attempt;

    public ReconnectBackoff(Random? random = null) => _random = random ?? Random.Shared;

    /// <summary>Délai à attendre avant la prochaine tentative, puis monte pour la suivante.</summary>
    public TimeSpan Next()
    {
        // Attempt 0 gives 5 s and attempt 5 gives 160 s. Attempt 6 would give 320 s, so it is
        // capped at 300 s. Capping the exponent at 16 keeps Math.Pow small however long the
        // attempts go on.
        var seconds = Math.Min(
            Maximum.TotalSeconds,
            Initial.TotalSeconds * Math.Pow(2, Math.Min(_attempt, 16)));
        _attempt++;

        // ±20 % de jitter autour de la valeur.
        var jitter = 0.8 + (_random.NextDouble() * 0.4);
        // The factor lies in [0.8, 1.2), so a capped 300 s delay becomes 240 to 360 s.
        return TimeSpan.FromSeconds(seconds * jitter);
    }

    public void Reset() => _attempt = 0;
}
