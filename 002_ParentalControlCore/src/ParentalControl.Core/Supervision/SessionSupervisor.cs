using Microsoft.Extensions.Logging;
using ParentalControl.Core.Configuration;
using ParentalControl.Core.Dns;
using ParentalControl.Core.Filtering;
using ParentalControl.Core.Hardening;
using ParentalControl.Core.Relay;
using ParentalControl.Core.Scheduling;
using ParentalControl.Core.Security;
using ParentalControl.Core.Sessions;
using System.Text.Json;

namespace ParentalControl.Core.Supervision;

/// <summary>
/// Vérifie périodiquement (<see cref="Tick"/>) qu'il reste du temps à l'enfant.
/// S'il n'en reste pas, les sessions actives de l'utilisateur surveillé sont
/// verrouillées. Sans le moindre impact quand le compte de l'enfant n'est
/// pas utilisé.
///
/// Le temps consommé est accumulé dans <see cref="SupervisorState"/>, sauvegardé
/// à chaque tick, pour survivre aux redémarrages.
/// </summary>
public sealed class SessionSupervisor
{
    private readonly TimeProvider _time;
    private readonly ISessionProvider _sessions;
    private readonly ISessionLocker _locker;
    private readonly ISupervisorStorage _storage;
    private readonly IEmergencySwitch _emergencySwitch;
    private readonly SupervisorSettings _settings;
    private readonly PinAttemptLimiter _pinLimiter;
    private readonly WebFilterRuntime _webFilter;
    private readonly IBrowserPolicyApplier _browserPolicies;
    private readonly ISystemDnsConfigurator _systemDns;
    private readonly IFirewallApplier _firewall;
    private readonly IRelayOutbox _relayOutbox;
    private readonly RelayCommandGuard _commandGuard;
    private readonly ILogger<SessionSupervisor> _logger;
    private readonly ClockJumpDetector _clockJumpDetector;

    private readonly object _sync = new();
    private SupervisorState _state;
    private CompiledWebFilter? _compiledFilter;
    private long? _lastTickTimestamp;
    /// <summary>
    /// Held in memory only, so a restart starts the grace period over.
    /// </summary>
    private DateTimeOffset? _lockPendingSinceUtc;
    /// <summary>
    /// Reported until the first Tick.
    /// </summary>
    private SupervisorStatus _lastStatus = SupervisorStatus.Unrestricted(SupervisorMode.NotConfigured);
    private ChildProtectionTargets _protectionTargets = ChildProtectionTargets.None;
    private bool _adminSessionWarningLogged;
    private bool _timeZoneWarningLogged;
    private ApplicationGuard? _applicationGuard;
    private AntiBypassOptions? _applicationGuardSource;
    /// <summary>
    /// Null until the first request.
    /// </summary>
    private long? _lastTimeRequestTimestamp;
    private ParentNotice? _lastNotice;

    public SessionSupervisor(
        TimeProvider time,
        ISessionProvider sessions,
        ISessionLocker locker,
        ISupervisorStorage storage,
        IEmergencySwitch emergencySwitch,
        SupervisorSettings settings,
        PinAttemptLimiter pinLimiter,
        WebFilterRuntime webFilter,
        IBrowserPolicyApplier browserPolicies,
        ISystemDnsConfigurator systemDns,
        IFirewallApplier firewall,
        IRelayOutbox relayOutbox,
        ILogger<SessionSupervisor> logger)
    {
        _firewall = firewall;
        _relayOutbox = relayOutbox;
        _commandGuard = new RelayCommandGuard(time);
        _clockJumpDetector = new ClockJumpDetector(time);
        _webFilter = webFilter;
        _browserPolicies = browserPolicies;
        _systemDns = systemDns;
        _time = time;
        _sessions = sessions;
        _locker = locker;
        _storage = storage;
        _emergencySwitch = emergencySwitch;
        _settings = settings;
        _pinLimiter = pinLimiter;
        _logger = logger;
    }

    /// <summary>État vu par le dernier Tick. Consultable sans provoquer de Tick.</summary>
    public SupervisorStatus CurrentStatus
    {
        // The lock gives a consistent read of the status replaced by Tick.
        get { lock (_sync) { return _lastStatus; } }
    }

    /// <summary>
    /// Sessions de l'enfant (toutes et actives) et garde d'applications,
    /// calculées au dernier Tick.
    /// </summary>
    public ChildProtectionTargets ProtectionTargets
    {
        get { lock (_sync) { return _protectionTargets; } }
    }

