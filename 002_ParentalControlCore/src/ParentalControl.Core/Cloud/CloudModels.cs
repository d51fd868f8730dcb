/*
 * Checks the backend address and anon key and turns them into an endpoint, derives the Realtime
 * WebSocket address from it, and defines the pairing link saved under a fixed file name. TryCreate
 * returns null on bad input instead of throwing.
 */
using ParentalControl.Core.Configuration;

namespace ParentalControl.Core.Cloud;

/// <summary>Point d'accès du backend Drarotec (URL + clé publique). Sur le poste : https partout sauf loopback de dev.</summary>
public sealed record CloudEndpoint(Uri Url, string AnonKey)
{
    /// <summary>
    /// Only https is accepted, except plain http to a loopback host when allowInsecureLoopback is
    /// set. A blank value or a non-absolute URL also gives null.
    /// </summary>
    public static CloudEndpoint? TryCreate(string? url, string? anonKey, bool allowInsecureLoopback = false)
    {
        if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(anonKey) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var value))
        {
            return null;
        }
        if (value.Scheme != Uri.UriSchemeHttps && !(allowInsecureLoopback && value.IsLoopback && value.Scheme == Uri.UriSchemeHttp))
        {
            return null;
        }
        return new CloudEndpoint(new Uri(value.GetLeftPart(UriPartial.Authority)), anonKey.Trim());
    }

    /// <summary>Endpoint WebSocket Realtime du même backend.</summary>
    public Uri RealtimeUri => new(
        $"{(Url.Scheme == Uri.UriSchemeHttps ? "wss" : "ws")}://{Url.Authority}/realtime/v1/websocket?apikey={Uri.EscapeDataString(AnonKey)}&vsn=1.0.0");
}

/// <summary>Lien posé par l'appairage cloud, enregistré sous <c>drarotec-cloud.dat</c>.</summary>
public sealed class CloudLink
{
    public const string FileName = "drarotec-cloud.dat";

    public DateTimeOffset PairedAtUtc { get; set; }
    public string ServerUrl { get; set; } = string.Empty;
    public string PcId { get; set; } = string.Empty;
    public string PcName { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;

    public string Password { get; set; } = string.Empty;

    /// <summary>
    /// PcName and PairedAtUtc are not needed for the link to count as complete.
    /// </summary>
    public bool IsComplete => ServerUrl.Length > 0 && PcId.Length > 0 && Email.Length > 0 && Password.Length > 0;
}
