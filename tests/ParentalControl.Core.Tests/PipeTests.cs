/*
 * Tests for the named-pipe side used by the child's screen. PipeRequestHandler turns a PipeRequest
 * into a PipeResponse using the supervisor of a SupervisorHarness, and PipeMessageSerializer
 * frames those messages on a stream. Send always passes the harness's child SID, so its requests
 * count as coming from the child session; passing null instead makes the caller a non-child. Each
 * test configures its own harness and disposes it at the end.
 */
using ParentalControl.Core.Filtering;
using ParentalControl.Core.Ipc;

namespace ParentalControl.Core.Tests;

public sealed class PipeTests
{
    private static PipeResponse Send(SupervisorHarness pc, PipeCommand command, string? pin = null, int minutes = 0, string? message = null) =>
        new PipeRequestHandler(pc.Supervisor).Handle(new PipeRequest { Command = command, Pin = pin, Minutes = minutes, Message = message }, SupervisorHarness.ChildSid);

    [Fact]
    public void StatusTellsTheChildScreenWhereItStands()
    {
        using var pc = new SupervisorHarness();
        pc.Configure();
        // A Tick runs before GetStatus so the status reflects an evaluated schedule: the default
        // configuration gives an hour of allowed time and no web filter text.
        pc.Supervisor.Tick();

        var response = Send(pc, PipeCommand.GetStatus);
        // With no caller SID the handler still answers, but IsChildSession is false.
        var stranger = new PipeRequestHandler(pc.Supervisor).Handle(new PipeRequest { Command = PipeCommand.GetStatus }, null);

        Assert.True(response.Success);
        var status = response.Status!;
        Assert.Equal((true, true, true, "Temps autorisé", 3600.0, null), (status.IsChildSession, status.IsEnforced, status.IsAllowed, status.ReasonText, status.RemainingSeconds, status.WebFilterText));
        Assert.False(stranger.Status!.IsChildSession);
        // A command value outside the enum gets a French "unknown command" message rather than an
        // exception.
        Assert.Equal("Commande inconnue.", Send(pc, (PipeCommand)99).Message);
    }

    [Fact]
    public void RightCodeGrantsTimeWrongCodeIsRefusedAndRepeatedFailuresLockOut()
    {
        using var pc = new SupervisorHarness();
        // Clearing every day rule leaves no schedule time, so the remaining time afterwards comes
        // only from the PIN grant: 30 minutes, or 1800 seconds.
        pc.Configure(c => c.Schedule.Days.Clear());

        var granted = Send(pc, PipeCommand.GrantWithPin, SupervisorHarness.Pin, minutes: 30);
        Assert.Equal((true, "30 minutes accordées."), (granted.Success, granted.Message));
        Assert.Equal((true, "Temps supplémentaire accordé par un parent", 1800.0), (granted.Status!.IsAllowed, granted.Status.ReasonText, granted.Status.RemainingSeconds));

        // Minutes must lie between 1 and 240, so 241 is refused even with the right PIN.
        Assert.Equal("La durée doit être comprise entre 1 et 240 minutes.", Send(pc, PipeCommand.GrantWithPin, SupervisorHarness.Pin, minutes: 241).Message);
        // With five wrong codes in a row, the first four only say the code is wrong. The fifth
        // also starts a one-minute lockout, during which even the right PIN is refused.
        var answers = Enumerable.Range(0, 5).Select(_ => Send(pc, PipeCommand.GrantWithPin, "000000", minutes: 10).Message).ToList();
        Assert.Equal(Enumerable.Repeat("Code incorrect.", 4).Append("Code incorrect. Saisie bloquée pendant 1 minute."), answers);
        var lockedOut = Send(pc, PipeCommand.GrantWithPin, SupervisorHarness.Pin, minutes: 10);
        Assert.Equal((false, "Trop d'essais incorrects. Réessayez dans 1 minute."), (lockedOut.Success, lockedOut.Message));

        // Once the harness clock has moved past the lockout minute, the right PIN works again.
        pc.Time.Advance(TimeSpan.FromMinutes(1));
        Assert.True(Send(pc, PipeCommand.GrantWithPin, SupervisorHarness.Pin, minutes: 10).Success);
    }

