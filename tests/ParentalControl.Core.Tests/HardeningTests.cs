/*
 * Tests for the anti-bypass layer: the firewall rule set built from AntiBypassOptions and a child
 * account SID, the address parsing those rules rely on, the process guard that gives a reason for
 * closing a program, the watchdog that relaunches the child's screen, the wall-clock jump detector
 * and the end-of-time warning tracker. Time-driven classes get a SplitClock, where Advance moves
 * elapsed and wall time together while Wall moves only the wall clock. Each test builds its own
 * instances, so no state carries over between tests.
 */
using System.Net;
using ParentalControl.Core.Filtering;
using ParentalControl.Core.Hardening;
using ParentalControl.Core.Scheduling;

namespace ParentalControl.Core.Tests;

public sealed class HardeningTests
{
    [Fact]
    public void FirewallRulesBlockTheChildsDirectDnsDohAndVpnAndReserveDnsForTheFilter()
    {
        // With default options and reserveDnsForService true, five rules are expected in a fixed
        // order; the DoH checks below index Rules[1], so that order matters.
        var rules = FirewallPolicyBuilder.Build(new AntiBypassOptions(), "S-1-5-21-7", reserveDnsForService: true);

        Assert.Equal("S-1-5-21-7", rules.ChildSid);
        // Only the two DNS rules carry ExceptLoopback; the DoH rule and both VPN rules do not.
        Assert.Equal(
        [
            ("Enfant : DNS direct vers Internet", FirewallScope.ChildAccount, true),
            ("Enfant : DNS sur HTTPS (résolveurs publics)", FirewallScope.ChildAccount, false),
            ("Enfant : VPN (ports usuels)", FirewallScope.ChildAccount, false),
            ("Enfant : VPN PPTP (GRE)", FirewallScope.ChildAccount, false),
            ("DNS réservé au filtre local", FirewallScope.AllExceptService, true),
        ], rules.Rules.Select(r => (r.Name, r.Scope, r.ExceptLoopback)));
        Assert.Equal(DohEndpoints.Addresses, rules.Rules[1].RemoteAddresses);
        // Every DoH endpoint must pass TryParseAddress, so an entry added to
        // DohEndpoints.Addresses in a form the parser rejects makes this test fail.
        Assert.All(rules.Rules[1].RemoteAddresses, a => Assert.True(FirewallPolicyBuilder.TryParseAddress(a, out _, out _)));
    }

    [Fact]
    public void FirewallRulesFollowTheOptionsAndTheChildAccount()
    {
        // A null SID drops every child-scoped rule and leaves only the AllExceptService DNS
        // reservation.
        var noChild = FirewallPolicyBuilder.Build(new AntiBypassOptions(), null!, reserveDnsForService: true);
        // With DoH blocking off, only two of the five default rules remain. With VPN blocking off
        // too, Build returns the shared FirewallRuleSet.Empty instance itself, checked by
        // reference, even though reserveDnsForService is still true.
        var vpnOnly = FirewallPolicyBuilder.Build(new AntiBypassOptions { BlockDnsOverHttps = false }, "S-1", reserveDnsForService: true);
        var nothing = FirewallPolicyBuilder.Build(new AntiBypassOptions { BlockDnsOverHttps = false, BlockVpn = false }, "S-1", true);

        Assert.Null(noChild.ChildSid);
        Assert.Equal(FirewallScope.AllExceptService, Assert.Single(noChild.Rules).Scope);
        Assert.Equal(2, vpnOnly.Rules.Count);
        Assert.Same(FirewallRuleSet.Empty, nothing);
        // The fingerprint must change when only the child SID changes, so a different child
        // account yields a rule set that compares as different.
        Assert.NotEqual(vpnOnly.Fingerprint, FirewallPolicyBuilder.Build(new AntiBypassOptions { BlockDnsOverHttps = false }, "S-2", true).Fingerprint);
        // With reserveDnsForService false, no rule may target every account except the service.
        Assert.DoesNotContain(FirewallPolicyBuilder.Build(new AntiBypassOptions(), "S-1", reserveDnsForService: false).Rules,
            r => r.Scope == FirewallScope.AllExceptService);
    }

    [Fact]
    public void FirewallAddressesAcceptHostsAndNetworks()
    {
        // TryParseAddress returns the network and its prefix length. A bare host gets the full
        // width of its family, which is why the IPv4 host and this IPv6 /32 network both yield 32.
        Assert.True(FirewallPolicyBuilder.TryParseAddress("10.112.112.0/20", out var network, out var prefix));
        Assert.Equal((IPAddress.Parse("10.112.112.0"), 20), (network, prefix));
        Assert.True(FirewallPolicyBuilder.TryParseAddress("203.0.113.34", out _, out var host));
        Assert.True(FirewallPolicyBuilder.TryParseAddress("2001:db8::/32", out _, out var v6));
        Assert.Equal((32, 32), (host, v6));
        // Rejected cases are a prefix above 32 for IPv4, a zero prefix, a non-numeric prefix, two
        // slashes and a host name. Each text is passed as the assertion message, so a failure
        // shows which case broke.
        Assert.All(new[] { "1.2.3.4/33", "1.2.3.4/0", "1.2.3.4/x", "1.2.3.4/8/1", "serveur" },
            text => Assert.False(FirewallPolicyBuilder.TryParseAddress(text, out _, out _), text));
    }

