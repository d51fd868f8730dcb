using System.Net;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Time.Testing;
using ParentalControl.Core.Cloud;
using ParentalControl.Core.Filtering;
using ParentalControl.Core.Relay;
using ParentalControl.Core.Scheduling;

namespace ParentalControl.Core.Tests;

public sealed class CloudTests
{
    /// <summary>
    /// TryCreate returns null for plain http, hence the `!`. The path part of this URL is not used:
    /// requests go to the host root, as the start URL asserted below shows.
    /// </summary>
    private static readonly CloudEndpoint Endpoint = CloudEndpoint.TryCreate("https://drarotec.test/ignore", "anon")!;

    /// <summary>
    /// The session sends this email and password to sign in.
    /// </summary>
    private static readonly CloudLink Link = new() { ServerUrl = "https://drarotec.test", PcId = "pc-1", PcName = "PC-SALON", Email = "pc-1@drarotec.test", Password = "mdp" };

    private static string Path(HttpRequestMessage request) => request.RequestUri!.AbsolutePath;

    [Fact]
    public async Task PairingShowsACodeThenWaitsFailsOrLinksThePc()
    {
        var time = new FakeTimeProvider(new DateTimeOffset(2026, 12, 7, 17, 0, 0, TimeSpan.Zero));
        // The four polls take these in order. 202 means still waiting. A 409 passes on the
        // server's "error" text. A 200 without email and password counts as unexpected. Only the
        // full answer links the PC.
        var polls = new Queue<HttpResponseMessage>(
        [
            FakeServer.Json("{}", HttpStatusCode.Accepted),
            FakeServer.Json("""{ "error": "Code déjà utilisé." }""", HttpStatusCode.Conflict),
            FakeServer.Json("""{ "pcId": "pc-1", "pcName": "PC-SALON" }"""),
            FakeServer.Json("""{ "pcId": "pc-1", "pcName": "PC-SALON", "email": "pc-1@drarotec.test", "password": "mdp" }"""),
        ]);
        // Only the start call is matched by path. Every other request takes the next queued poll
        // answer, so an extra poll would throw on the empty queue.
        var server = new FakeServer((request, _) => Path(request) == "/rest/v1/rpc/start_pc_pairing"
            ? FakeServer.Json("""{ "code": "K7P2QX", "secret": "s3cret", "expiresAt": "2026-12-07T17:10:00+00:00" }""")
            : polls.Dequeue());
        var client = new CloudPairingClient(new CloudApi(new HttpClient(server), Endpoint, time), Endpoint, time);

        // The padded name checks trimming: the start body below carries "PC-SALON".
        var ticket = await client.StartAsync(" PC-SALON ");
        var results = new List<CloudPairingResult>();
        for (var i = 0; i < 4; i++)
        {
            results.Add(await client.PollAsync(ticket));
        }

        Assert.Equal(new CloudPairingTicket("K7P2QX", "s3cret", new DateTimeOffset(2026, 12, 7, 17, 10, 0, TimeSpan.Zero)), ticket);
        Assert.Equal("drarotec://pc?code=K7P2QX", ticket.QrPayload);
        var (start, startBody) = server.Requests[0];
        // Before sign-in the anonymous key goes both as the bearer token and in the apikey header.
        Assert.Equal(("https://drarotec.test/rest/v1/rpc/start_pc_pairing", "Bearer anon", "anon", """{"p_pc_name":"PC-SALON"}"""),
            (start.RequestUri!.ToString(), start.Headers.Authorization!.ToString(), start.Headers.GetValues("apikey").Single(), startBody));
        Assert.Equal("""{"code":"K7P2QX","secret":"s3cret"}""", server.Requests[1].Body);
        Assert.Equal(
            [(CloudPairingState.Waiting, "En attente : scannez le code avec l'appli Drarotec."), (CloudPairingState.Failed, "Code déjà utilisé."),
             (CloudPairingState.Failed, "Réponse inattendue de Drarotec en ligne."), (CloudPairingState.Paired, "Ordinateur « PC-SALON » relié à votre compte Drarotec.")],
            results.Select(r => (r.State, r.Message)));
        var link = results[3].Link!;
        Assert.Equal(("https://drarotec.test", "pc-1", "mdp", true), (link.ServerUrl, link.PcId, link.Password, link.IsComplete));

        // Ten minutes brings the clock to the ticket's expiresAt. That poll fails without a
        // request: the count stays at 5, one start plus four polls.
        time.Advance(TimeSpan.FromMinutes(10));
        Assert.Equal(CloudPairingState.Failed, (await client.PollAsync(ticket)).State);
        Assert.Equal(5, server.Requests.Count);
    }