    /// <summary>
    /// Indique si le SID donné est celui du compte enfant configuré.
    /// </summary>
    public bool IsChildSid(string sid)
    {
        if (string.IsNullOrEmpty(sid))
            return false;

        lock (_sync)
        {
            // The configuration is loaded on every call. An empty configured SID never matches,
            // and the comparison ignores case.
            string? configured = _storage.LoadConfiguration()?.Schedule.ChildAccount.Sid;
            return !string.IsNullOrEmpty(configured)
                && string.Equals(configured, sid, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Runs one supervision step under the lock: it measures elapsed time, credits usage, evaluates
    /// access, then applies the locks, the web filter and the protection targets before saving.
    /// </summary>
    public SupervisorStatus Tick()
    {
        lock (_sync)
        {
            var state = GetState();
            DateTimeOffset utcNow = _time.GetUtcNow();
            ReportClockJump();
            long timestamp = _time.GetTimestamp();
            // Elapsed time comes from the monotonic timestamp, not the wall clock, so changing the
            // Windows clock neither adds nor removes usage. The first tick after start credits
            // zero.
            TimeSpan elapsed = _lastTickTimestamp is { } last
                ? _time.GetElapsedTime(last, timestamp)
                : TimeSpan.Zero;
            // The timestamp is stored before the early returns below. After an emergency stop or a
            // period without configuration, the next normal tick therefore credits one tick
            // interval, not the whole paused span.
            _lastTickTimestamp = timestamp;

            var config = _storage.LoadConfiguration();

            // The emergency switch is checked before the configuration. It clears the pending lock
            // so a fresh grace period starts afterward. Usage state is neither changed nor saved.
            if (_emergencySwitch.IsActive)
            {
                _lockPendingSinceUtc = null;
                _protectionTargets = ChildProtectionTargets.None;
                DisableWebFilter(config);
                _lastStatus = SupervisorStatus.Unrestricted(SupervisorMode.EmergencyStop);
                return _lastStatus;
            }

            if (config is null)
            {
                _lockPendingSinceUtc = null;
                _protectionTargets = ChildProtectionTargets.None;
                DisableWebFilter(null);
                _lastStatus = SupervisorStatus.Unrestricted(SupervisorMode.NotConfigured);
                return _lastStatus;
            }

            var childSessions = GetSafeChildSessions(config.Schedule.ChildAccount);
            var active = childSessions.Where(s => s.IsActiveAndUnlocked).ToList();

            // Les horaires s'interprètent dans le fuseau figé dans la
            // configuration quand il est valide. Sinon, le fuseau actuel du
            // système est utilisé.
            DateTime localNow = GetScheduleLocalTime(config.Schedule, utcNow);
            // The day is rolled before crediting, so this tick's time counts toward today and not
            // toward the day just archived.
            RollDay(state, DateOnly.FromDateTime(localNow));

            if (active.Count > 0)
            {
                state.Usage.Consumed += UsageAccounting.CreditableElapsed(elapsed, _settings.MaxCreditPerTick);
            }

            // Access is evaluated after crediting, so usage from this tick already counts against
            // the allowance.
            AccessDecision decision = SchedulePolicy.Evaluate(
                config.Schedule, localNow, state.Usage.Consumed, utcNow, state.TemporaryGrantUntilUtc);

            // A parent lock still in force overrides the schedule and any temporary grant. An
            // expired lock is cleared here and persisted by the SaveState below. The log says
            // midnight, but the lock also ends here whenever its stored expiry has passed.
            if (state.ParentLockUntilUtc is { } until)
            {
                if (until > utcNow)
                {
                    // Le verrouillage décidé par le parent prime sur les horaires.
                    decision = new AccessDecision(false, TimeSpan.Zero, AccessReason.LockedByParent);
                }
                else
                {
                    state.ParentLockUntilUtc = null;
                    _logger.LogInformation("Fin du verrouillage décidé par le parent (minuit).");
                }
            }

            TimeSpan? remainingBefore = ApplyLocking(config.Schedule, decision, active, utcNow);
            // The web filter applies only while at least one child session is active and unlocked.
            WebFilterStatus? webFilterStatus = ApplyWebFilter(config, state, active.Count > 0, utcNow);
            _protectionTargets = new ChildProtectionTargets(
                childSessions.Select(s => s.SessionId).ToList(),
                active.Select(s => s.SessionId).ToList(),
                GetApplicationGuard(config.WebFilter));

            // State is saved on every tick, even if nothing changed, so consumed time survives a
            // restart.
            SaveState(state);

            _lastStatus = new SupervisorStatus(
                SupervisorMode.Normal,
                decision.IsAllowed,
                decision.Reason,
                decision.Remaining,
                remainingBefore,
                state.Usage.Consumed,
                webFilterStatus,
                active.Count > 0);
            return _lastStatus;
        }
    }

    /// <summary>
    /// Suspend le filtrage web pendant <paramref name="minutes"/> minutes,
    /// confirmé par le code parent.
    ///
    /// Les suspensions se cumulent : une nouvelle s'ajoute à celle qui reste.
    /// Chaque demande est plafonnée à <see cref="SupervisorSettings.MaxGrantMinutes"/>.
    /// Le compteur de temps de l'enfant n'est pas touché.
    /// </summary>
    public GrantResult TrySuspendWebFilterWithPin(string pin, int minutes)
    {
        lock (_sync)
        {
            GrantResult? rejection = VerifyPin(pin, minutes, requiresWebFilter: true);
            if (rejection is not null)
                return rejection;

            SupervisorState state = GetState();
            // A suspension changes neither the time grant nor a parent lock.
            state.FilterSuspendedUntilUtc = Extend(
                state.FilterSuspendedUntilUtc, _time.GetUtcNow(), minutes);
            SaveState(state);

            _logger.LogInformation(
                "Filtre web suspendu par code parent : {Minutes} min (jusqu'à {Until:u}).",
                minutes, state.FilterSuspendedUntilUtc);
            return new GrantResult(
                GrantOutcome.Granted, $"Filtre web suspendu pendant {minutes} minutes.");
        }
    }

    /// <summary>
    /// Arrête le filtrage web : le résolveur est marqué comme arrêté, le
    /// filtre est désactivé, le DNS de Windows est rétabli et les règles du
    /// pare-feu sont retirées.
    /// </summary>
    public void StopWebFilter()
    {
        lock (_sync)
        {
            // This flag is cleared before the filter update so that the next Tick's ApplyWebFilter
            // restores the DNS instead of redirecting it.
            _webFilter.IsResolverListening = false;
            _webFilter.Update(WebFilterSnapshot.Disabled);
            SafeCall(_systemDns.EnsureRestored, "rétablissement du DNS");
            SafeCall(() => _firewall.Apply(FirewallRuleSet.Empty), "retrait des règles du pare-feu");
        }
    }

    /// <summary>
    /// Accorde <paramref name="minutes"/> minutes d'utilisation immédiate si
    /// le code parent est correct. Les minutes s'ajoutent à ce qui reste
    /// d'un supplément déjà accordé, et lèvent un verrouillage du parent.
    /// </summary>
    public GrantResult TryGrantWithPin(string pin, int minutes)
    {
        lock (_sync)
        {
            GrantResult? rejection = VerifyPin(pin, minutes, requiresWebFilter: false);
            if (rejection is not null)
                return rejection;

            var state = GetState();
            // The grant also lifts a parent lock and cancels a pending countdown, so the next tick
            // does not lock.
            state.TemporaryGrantUntilUtc = Extend(
                state.TemporaryGrantUntilUtc, _time.GetUtcNow(), minutes);
            state.ParentLockUntilUtc = null;
            _lockPendingSinceUtc = null;
            SaveState(state);

            _logger.LogInformation("Temps supplémentaire accordé par code parent : {Minutes} min (jusqu'à {Until:u}).",
                minutes, state.TemporaryGrantUntilUtc);
            return new GrantResult(GrantOutcome.Granted, $"{minutes} minutes accordées.");
        }
    }

    /// <summary>
    /// Transmet au parent une demande de plus de temps. Rien ne s'accorde
    /// ici, uniquement sur la réponse du parent (voir <see cref="ApplyRemoteDecision"/>).
    /// Le débit des demandes est limité (voir
    /// <see cref="SupervisorSettings.MinTimeBetweenRequests"/>).
    /// </summary>
    public GrantResult RecordTimeRequest(int minutes, string? message)
    {
        lock (_sync)
        {
            // The bound here is the relay protocol limit, not the MaxGrantMinutes setting that
            // applies to the PIN.
            if (minutes is < 1 or > RelayProtocol.MaxGrantMinutes)
                return new GrantResult(GrantOutcome.InvalidRequest, "Durée demandée invalide.");

            long timestamp = _time.GetTimestamp();
            if (_lastTimeRequestTimestamp is { } previous
                && _time.GetElapsedTime(previous, timestamp) < _settings.MinTimeBetweenRequests)
            {
                return new GrantResult(
                    GrantOutcome.InvalidRequest,
                    "Une demande vient d'être envoyée. Patiente un peu avant d'en refaire une.");
            }
            // The rate limit uses the monotonic clock, so changing the Windows clock does not get
            // around it. It lives in memory and is reset by a restart.
            _lastTimeRequestTimestamp = timestamp;

            string text = (message ?? string.Empty).Trim();
            // Trimming happens before truncation. The replacement keeps the length, so the result
            // never exceeds MaxRequestMessageLength.
            if (text.Length > _settings.MaxRequestMessageLength)
                text = text[.._settings.MaxRequestMessageLength];
            // Saisie libre de l'enfant : pas de retour à la ligne dans le
            // message ni dans le journal.
            text = text.Replace('\r', ' ').Replace('\n', ' ');

            _logger.LogInformation("Demande de temps de l'enfant : {Minutes} min. Message : « {Message} »",
                minutes, text);

            // La demande est mise en file d'attente pour le relais : l'enfant
            // n'attend pas son envoi.
            _relayOutbox.EnqueueTimeRequest(new TimeRequestPayload
            {
                RequestId = Guid.NewGuid().ToString("N"),
                Minutes = minutes,
                Message = text.Length == 0 ? null : text,
                RequestedAtUtc = _time.GetUtcNow()
            });

            // The wording reflects the relay state at the moment of enqueuing.
            string reason = _relayOutbox.IsConnected
                ? "Demande envoyée sur le téléphone de ton parent. La réponse s'affichera ici."
                : _relayOutbox.IsConfigured
                    ? "L'ordinateur n'est pas connecté pour le moment : la demande partira dès que possible. Un parent peut aussi saisir son code sur cet écran."
                    : "Demande enregistrée. Un parent peut saisir son code sur cet écran pour accorder du temps.";
            return new GrantResult(GrantOutcome.Granted, reason);
        }
    }

    /// <summary>
    /// Applique la réponse du parent à une demande de temps, reçue par le relais.
    /// </summary>
    public CommandVerdict ApplyRemoteDecision(TimeDecisionPayload decision)
    {
        lock (_sync)
        {
            // The guard runs before any change, so a rejected command changes neither the state
            // nor the displayed notice.
            CommandVerdict verdict = _commandGuard.Check(decision);
            if (verdict != CommandVerdict.Accepted)
            {
                _logger.LogWarning("Réponse du parent ignorée ({Verdict}) : commande {CommandId}.",
                    verdict, decision.CommandId);
                return verdict;
            }

            DateTimeOffset utcNow = _time.GetUtcNow();
            // A notice is shown for a refusal as well as for an acceptance.
            _lastNotice = new ParentNotice(
                decision.Accepted ? $"Demande acceptée : {decision.Minutes} minutes de plus." : "Demande refusée par ton parent.",
                utcNow);

            if (!decision.Accepted)
            {
                _logger.LogInformation("Demande de temps refusée par le parent (à distance).");
                return verdict;
            }

            var state = GetState();
            state.TemporaryGrantUntilUtc = Extend(
                state.TemporaryGrantUntilUtc, utcNow, decision.Minutes);
            state.ParentLockUntilUtc = null;
            _lockPendingSinceUtc = null;
            SaveState(state);

            _logger.LogInformation("Temps supplémentaire accordé par le parent à distance : {Minutes} min (jusqu'à {Until:u}).",
                decision.Minutes, state.TemporaryGrantUntilUtc);
            return verdict;
        }
    }

    /// <summary>
    /// Ajuste le temps de l'enfant sur ordre du parent : un nombre positif de
    /// minutes en ajoute, un nombre négatif en retire (voir <see cref="RemoveTime"/>).
    /// </summary>
    public CommandVerdict ApplyRemoteAdjustment(TimeAdjustmentPayload adjustment)
    {
        lock (_sync)
        {
            CommandVerdict verdict = _commandGuard.Check(adjustment);
            if (verdict != CommandVerdict.Accepted)
            {
                _logger.LogWarning("Ajustement de temps ignoré ({Verdict}) : commande {CommandId}.",
                    verdict, adjustment.CommandId);
                return verdict;
            }

            DateTimeOffset utcNow = _time.GetUtcNow();
            SupervisorState state = GetState();
            // Zero takes the removal branch. Nothing is removed, but a notice is still set.
            int magnitude = Math.Abs(adjustment.Minutes);
            if (adjustment.Minutes > 0)
            {
                // Added time also lifts a parent lock, as a PIN grant does.
                state.TemporaryGrantUntilUtc = Extend(state.TemporaryGrantUntilUtc, utcNow, magnitude);
                state.ParentLockUntilUtc = null;
                _lockPendingSinceUtc = null;
                _lastNotice = new ParentNotice($"Ton parent t'a ajouté {magnitude} minutes.", utcNow);
                _logger.LogInformation("Temps ajouté par le parent à distance : {Minutes} min.", magnitude);
            }
            else
            {
                RemoveTime(state, TimeSpan.FromMinutes(magnitude), utcNow);
                _lastNotice = new ParentNotice($"Ton parent t'a retiré {magnitude} minutes.", utcNow);
                _logger.LogInformation("Temps retiré par le parent à distance : {Minutes} min.", magnitude);
            }
            SaveState(state);
            return verdict;
        }
    }

    /// <summary>
    /// Verrouille l'ordinateur à distance. Le verrouillage se lève tout seul à
    /// minuit (fuseau des horaires) ou par le déverrouillage à distance.
    /// Le temps supplémentaire déjà accordé est annulé.
    /// </summary>
    public CommandVerdict ApplyRemoteLock(LockPayload command)
    {
        lock (_sync)
        {
            CommandVerdict verdict = _commandGuard.Check(command);
            if (verdict != CommandVerdict.Accepted)
            {
                _logger.LogWarning("Verrouillage ignoré ({Verdict}) : commande {CommandId}.",
                    verdict, command.CommandId);
                return verdict;
            }

            DateTimeOffset utcNow = _time.GetUtcNow();
            var state = GetState();
            // The lock runs until the next midnight in the schedule time zone. The grant is
            // cleared so that time granted earlier does not resume after unlocking.
            state.ParentLockUntilUtc = NextMidnightUtc(utcNow);
            state.TemporaryGrantUntilUtc = null;
            _lastNotice = new ParentNotice("Ton parent a verrouillé l'ordinateur.", utcNow);
            SaveState(state);

            _logger.LogInformation(
                "Ordinateur verrouillé par le parent à distance (jusqu'à {Until:u} au plus tard).",
                state.ParentLockUntilUtc);
            return verdict;
        }
    }

    /// <summary>
    /// Lève le verrouillage décidé à distance par le parent.
    /// </summary>
    public CommandVerdict ApplyRemoteUnlock(LockPayload command)
    {
        lock (_sync)
        {
            CommandVerdict verdict = _commandGuard.Check(command);
            if (verdict != CommandVerdict.Accepted)
            {
                _logger.LogWarning("Déverrouillage ignoré ({Verdict}) : commande {CommandId}.",
                    verdict, command.CommandId);
                return verdict;
            }

            var state = GetState();
            // Unlocking does not restore the grant cancelled by the lock.
            state.ParentLockUntilUtc = null;
            _lastNotice = new ParentNotice("Ton parent a déverrouillé l'ordinateur.", _time.GetUtcNow());
            SaveState(state);

            _logger.LogInformation("Ordinateur déverrouillé par le parent à distance.");
            return verdict;
        }
    }

    /// <summary>
    /// Temps utilisé ces derniers jours, pour le suivi du parent. Le jour
    /// courant est celui calculé en direct ; il remplace donc l'entrée de
    /// l'historique du même jour.
    /// </summary>
    public IReadOnlyList<DailyUsageItem> GetUsageHistory()
    {
        lock (_sync)
        {
            SupervisorState state = GetState();
            var days = state.UsageHistory
                .Select(d => new DailyUsageItem(d.Day, d.Minutes))
                .ToList();

            // A default Day means the state has never been rolled. Otherwise the live counter
            // replaces any archived entry for the same day.
            if (state.Usage.Day != default)
            {
                days.RemoveAll(d => d.Day == state.Usage.Day);
                days.Add(new DailyUsageItem(
                    state.Usage.Day,
                    (int)Math.Round(state.Usage.Consumed.TotalMinutes)));
            }

            return days
                .OrderByDescending(d => d.Day)
                .Take(_settings.HistoryDays)
                .ToList();
        }
    }

    /// <summary>
    /// Texte de la dernière réponse du parent, tant qu'elle est récente (cf.
    /// <see cref="SupervisorSettings.AnswerDisplayDuration"/>) ; sinon null.
    /// </summary>
    public string? GetRequestAnswerText()
    {
        lock (_sync)
        {
            // The notice is kept in memory only and disappears after a restart.
            return _lastNotice is { } notice && _time.GetUtcNow() - notice.AtUtc <= _settings.AnswerDisplayDuration
                ? notice.Text
                : null;
        }
    }

    /// <summary>
    /// Retire du temps à l'enfant : d'abord sur le supplément accordé encore
    /// en cours, puis sur le compteur du jour.
    /// </summary>
    private void RemoveTime(SupervisorState state, TimeSpan amount, DateTimeOffset utcNow)
    {
        // Time is removed from the running grant first. Example: the grant ends in 10 min and 25
        // min are removed. The grant is cleared and the remaining 15 min are added to today's
        // consumed time. If the grant left equals the amount, the grant is cleared and zero is
        // added.
        if (state.TemporaryGrantUntilUtc is { } grant && grant > utcNow)
        {
            TimeSpan grantLeft = grant - utcNow;
            if (grantLeft > amount)
            {
                state.TemporaryGrantUntilUtc = grant - amount;
                return;
            }
            state.TemporaryGrantUntilUtc = null;
            amount -= grantLeft;
        }

        var config = _storage.LoadConfiguration();
        // Without a configuration, the Windows local time is used.
        DateTime localNow = config is null ? _time.GetLocalNow().DateTime : GetScheduleLocalTime(config.Schedule, utcNow);
        // The day is rolled first so the removal applies to today and not to a stale saved day.
        RollDay(state, DateOnly.FromDateTime(localNow));
        state.Usage.Consumed += amount;
    }

    /// <summary>
    /// Modifie la configuration stockée : la copie est vérifiée (<paramref name="change"/>
    /// ne renvoie aucune erreur) avant d'être enregistrée. Les problèmes
    /// trouvés sont renvoyés, la configuration reste intacte dans ce cas.
    /// </summary>
    public IReadOnlyList<string> UpdateConfiguration(Func<StoredConfiguration, IReadOnlyList<string>> change)
    {
        lock (_sync)
        {
            var current = _storage.LoadConfiguration();
            if (current is null)
                return ["Aucune configuration sur cet ordinateur : faites d'abord la configuration avec « Réglages » sur le PC."];

            // Copie profonde par aller-retour JSON : la configuration vérifiée
            // ci-dessous doit être exactement celle qui sera enregistrée.
            var copy = JsonSerializer.Deserialize<StoredConfiguration>(
                JsonSerializer.SerializeToUtf8Bytes(current, JsonDefaults.Options), JsonDefaults.Options)!;

            IReadOnlyList<string> problems = change(copy);
            if (problems.Count > 0)
                return problems;

            _storage.SaveConfiguration(copy);
            return [];
        }
    }

    /// <summary>
    /// Applique les verrous pour ce tick. Renvoie, tant qu'une temporisation
    /// est en cours, le temps qu'il reste avant le verrouillage ; sinon null.
    /// </summary>
    private TimeSpan? ApplyLocking(
        ScheduleConfig schedule, AccessDecision decision, IReadOnlyList<ChildSessionInfo> activeSessions, DateTimeOffset utcNow)
    {
        // If access is allowed or no child session is active, the countdown is reset. A child who
        // logs off and back on therefore starts a new grace period.
        if (decision.IsAllowed || activeSessions.Count == 0)
        {
            _lockPendingSinceUtc = null;
            return null;
        }

        // Le verrouillage décidé à distance n'est pas amorti par la
        // temporisation : c'est un ordre exprès.
        TimeSpan grace = decision.Reason == AccessReason.LockedByParent
            ? TimeSpan.Zero
            : TimeSpan.FromSeconds(schedule.LockGraceSeconds);
        if (_lockPendingSinceUtc is null)
        {
            _lockPendingSinceUtc = utcNow;
            _logger.LogInformation("Temps écoulé ({Reason}) : verrouillage dans {Seconds} s.",
                decision.Reason, (int)grace.TotalSeconds);
        }

        // Example: a 60 s grace, pending since 10:00:00 and now 10:00:45, leaves 15 s.
        TimeSpan remainingBefore = _lockPendingSinceUtc.Value + grace - utcNow;
        if (remainingBefore > TimeSpan.Zero)
            return remainingBefore;

        foreach (var child in activeSessions)
        {
            try
            {
                _locker.LockSession(child.SessionId);
                _logger.LogInformation("Session {SessionId} de l'enfant verrouillée ({Reason}).",
                    child.SessionId, decision.Reason);
            }
            catch (Exception ex)
            {
                // N'empêche pas de tenter les autres sessions ni de persister l'état.
                _logger.LogError(ex, "Échec du verrouillage de la session {SessionId}.", child.SessionId);
            }
        }

        // After locking, the countdown is reset. If access is still denied on the next tick, a new
        // grace period starts. Returning zero marks that locking happened on this tick.
        _lockPendingSinceUtc = null;
        return TimeSpan.Zero;
    }

    public StoredConfiguration? GetConfiguration()
    {
        lock (_sync)
        {
            return _storage.LoadConfiguration();
        }
    }

    /// <summary>Vérifie le code parent et la durée : null si la demande doit être acceptée.</summary>
    private GrantResult? VerifyPin(string pin, int minutes, bool requiresWebFilter)
    {
        var config = _storage.LoadConfiguration();
        if (config?.AdminPin is null)
            return new GrantResult(GrantOutcome.NotConfigured, "Aucun code parent n'est configuré sur cet ordinateur.");
        if (requiresWebFilter && config.WebFilter is null)
            return new GrantResult(GrantOutcome.NotConfigured, "Aucun filtrage web n'est configuré sur cet ordinateur.");

        // The duration is checked before the lockout and before the PIN, so an invalid duration
        // never counts as a failed attempt.
        if (minutes < 1 || minutes > _settings.MaxGrantMinutes)
        {
            return new GrantResult(
                GrantOutcome.InvalidRequest, $"La durée doit être comprise entre 1 et {_settings.MaxGrantMinutes} minutes.");
        }

        var state = GetState();
        DateTimeOffset utcNow = _time.GetUtcNow();
        // While locked out, the PIN is not checked at all.
        if (_pinLimiter.IsLocked(state.PinLockout, utcNow, out TimeSpan remaining))
        {
            return new GrantResult(
                GrantOutcome.LockedOut, $"Trop d'essais incorrects. Réessayez dans {FormatDuration(remaining)}.");
        }

        // A PIN with an invalid format is not hashed, but it still counts as a failure.
        bool pinOk = PinFormat.IsValid(pin) && PinHasher.Verify(pin, config.AdminPin);
        if (!pinOk)
        {
            _pinLimiter.RegisterFailure(state.PinLockout, utcNow);
            // A failure is saved at once so that restarting does not reset the attempt counter.
            SaveState(state);
            _logger.LogWarning("Code parent incorrect saisi.");

            // This second check tells whether this particular failure has just triggered the
            // lockout.
            if (_pinLimiter.IsLocked(state.PinLockout, utcNow, out remaining))
            {
                return new GrantResult(
                    GrantOutcome.LockedOut, $"Code incorrect. Saisie bloquée pendant {FormatDuration(remaining)}.");
            }
            return new GrantResult(GrantOutcome.WrongPin, "Code incorrect.");
        }

        // A success is not saved here. Both callers change the state and then call SaveState.
        _pinLimiter.RegisterSuccess(state.PinLockout);
        return null;
    }

    /// <summary>Ajoute <paramref name="minutes"/> à ce qui reste déjà d'utilisation immédiate, ou part de maintenant s'il n'en reste pas.</summary>
    private static DateTimeOffset Extend(DateTimeOffset? current, DateTimeOffset utcNow, int minutes)
    {
        // Example: now 15:00 and the grant ends at 15:10; adding 30 gives 15:40. If the grant had
        // ended at 14:50, the result is 15:30.
        DateTimeOffset baseline = current is { } grant && grant > utcNow ? grant : utcNow;
        return baseline + TimeSpan.FromMinutes(minutes);
    }

    /// <summary>
    /// Met à jour le filtre web, le DNS de Windows, les stratégies des
    /// navigateurs et le pare-feu. Chaque étape est protégée : l'échec de
    /// l'une n'empêche pas les suivantes. Renvoie null sans filtrage configuré.
    /// </summary>
    private WebFilterStatus? ApplyWebFilter(
        StoredConfiguration config, SupervisorState state, bool childIsUsingThePc, DateTimeOffset utcNow)
    {
        WebFilterConfig? filterConfig = config.WebFilter;
        if (filterConfig is null)
        {
            DisableWebFilter(config);
            return null;
        }

        // An expired suspension is cleared here and persisted by the SaveState in Tick.
        bool suspended = state.FilterSuspendedUntilUtc is { } until && until > utcNow;
        if (!suspended)
            state.FilterSuspendedUntilUtc = null;

        // The filter is recompiled only when the configuration object is a different instance. If
        // LoadConfiguration returned a new object on every call, the filter would be rebuilt on
        // every tick.
        if (!ReferenceEquals(_compiledFilter?.Config, filterConfig))
            _compiledFilter = new CompiledWebFilter(filterConfig, _webFilter.Blocklists);

        // Pas de filtrage tant que le filtre est suspendu par le code parent
        // ou que l'enfant n'utilise pas l'ordinateur.
        bool controlling = childIsUsingThePc && !suspended;
        _webFilter.Update(new WebFilterSnapshot(
            _compiledFilter, controlling, WebFilterSnapshot.ParseServers(filterConfig.UpstreamDnsServers)));

        // This is read after the snapshot update. Redirection and the firewall rules below both
        // depend on whether the resolver is listening.
        bool redirected = _webFilter.IsResolverListening;
        if (redirected)
        {
            // An empty upstream list falls back to the first default server.
            SafeCall(() => _systemDns.EnsureRedirected(filterConfig.UpstreamDnsServers.FirstOrDefault() ?? WebFilterConfig.DefaultUpstreamDnsServers[0]),
                "redirection du DNS");
        }
        else
        {
            // Résolveur arrêté : le DNS de Windows ne doit plus pointer vers lui.
            SafeCall(_systemDns.EnsureRestored, "rétablissement du DNS");
        }

        // During a suspension, only the URL rules are dropped; the other browser policies stay
        // applied.
        ApplyBrowserPolicies(config, filterConfig, includeUrlRules: !suspended);

        var firewallRules = FirewallPolicyBuilder.Build(
            filterConfig.AntiBypass, config.Schedule.ChildAccount.Sid,
            childIsUsingThePc && redirected);
        SafeCall(() => _firewall.Apply(firewallRules), "règles du pare-feu");

        return new WebFilterStatus(controlling, suspended ? state.FilterSuspendedUntilUtc : null);
    }

    /// <summary>Retire le filtrage web, rétablit le DNS et retire les règles du pare-feu.</summary>
    private void DisableWebFilter(StoredConfiguration? config)
    {
        _webFilter.Update(WebFilterSnapshot.Disabled);
        SafeCall(_systemDns.EnsureRestored, "rétablissement du DNS");
        SafeCall(() => _firewall.Apply(FirewallRuleSet.Empty), "retrait des règles du pare-feu");
        // Browser policies can be reset only when a configuration exists, because they are keyed
        // by the child's SID.
        if (config is not null)
            ApplyBrowserPolicies(config, null, includeUrlRules: false);
    }

    private void ApplyBrowserPolicies(
        StoredConfiguration config, WebFilterConfig? filterConfig, bool includeUrlRules)
    {
        string? childSid = config.Schedule.ChildAccount.Sid;
        // With no child SID, browser policies are neither applied nor reset.
        if (string.IsNullOrEmpty(childSid))
            return;

        SafeCall(
            () => _browserPolicies.Apply(childSid, BrowserPolicyBuilder.Build(filterConfig, includeUrlRules)),
            "stratégies des navigateurs");
    }

    private ApplicationGuard? GetApplicationGuard(WebFilterConfig? filterConfig)
    {
        AntiBypassOptions? guardConfig = filterConfig?.AntiBypass;
        if (guardConfig is null)
        {
            _applicationGuard = null;
            return null;
        }

        // The guard is rebuilt only when the AntiBypass instance changes. A disabled guard stays
        // cached but is not returned.
        if (_applicationGuard is null || !ReferenceEquals(_applicationGuardSource, guardConfig))
        {
            _applicationGuard = new ApplicationGuard(guardConfig);
            _applicationGuardSource = guardConfig;
        }

        return _applicationGuard.IsEnabled ? _applicationGuard : null;
    }

    /// <summary>
    /// Heure locale pour les horaires, dans le fuseau figé à la configuration
    /// quand il est valide, sinon dans celui de Windows.
    /// </summary>
    private DateTime GetScheduleLocalTime(ScheduleConfig schedule, DateTimeOffset utcNow)
    {
        if (ScheduleConfig.FindTimeZone(schedule.TimeZoneId) is { } timeZone)
            return TimeZoneInfo.ConvertTime(utcNow, timeZone).DateTime;

        // The warning is logged once per process.
        if (!_timeZoneWarningLogged)
        {
            _timeZoneWarningLogged = true;
            _logger.LogWarning(
                "Aucun fuseau horaire valide dans la configuration : le fuseau de Windows est utilisé. " +
                "Réimportez les horaires (import-config) pour le figer.");
        }
        return _time.GetLocalNow().DateTime;
    }

    /// <summary>
    /// Archive le jour sauvegardé dans l'historique quand le jour a changé,
    /// purge les entrées trop anciennes, puis recale l'état sur le jour courant.
    /// </summary>
    private void RollDay(SupervisorState state, DateOnly today)
    {
        var previous = state.Usage;

        // A day is archived only once it is known and has changed. An existing entry for that day
        // is removed first, so there is never a duplicate.
        if (previous.Day != default && previous.Day != today)
        {
            state.UsageHistory.RemoveAll(d => d.Day == previous.Day);
            state.UsageHistory.Add(new DailyUsage
            {
                Day = previous.Day,
                Minutes = (int)Math.Round(previous.Consumed.TotalMinutes)
            });
        }

        // Example: with HistoryDays set to 7 and today D, entries D-6 through D-1 are kept; D-7
        // and older are removed.
        state.UsageHistory.RemoveAll(d => d.Day <= today.AddDays(-_settings.HistoryDays));
        state.Usage = UsageAccounting.ForDay(previous, today);
    }

    /// <summary>Minuit séparant le jour courant (dans le fuseau des horaires) du lendemain, en UTC.</summary>
    private DateTimeOffset NextMidnightUtc(DateTimeOffset utcNow)
    {
        TimeZoneInfo timeZone = ScheduleConfig.FindTimeZone(_storage.LoadConfiguration()?.Schedule.TimeZoneId)
                                ?? _time.LocalTimeZone;
        DateTimeOffset local = TimeZoneInfo.ConvertTime(utcNow, timeZone);
        DateTime midnight = local.Date.AddDays(1);
        // Example: in a UTC+2 zone at 22:30 local time, the result is next-day midnight local,
        // which is 22:00 UTC on the current day.
        return new DateTimeOffset(midnight, timeZone.GetUtcOffset(midnight));
    }

    /// <summary>
    /// Consigne un saut de l'horloge système détecté par
    /// <see cref="ClockJumpDetector"/>, s'il y en a un.
    /// </summary>
    private void ReportClockJump()
    {
        if (_clockJumpDetector.Check() is not { } jump)
            return;

        // This is logging only. Usage accounting does not depend on the wall clock.
        int minutes = (int)Math.Round(Math.Abs(jump.TotalMinutes));
        if (jump < TimeSpan.Zero)
        {
            _logger.LogWarning("L'heure de Windows a été reculée d'environ {Minutes} min.", minutes);
            return;
        }
        _logger.LogInformation(
            "L'heure de Windows a avancé d'environ {Minutes} min de plus que le temps écoulé (modification de l'heure ou sortie de veille).",
            minutes);
    }

    /// <summary>
    /// Exécute une action en consignant son erreur au lieu de la propager.
    /// </summary>
    private void SafeCall(Action action, string description)
    {
        try
        {
            action();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _logger.LogError(ex, "Erreur pendant : {Description}.", description);
        }
    }

    /// <summary>
    /// Écarte les sessions administrateur : un compte administrateur n'est
    /// jamais verrouillé.
    /// </summary>
    private IReadOnlyList<ChildSessionInfo> GetSafeChildSessions(ChildAccountConfig child)
    {
        IReadOnlyList<ChildSessionInfo> all = _sessions.GetChildSessions(child);
        // Administrator sessions are never counted or locked. The warning is logged once per
        // process.
        List<ChildSessionInfo> nonAdmin = all.Where(s => !s.IsAdministrator).ToList();
        if (nonAdmin.Count != all.Count && !_adminSessionWarningLogged)
        {
            _adminSessionWarningLogged = true;
            _logger.LogError(
                "Le compte configuré comme enfant est administrateur : " +
                "par sécurité, il ne sera jamais verrouillé. Utilisez un compte standard pour l'enfant.");
        }
        return nonAdmin;
    }

    /// <summary>
    /// L'état est chargé une seule fois, puis gardé en cache.
    /// </summary>
    private SupervisorState GetState() => _state ??= _storage.LoadState();

    private void SaveState(SupervisorState state)
    {
        try
        {
            _storage.SaveState(state);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Un état non sauvé ne doit pas arrêter le contrôle parental.
            _logger.LogError(ex, "Impossible d'enregistrer l'état.");
        }
    }

    private static string FormatDuration(TimeSpan duration)
    {
        // Rounded up: 90 s gives "2 minutes". 30 s, zero or a negative duration all give "1
        // minute".
        int minutes = (int)Math.Ceiling(duration.TotalMinutes);
        return minutes > 1 ? $"{minutes} minutes" : "1 minute";
    }

    private sealed record ParentNotice(string Text, DateTimeOffset AtUtc);
}
