using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace ParentalControl.Core.Cloud;

/// <summary>Ticket affiché au parent : QR Code + code de repli en clair.</summary>
public sealed record CloudPairingTicket(string Code, string Secret, DateTimeOffset ExpiresAtUtc)
{
    /// <summary>
    /// The QR payload carries only the code; Secret is never included in it.
    /// </summary>
    public string QrPayload => "drarotec://pc?code=" + Code;
}

public enum CloudPairingState { Waiting, Paired, Failed, Expired, Invalid, Network }

public sealed record CloudPairingResult(CloudPairingState State, CloudLink? Link, string Message);