    [Fact]
    public async Task BackendFailuresBecomeMessagesForTheParent()
    {
        // A 403 with a "message" field, then a transport that throws.
        var refused = new CloudApi(new HttpClient(new FakeServer((_, _) => FakeServer.Json("""{ "message": "Trop de PC." }""", HttpStatusCode.Forbidden))), Endpoint);
        var down = new CloudApi(new HttpClient(new FakeServer((_, _) => throw new HttpRequestException("DNS"))), Endpoint);

        var rejection = await Assert.ThrowsAsync<CloudException>(() => new CloudPairingClient(refused, Endpoint).StartAsync("PC"));
        var outage = await Assert.ThrowsAsync<CloudException>(() => down.SelectAsync("commands", "jeton", CancellationToken.None));

        // The server's own message and status reach the caller unchanged. A transport failure is
        // wrapped, with its text inside a connection hint.
        Assert.Equal(("Trop de PC.", HttpStatusCode.Forbidden), (rejection.Message, rejection.Status));
        Assert.Equal("Drarotec en ligne injoignable (DNS). Vérifiez la connexion Internet.", outage.Message);
        // Plain http is refused, except for loopback when that is explicitly allowed.
        Assert.Null(CloudEndpoint.TryCreate("http://drarotec.test", "anon"));
        Assert.NotNull(CloudEndpoint.TryCreate("http://127.0.0.1:54321", "anon", allowInsecureLoopback: true));
    }

    [Fact]
    public async Task SessionSignsInOnceRefreshesNearExpiryAndSignsInAgainWhenRefreshIsRefused()
    {
        var time = new FakeTimeProvider(new DateTimeOffset(2026, 12, 7, 17, 0, 0, TimeSpan.Zero));
        var refusals = 0;
        // Each access token embeds the minute it was issued ("a06" at 17:06), so the asserts show
        // which call produced it. `refusals-- > 0` runs only for refresh requests and refuses as
        // many as the counter holds. The first refresh drives it to -1, hence the reset to 1 just
        // before a refusal is wanted.
        var server = new FakeServer((request, _) => request.RequestUri!.Query.Contains("refresh") && refusals-- > 0
            ? FakeServer.Json("""{ "error_description": "Invalid Refresh Token" }""", HttpStatusCode.BadRequest)
            : FakeServer.Json($$"""{ "access_token": "a{{time.GetUtcNow():mm}}", "refresh_token": "r", "expires_in": 600 }"""));
        var session = new CloudSession(new CloudApi(new HttpClient(server), Endpoint, time), Link, time);

        // The second call at the same instant makes no request; the token lasts 600 s.
        var tokens = new List<string> { await session.AccessTokenAsync(CancellationToken.None), await session.AccessTokenAsync(CancellationToken.None) };
        // At 17:06 the token has 4 of its 10 minutes left, close enough to expiry to refresh.
        time.Advance(TimeSpan.FromMinutes(6));
        tokens.Add(await session.AccessTokenAsync(CancellationToken.None));
        time.Advance(TimeSpan.FromMinutes(6));
        refusals = 1;
        // At 17:12 the refresh is refused, so the same call falls back to a password sign-in and
        // returns "a12".
        tokens.Add(await session.AccessTokenAsync(CancellationToken.None));

        Assert.Equal(["a00", "a00", "a06", "a12"], tokens);
        // Split('=')[1] reads the value after '=' in the token URL query.
        Assert.Equal(["password", "refresh_token", "refresh_token", "password"], server.Requests.Select(r => r.Request.RequestUri!.Query.Split('=')[1]));
        Assert.Equal("""{"email":"pc-1@drarotec.test","password":"mdp"}""", server.Requests[0].Body);
    }

    private static CloudSync NewSync(SupervisorHarness pc, FakeServer server)
    {
        // Session and sync share one CloudApi, so sign-in and data calls hit the same fake server
        // and are counted together.
        var api = new CloudApi(new HttpClient(server), Endpoint, pc.Time);
        var remote = new RemoteControlHandler(pc.Supervisor, new BlockLog(pc.Time, null, NullLogger<BlockLog>.Instance), NullLogger<RemoteControlHandler>.Instance);
        return new CloudSync(api, new CloudSession(api, Link, pc.Time), pc.Supervisor, remote, pc.Outbox, pc.Time, NullLogger.Instance);
    }

