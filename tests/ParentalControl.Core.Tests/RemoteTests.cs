/*
 * Tests for commands coming from the parent's phone through the relay. RemoteCommandTests call the
 * supervisor's ApplyRemote methods directly and check their effect on access time and on the
 * answer text shown to the child, plus the guard that rejects stale, future, replayed or malformed
 * commands. RemoteControlTests go through RemoteControlHandler, which dispatches an RpcRequest by
 * its Method string to send settings, save schedule or web-filter changes, or report history, and
 * then check what the harness's Storage holds.
 */
using Microsoft.Extensions.Logging.Abstractions;
using ParentalControl.Core.Configuration;
using ParentalControl.Core.Filtering;
using ParentalControl.Core.Relay;
using ParentalControl.Core.Scheduling;

namespace ParentalControl.Core.Tests;

public sealed class RemoteCommandTests
{
    [Fact]
    public void ParentsAnswerToARequestGrantsTimeOrIsShownAsRefused()
    {
        using var pc = new SupervisorHarness();
        // With no day rules the schedule gives no time, so any time comes only from the parent's
        // decision.
        pc.Configure(c => c.Schedule.Days.Clear());
        var now = pc.Time.GetUtcNow();

        // A refusal is accepted as a command but only changes the answer text. The acceptance that
        // follows gives a 20-minute temporary grant, seen on the next Tick.
        var refused = pc.Supervisor.ApplyRemoteDecision(new TimeDecisionPayload { CommandId = "d1", Accepted = false, IssuedAtUtc = now, ExpiresAtUtc = now.AddMinutes(5) });
        Assert.Equal("Demande refusée par ton parent.", pc.Supervisor.GetRequestAnswerText());
        var accepted = pc.Supervisor.ApplyRemoteDecision(new TimeDecisionPayload { CommandId = "d2", Accepted = true, Minutes = 20, IssuedAtUtc = now, ExpiresAtUtc = now.AddMinutes(5) });
        var status = pc.Supervisor.Tick();

        Assert.Equal((CommandVerdict.Accepted, CommandVerdict.Accepted), (refused, accepted));
        Assert.Equal((AccessReason.TemporaryGrant, TimeSpan.FromMinutes(20)), (status.Reason, status.Remaining));
        Assert.Equal("Demande acceptée : 20 minutes de plus.", pc.Supervisor.GetRequestAnswerText());
        // After eleven minutes the answer text has expired and reads null.
        pc.Time.Advance(TimeSpan.FromMinutes(11));
        Assert.Null(pc.Supervisor.GetRequestAnswerText());
    }

    [Fact]
    public void AdjustmentsAddTimeOrTakeItFromTheGrantThenFromTheDay()
    {
        using var pc = new SupervisorHarness();
        pc.Configure();
        var now = pc.Time.GetUtcNow();
        // Adjust builds a command that expires five minutes from now, inside the guard's accepted
        // window.
        TimeAdjustmentPayload Adjust(string id, int minutes) => new() { CommandId = id, Minutes = minutes, IssuedAtUtc = now, ExpiresAtUtc = now.AddMinutes(5) };

        // On the default schedule, a positive adjustment becomes a 90-minute temporary grant.
        // Removals come out of the grant first: minus 60 leaves 30, then minus 40 uses up the
        // grant and takes the last 10 from the day. ConsumedToday is therefore 10, and the
        // 60-minute quota leaves 50.
        pc.Supervisor.ApplyRemoteAdjustment(Adjust("a1", 90));
        Assert.Equal((AccessReason.TemporaryGrant, TimeSpan.FromMinutes(90)), (pc.Supervisor.Tick().Reason, pc.Supervisor.CurrentStatus.Remaining));
        pc.Supervisor.ApplyRemoteAdjustment(Adjust("a2", -60));
        Assert.Equal("Ton parent t'a retiré 60 minutes.", pc.Supervisor.GetRequestAnswerText());
        pc.Supervisor.ApplyRemoteAdjustment(Adjust("a3", -40));
        var status = pc.Supervisor.Tick();

        Assert.Equal((AccessReason.Allowed, TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(50)), (status.Reason, status.ConsumedToday, status.Remaining));
    }

