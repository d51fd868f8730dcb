/*
 * Pairs this PC with an online account in two steps, using no access token. StartAsync calls the
 * start_pc_pairing RPC and returns a ticket holding the code to display, the secret and its
 * expiry. The caller then calls PollAsync repeatedly with that ticket. Each poll calls the
 * pc-finish-pairing function with code and secret. It maps 202 to Waiting, any other non-200
 * status to Failed, and 200 to a CloudLink built from the response body.
 */
using System.Net;
using System.Text.Json.Nodes;
using ParentalControl.Core.Configuration;

namespace ParentalControl.Core.Cloud;

/// <summary>Dialogue public du couplage côté PC : ICI il n'y a PAS de jeton — c'est le secret.</summary>
public sealed class CloudPairingClient(ICloudApi api, CloudEndpoint endpoint, TimeProvider? time = null)
{
    /// <summary>
    /// A TimeProvider passed in replaces the system clock, both for the expiry check and for
    /// PairedAtUtc.
    /// </summary>
    private readonly TimeProvider _time = time ?? TimeProvider.System;

    public async Task<CloudPairingTicket> StartAsync(
        string computerName,
        CancellationToken cancellationToken = default)
    {
        // A null or blank name becomes the fixed default; otherwise it is trimmed and then cut to
        // 60 characters, so a 75-character name sends only its first 60.
        var name = string.IsNullOrWhiteSpace(computerName) ? "Ordinateur" : computerName.Trim();
        var result = await api.RpcAsync(
            "start_pc_pairing",
            new { p_pc_name = name.Length > 60 ? name[..60] : name },
            accessToken: null, cancellationToken: cancellationToken).ConfigureAwait(false);

        var code = result?["code"]?.GetValue<string>();
        var secret = result?["secret"]?.GetValue<string>();
        var expiresAt = result?["expiresAt"]?.GetValue<DateTimeOffset>();
        // All three fields are required to build a ticket; a missing one, or a null result, raises
        // CloudException instead of returning a partial ticket.
        if (code is null || secret is null || expiresAt is null)
        {
            throw new CloudException("Réponse inattendue de Drarotec en ligne.");
        }
        return new CloudPairingTicket(code, secret, expiresAt.Value);
    }

    public async Task<CloudPairingResult> PollAsync(
        CloudPairingTicket ticket, CancellationToken cancellationToken = default)
    {
        // Expiry is checked locally before any network call, and the check already fails at
        // exactly ExpiresAtUtc.
        if (_time.GetUtcNow() >= ticket.ExpiresAtUtc)
        {
            return new CloudPairingResult(CloudPairingState.Failed, null, "Le code a expiré : affichez-en un nouveau.");
        }

        var (status, body) = await api.InvokeFunctionAsync(
            "pc-finish-pairing",
            new { code = ticket.Code, secret = ticket.Secret },
            accessToken: null, cancellationToken: cancellationToken).ConfigureAwait(false);

        // 202 means the code has not been scanned yet, so the caller keeps the same ticket and
        // polls again.
        if (status == HttpStatusCode.Accepted)
        {
            return new CloudPairingResult(CloudPairingState.Waiting, null,
                "En attente : scannez le code avec l'appli Drarotec.");
        }
        if (status != HttpStatusCode.OK)
        {
            // The server's error text is preferred; without it the message carries the numeric
            // status, e.g. 500.
            var error = body?["error"]?.ToString();
            return new CloudPairingResult(CloudPairingState.Failed, null,
                error ?? $"Drarotec en ligne a répondu une erreur ({(int)status}).");
        }

        // Absent fields become empty strings through Text, so IsComplete alone decides between
        // Paired and Failed; a trailing slash on the endpoint URL is dropped.
        var link = new CloudLink
        {
            ServerUrl = endpoint.Url.ToString().TrimEnd('/'),
            PcId = Text(body, "pcId"),
            PcName = Text(body, "pcName"),
            Email = Text(body, "email"),
            Password = Text(body, "password"),
            PairedAtUtc = _time.GetUtcNow(),
        };
        return link.IsComplete
            ? new CloudPairingResult(CloudPairingState.Paired, link, "Ordinateur « " + link.PcName + " » relié à votre compte Drarotec.")
            : new CloudPairingResult(CloudPairingState.Failed, null, "Réponse inattendue de Drarotec en ligne.");
    }

    private static string Text(JsonNode? node, string name) => node?[name]?.ToString() ?? string.Empty;
}
