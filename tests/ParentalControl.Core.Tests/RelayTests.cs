/*
 * Tests for the link to the remote relay used from the parent's phone. They cover pairing over
 * HTTPS, pairing code and token formats, message serialization, the status summary sent to the
 * phone, the outbox of pending time requests and the reconnect backoff. Pair wires a
 * RelayPairingClient to a FakeServer that answers each request with the given function, under a
 * FakeTimeProvider fixed at one instant, so every pairing outcome can be driven from the response
 * alone.
 */
using System.Net;
using Microsoft.Extensions.Time.Testing;
using ParentalControl.Core.Relay;
using ParentalControl.Core.Scheduling;
using ParentalControl.Core.Supervision;

namespace ParentalControl.Core.Tests;

public sealed class RelayTests
{
    private static Task<RelayPairingResult> Pair(Func<HttpRequestMessage, string, HttpResponseMessage> respond, string address = "https://relais.test/", string code = "abcd efgh") =>
        new RelayPairingClient(new HttpClient(new FakeServer(respond)), new FakeTimeProvider(new DateTimeOffset(2026, 12, 7, 17, 0, 0, TimeSpan.Zero)))
            .PairAsync(address, code, "PC-SALON");

    [Fact]
    public async Task PairingWithTheRelayGivesTheDeviceSettings()
    {
        var server = new FakeServer((_, _) => FakeServer.Json("""{ "deviceId": "pc-1", "token": "jeton" }"""));
        var client = new RelayPairingClient(new HttpClient(server), new FakeTimeProvider(new DateTimeOffset(2026, 12, 7, 17, 0, 0, TimeSpan.Zero)));

        // The address is trimmed and loses its trailing slash. The code loses its dash and is
        // upper-cased before being posted to api/pair/pc under that base.
        var result = await client.PairAsync(" https://relais.test/famille/ ", "abcd-efgh", "PC-SALON");

        Assert.True(result.Success);
        var settings = result.Settings!;
        // PairedAtUtc comes from the fake time provider, which is why its year is fixed.
        Assert.Equal(("https://relais.test/famille", "pc-1", "jeton", 2026), (settings.ServerUrl, settings.DeviceId, settings.Token, settings.PairedAtUtc.Year));
        var (request, body) = Assert.Single(server.Requests);
        Assert.Equal("https://relais.test/famille/api/pair/pc", request.RequestUri!.ToString());
        Assert.Equal("""{"code":"ABCDEFGH","computerName":"PC-SALON"}""", body);
        // The WebSocket address swaps https for wss and appends ws/pc to the same base path.
        Assert.Equal(new Uri("wss://relais.test/famille/ws/pc"), RelayAddress.ToPcWebSocket(new Uri(settings.ServerUrl)));
    }