    [Fact]
    public async Task FullSyncSendsRequestsAndStatusAppliesCommandsAndSettingsAndUploadsHistory()
    {
        using var pc = new SupervisorHarness();
        pc.Configure();
        pc.Supervisor.Tick();
        pc.Supervisor.RecordTimeRequest(20, "Pour finir");
        var now = pc.Time.GetUtcNow();
        // Unlisted paths answer 204 No Content.
        var server = new FakeServer((request, _) => Path(request) switch
        {
            "/auth/v1/token" => FakeServer.Json("""{ "access_token": "acc", "refresh_token": "ref", "expires_in": 3600 }"""),
            "/rest/v1/rpc/pc_submit_time_request" => FakeServer.Json("\"req-1\""),
            "/rest/v1/commands" => FakeServer.Json($$"""
                [ { "id": "c1", "kind": "lock", "minutes": null, "issued_at": "{{now:O}}", "expires_at": "{{now.AddMinutes(5):O}}" },
                  { "id": "c2", "kind": "adjust", "minutes": 15, "issued_at": "{{now.AddHours(-1):O}}", "expires_at": "{{now.AddMinutes(-50):O}}" } ]
                """),
            "/rest/v1/pc_settings" => FakeServer.Json("""
                [ { "desired": { "schedule": { "days": { "Friday": { "allowedRanges": [ { "start": "18:00:00", "end": "20:00:00" } ], "dailyQuotaMinutes": 45 } } } },
                    "desired_version": 3, "applied_version": 2 } ]
                """),
            _ => new HttpResponseMessage(HttpStatusCode.NoContent),
        });
        await NewSync(pc, server).SyncFullAsync(CancellationToken.None);

        string[] Bodies(string path) => server.Requests.Where(r => Path(r.Request) == path).Select(r => r.Body).ToArray();
        // One sign-in serves the whole sync, and every later request carries its token.
        Assert.Single(Bodies("/auth/v1/token"));
        Assert.All(server.Requests.Skip(1), r => Assert.Equal("Bearer acc", r.Request.Headers.Authorization!.ToString()));
        Assert.Contains("\"p_minutes\":20,\"p_message\":\"Pour finir\"", Assert.Single(Bodies("/rest/v1/rpc/pc_submit_time_request")));
        // The notification carries the id returned by pc_submit_time_request.
        Assert.Equal("""{"requestId":"req-1"}""", Assert.Single(Bodies("/functions/v1/notify-time-request")));
        Assert.Equal(
            [("c1", "Appliqué par l'ordinateur."), ("c2", "Ignoré : commande trop ancienne.")],
            Bodies("/rest/v1/rpc/pc_ack_command").Select(b => JsonNode.Parse(b)!).Select(b => (b["p_command_id"]!.GetValue<string>(), b["p_result"]!.GetValue<string>())));
        var statuses = Bodies("/rest/v1/rpc/pc_report_status");
        // Status goes up twice; the second report already shows the parent lock from c1.
        Assert.Equal(2, statuses.Length);
        Assert.Contains("\"isLockedByParent\":true", statuses[1]);
        Assert.Equal(AccessReason.LockedByParent, pc.Supervisor.CurrentStatus.Reason);
        Assert.Equal(45, pc.Storage.LoadConfiguration()!.Schedule.Days[DayOfWeek.Friday].DailyQuotaMinutes);
        var reported = JsonNode.Parse(Assert.Single(Bodies("/rest/v1/rpc/pc_report_settings")))!;
        // p_errors is null when everything applied. p_current includes the child's name.
        Assert.Equal((3, null, "Lea"), (reported["p_applied_version"]!.GetValue<int>(), reported["p_errors"], reported["p_current"]!["childUserName"]!.GetValue<string>()));
        Assert.Contains("\"p_days\":[{\"day\":\"2026-12-07\",\"minutes\":0}]", Assert.Single(Bodies("/rest/v1/rpc/pc_upload_history")));
        Assert.Empty(pc.Outbox.TakePending());
    }

    [Fact]
    public async Task FullSyncReportsUnreadableDesiredSettingsWithTheirVersionAndGoesOn()
    {
        using var pc = new SupervisorHarness();
        pc.Configure();
        var server = new FakeServer((request, _) => Path(request) switch
        {
            "/auth/v1/token" => FakeServer.Json("""{ "access_token": "acc", "refresh_token": "ref", "expires_in": 3600 }"""),
            "/rest/v1/commands" => FakeServer.Json("[]"),
            "/rest/v1/pc_settings" => FakeServer.Json("""
                [ { "desired": { "schedule": { "days": { "Friday": { "dailyQuotaMinutes": "beaucoup" } } } },
                    "desired_version": 9, "applied_version": 8 } ]
                """),
            _ => new HttpResponseMessage(HttpStatusCode.NoContent),
        });
        await NewSync(pc, server).SyncFullAsync(CancellationToken.None);

        string[] Bodies(string path) => server.Requests.Where(r => Path(r.Request) == path).Select(r => r.Body).ToArray();
        var reported = JsonNode.Parse(Assert.Single(Bodies("/rest/v1/rpc/pc_report_settings")))!;
        // The version is still reported, together with the error, and the sync goes on to upload
        // history.
        Assert.Equal(9, reported["p_applied_version"]!.GetValue<int>());
        Assert.Equal(["Horaires : réglages illisibles."], reported["p_errors"]!.AsArray().Select(e => e!.GetValue<string>()));
        Assert.Single(Bodies("/rest/v1/rpc/pc_upload_history"));
    }

