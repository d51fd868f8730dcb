using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ParentalControl.Core.Configuration;

namespace ParentalControl.Core.Cloud;

/// <summary>Échec d'un appel cloud déjà formulé pour l'utilisateur. <see cref="Status"/> distingue un rejet métier
/// (4xx : le backend tranche) d'un incident transitoire (réseau, 5xx).</summary>
public sealed class CloudException : Exception
{
    /// <summary>
    /// Status stays null for transport failures and malformed token responses, so null means no
    /// backend verdict was received.
    /// </summary>
    public CloudException(string message, HttpStatusCode? status = null) : base(message) => Status = status;
    public HttpStatusCode? Status { get; }
    /// <summary>
    /// Both 400 and 401 count as refused credentials, so callers can tell a backend rejection apart
    /// from a network incident.
    /// </summary>
    public bool IsUnauthorized => Status is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized;
}

/// <summary>Jeton de session d'un compte Drarotec : ce que PostgREST/Realtime/Edge Functions attendent, et leur
/// date d'échéance pour rafraîchir sans attendre un 401.</summary>
public sealed record CloudTokens(string AccessToken, string RefreshToken, DateTimeOffset ExpiresAtUtc);

/// <summary>Accès au backend cloud.</summary>
public interface ICloudApi
{
    Task<CloudTokens> SignInAsync(string email, string password, CancellationToken cancellationToken);
    Task<CloudTokens> RefreshAsync(string refreshToken, CancellationToken cancellationToken);

    /// <summary>Appel RPC PostgREST authentifié (<c>/rest/v1/rpc/&lt;name&gt;</c>).</summary>
    Task<JsonNode?> RpcAsync(string function, object? arguments, string? accessToken, CancellationToken cancellationToken);

    /// <summary>Lecture PostgREST authentifiée (<c>/rest/v1/...</c>, RLS côté base).</summary>
    Task<JsonArray> SelectAsync(string query, string accessToken, CancellationToken cancellationToken);

    /// <summary>Appel d'une Edge Function (<c>/functions/v1/&lt;name&gt;</c>, corps JSON). Renvoie le statut HTTP en
    /// plus du corps, sans lever d'exception sur un statut d'échec ; seules les pannes de transport lèvent
    /// <see cref="CloudException"/>.</summary>
    Task<(HttpStatusCode Status, JsonNode? Body)> InvokeFunctionAsync(string name, object body, string? accessToken,
        CancellationToken cancellationToken);
}

/// <summary>
/// Accès HTTP au backend Supabase du compte Drarotec (auth + PostgREST + functions). Le HttpClient est injecté
/// par la couche de composition pour rester testable.
/// </summary>
public sealed class CloudApi : ICloudApi
{
    /// <summary>
    /// A copy of the shared options with indentation turned off, so request bodies go out compact.
    /// </summary>
    public static readonly JsonSerializerOptions WireOptions = new(JsonDefaults.Options) { WriteIndented = false };

    private readonly HttpClient _http;
    private readonly CloudEndpoint _endpoint;
    private readonly TimeProvider _time;

    public CloudApi(HttpClient http, CloudEndpoint endpoint, TimeProvider? time = null)
    {
        _http = http;
        _endpoint = endpoint;
        // Tests can inject a TimeProvider to control the token expiry computed in TokenAsync.
        _time = time ?? TimeProvider.System;
    }

    /// <summary>Connexion email + mot de passe au compte cloud.</summary>
    public Task<CloudTokens> SignInAsync(string email, string password, CancellationToken cancellationToken) =>
        TokenAsync("password", new { email, password }, cancellationToken);

    public Task<CloudTokens> RefreshAsync(string refreshToken, CancellationToken cancellationToken) =>
        TokenAsync("refresh_token", new { refresh_token = refreshToken }, cancellationToken);

    public async Task<JsonNode?> RpcAsync(string function, object? arguments, string? accessToken, CancellationToken cancellationToken)
    {
        using var request = Request(HttpMethod.Post, "rest/v1/rpc/" + function, accessToken, arguments);
        var text = await SendAsync(request, cancellationToken).ConfigureAwait(false);
        // An empty body (an RPC with no result) yields null instead of a parse failure; non-empty
        // invalid JSON still throws JsonException.
        return text.Length == 0 ? null : JsonNode.Parse(text);
    }