    [Fact]
    public void SuspendingTheWebFilterNeedsAFilter()
    {
        using var pc = new SupervisorHarness();
        pc.Configure();

        // Without a WebFilter section, suspension is refused. Once one is configured, suspending
        // turns filtering off while the filter object stays loaded.
        Assert.Equal("Aucun filtrage web n'est configuré sur cet ordinateur.", Send(pc, PipeCommand.SuspendWebFilterWithPin, SupervisorHarness.Pin, 15).Message);

        pc.Configure(c => c.WebFilter = new WebFilterConfig());
        var suspended = Send(pc, PipeCommand.SuspendWebFilterWithPin, SupervisorHarness.Pin, 15);

        Assert.Equal("Filtre web suspendu pendant 15 minutes.", suspended.Message);
        Assert.StartsWith("Filtre web suspendu jusqu'à ", suspended.Status!.WebFilterText);
        Assert.False(pc.WebFilter.Current.IsFilteringActive);
        Assert.NotNull(pc.WebFilter.Current.Filter);
    }

    [Fact]
    public void TimeRequestsAreQueuedForTheParentAndNotTooOften()
    {
        using var pc = new SupervisorHarness();
        pc.Configure();
        // Marking the outbox configured lets RequestTime queue a request. The first answer starts
        // with a not-connected message, yet it still counts as a success.
        pc.Outbox.IsConfigured = true;

        var first = Send(pc, PipeCommand.RequestTime, minutes: 20, message: " Pour finir\nmon exposé ");
        // A second request right after the first is refused as too soon, so only one entry is
        // queued.
        var second = Send(pc, PipeCommand.RequestTime, minutes: 20);

        Assert.Equal((true, false), (first.Success, second.Success));
        Assert.StartsWith("L'ordinateur n'est pas connecté pour le moment", first.Message);
        Assert.Equal("Une demande vient d'être envoyée. Patiente un peu avant d'en refaire une.", second.Message);
        var queued = Assert.Single(pc.Outbox.TakePending());
        // The message is trimmed and its line break becomes a space before it is queued.
        Assert.Equal((20, "Pour finir mon exposé"), (queued.Minutes, queued.Message));
        // Zero minutes is rejected as an invalid duration.
        Assert.Equal("Durée demandée invalide.", Send(pc, PipeCommand.RequestTime, minutes: 0).Message);
    }

    [Fact]
    public async Task MessagesCrossTheStreamLengthPrefixedAndBadLengthsAreRefused()
    {
        using var stream = new MemoryStream();
        // Each message is written as a little-endian four-byte length followed by JSON. Rewinding
        // the stream lets the same bytes be read back.
        await PipeMessageSerializer.WriteAsync(stream, new PipeRequest { Command = PipeCommand.GrantWithPin, Pin = "123456", Minutes = 15 }, CancellationToken.None);
        stream.Position = 0;

        var read = await PipeMessageSerializer.ReadAsync<PipeRequest>(stream, CancellationToken.None);

        Assert.Equal((PipeCommand.GrantWithPin, "123456", 15), (read.Command, read.Pin, read.Minutes));
        // The first stream has a length prefix the reader refuses, and the second declares two
        // bytes that are not valid JSON. Writing a 9000-character message fails with the same
        // exception type.
        await Assert.ThrowsAsync<InvalidDataException>(() => PipeMessageSerializer.ReadAsync<PipeRequest>(new MemoryStream([0, 0x40, 0, 0]), CancellationToken.None));
        await Assert.ThrowsAsync<InvalidDataException>(() => PipeMessageSerializer.ReadAsync<PipeRequest>(new MemoryStream([2, 0, 0, 0, (byte)'{', (byte)'x']), CancellationToken.None));
        await Assert.ThrowsAsync<InvalidDataException>(() => PipeMessageSerializer.WriteAsync(stream, new PipeRequest { Message = new string('x', 9000) }, CancellationToken.None));
    }
}
