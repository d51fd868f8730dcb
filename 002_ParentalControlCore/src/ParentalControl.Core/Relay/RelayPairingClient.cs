/*
 * Pairs the PC with the relay server and returns the settings it needs afterwards. The typed
 * address goes through RelayAddress, with http allowed only toward loopback, and the code through
 * RelayTokens. The code and computer name are then posted under the address's own path, and the
 * reply becomes a RelayClientSettings holding the device id and token. Network, TLS, timeout,
 * status and format failures come back as a result with a message and no settings, rather than as
 * exceptions.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Authentication;
using System.Text.Json;
using ParentalControl.Core.Configuration;

namespace ParentalControl.Core.Relay;

/// <summary>Résultat du jumelage du PC avec le serveur relais.</summary>
public sealed record RelayPairingResult(RelayClientSettings? Settings, string Message)
{
    /// <summary>
    /// Success depends only on Settings; a failed result carries just its message.
    /// </summary>
    public bool Success => Settings is not null;
}

/// <summary>
/// Jumelage du PC avec le serveur relais : soumet le code à 8 caractères saisi sur l'écran du
/// PC, reçoit le jeton long-vivant de cet appareil. Pur (pas de fichier, pas d'UI).
/// </summary>
public sealed class RelayPairingClient
{
    private readonly HttpClient _http;
    private readonly TimeProvider _time;

    public RelayPairingClient(HttpClient http, TimeProvider? time = null)
    {
        _http = http;
        _time = time ?? TimeProvider.System;
    }

    public async Task<RelayPairingResult> PairAsync(
        string address,
        string code,
        string computerName,
        CancellationToken cancellationToken = default)
    {
        var baseUri = RelayAddress.TryParseBase(address, allowInsecureLoopback: true, out var addressError);
        if (baseUri is null)
        {
            // TryParseBase always sets the error when it returns null, so the null-forgiving
            // operator holds.
            return Fail(addressError!);
        }

        // "abcd efgh" becomes "ABCDEFGH"; the body sends this form, without the dash.
        var normalized = RelayTokens.NormalizePairingCode(code);
        if (normalized is null)
        {
            return Fail("Code invalide : 8 caractères, par exemple ABCD-EFGH (créé par « pair-pc » sur le serveur).");
        }

        PairResponse? response;
        try
        {
            using var reply = await _http.PostAsJsonAsync(
                new Uri(baseUri, baseUri.AbsolutePath.TrimEnd('/') + "/api/pair/pc"),
                new { code = normalized, computerName },
                cancellationToken).ConfigureAwait(false);

            if (!reply.IsSuccessStatusCode)
            {
                // Only 400 and 429 get specific wording; any other status shows its number, e.g.
                // 502.
                var message = reply.StatusCode switch
                {
                    HttpStatusCode.BadRequest => "Le serveur a refusé le code (invalide, déjà utilisé ou expiré). Créez-en un nouveau avec « pair-pc ».",
                    HttpStatusCode.TooManyRequests => "Trop d'essais : patientez 10 minutes.",
                    _ => $"Le serveur a répondu une erreur ({(int)reply.StatusCode}). Vérifiez l'adresse et le reverse proxy.",
                };
                return Fail(message);
            }

            // A body that is not valid JSON, or not JSON content at all, is caught below as
            // JsonException or NotSupportedException.
            response = await reply.Content
                .ReadFromJsonAsync<PairResponse>(JsonDefaults.Options, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (HttpRequestException ex) when (ex.InnerException is AuthenticationException)
        {
            // Certificat TLS en échec — pas un souci de réseau.
            return Fail("Connexion sécurisée impossible : le certificat du serveur n'est pas valide pour cette adresse.");
        }
        catch (HttpRequestException ex)
        {
            // This general handler must stay after the TLS one, or certificate failures would be
            // reported as an unreachable server.
            return Fail($"Serveur injoignable ({ex.Message}). Vérifiez l'adresse et la connexion Internet.");
        }
        catch (TaskCanceledException)
        {
            // A TaskCanceledException, as from an HttpClient timeout, ends here.
            return Fail("Le serveur ne répond pas. Vérifiez l'adresse et la connexion Internet.");
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            return Fail("Réponse du serveur inattendue : l'adresse est-elle bien celle du serveur relais ?");
        }

        // A literal null body or a missing token or device id is treated like an unreadable reply.
        if (response is null || string.IsNullOrEmpty(response.Token) || string.IsNullOrEmpty(response.DeviceId))
        {
            return Fail("Réponse du serveur inattendue : l'adresse est-elle bien celle du serveur relais ?");
        }

        var settings = new RelayClientSettings
        {
            ServerUrl = baseUri.ToString().TrimEnd('/'),
            DeviceId = response.DeviceId,
            Token = response.Token,
            PairedAtUtc = _time.GetUtcNow(),
        };
        return new RelayPairingResult(settings, $"PC relié au serveur relais (appareil {response.DeviceId}). Le service s'y connecte dans les 30 secondes.");
    }

    private static RelayPairingResult Fail(string message) => new(null, message);

    private sealed record PairResponse(string DeviceId, string Token);
}