    public async Task<JsonArray> SelectAsync(string query, string accessToken, CancellationToken cancellationToken)
    {
        using var request = Request(HttpMethod.Get, "rest/v1/" + query, accessToken, null);
        var text = await SendAsync(request, cancellationToken).ConfigureAwait(false);
        // Any JSON result that is not an array becomes an empty array; invalid JSON throws.
        return JsonNode.Parse(text) as JsonArray ?? [];
    }

    public async Task<(HttpStatusCode Status, JsonNode? Body)> InvokeFunctionAsync(string name, object body,
        string? accessToken, CancellationToken cancellationToken)
    {
        using var request = Request(HttpMethod.Post, "functions/v1/" + name, accessToken, body);
        // SafeSendAsync only wraps transport errors, so failure statuses come back to the caller
        // with their body instead of being thrown.
        using var response = await SafeSendAsync(request, cancellationToken).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        return (response.StatusCode, TryParse(text));
    }

    /// <summary>Flux de jeton (grant password/refresh côté auth). Les identifiants refusés remontent en
    /// <see cref="CloudException"/> (<see cref="CloudException.IsUnauthorized"/>).</summary>
    private async Task<CloudTokens> TokenAsync(string grant, object body, CancellationToken cancellationToken)
    {
        using var request = Request(HttpMethod.Post, "auth/v1/token?grant_type=" + grant, accessToken: null, body);
        var text = await SendAsync(request, cancellationToken).ConfigureAwait(false);
        var document = JsonNode.Parse(text);
        var accessToken = document?["access_token"]?.GetValue<string>();
        var refreshToken = document?["refresh_token"]?.GetValue<string>();
        // A missing expires_in falls back to 3600 seconds: tokens received at 10:00 UTC are then
        // treated as expiring at 11:00 UTC.
        var expiresIn = document?["expires_in"]?.GetValue<int>() ?? 3600;
        // Both tokens are required; a success response lacking either is rejected rather than
        // returned half-filled.
        if (string.IsNullOrEmpty(accessToken) || string.IsNullOrEmpty(refreshToken))
        {
            throw new CloudException("Réponse d'authentification inattendue.");
        }
        return new CloudTokens(accessToken, refreshToken, _time.GetUtcNow().AddSeconds(expiresIn));
    }

    private HttpRequestMessage Request(HttpMethod method, string path, string? accessToken, object? body)
    {
        var request = new HttpRequestMessage(method, new Uri(_endpoint.Url, path));
        request.Headers.Add("apikey", _endpoint.AnonKey);
        // With no user token the anon key is also sent as bearer, so token grants and anonymous
        // calls still carry an Authorization header.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken ?? _endpoint.AnonKey);
        if (body is not null)
        {
            // A null body leaves Content unset, so SelectAsync sends a GET with no body.
            request.Content = new StringContent(JsonSerializer.Serialize(body, WireOptions), Encoding.UTF8, "application/json");
        }
        return request;
    }

    /// <summary>Appel immédiat : <see cref="CloudException"/> sur statut d'échec, sans nouvelle tentative.</summary>
    private async Task<string> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        using var response = await SafeSendAsync(request, cancellationToken).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            var backendMessage = TryParse(text) as JsonObject;
            // Fields are tried in this order: message, error_description, msg, error; if none is
            // present the message carries the numeric status, e.g. 503.
            var message = backendMessage?["message"]?.ToString() ?? backendMessage?["error_description"]?.ToString()
                          ?? backendMessage?["msg"]?.ToString() ?? backendMessage?["error"]?.ToString()
                          ?? $"Drarotec en ligne a répondu une erreur ({(int)response.StatusCode}).";
            throw new CloudException(message, response.StatusCode);
        }
        return text;
    }

    private async Task<HttpResponseMessage> SafeSendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        try
        {
            return await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException exception)
        {
            throw new CloudException($"Drarotec en ligne injoignable ({exception.Message}). Vérifiez la connexion Internet.");
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Reached only when the caller's token was not cancelled, i.e. an HttpClient timeout;
            // a cancellation by the caller propagates unchanged.
            throw new CloudException("Drarotec en ligne ne répond pas. Vérifiez la connexion Internet.");
        }
    }

    private static JsonNode? TryParse(string text)
    {
        try
        {
            // Empty or non-JSON text such as an HTML error page yields null, so building an error
            // message never fails on the body itself.
            return text.Length == 0 ? null : JsonNode.Parse(text);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