    [Fact]
    public void TheGuardRefusesExpiredFutureReplayedAndInvalidCommands()
    {
        using var pc = new SupervisorHarness();
        pc.Configure();
        var now = pc.Time.GetUtcNow();
        // Lock sets the expiry as the issue time plus the lifetime, so each case below changes one
        // input to hit one of the guard's rules.
        LockPayload Lock(string id, DateTimeOffset issued, TimeSpan lifetime) => new() { CommandId = id, IssuedAtUtc = issued, ExpiresAtUtc = issued + lifetime };

        // c1 is accepted once, then refused as a replay even though the second call is a different
        // kind of command, so command IDs are tracked across kinds.
        Assert.Equal(CommandVerdict.Accepted, pc.Supervisor.ApplyRemoteUnlock(Lock("c1", now, TimeSpan.FromMinutes(5))));
        Assert.Equal(CommandVerdict.Replayed, pc.Supervisor.ApplyRemoteLock(Lock("c1", now, TimeSpan.FromMinutes(5))));
        // Expired: issued 20 minutes ago with a 10-minute life. From the future: issued 6 minutes
        // ahead. Invalid: an 11-minute lifetime, a blank ID, a zero-minute adjustment and a
        // 241-minute grant.
        Assert.Equal(CommandVerdict.Expired, pc.Supervisor.ApplyRemoteLock(Lock("c2", now.AddMinutes(-20), TimeSpan.FromMinutes(10))));
        Assert.Equal(CommandVerdict.FromFuture, pc.Supervisor.ApplyRemoteLock(Lock("c3", now.AddMinutes(6), TimeSpan.FromMinutes(5))));
        Assert.Equal(CommandVerdict.Invalid, pc.Supervisor.ApplyRemoteLock(Lock("c4", now, TimeSpan.FromMinutes(11))));
        Assert.Equal(CommandVerdict.Invalid, pc.Supervisor.ApplyRemoteLock(Lock(" ", now, TimeSpan.FromMinutes(5))));
        Assert.Equal(CommandVerdict.Invalid, pc.Supervisor.ApplyRemoteAdjustment(new TimeAdjustmentPayload { CommandId = "c5", Minutes = 0, IssuedAtUtc = now, ExpiresAtUtc = now.AddMinutes(5) }));
        Assert.Equal(CommandVerdict.Invalid, pc.Supervisor.ApplyRemoteDecision(new TimeDecisionPayload { CommandId = "c6", Accepted = true, Minutes = 241, IssuedAtUtc = now, ExpiresAtUtc = now.AddMinutes(5) }));
        // None of the rejected locks took effect, and the accepted unlock leaves access allowed.
        Assert.True(pc.Supervisor.Tick().IsAllowed);
    }
}

public sealed class RemoteControlTests
{
    /// <summary>
    /// Each call builds a fresh handler over the harness supervisor. Without a log, a new BlockLog
    /// on the harness clock is used.
    /// </summary>
    private static RemoteControlHandler Handler(SupervisorHarness pc, BlockLog? log = null) =>
        new(pc.Supervisor, log ?? new BlockLog(pc.Time, null, NullLogger<BlockLog>.Instance), NullLogger<RemoteControlHandler>.Instance);

    /// <summary>
    /// Week describes only Friday, 18:00 to 20:00, with the given quota. Saving it replaces the
    /// whole set of days.
    /// </summary>
    private static RemoteSchedule Week(int quota) => new()
    {
        Days = { [DayOfWeek.Friday] = new DayRule { AllowedRanges = [new TimeRange { Start = new TimeOnly(18, 0), End = new TimeOnly(20, 0) }], DailyQuotaMinutes = quota } },
    };

    [Fact]
    public void SettingsAreSentToThePhone()
    {
        using var pc = new SupervisorHarness();
        // get_settings fails before Configure, since there is no configuration to send.
        Assert.False(Handler(pc).Handle(new RpcRequest { Method = "get_settings" }).Ok);
        pc.Configure(c => c.WebFilter = new WebFilterConfig { BlockedDomains = ["jeux.test"], Categories = ["vpn"] });

        var response = Handler(pc).Handle(new RpcRequest { RpcId = "r1", Method = "get_settings" });

        Assert.Equal(("r1", true), (response.RpcId, response.Ok));
        var settings = response.Settings!;
        // The reply carries the configured child name, the default Monday quota of 60 and the
        // filter as configured, plus one entry per catalog category. ImportedBlocklist stays null
        // when nothing was imported.
        Assert.Equal("Lea", settings.ChildUserName);
        Assert.Equal(60, settings.Schedule.Days[DayOfWeek.Monday].DailyQuotaMinutes);
        Assert.Equal((FilterMode.Blocklist, "jeux.test", "vpn"), (settings.WebFilter!.Mode, settings.WebFilter.BlockedDomains.Single(), settings.WebFilter.Categories!.Single()));
        Assert.Equal(Blocklists.BlocklistCatalog.Categories.Count, settings.Blocklists.Count);
        Assert.Null(settings.ImportedBlocklist);
    }

