using System.Text.Json;
using System.Text.Json.Serialization;
using ParentalControl.Core.Blocklists;
using ParentalControl.Core.Configuration;
using ParentalControl.Core.Filtering;
using ParentalControl.Core.Scheduling;
using ParentalControl.Core.Supervision;

namespace ParentalControl.Core.Relay;

/// <summary>Lecture et écriture des messages échangés avec le serveur relais.</summary>
public static class RelaySerializer
{
    /// <summary>
    /// Uses the same JsonDefaults options as TryDeserialize, so written messages read back the same
    /// way.
    /// </summary>
    public static byte[] Serialize(RelayMessage message) =>
        JsonSerializer.SerializeToUtf8Bytes(message, JsonDefaults.Options);

    /// <summary>Lit un message reçu ; null s'il est vide, trop gros, illisible ou sans type.</summary>
    public static RelayMessage? TryDeserialize(ReadOnlySpan<byte> data)
    {
        // Size is checked before parsing, so an oversized frame never reaches the JSON reader. The
        // limit is 256 × 1024 = 262,144 bytes, and an empty frame is refused as well.
        if (data.Length == 0 || data.Length > RelayProtocol.MaxMessageBytes)
        {
            return null;
        }

        try
        {
            // A JSON null literal yields null here, which the Type check below turns into a
            // rejection.
            var message = JsonSerializer.Deserialize<RelayMessage>(data, JsonDefaults.Options);
            // A missing Type keeps its empty default, so such a message is treated like unreadable
            // input.
            return string.IsNullOrEmpty(message?.Type) ? null : message;
        }
        catch (JsonException)
        {
            // Only JsonException is caught, so malformed JSON gives callers null instead of an
            // exception.
            return null;
        }
    }
}

/// <summary>
/// Enveloppe JSON des messages échangés entre le PC et le serveur relais, dans les deux sens.
/// </summary>
public sealed class RelayMessage
{
    /// <summary>Type du message ; un message sans type est rejeté à la lecture.</summary>
    public string Type { get; set; } = string.Empty;

    public DateTimeOffset SentAtUtc { get; set; }

    /// <summary>L'heure UTC du serveur, si fournie.</summary>
    public DateTimeOffset? ServerTimeUtc { get; set; }

    public PcStatusPayload? Status { get; set; }
    public TimeRequestPayload? TimeRequest { get; set; }
    public TimeDecisionPayload? TimeDecision { get; set; }
    public TimeAdjustmentPayload? TimeAdjustment { get; set; }
    public LockPayload? Lock { get; set; }
    public RpcRequest? RpcRequest { get; set; }
    public RpcResponse? RpcResponse { get; set; }
}

/// <summary>État du PC envoyé au serveur relais.</summary>
public sealed class PcStatusPayload
{
    public bool IsEnforced { get; set; }
    public bool IsAllowed { get; set; }
    public bool IsChildActive { get; set; }
    public string? ReasonText { get; set; }
    /// <summary>
    /// Null when the status has no remaining time. Otherwise it holds whole seconds, rounded by
    /// RelayStatusBuilder.
    /// </summary>
    public double? RemainingSeconds { get; set; }
    public double ConsumedTodaySeconds { get; set; }
    /// <summary>
    /// Null when the status carries no web-filter information.
    /// </summary>
    public bool? WebFilterActive { get; set; }
    public DateTimeOffset? WebFilterSuspendedUntilUtc { get; set; }
    public bool IsLockedByParent { get; set; }
}

/// <summary>«&nbsp;Donnez-moi N minutes de temps&nbsp;» — une demande de l'enfant, envoyée via le serveur relais.</summary>
public sealed class TimeRequestPayload
{
    public string RequestId { get; set; } = string.Empty;
    public int Minutes { get; set; }
    public string? Message { get; set; }
    /// <summary>
    /// The outbox compares this with its own clock and drops requests older than CommandLifetime.
    /// </summary>
    public DateTimeOffset RequestedAtUtc { get; set; }
}

