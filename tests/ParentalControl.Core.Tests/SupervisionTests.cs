/*
 * Tests SessionSupervisor tick by tick through SupervisorHarness. The cases are: no configuration,
 * an emergency stop, how screen time is counted, locking after the grace delay, a parent's remote
 * lock and unlock, and state that survives a new supervisor and a new day. Time moves only through
 * the harness's fake clock, and sessions change only through its list, so each Tick sees exactly
 * what the test set up.
 */
using ParentalControl.Core.Scheduling;
using ParentalControl.Core.Sessions;
using ParentalControl.Core.Supervision;

namespace ParentalControl.Core.Tests;

public sealed class SupervisionTests
{
    [Fact]
    public void NothingIsEnforcedWithoutConfigurationOrDuringAnEmergencyStop()
    {
        using var pc = new SupervisorHarness();

        // Before any configuration is saved, the status is unrestricted in NotConfigured mode.
        Assert.Equal(SupervisorStatus.Unrestricted(SupervisorMode.NotConfigured), pc.Supervisor.Tick());

        // With no day rules, today has no rule. The emergency stop is just an empty file in the
        // data directory, and it takes priority over the configuration.
        pc.Configure(c => c.Schedule.Days.Clear());
        File.WriteAllText(Path.Combine(pc.DataDirectory, FileEmergencySwitch.FileName), string.Empty);
        Assert.Equal(SupervisorMode.EmergencyStop, pc.Supervisor.Tick().Mode);

        File.Delete(Path.Combine(pc.DataDirectory, FileEmergencySwitch.FileName));
        var status = pc.Supervisor.Tick();
        // Once the file is deleted, the empty schedule refuses access with NoRuleForToday.
        Assert.Equal((SupervisorMode.Normal, false, AccessReason.NoRuleForToday), (status.Mode, status.IsAllowed, status.Reason));
    }

    [Fact]
    public void TimeCountsOnlyWhileTheChildsSessionIsActiveAndAtMostOneMinuteATick()
    {
        using var pc = new SupervisorHarness();
        pc.Configure();
        pc.Supervisor.Tick();

        // 30 s are counted here. The 5 minutes with the session locked count nothing. The 10
        // minutes after unlocking count at most 60 s in one tick. That gives 30 + 60 = 90 s used
        // and 3600 − 90 s left of the 60-minute quota.
        pc.Time.Advance(TimeSpan.FromSeconds(30));
        pc.Supervisor.Tick();
        pc.Sessions[0] = pc.Sessions[0] with { IsActiveAndUnlocked = false };
        pc.Time.Advance(TimeSpan.FromMinutes(5));
        Assert.False(pc.Supervisor.Tick().ChildIsActive);
        pc.Sessions[0] = pc.Sessions[0] with { IsActiveAndUnlocked = true };
        pc.Time.Advance(TimeSpan.FromMinutes(10));
        var status = pc.Supervisor.Tick();

        Assert.Equal(TimeSpan.FromSeconds(90), status.ConsumedToday);
        Assert.Equal(TimeSpan.FromSeconds(3600 - 90), status.Remaining);
        Assert.True(status.ChildIsActive);
    }

    [Fact]
    public void PastTheAllowedTimeTheSessionIsLockedAfterTheGraceDelay()
    {
        using var pc = new SupervisorHarness();
        // Monday's range now ends at the harness start time, 17:00, so the first tick is already
        // outside the schedule.
        pc.Configure(c => c.Schedule.Days[DayOfWeek.Monday].AllowedRanges[0].End = new TimeOnly(17, 0));
        pc.Sessions.Add(new ChildSessionInfo(5, IsActiveAndUnlocked: true, IsAdministrator: true));

        var first = pc.Supervisor.Tick();
        pc.Time.Advance(TimeSpan.FromSeconds(59));
        var second = pc.Supervisor.Tick();
        Assert.Empty(pc.Locked);
        pc.Time.Advance(TimeSpan.FromSeconds(1));
        pc.Supervisor.Tick();

        // The lock comes 60 s after the first refused tick. After 59 s, 1 s remains, and at 60 s
        // session 3 is locked.
        Assert.Equal((false, AccessReason.OutsideSchedule, TimeSpan.FromSeconds(60)), (first.IsAllowed, first.Reason, first.LockIn));
        Assert.Equal(TimeSpan.FromSeconds(1), second.LockIn);
        Assert.Equal([3], pc.Locked);
    }

    [Fact]
    public void AParentsLockLocksAtOnceUntilUnlocked()
    {
        using var pc = new SupervisorHarness();
        pc.Configure();
        var now = pc.Time.GetUtcNow();

        // Each command carries an id and a five-minute validity window around the clock's current
        // time.
        Assert.Equal(Relay.CommandVerdict.Accepted, pc.Supervisor.ApplyRemoteLock(new Relay.LockPayload { CommandId = "l1", IssuedAtUtc = now, ExpiresAtUtc = now.AddMinutes(5) }));
        var locked = pc.Supervisor.Tick();
        pc.Supervisor.ApplyRemoteUnlock(new Relay.LockPayload { CommandId = "u1", IssuedAtUtc = now, ExpiresAtUtc = now.AddMinutes(5) });
        var unlocked = pc.Supervisor.Tick();

        // A parent's lock has no grace delay: LockIn is zero and the session is locked on the same
        // tick.
        Assert.Equal((false, AccessReason.LockedByParent, TimeSpan.Zero), (locked.IsAllowed, locked.Reason, locked.LockIn));
        Assert.Equal([3], pc.Locked);
        Assert.True(unlocked.IsAllowed);
        // The unlock also leaves a message for the child.
        Assert.Equal("Ton parent a déverrouillé l'ordinateur.", pc.Supervisor.GetRequestAnswerText());
    }

    [Fact]
    public void StateSurvivesANewSupervisorAndANewDayMovesTodayIntoTheHistory()
    {
        using var pc = new SupervisorHarness();
        pc.Configure();
        pc.Supervisor.Tick();
        pc.Time.Advance(TimeSpan.FromMinutes(1));
        pc.Supervisor.Tick();

        // The new supervisor resumes from stored state: 60 s counted before plus 30 s after gives
        // 90 s.
        pc.NewSupervisor();
        pc.Supervisor.Tick();
        pc.Time.Advance(TimeSpan.FromSeconds(30));
        Assert.Equal(TimeSpan.FromSeconds(90), pc.Supervisor.Tick().ConsumedToday);

        // With no sessions, nothing is counted. Subtracting the 90 s already advanced brings the
        // clock to 17:00 on the same weekday one week later.
        pc.Sessions.Clear();
        pc.Time.Advance(TimeSpan.FromDays(7) - TimeSpan.FromSeconds(90));
        var nextWeek = pc.Supervisor.Tick();

        Assert.Equal(TimeSpan.Zero, nextWeek.ConsumedToday);
        // History lists the newest day first. It shows the new day at 0 and the earlier Monday's
        // 90 s reported as 2.
        Assert.Equal(
            [new Relay.DailyUsageItem(new DateOnly(2026, 12, 14), 0), new Relay.DailyUsageItem(new DateOnly(2026, 12, 7), 2)],
            pc.Supervisor.GetUsageHistory());
    }
}