    [Fact]
    public void ScheduleChangesAreSavedOnlyWhenValid()
    {
        using var pc = new SupervisorHarness();
        pc.Configure();

        // A quota of 2000 is outside 0 to 1440, so the handler returns the validator's Friday
        // message, and the stored schedule still has its Monday rule.
        var refused = Handler(pc).Handle(new RpcRequest { Method = "set_schedule", Schedule = Week(2000) });
        Assert.Equal("Horaires refusés.", refused.Message);
        Assert.Equal(["Vendredi : le quota doit être compris entre 0 et 1440 minutes."], refused.Errors!);
        Assert.True(pc.Storage.LoadConfiguration()!.Schedule.Days.ContainsKey(DayOfWeek.Monday));

        var saved = Handler(pc).Handle(new RpcRequest { Method = "set_schedule", Schedule = Week(45) });
        Assert.Equal((true, "Horaires enregistrés sur l'ordinateur."), (saved.Ok, saved.Message));
        var schedule = pc.Storage.LoadConfiguration()!.Schedule;
        // The saved schedule holds only Friday but keeps the child account, which Week does not
        // set.
        Assert.Equal((DayOfWeek.Friday, 45, "Lea"), (schedule.Days.Keys.Single(), schedule.Days[DayOfWeek.Friday].DailyQuotaMinutes, schedule.ChildAccount.UserName));
        // A request with no Schedule gets a "missing" message.
        Assert.Equal("Horaires manquants.", Handler(pc).Handle(new RpcRequest { Method = "set_schedule" }).Message);
    }

    [Fact]
    public void WebFilterChangesKeepCategoriesWhenNotSentAndRefusedChangesLeaveTheConfiguration()
    {
        using var pc = new SupervisorHarness();
        pc.Configure(c => c.WebFilter = new WebFilterConfig { Categories = ["adult"], UpstreamDnsServers = ["9.9.9.9"] });

        // A filter change without Categories keeps the stored categories, and the stored upstream
        // DNS servers are kept as well.
        var saved = Handler(pc).Handle(new RpcRequest { Method = "set_web_filter", WebFilter = new RemoteWebFilter { BlockedDomains = ["jeux.test"] } });
        // Allowlist mode with an empty category list yields exactly one validation error, and
        // nothing from the refused request is saved.
        var refused = Handler(pc).Handle(new RpcRequest { Method = "set_web_filter", WebFilter = new RemoteWebFilter { Mode = FilterMode.Allowlist, Categories = [] } });

        Assert.True(saved.Ok);
        Assert.Equal(("Réglages des sites refusés.", 1), (refused.Message, refused.Errors!.Count));
        var filter = pc.Storage.LoadConfiguration()!.WebFilter!;
        Assert.Equal((FilterMode.Blocklist, "jeux.test", "adult", "9.9.9.9"), (filter.Mode, filter.BlockedDomains.Single(), filter.Categories.Single(), filter.UpstreamDnsServers.Single()));
    }

    [Fact]
    public void HistoryAggregatesBlockedSitesAndGivesDailyUse()
    {
        using var pc = new SupervisorHarness();
        pc.Configure();
        // Two Ticks one minute apart record one minute of use for the day.
        pc.Supervisor.Tick();
        pc.Time.Advance(TimeSpan.FromMinutes(1));
        pc.Supervisor.Tick();
        // Blocks are grouped by site, with a total count, the latest day and the last category
        // given. jeux.test counts three blocks over two days and takes the category from its later
        // entries.
        var log = new BlockLog(pc.Time, null, NullLogger<BlockLog>.Instance);
        log.Record("jeux.test");
        log.Record("casino.test", "Jeux d'argent");
        pc.Time.Advance(TimeSpan.FromDays(1));
        log.Record("jeux.test", "Jeux en ligne");
        log.Record("jeux.test", "Jeux en ligne");

        var response = Handler(pc, log).Handle(new RpcRequest { Method = "get_history" });

        Assert.Equal(
            [new BlockedSiteItem("jeux.test", 3, new DateOnly(2026, 12, 8), "Jeux en ligne"), new BlockedSiteItem("casino.test", 1, new DateOnly(2026, 12, 7), "Jeux d'argent")],
            response.History!.BlockedSites);
        // Only the day with recorded use appears, holding its one minute.
        Assert.Equal([new DailyUsageItem(new DateOnly(2026, 12, 7), 1)], response.History.Days);
        // An unknown method fails with a message asking to update the PC software.
        var unknown = Handler(pc).Handle(new RpcRequest { Method = "reboot" });
        Assert.Equal((false, "Demande inconnue : mettez à jour le logiciel du PC."), (unknown.Ok, unknown.Message));
    }
}