/// <summary>Réponse du parent à une demande de temps — courte durée de vie (voir <see cref="RelayCommandGuard"/>).</summary>
public sealed class TimeDecisionPayload
{
    public string CommandId { get; set; } = string.Empty;
    public string RequestId { get; set; } = string.Empty;
    /// <summary>
    /// When false, RelayCommandGuard does not check Minutes.
    /// </summary>
    public bool Accepted { get; set; }
    /// <summary>
    /// Must be 1 to MaxGrantMinutes when Accepted is true, or RelayCommandGuard rejects the
    /// decision.
    /// </summary>
    public int Minutes { get; set; }
    public DateTimeOffset IssuedAtUtc { get; set; }
    public DateTimeOffset ExpiresAtUtc { get; set; }
}

/// <summary>Correction du temps restant, en plus ou en moins — jamais un total redéfini.</summary>
public sealed class TimeAdjustmentPayload
{
    public string CommandId { get; set; } = string.Empty;
    /// <summary>
    /// Signed: positive adds time and negative removes it. Zero is rejected by RelayCommandGuard.
    /// </summary>
    public int Minutes { get; set; }
    public DateTimeOffset IssuedAtUtc { get; set; }
    public DateTimeOffset ExpiresAtUtc { get; set; }
}

/// <summary>Verrouillage du poste demandé par le parent.</summary>
public sealed class LockPayload
{
    public string CommandId { get; set; } = string.Empty;
    public DateTimeOffset IssuedAtUtc { get; set; }
    public DateTimeOffset ExpiresAtUtc { get; set; }
}

/// <summary>Requête de pilotage à distance : nom de méthode et données éventuelles.</summary>
public sealed class RpcRequest
{
    public string RpcId { get; set; } = string.Empty;
    public string Method { get; set; } = string.Empty;

    /// <summary>Remplacement complet du calendrier, le cas échéant.</summary>
    public RemoteSchedule? Schedule { get; set; }

    /// <summary>Remplacement complet des réglages web, le cas échéant.</summary>
    public RemoteWebFilter? WebFilter { get; set; }
}

/// <summary>Réponse du PC à une demande de pilotage.</summary>
public sealed class RpcResponse
{
    public string RpcId { get; set; } = string.Empty;
    public bool Ok { get; set; }
    public string? Message { get; set; }
    public List<string>? Errors { get; set; }
    public RemoteSettings? Settings { get; set; }
    public RemoteHistory? History { get; set; }
}

/// <summary>Le calendrier hebdomadaire, serialisé pour le relais.</summary>
public sealed class RemoteSchedule
{
    /// <summary>
    /// Keyed by DayOfWeek, so each day appears at most once.
    /// </summary>
    public Dictionary<DayOfWeek, DayRule> Days { get; set; } = new();
}

/// <summary>Réglages du filtrage web.</summary>
public sealed class RemoteWebFilter
{
    public FilterMode Mode { get; set; }
    /// <summary>
    /// Nullable, unlike the domain lists, so an absent value stays distinct from an empty list.
    /// </summary>
    public List<string>? Categories { get; set; }
    /// <summary>
    /// These defaults keep the lists non-null when the JSON property is missing.
    /// </summary>
    public List<string> BlockedDomains { get; set; } = [];
    public List<string> AllowedDomains { get; set; } = [];
}

/// <summary>Réglages actuels du PC, envoyés en réponse au pilotage à distance.</summary>
public sealed class RemoteSettings
{
    public string ChildUserName { get; set; } = string.Empty;
    public RemoteSchedule Schedule { get; set; } = new();
    public RemoteWebFilter? WebFilter { get; set; }
    public List<BlocklistStatusItem> Blocklists { get; set; } = [];
    public BlocklistStatusItem? ImportedBlocklist { get; set; }
}
