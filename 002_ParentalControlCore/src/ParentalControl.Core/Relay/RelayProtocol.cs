using ParentalControl.Core.Supervision;

namespace ParentalControl.Core.Relay;

/// <summary>
/// Constantes du protocole PC ⇄ serveur relais (WebSocket, messages JSON).
/// </summary>
public static class RelayProtocol
{
    /// <summary>Chemin du WebSocket côté PC sur le serveur relais.</summary>
    public const string PcWebSocketPath = "/ws/pc";

    /// <summary>Taille maximale d'un message accepté (octets).</summary>
    public const int MaxMessageBytes = 256 * 1024;

    /// <summary>Durée de vie maximale d'une commande : au-delà, le PC la refuse.</summary>
    public static readonly TimeSpan CommandLifetime = TimeSpan.FromMinutes(10);

    /// <summary>Dérive d'horloge tolérée entre le serveur relais et le PC de l'enfant.</summary>
    public static readonly TimeSpan MaxClockSkew = TimeSpan.FromMinutes(5);

    /// <summary>Attribution la plus longue qu'un accord parental puisse accorder (4 heures).</summary>
    public const int MaxGrantMinutes = 240;

    /// <summary>Taille maximale du motif d'une demande de temps.</summary>
    public const int MaxRequestMessageLength = 200;
}

/// <summary>
/// Décision de <see cref="RelayCommandGuard"/> sur une commande reçue du serveur relais.
/// </summary>
public enum CommandVerdict
{
    /// <summary>
    /// The only verdict after which the command id is remembered.
    /// </summary>
    Accepted,
    /// <summary>
    /// Only given once MaxClockSkew has also passed beyond ExpiresAtUtc.
    /// </summary>
    Expired,
    FromFuture,
    Replayed,
    /// <summary>
    /// Also returned when the replay memory is full, not only for bad content.
    /// </summary>
    Invalid
}
