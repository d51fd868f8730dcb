/*
 * Builds a SessionSupervisor with real file storage and a file emergency switch in a temporary
 * directory, while the harness itself serves as session provider and session locker. Between
 * ticks, tests edit Sessions, advance Time, and read Locked to see which sessions were locked.
 * Configure writes to disk, and the tests show the saved configuration taking effect on the
 * following tick without rebuilding the supervisor.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Time.Testing;
using ParentalControl.Core.Configuration;
using ParentalControl.Core.Filtering;
using ParentalControl.Core.Relay;
using ParentalControl.Core.Security;
using ParentalControl.Core.Sessions;
using ParentalControl.Core.Supervision;

namespace ParentalControl.Core.Tests;

/// <summary>
/// Le superviseur assemblé comme le service l'assemble : stockage et arrêt d'urgence sur disque ;
/// le test tient le rôle du service pour les sessions Windows et leur verrouillage.
/// </summary>
public sealed class SupervisorHarness : ISessionProvider, ISessionLocker, IDisposable
{
    public const string ChildSid = "S-1-5-21-42";
    public const string Pin = "123456";

    private readonly TempDirectory _temp = new();

    public SupervisorHarness()
    {
        // Outbox must be set before NewSupervisor runs, because NewSupervisor passes it to the
        // supervisor.
        Outbox = new RelayOutbox(Time);
        Supervisor = NewSupervisor();
    }

    /// <summary>Lundi 7 décembre 2026, 17:00 UTC.</summary>
    public FakeTimeProvider Time { get; } = new(new DateTimeOffset(2026, 12, 7, 17, 0, 0, TimeSpan.Zero));

    public string DataDirectory => _temp.Path;

    public RelayOutbox Outbox { get; }

    public WebFilterRuntime WebFilter { get; } = new();

    public SessionSupervisor Supervisor { get; private set; }

    /// <summary>
    /// One child session, id 3, active and not an administrator; the tests expect 3 in Locked.
    /// </summary>
    public List<ChildSessionInfo> Sessions { get; } = [new(3, IsActiveAndUnlocked: true, IsAdministrator: false)];

    public List<int> Locked { get; } = [];

    /// <summary>
    /// Each read creates a new storage instance over the same directory, so every instance works
    /// from the same files.
    /// </summary>
    public FileSupervisorStorage Storage => new(DataDirectory, new TestProtector(), NullLogger<FileSupervisorStorage>.Instance);

    /// <summary>
    /// Also assigns Supervisor, so a test can imitate a service restart while keeping the clock,
    /// outbox, web filter runtime and files. The browser, DNS and firewall dependencies are the
    /// do-nothing versions.
    /// </summary>
    public SessionSupervisor NewSupervisor() => Supervisor = new SessionSupervisor(
        Time, this, this, Storage, new FileEmergencySwitch(DataDirectory), new SupervisorSettings(), new PinAttemptLimiter(),
        WebFilter, new NoBrowserPolicyApplier(), new NoSystemDnsConfigurator(), new NoFirewallApplier(), Outbox,
        NullLogger<SessionSupervisor>.Instance);

    /// <summary>Lundi 16:00–20:00, 60 minutes par jour, code parent 123456, sans filtre web.</summary>
    public StoredConfiguration Configure(Action<StoredConfiguration>? change = null)
    {
        var configuration = new StoredConfiguration
        {
            Schedule = new ScheduleConfig
            {
                ChildAccount = new ChildAccountConfig { UserName = "Lea", Sid = ChildSid },
                TimeZoneId = "UTC",
                Days =
                {
                    [DayOfWeek.Monday] = new DayRule
                    {
                        AllowedRanges = [new TimeRange { Start = new TimeOnly(16, 0), End = new TimeOnly(20, 0) }],
                        DailyQuotaMinutes = 60,
                    },
                },
            },
            AdminPin = PinHasher.Hash(Pin, iterations: 1000),
        };
        // The optional change runs before saving, so a test adjusts the base configuration in one
        // call.
        change?.Invoke(configuration);
        Storage.SaveConfiguration(configuration);
        return configuration;
    }

    /// <summary>
    /// Only the configured child SID gets sessions; any other account gets an empty list.
    /// </summary>
    public IReadOnlyList<ChildSessionInfo> GetChildSessions(ChildAccountConfig child) =>
        child.Sid == ChildSid ? Sessions : [];

    /// <summary>
    /// Locking only records the session id, so tests can check which sessions were locked and in
    /// what order.
    /// </summary>
    public void LockSession(int sessionId) => Locked.Add(sessionId);

    public void Dispose() => _temp.Dispose();
}
