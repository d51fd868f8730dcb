using System.Globalization;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using ParentalControl.Core.Configuration;

namespace ParentalControl.Core.Cloud;

/// <summary>
/// Canal Realtime Drarotec en ligne du PC : s'abonne aux changements de l'état
/// distant (ordres parent, réglages) et RÉDUIT la latence, sans jamais servir de
/// vérité. Le canal est un pur accélérateur : le repli de sécurité reste le seul
/// chemin qui fait foi. Une connexion qui tombe le signale ; l'appelant reconnecte.
/// </summary>
public sealed class RealtimeChannel
{
    /// <summary>
    /// Only messages on this topic carry join_ref "1". The phoenix heartbeat carries none.
    /// </summary>
    public const string Topic = "realtime:drarotec-pc";
    public static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(25);

    /// <summary>Classement d'un message reçu.</summary>
    public enum Incoming
    {
        /// <summary>Confirmation, pong, présence, bruit interne : aucune action.</summary>
        Other,
        /// <summary>Annonce d'un changement sur une table.</summary>
        Change,
        /// <summary>Abonnement refusé (canal rejeté, jeton invalide, table inconnue).</summary>
        Error,
    }

    /// <summary>
    /// Abonnement aux changements du PC : ordres et réglages. Le filtre limite les
    /// annonces au poste ; le jeton voyage dans la charge utile.
    /// </summary>
    public string JoinMessage(string pcId, string accessToken) =>
        Message(Topic, "phx_join", new JsonObject
        {
            ["config"] = new JsonObject
            {
                ["broadcast"] = new JsonObject { ["self"] = false },
                ["presence"] = new JsonObject { ["key"] = string.Empty },
                ["postgres_changes"] = new JsonArray(
                    Change("commands", pcId), Change("pc_settings", pcId)),
            },
            ["access_token"] = accessToken,
        });

    public string HeartbeatMessage() =>
        Message("phoenix", "heartbeat", new JsonObject());

    /// <summary>Renouvellement de jeton transmis au canal.</summary>
    public string AccessTokenMessage(string accessToken) =>
        Message(Topic, "access_token", new JsonObject { ["access_token"] = accessToken });

    /// <summary>Classe un message reçu du canal (JSON illisible = ignoré).</summary>
    public static Incoming Classify(string text)
    {
        JsonNode? message;
        try
        {
            message = JsonNode.Parse(text);
        }
        catch (System.Text.Json.JsonException)
        {
            // Unparsable text counts as noise, not a refusal, so it never drops the connection.
            return Incoming.Other;
        }
        var name = message?["event"]?.ToString();
        if (name == "postgres_changes")
        {
            return Incoming.Change;
        }
        var status = message?["payload"]?["status"]?.ToString();
        // A refusal is a phx_error, or a phx_reply or system message whose payload status is
        // "error".
        var failed = name == "phx_error" || (name is "phx_reply" or "system" && status == "error");
        return failed ? Incoming.Error : Incoming.Other;
    }

    /// <summary>Taille maximale d'un message reçu.</summary>
    private const int MaxMessageBytes = 256 * 1024;

    /// <summary>
    /// Maintient le canal ouvert jusqu'à l'annulation, l'abonnement refusé ou la
    /// connexion coupée (fermeture ou erreur). Le jeton est relu à chaque
    /// battement et renvoyé s'il a changé.
    /// </summary>
    public async Task RunAsync(
        Uri uri,
        string pcId,
        Func<CancellationToken, Task<string>> accessToken,
        Action onChange,
        CancellationToken cancellationToken)
    {
        using var socket = new ClientWebSocket();
        socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(30);
        await socket.ConnectAsync(uri, cancellationToken).ConfigureAwait(false);

        // The token is fetched after connecting and travels in the join payload.
        var token = await accessToken(cancellationToken).ConfigureAwait(false);
        await SendAsync(socket, JoinMessage(pcId, token), cancellationToken).ConfigureAwait(false);

        // The linked source lets the heartbeat stop when the receive loop ends, even if the
        // caller's token was not cancelled.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var heartbeat = HeartbeatLoopAsync(socket, accessToken, token, linked.Token);
        try
        {
            // A message of exactly 256 KiB still fits. A larger one throws on the next fragment
            // instead of growing the buffer.
            var buffer = new byte[MaxMessageBytes];
            while (socket.State == WebSocketState.Open && !cancellationToken.IsCancellationRequested)
            {
                var length = 0;
                ValueWebSocketReceiveResult result;
                do
                {
                    if (length >= buffer.Length)
                    {
                        throw new WebSocketException("Message temps réel trop grand.");
                    }
                    result = await socket.ReceiveAsync(buffer.AsMemory(length), cancellationToken)
                        .ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        // A close frame ends the run normally. The caller reconnects.
                        return;
                    }
                    length += result.Count;
                } while (!result.EndOfMessage);

                switch (Classify(Encoding.UTF8.GetString(buffer, 0, length)))
                {
                    case Incoming.Change:
                        onChange();
                        break;
                    case Incoming.Error:
                        // A refused subscription throws, so the caller reconnects instead of
                        // waiting on a dead channel.
                        throw new WebSocketException("Abonnement temps réel refusé.");
                }
            }
        }
        finally
        {
            // The heartbeat is cancelled and awaited before the socket is disposed. Only
            // cancellation, socket and cloud errors are swallowed.
            await linked.CancelAsync().ConfigureAwait(false);
            try
            {
                await heartbeat.ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is OperationCanceledException or WebSocketException or CloudException)
            {
            }
        }
    }

    private async Task HeartbeatLoopAsync(
        WebSocket socket,
        Func<CancellationToken, Task<string>> accessToken,
        string lastToken,
        CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested && socket.State == WebSocketState.Open)
        {
            await Task.Delay(HeartbeatInterval, cancellationToken).ConfigureAwait(false);
            await SendAsync(socket, HeartbeatMessage(), cancellationToken).ConfigureAwait(false);
            // A new token is sent only when it differs from the last one sent.
            var token = await accessToken(cancellationToken).ConfigureAwait(false);
            if (token != lastToken)
            {
                lastToken = token;
                await SendAsync(socket, AccessTokenMessage(token), cancellationToken)
                    .ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Interlocked keeps each ref unique even if messages are built concurrently.
    /// </summary>
    private int _ref;

    private string Message(string topic, string eventName, JsonObject payload) =>
        new JsonObject
        {
            ["topic"] = topic,
            ["event"] = eventName,
            ["payload"] = payload,
            ["ref"] = Interlocked.Increment(ref _ref).ToString(CultureInfo.InvariantCulture),
            ["join_ref"] = topic == Topic ? "1" : null,
        }.ToJsonString();

    /// <summary>
    /// "*" covers all change events. The filter limits them to rows whose pc_id equals this PC.
    /// </summary>
    private static JsonObject Change(string table, string pcId) => new()
    {
        ["event"] = "*",
        ["schema"] = "public",
        ["table"] = table,
        ["filter"] = "pc_id=eq." + pcId,
    };

    /// <summary>
    /// Each message goes out as one complete text frame.
    /// </summary>
    private static Task SendAsync(WebSocket socket, string text, CancellationToken cancellationToken) =>
        socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, cancellationToken);
}