    [Fact]
    public async Task PairingFailuresAreExplained()
    {
        HttpResponseMessage Status(HttpStatusCode status) => new(status);

        // Plain http is refused here, but the last case in this test shows that a loopback http
        // address with a port is accepted.
        Assert.Equal("L'adresse doit commencer par https:// (connexion chiffrée obligatoire).", (await Pair((_, _) => Status(HttpStatusCode.OK), "http://relais.test")).Message);
        Assert.Equal("Adresse invalide. Exemple attendu : https://relais.exemple.ddns.net", (await Pair((_, _) => Status(HttpStatusCode.OK), "relais")).Message);
        Assert.StartsWith("L'adresse ne doit contenir ni identifiant", (await Pair((_, _) => Status(HttpStatusCode.OK), "https://moi@relais.test")).Message);
        // The code is rejected because "1" is outside the pairing code alphabet.
        Assert.StartsWith("Code invalide : 8 caractères", (await Pair((_, _) => Status(HttpStatusCode.OK), code: "ABCD-EFG1")).Message);
        // HTTP statuses map to messages: 400 means the code was refused, 429 asks for a ten-minute
        // wait, other statuses quote their number, and a thrown HttpRequestException includes its
        // own message.
        Assert.StartsWith("Le serveur a refusé le code", (await Pair((_, _) => Status(HttpStatusCode.BadRequest))).Message);
        Assert.Equal("Trop d'essais : patientez 10 minutes.", (await Pair((_, _) => Status(HttpStatusCode.TooManyRequests))).Message);
        Assert.StartsWith("Le serveur a répondu une erreur (502).", (await Pair((_, _) => Status(HttpStatusCode.BadGateway))).Message);
        Assert.StartsWith("Serveur injoignable (refusé)", (await Pair((_, _) => throw new HttpRequestException("refusé"))).Message);
        // A body that is not JSON, or JSON without a token, is reported as an unexpected reply.
        Assert.StartsWith("Réponse du serveur inattendue", (await Pair((_, _) => FakeServer.Json("<html>"))).Message);
        Assert.StartsWith("Réponse du serveur inattendue", (await Pair((_, _) => FakeServer.Json("""{ "deviceId": "pc-1" }"""))).Message);
        Assert.True((await Pair((_, _) => FakeServer.Json("""{ "deviceId": "pc-1", "token": "t" }"""), "http://127.0.0.1:8080")).Success);
    }

    [Fact]
    public void PairingCodesAndTokensFollowTheRelayFormat()
    {
        var code = RelayTokens.GeneratePairingCode();

        // Codes are two groups of four characters drawn from A-Z and 2-9. Normalizing accepts
        // lower case and returns the eight characters without the dash.
        Assert.Matches("^[A-Z2-9]{4}-[A-Z2-9]{4}$", code);
        Assert.Equal(code.Replace("-", ""), RelayTokens.NormalizePairingCode(code.ToLowerInvariant()));
        // A code that is too short, one with a letter outside the alphabet (I), one with a wrong
        // separator, and null all normalize to null.
        Assert.All(new[] { "ABCD-EFG", "ABCD-EFGI", "ABCD%EFGH", null }, c => Assert.Null(RelayTokens.NormalizePairingCode(c)));
        // Only the lengths of the token and the hash are fixed by this test, not their characters.
        Assert.Equal(43, RelayTokens.GenerateToken().Length);
        Assert.Equal(64, RelayTokens.Hash("jeton").Length);
    }

    [Fact]
    public void MessagesRoundTripAndUnreadableOnesAreRejected()
    {
        var sent = new RelayMessage
        {
            Type = "time_decision",
            SentAtUtc = new DateTimeOffset(2026, 12, 7, 17, 0, 0, TimeSpan.Zero),
            TimeDecision = new TimeDecisionPayload { CommandId = "c1", RequestId = "r1", Accepted = true, Minutes = 20 },
        };

        // Serialize followed by TryDeserialize must keep the type, the timestamp and the payload
        // fields.
        var read = RelaySerializer.TryDeserialize(RelaySerializer.Serialize(sent))!;

        Assert.Equal(("time_decision", sent.SentAtUtc, "c1", 20), (read.Type, read.SentAtUtc, read.TimeDecision!.CommandId, read.TimeDecision.Minutes));
        // TryDeserialize returns null rather than throwing for empty input, input one byte over
        // RelayProtocol.MaxMessageBytes, JSON without a type, and broken JSON.
        Assert.Null(RelaySerializer.TryDeserialize([]));
        Assert.Null(RelaySerializer.TryDeserialize(new byte[RelayProtocol.MaxMessageBytes + 1]));
        Assert.Null(RelaySerializer.TryDeserialize("""{ "lock": {} }"""u8));
        Assert.Null(RelaySerializer.TryDeserialize("{ pas du json"u8));
    }