    [Fact]
    public async Task ARecordedTimeRequestIsNotSentAgainWhenItsNotificationCannotBeSent()
    {
        using var pc = new SupervisorHarness();
        pc.Configure();
        foreach (var id in new[] { "r1", "r2" })
        {
            pc.Outbox.EnqueueTimeRequest(new TimeRequestPayload { RequestId = id, Minutes = 10, RequestedAtUtc = pc.Time.GetUtcNow() });
        }
        var notifications = 0;
        var server = new FakeServer((request, _) => Path(request) switch
        {
            "/auth/v1/token" => FakeServer.Json("""{ "access_token": "acc", "refresh_token": "ref", "expires_in": 3600 }"""),
            "/rest/v1/rpc/pc_submit_time_request" => FakeServer.Json("\"req\""),
            "/functions/v1/notify-time-request" when notifications++ == 0 => throw new HttpRequestException("coupure"),
            _ => new HttpResponseMessage(HttpStatusCode.NoContent),
        });
        var sync = NewSync(pc, server);

        // The transport failure surfaces as CloudException and ends this pass.
        await Assert.ThrowsAsync<CloudException>(() => sync.SyncFastAsync(CancellationToken.None));
        await sync.SyncFastAsync(CancellationToken.None);

        // Across both passes each request reaches pc_submit_time_request exactly once, so r1 is
        // not resubmitted after its failed notification.
        Assert.Equal(["r1", "r2"], server.Requests.Where(r => Path(r.Request) == "/rest/v1/rpc/pc_submit_time_request")
            .Select(r => JsonNode.Parse(r.Body)!["p_client_request_id"]!.GetValue<string>()));
    }

    [Fact]
    public void RealtimeMessagesAreClassifiedAndTheJoinCarriesTheFiltersAndToken()
    {
        var channel = new RealtimeChannel();

        var join = JsonNode.Parse(channel.JoinMessage("pc-1", "acc"))!;
        var heartbeat = JsonNode.Parse(channel.HeartbeatMessage())!;

        // Join and heartbeat share one counter. The join uses ref 1, which is also its join_ref,
        // and the heartbeat after it gets 2.
        Assert.Equal(("realtime:drarotec-pc", "phx_join", "acc", "1", "1"),
            (join["topic"]!.GetValue<string>(), join["event"]!.GetValue<string>(), join["payload"]!["access_token"]!.GetValue<string>(), join["ref"]!.GetValue<string>(), join["join_ref"]!.GetValue<string>()));
        Assert.Equal(["commands", "pc_settings"], join["payload"]!["config"]!["postgres_changes"]!.AsArray().Select(c => c!["table"]!.GetValue<string>()));
        // Both subscriptions are filtered to this PC's rows.
        Assert.All(join["payload"]!["config"]!["postgres_changes"]!.AsArray(), c => Assert.Equal("pc_id=eq.pc-1", c!["filter"]!.GetValue<string>()));
        Assert.Equal(("phoenix", "2"), (heartbeat["topic"]!.GetValue<string>(), heartbeat["ref"]!.GetValue<string>()));
        Assert.Equal(RealtimeChannel.Incoming.Change, RealtimeChannel.Classify("""{ "event": "postgres_changes", "payload": {} }"""));
        Assert.Equal(RealtimeChannel.Incoming.Error, RealtimeChannel.Classify("""{ "event": "phx_reply", "payload": { "status": "error" } }"""));
        Assert.Equal(RealtimeChannel.Incoming.Error, RealtimeChannel.Classify("""{ "event": "phx_error" }"""));
        Assert.Equal(RealtimeChannel.Incoming.Other, RealtimeChannel.Classify("""{ "event": "phx_reply", "payload": { "status": "ok" } }"""));
        // Text that is not JSON is classed as Other rather than throwing.
        Assert.Equal(RealtimeChannel.Incoming.Other, RealtimeChannel.Classify("pas du json"));
    }
}