    [Fact]
    public void ApplicationGuardClosesUnmanagedBrowsersAndTheParentsExtraPrograms()
    {
        // Extra names are normalized: "Jeu" becomes "jeu.exe", while a full path normalizes to
        // null, as checked at the end of this test, so it adds no entry.
        var guard = new ApplicationGuard(new AntiBypassOptions { ExtraBlockedApplications = ["Jeu", "C:\\x.exe"] });
        var extrasOnly = new ApplicationGuard(new AntiBypassOptions { CloseUnmanagedBrowsers = false, ExtraBlockedApplications = ["jeu.exe"] });

        // The second ProcessDescription value is matched without regard to case, and the reason
        // returned is the browser's display name, not its file name.
        Assert.Equal("Opera", guard.GetBlockReason(new ProcessDescription("launcher.exe", "OPERA.EXE", "")));
        Assert.Equal("Tor Browser", guard.GetBlockReason(new ProcessDescription("firefox.exe", "firefox.exe", "Tor Browser")));
        // A third value that only starts with a browser name does not trigger a block, whereas
        // "Tor Browser" above does.
        Assert.Null(guard.GetBlockReason(new ProcessDescription("notepad.exe", "notepad.exe", "Operational Notepad")));
        // For an extra program, the reason is its normalized name, and the first value is compared
        // without regard to case.
        Assert.Equal("jeu.exe", extrasOnly.GetBlockReason(new ProcessDescription("JEU.exe", "", "")));
        Assert.Null(extrasOnly.GetBlockReason(new ProcessDescription("opera.exe", "opera.exe", "Opera")));
        // With browser closing off and no extra programs, the guard reports itself disabled.
        Assert.False(new ApplicationGuard(new AntiBypassOptions { CloseUnmanagedBrowsers = false }).IsEnabled);
        Assert.Null(ApplicationGuard.NormalizeExecutableName("C:\\x.exe"));
        Assert.Null(ApplicationGuard.NormalizeExecutableName(".exe"));
    }

    [Fact]
    public void WatchdogRelaunchesAfterTheDelayThenGivesUpOnce()
    {
        var clock = new SplitClock();
        var watchdog = new ChildUiWatchdogPolicy(clock) { MaxLaunches = 2 };
        var actions = new List<WatchdogAction>();

        // The first report of a missing UI only starts the wait. Each 20-second step then counts
        // as past the delay, giving: none, launch, launch, give up once MaxLaunches (2) is spent,
        // then silence instead of a repeated give-up.
        actions.Add(watchdog.Evaluate(1, isUiRunning: false));
        for (var i = 0; i < 4; i++)
        {
            clock.Advance(TimeSpan.FromSeconds(20));
            actions.Add(watchdog.Evaluate(1, isUiRunning: false));
        }

        Assert.Equal([WatchdogAction.None, WatchdogAction.Launch, WatchdogAction.Launch, WatchdogAction.GiveUp, WatchdogAction.None], actions);
        // After ten more minutes of missing UI the watchdog launches again, and a running UI needs
        // no action.
        clock.Advance(TimeSpan.FromMinutes(10));
        Assert.Equal(WatchdogAction.Launch, watchdog.Evaluate(1, isUiRunning: false));
        Assert.Equal(WatchdogAction.None, watchdog.Evaluate(1, isUiRunning: true));
        // Forget with an empty list keeps nothing, so the next report for 1 is treated as a first
        // sighting and only restarts the wait.
        watchdog.Forget([]);
        Assert.Equal(WatchdogAction.None, watchdog.Evaluate(1, isUiRunning: false));
    }

    [Fact]
    public void ClockJumpIsReportedWhenTheWallClockMovesWithoutElapsedTime()
    {
        var clock = new SplitClock();
        var detector = new ClockJumpDetector(clock);

        // The first Check only records a baseline. Advancing the clock moves wall and elapsed time
        // together, so nothing is reported. A wall-only move is reported as a signed difference,
        // and each Check re-bases, so the half-hour step back is measured from the new wall time.
        Assert.Null(detector.Check());
        clock.Advance(TimeSpan.FromHours(1));
        Assert.Null(detector.Check());
        clock.Wall += TimeSpan.FromHours(2);
        Assert.Equal(TimeSpan.FromHours(2), detector.Check());
        clock.Wall -= TimeSpan.FromMinutes(30);
        Assert.Equal(TimeSpan.FromMinutes(-30), detector.Check());
        // A one-minute wall-only shift is not reported, so small drift is tolerated.
        clock.Wall += TimeSpan.FromMinutes(1);
        Assert.Null(detector.Check());
    }

    [Fact]
    public void WarningsComeOncePerThresholdAndAgainAfterMoreTime()
    {
        var tracker = new WarningTracker();

        TimeSpan? Read(double minutes, bool allowed = true) => tracker.Update(allowed, TimeSpan.FromMinutes(minutes));

        // Update returns a threshold the first time the remaining time falls to it or below: 5 at
        // 5 minutes and 1 at 1 minute. It returns null in between, or when that threshold was
        // already reported.
        Assert.Equal([null, TimeSpan.FromMinutes(5), null, TimeSpan.FromMinutes(1), null],
            new[] { Read(10), Read(5), Read(3), Read(1), Read(0.5) });
        // Remaining time rising back to 3 minutes re-arms the one-minute warning, so 0.8 minutes
        // reports it again. The five-minute warning is not repeated, since 3 is already below it.
        Assert.Null(Read(3));
        Assert.Equal(TimeSpan.FromMinutes(1), Read(0.8));
        // A not-allowed update reports nothing but re-arms the one-minute warning for the next
        // allowed period.
        Assert.Null(Read(0, allowed: false));
        Assert.Equal(TimeSpan.FromMinutes(1), Read(0.5));
    }
}
