namespace ParentalControl.Core.Relay;

/// <summary>Connexion du PC au serveur relais, obtenue au jumelage.</summary>
public sealed class RelayClientSettings
{
    public const string FileName = "relais.dat";

    public DateTimeOffset PairedAtUtc { get; set; }

    public string ServerUrl { get; set; } = string.Empty;

    public string DeviceId { get; set; } = string.Empty;

    /// <summary>
    /// Long-lived device token from pairing; the server keeps only its hash.
    /// </summary>
    public string Token { get; set; } = string.Empty;
}