    [Fact]
    public void StatusForThePhoneSummarisesTheSupervisorState()
    {
        // The sixth argument is the time consumed today: 1234.4 seconds is reported as 1234 whole
        // seconds. LockedByParent sets IsLockedByParent and the French reason text.
        var status = new SupervisorStatus(SupervisorMode.Normal, false, AccessReason.LockedByParent, TimeSpan.Zero, TimeSpan.Zero,
            TimeSpan.FromSeconds(1234.4), new WebFilterStatus(false, new DateTimeOffset(2026, 12, 7, 18, 0, 0, TimeSpan.Zero)), ChildIsActive: true);

        var payload = RelayStatusBuilder.From(status);
        // An unrestricted status, here in emergency-stop mode, reports not enforced and leaves the
        // reason, remaining time and filter state null.
        var unrestricted = RelayStatusBuilder.From(SupervisorStatus.Unrestricted(SupervisorMode.EmergencyStop));

        Assert.Equal((true, false, true, "Verrouillé par ton parent", 0.0, 1234.0, false, true),
            (payload.IsEnforced, payload.IsAllowed, payload.IsChildActive, payload.ReasonText, payload.RemainingSeconds, payload.ConsumedTodaySeconds, payload.WebFilterActive, payload.IsLockedByParent));
        Assert.Equal(status.WebFilter!.SuspendedUntilUtc, payload.WebFilterSuspendedUntilUtc);
        Assert.Equal((false, null, null, null), (unrestricted.IsEnforced, unrestricted.ReasonText, unrestricted.RemainingSeconds, unrestricted.WebFilterActive));
    }

    [Fact]
    public void OutboxIsCappedDropsStaleRequestsAndRequeuesInOrder()
    {
        var time = new FakeTimeProvider(new DateTimeOffset(2026, 12, 7, 17, 0, 0, TimeSpan.Zero));
        var outbox = new RelayOutbox(time);
        TimeRequestPayload Request(string id) => new() { RequestId = id, Minutes = 10, RequestedAtUtc = time.GetUtcNow() };

        // A request that is ten minutes old is dropped as stale when pending items are taken.
        outbox.EnqueueTimeRequest(Request("ancienne"));
        time.Advance(TimeSpan.FromMinutes(10));
        Assert.Empty(outbox.TakePending());
        // Twenty-one requests exceed the cap of twenty, so the oldest, r0, is dropped.
        for (var i = 0; i <= 20; i++)
        {
            outbox.EnqueueTimeRequest(Request("r" + i));
        }
        Assert.Equal(Enumerable.Range(1, 20).Select(i => "r" + i), outbox.TakePending().Select(r => r.RequestId));

        // At nine minutes old the request is still kept. Requeued items go ahead of what was
        // already waiting, in the order given, and taking the pending items empties the outbox.
        outbox.EnqueueTimeRequest(Request("nouvelle"));
        time.Advance(TimeSpan.FromMinutes(9));
        outbox.Requeue([Request("a"), Request("b")]);
        Assert.Equal(["a", "b", "nouvelle"], outbox.TakePending().Select(r => r.RequestId));
        Assert.Empty(outbox.TakePending());
    }

    [Fact]
    public void ReconnectDelayDoublesUpToFiveMinutesWithJitter()
    {
        // A random value of 0.5 leaves the base delay unchanged, while 0 lowers 5 seconds to 4.
        // The base starts at 5 seconds and doubles up to a cap of 300, since 160 would double to
        // 320. Reset starts again from 5.
        var backoff = new ReconnectBackoff(new FixedRandom(0.5));

        var delays = Enumerable.Range(0, 8).Select(_ => backoff.Next().TotalSeconds).ToList();
        backoff.Reset();

        Assert.Equal([5, 10, 20, 40, 80, 160, 300, 300], delays);
        Assert.Equal(5, backoff.Next().TotalSeconds);
        Assert.Equal(4, new ReconnectBackoff(new FixedRandom(0)).Next().TotalSeconds);
    }

    /// <summary>
    /// Random whose NextDouble always returns the given value, so the jitter is fixed for each
    /// test.
    /// </summary>
    private sealed class FixedRandom(double value) : Random
    {
        public override double NextDouble() => value;
    }
}
