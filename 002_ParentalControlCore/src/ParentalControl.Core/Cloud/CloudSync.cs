/*
 * Synchronises this PC with the online service through ICloudApi, taking tokens from CloudSession.
 * SyncFastAsync sends queued time requests from RelayOutbox and then the status. SyncFullAsync
 * does the same, then fetches and acknowledges parent commands, applies desired settings, reports
 * current ones and uploads history every six hours. Commands go through SessionSupervisor and
 * settings through RemoteControlHandler; nothing is changed directly here. The private fields
 * remember what was last sent and when, so unchanged data is only resent after its interval;
 * MarkAllDirty clears that memory.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using ParentalControl.Core.Configuration;
using ParentalControl.Core.Relay;
using ParentalControl.Core.Supervision;
using Microsoft.Extensions.Logging;

namespace ParentalControl.Core.Cloud;

/// <summary>
/// Une passe de synchronisation avec Drarotec en ligne : remonte l'état, récupère les
/// ordres du parent (RPC, puis accusé de traitement), applique les réglages, envoie
/// l'historique. Les ordres passent par les MÊMES points d'entrée que le relais
/// éprouvé (verrou distant, allocations) : aucune voie alternative.
/// </summary>
public sealed class CloudSync(
    ICloudApi api,
    CloudSession session,
    SessionSupervisor supervisor,
    RemoteControlHandler remoteControl,
    RelayOutbox outbox,
    TimeProvider time,
    ILogger logger)
{
    /// <summary>
    /// Unchanged status is still resent once this long has passed since the last send.
    /// </summary>
    public static readonly TimeSpan StatusInterval = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Minimum gap between history uploads, checked only in full passes.
    /// </summary>
    public static readonly TimeSpan HistoryInterval = TimeSpan.FromHours(6);
    /// <summary>
    /// Unchanged current settings are re-reported at this interval.
    /// </summary>
    public static readonly TimeSpan SettingsReportInterval = TimeSpan.FromMinutes(5);

    private string? _lastStatusKey;
    private string? _lastSettingsJson;
    /// <summary>
    /// MinValue makes the first elapsed-time check huge, so the first pass always sends.
    /// </summary>
    private DateTimeOffset _lastStatusSent = DateTimeOffset.MinValue;
    private DateTimeOffset _lastHistorySent = DateTimeOffset.MinValue;
    private DateTimeOffset _lastSettingsReported = DateTimeOffset.MinValue;

    /// <summary>Passe légère : envoie les demandes de temps enregistrées puis l'état.</summary>
    public async Task SyncFastAsync(CancellationToken cancellationToken)
    {
        // Nothing here catches, so an exception from the time requests ends the pass before the
        // status is sent.
        await SendTimeRequestsAsync(cancellationToken).ConfigureAwait(false);
        await ReportStatusAsync(force: false, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Passe complète (démarrage, repli de sécurité) : ordres du parent inclus.</summary>
    public async Task SyncFullAsync(CancellationToken cancellationToken)
    {
        // Steps run in order, and an exception in any of them skips the later ones.
        await SyncFastAsync(cancellationToken).ConfigureAwait(false);
        await ProcessCommandsAsync(cancellationToken).ConfigureAwait(false);
        await ApplySettingsAsync(cancellationToken).ConfigureAwait(false);
        // The first full pass always uploads, because _lastHistorySent starts at MinValue.
        if (time.GetUtcNow() - _lastHistorySent >= HistoryInterval)
        {
            await UploadHistoryAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Force le renvoi de l'état, des réglages et de l'historique à la prochaine passe.</summary>
    public void MarkAllDirty()
    {
        // A null key never equals a freshly serialized one, so status and settings are both resent
        // even inside their interval.
        _lastStatusKey = null;
        _lastSettingsJson = null;
        _lastHistorySent = DateTimeOffset.MinValue;
    }

    private async Task ReportStatusAsync(bool force, CancellationToken cancellationToken)
    {
        var payload = RelayStatusBuilder.From(supervisor.CurrentStatus);
        // The serialized status serves both as the change-detection key and as the payload. For
        // example, an identical status 30 s after a send is skipped, but it goes out again at 60
        // s.
        var key = JsonSerializer.Serialize(payload, JsonDefaults.Options);
        var now = time.GetUtcNow();
        if (!force && key == _lastStatusKey && now - _lastStatusSent < StatusInterval)
        {
            return;
        }
        var token = await session.AccessTokenAsync(cancellationToken).ConfigureAwait(false);
        // Parsing the key back into a JsonNode sends the status as a JSON object rather than as a
        // string.
        await api.RpcAsync("pc_report_status", new { p_status = JsonNode.Parse(key) },
            token, cancellationToken).ConfigureAwait(false);
        // The bookkeeping is updated only after the RPC succeeds, so a failed send is retried on
        // the next pass.
        _lastStatusKey = key;
        _lastStatusSent = now;
    }

    /// <summary>
    /// Les demandes de temps locales partent d'abord, avant l'état.
    /// </summary>
    private async Task SendTimeRequestsAsync(CancellationToken cancellationToken)
    {
        // TakePending removes the items from the outbox; the catch below puts back whatever was
        // not submitted.
        var pending = outbox.TakePending();
        for (var index = 0; index < pending.Count; index++)
        {
            var request = pending[index];
            // Marks whether the current item reached the server. With three pending items and a
            // failure on the second, the second and third are requeued if submission failed, but
            // only the third if the failure came during notification.
            var recorded = false;
            try
            {
                var token = await session.AccessTokenAsync(cancellationToken).ConfigureAwait(false);
                var result = await api.RpcAsync("pc_submit_time_request", new
                {
                    p_client_request_id = request.RequestId,
                    p_minutes = request.Minutes,
                    p_message = request.Message,
                }, token, cancellationToken).ConfigureAwait(false);
                recorded = true;

                // Avertissement du parent : best-effort, la demande est déjà
                // enregistrée — un échec d'envoi ne doit pas la rejouer.
                var requestId = result?.ToString();
                if (!string.IsNullOrEmpty(requestId))
                {
                    var (notifyStatus, _) = await api.InvokeFunctionAsync("notify-time-request",
                        new { requestId }, token, cancellationToken).ConfigureAwait(false);
                    // Only a returned status of 400 or above is logged; an exception thrown by the
                    // notification call still goes to the catch, with the request already counted
                    // as recorded.
                    if ((int)notifyStatus >= 400)
                    {
                        logger.LogWarning(
                            "Demande de temps enregistrée, mais la notification n'a pas pu être envoyée ({Status}).",
                            (int)notifyStatus);
                    }
                }
            }
            catch
            {
                // Le reste repart à la prochaine passe (la file ne perd rien).
                outbox.Requeue(pending.Skip(recorded ? index + 1 : index));
                // Rethrowing ends the whole pass after the requeue.
                throw;
            }
        }
    }

    /// <summary>Ordres du parent, rejeu et délais tranchés par le pare-feu canonique de l'agent.</summary>
    private async Task ProcessCommandsAsync(CancellationToken cancellationToken)
    {
        var token = await session.AccessTokenAsync(cancellationToken).ConfigureAwait(false);
        // At most 50 unacknowledged commands are fetched per pass, oldest first; the rest come in
        // later passes.
        var commands = await api.SelectAsync(
            "commands?acknowledged_at=is.null&select=id,kind,minutes,client_request_id,issued_at,expires_at"
            + "&order=issued_at.asc&limit=50", token, cancellationToken).ConfigureAwait(false);

        var anyAccepted = false;
        // Entries that are not JSON objects are neither applied nor acknowledged.
        foreach (var command in commands.OfType<JsonObject>())
        {
            // Every command gets an acknowledgement whatever its verdict. An exception while
            // acknowledging stops the loop, leaving the remaining commands unacknowledged.
            var verdict = Apply(command);
            anyAccepted |= verdict == CommandVerdict.Accepted;

            // Accusé APRÈS l'application locale : au pire rejoué, jamais appliqué deux fois
            // (l'agent rejette un Id déjà vu — relais comme cloud).
            await api.RpcAsync("pc_ack_command", new
            {
                p_command_id = command["id"]?.ToString(),
                p_result = Describe(verdict),
            }, token, cancellationToken).ConfigureAwait(false);
        }

        if (anyAccepted)
        {
            // After any accepted command, the supervisor is ticked and the status sent with force,
            // bypassing the 60 s gate.
            supervisor.Tick();
            await ReportStatusAsync(force: true, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Applique un ordre du parent via le pare-feu canonique de l'agent (verrou,
    /// déverrouillage sans durée, ajustement, décision sur demande).
    /// </summary>
    internal CommandVerdict Apply(JsonObject command)
    {
        var id = command["id"]?.ToString() ?? string.Empty;
        // Missing fields fall back to an empty id, 0 minutes and default dates, so the
        // supervisor's checks produce the verdict.
        var minutes = command["minutes"]?.GetValue<int>() ?? 0;
        var issued = command["issued_at"]?.GetValue<DateTimeOffset>() ?? default;
        var expires = command["expires_at"]?.GetValue<DateTimeOffset>() ?? default;

        // An unknown or missing kind yields Invalid, which Describe reports as refused.
        return command["kind"]?.ToString() switch
        {
            "lock" => supervisor.ApplyRemoteLock(new LockPayload
            {
                CommandId = id, IssuedAtUtc = issued, ExpiresAtUtc = expires,
            }),
            "unlock" => supervisor.ApplyRemoteUnlock(new LockPayload
            {
                CommandId = id, IssuedAtUtc = issued, ExpiresAtUtc = expires,
            }),
            "adjust" => supervisor.ApplyRemoteAdjustment(new TimeAdjustmentPayload
            {
                CommandId = id, Minutes = minutes, IssuedAtUtc = issued, ExpiresAtUtc = expires,
            }),
            "decision" => supervisor.ApplyRemoteDecision(new TimeDecisionPayload
            {
                CommandId = id,
                RequestId = command["client_request_id"]?.ToString() ?? string.Empty,
                Accepted = minutes > 0,
                Minutes = minutes,
                IssuedAtUtc = issued,
                ExpiresAtUtc = expires,
            }),
            _ => CommandVerdict.Invalid,
        };
    }

    /// <summary>
    /// Invalid, and any verdict not listed, get the generic refusal text.
    /// </summary>
    private static string Describe(CommandVerdict verdict) => verdict switch
    {
        CommandVerdict.Accepted => "Appliqué par l'ordinateur.",
        CommandVerdict.Expired => "Ignoré : commande trop ancienne.",
        CommandVerdict.FromFuture => "Ignoré : l'heure de l'ordinateur est incorrecte.",
        CommandVerdict.Replayed => "Ignoré : déjà appliqué.",
        _ => "Ignoré : commande refusée par l'ordinateur.",
    };

    private async Task ApplySettingsAsync(CancellationToken cancellationToken)
    {
        var token = await session.AccessTokenAsync(cancellationToken).ConfigureAwait(false);
        var settings = await api.SelectAsync(
            "pc_settings?select=desired,desired_version,applied_version", token, cancellationToken)
            .ConfigureAwait(false);
        // Only the first row is used; with no row, nothing is applied or reported.
        if (settings.FirstOrDefault() is not JsonObject row)
        {
            return;
        }

        var desiredVersion = row["desired_version"]?.GetValue<long>() ?? 0;
        var appliedVersion = row["applied_version"]?.GetValue<long>() ?? 0;
        long? ackVersion = null;
        List<string>? errors = null;
        // Settings are applied only when the desired version is ahead. Desired 4 against applied 3
        // applies them and acknowledges 4. Equal versions acknowledge nothing and only report the
        // current state.
        if (desiredVersion > appliedVersion && row["desired"] is JsonObject desired)
        {
            errors = ApplyDesired(desired);
            // Accusé même partiel : les erreurs remontent avec la version.
            ackVersion = desiredVersion;
            logger.LogInformation("Réglages modifiés depuis l'appli Drarotec (version {Version}).",
                desiredVersion);
        }

        // L'état réel remonte aussi en régime stable : s'il a changé, ou périodiquement.
        var current = remoteControl.Handle(new RpcRequest { Method = "get_settings" }).Settings;
        // Null settings serialize as "null", which parses to a null node in the payload.
        var currentJson = current is null ? "null" : JsonSerializer.Serialize(current, JsonDefaults.Options);
        var now = time.GetUtcNow();
        // The report is skipped only when there is nothing to acknowledge, the JSON is unchanged
        // and the interval has not elapsed.
        if (ackVersion is null && currentJson == _lastSettingsJson
            && now - _lastSettingsReported < SettingsReportInterval)
        {
            return;
        }
        await api.RpcAsync("pc_report_settings", new
        {
            p_applied_version = ackVersion,
            p_errors = errors is { Count: > 0 } ? errors : null,
            p_current = JsonNode.Parse(currentJson),
        }, token, cancellationToken).ConfigureAwait(false);
        // Recorded only after a successful RPC, so a failed report is retried on the next full
        // pass.
        _lastSettingsJson = currentJson;
        _lastSettingsReported = now;
    }

    /// <summary>
    /// Applique les réglages cibles via les points d'entrée canoniques de l'agent
    /// (aucune voie alternative). Renvoie les erreurs de paramètres refusés.
    /// </summary>
    internal List<string> ApplyDesired(JsonObject desired)
    {
        var errors = new List<string>();

        // Each part is optional; an absent or non-object value is skipped without an error.
        if (desired["schedule"] is JsonObject schedule)
        {
            // Deserialization happens inside the lambda, so Collect catches a JsonException for
            // this part alone and the web filter is still applied.
            Collect(errors, "Horaires", () => new RpcRequest
            {
                Method = "set_schedule",
                Schedule = schedule.Deserialize<RemoteSchedule>(JsonDefaults.Options),
            });
        }

        if (desired["webFilter"] is JsonObject filter)
        {
            Collect(errors, "Sites", () => new RpcRequest
            {
                Method = "set_web_filter",
                WebFilter = filter.Deserialize<RemoteWebFilter>(JsonDefaults.Options),
            });
        }

        return errors;
    }

    /// <summary>
    /// Each failed part adds a line made of the part name and the handler's message, followed by
    /// the handler's detailed errors, if any.
    /// </summary>
    private void Collect(List<string> errors, string part, Func<RpcRequest> request)
    {
        RpcResponse response;
        try
        {
            response = remoteControl.Handle(request());
        }
        catch (JsonException)
        {
            errors.Add(part + " : réglages illisibles.");
            return;
        }
        if (!response.Ok)
        {
            errors.Add(part + " : " + response.Message);
            errors.AddRange(response.Errors ?? []);
        }
    }

    private async Task UploadHistoryAsync(CancellationToken cancellationToken)
    {
        var history = remoteControl.Handle(new RpcRequest { Method = "get_history" }).History;
        // Without history nothing is sent and _lastHistorySent stays unchanged, so the next full
        // pass tries again.
        if (history is null)
        {
            return;
        }
        var token = await session.AccessTokenAsync(cancellationToken).ConfigureAwait(false);
        await api.RpcAsync("pc_upload_history", new
        {
            p_days = history.Days.Select(d => new
            {
                day = d.Day.ToString("yyyy-MM-dd"), minutes = d.Minutes,
            }),
            p_blocked_sites = history.BlockedSites.Select(b => new
            {
                domain = b.Domain,
                attempts = b.Attempts,
                last_day = b.LastDay.ToString("yyyy-MM-dd"),
                list = b.List,
            }),
        }, token, cancellationToken).ConfigureAwait(false);
        // The timestamp is set only after the upload succeeds.
        _lastHistorySent = time.GetUtcNow();
    }
}
