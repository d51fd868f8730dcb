/*
 * Turns each pipe request into a response by dispatching on its command to the shared
 * SessionSupervisor, and attaches a status snapshot to every reply except unknown commands. A
 * granted PIN action triggers a supervisor Tick before that snapshot is taken, so the returned
 * status already reflects the change.
 */
using ParentalControl.Core.Scheduling;
using ParentalControl.Core.Supervision;

namespace ParentalControl.Core.Ipc;

/// <summary>
/// Handles pipe requests. Pure logic (no I/O) so the command surface is unit-testable; the pipe
/// hosting and caller identification live in the service.
/// </summary>
public sealed class PipeRequestHandler
{
    private readonly SessionSupervisor _supervisor;

    public PipeRequestHandler(SessionSupervisor supervisor)
    {
        _supervisor = supervisor;
    }

    /// <summary>
    /// The caller SID only affects IsChildSession in the snapshot; unknown commands fail with no
    /// status attached.
    /// </summary>
    public PipeResponse Handle(PipeRequest request, string? callerSid) => request.Command switch
    {
        PipeCommand.GetStatus => new PipeResponse { Success = true, Status = BuildStatus(callerSid) },
        PipeCommand.GrantWithPin => HandlePinAction(_supervisor.TryGrantWithPin, request, callerSid),
        PipeCommand.SuspendWebFilterWithPin => HandlePinAction(_supervisor.TrySuspendWebFilterWithPin, request, callerSid),
        PipeCommand.RequestTime => HandleRequestTime(request, callerSid),
        _ => new PipeResponse { Success = false, Message = "Commande inconnue." }
    };

    /// <summary>
    /// The action is a supervisor PIN method taking the PIN and the minutes; a missing PIN is
    /// passed as an empty string.
    /// </summary>
    private PipeResponse HandlePinAction(Func<string, int, GrantResult> action, PipeRequest request, string? callerSid)
    {
        GrantResult result = action(request.Pin ?? string.Empty, request.Minutes);
        // Apply the change right away (e.g. a suspension of the web filter).
        if (result.Outcome == GrantOutcome.Granted)
        {
            // Tick runs before BuildStatus, so the status sent back shows the new state rather
            // than the one before the grant.
            _supervisor.Tick();
        }

        return new PipeResponse { Success = result.Outcome == GrantOutcome.Granted, Message = result.Message, Status = BuildStatus(callerSid) };
    }

    private PipeResponse HandleRequestTime(PipeRequest request, string? callerSid)
    {
        // Success is true only for a Granted outcome; any other outcome still returns its message
        // and the current status.
        GrantResult result = _supervisor.RecordTimeRequest(request.Minutes, request.Message);
        return new PipeResponse { Success = result.Outcome == GrantOutcome.Granted, Message = result.Message, Status = BuildStatus(callerSid) };
    }

    private ChildStatus BuildStatus(string? callerSid)
    {
        SupervisorStatus status = _supervisor.CurrentStatus;
        // IsEnforced is true only in Normal mode; a null reason, remaining time or lock time stays
        // null.
        return new ChildStatus
        {
            IsChildSession = _supervisor.IsChildSid(callerSid),
            IsEnforced = status.Mode == SupervisorMode.Normal,
            IsAllowed = status.IsAllowed,
            ReasonText = status.Reason is { } reason ? AccessReasonText.ToFrench(reason) : null,
            RemainingSeconds = status.Remaining?.TotalSeconds,
            LockInSeconds = status.LockIn?.TotalSeconds,
            ConsumedTodaySeconds = status.ConsumedToday.TotalSeconds,
            WebFilterText = DescribeWebFilter(status.WebFilter),
            RequestAnswerText = _supervisor.GetRequestAnswerText()
        };
    }

    /// <summary>"Filtre web actif" or "Filtre web suspendu jusqu'à 18:45", or null when unavailable.</summary>
    private static string? DescribeWebFilter(WebFilterStatus? filter)
    {
        if (filter is null)
        {
            return null;
        }

        if (filter.SuspendedUntilUtc is { } until)
        {
            // Converted to local time, so 16:45 UTC on a UTC+2 machine reads "18:45".
            return $"Filtre web suspendu jusqu'à {until.ToLocalTime():HH\\:mm}";
        }

        return "Filtre web actif";
    }
}
