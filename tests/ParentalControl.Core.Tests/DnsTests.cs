/*
 * Drives DnsFilterEngine with hand-built query packets and a fake upstream: blocked names get a
 * name-error reply built from the query, unreadable packets get no reply, allowed names are
 * forwarded, and blocks are recorded in BlockLog. Runtime wraps a compiled filter, an active flag
 * and parsed servers in a WebFilterSnapshot inside a WebFilterRuntime, which is where the engine
 * reads the current filter. The last test covers BlockLog's grouping by day, its age and count
 * limits, and reloading from a protected store.
 */
using System.Net;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Time.Testing;
using ParentalControl.Core.Blocklists;
using ParentalControl.Core.Dns;
using ParentalControl.Core.Filtering;

namespace ParentalControl.Core.Tests;

public sealed class DnsTests
{
    /// <summary>Requête DNS de type A pour <paramref name="name"/>.</summary>
    internal static byte[] Query(ushort id, string name)
    {
        // Twelve-byte header: the ID in big-endian order, flags 0x01 0x00 setting only recursion
        // desired, one question and no other records.
        var bytes = new List<byte> { (byte)(id >> 8), (byte)id, 0x01, 0x00, 0, 1, 0, 0, 0, 0, 0, 0 };
        // Each label is written as its length byte followed by its ASCII bytes, so "a.test"
        // becomes 1 'a' 4 't' 'e' 's' 't'.
        foreach (var label in name.Split('.'))
        {
            bytes.Add((byte)label.Length);
            bytes.AddRange(System.Text.Encoding.ASCII.GetBytes(label));
        }
        // The zero root label ends the name, then type 1 (A) and class 1 (IN) follow, two bytes
        // each.
        bytes.AddRange([0, 0, 1, 0, 1]);
        return [.. bytes];
    }

    /// <summary>
    /// Records the server list of each call and returns the fixed answer; a null answer stands for
    /// an upstream that never replied.
    /// </summary>
    internal sealed class FakeUpstream(byte[]? answer) : IDnsUpstream
    {
        public List<IReadOnlyList<IPAddress>> Calls { get; } = [];

        public Task<byte[]?> ForwardAsync(byte[] query, DnsTransport transport, IReadOnlyList<IPAddress> servers, CancellationToken cancellationToken)
        {
            Calls.Add(servers);
            return Task.FromResult(answer);
        }
    }

    /// <summary>
    /// Builds a filter without any blocklist library; active false lets a test keep the config
    /// while switching filtering off.
    /// </summary>
    internal static WebFilterRuntime Runtime(WebFilterConfig config, bool active = true)
    {
        var runtime = new WebFilterRuntime();
        runtime.Update(new WebFilterSnapshot(new CompiledWebFilter(config), active, WebFilterSnapshot.ParseServers(config.UpstreamDnsServers)));
        return runtime;
    }

    [Fact]
    public async Task BlockedNameIsAnsweredWithNameErrorCarryingIdAndQuestion()
    {
        var upstream = new FakeUpstream([1, 2, 3]);
        var log = new BlockLog(new FakeTimeProvider(), null, NullLogger<BlockLog>.Instance);
        var engine = new DnsFilterEngine(Runtime(new WebFilterConfig { BlockedDomains = ["jeux.test"] }), upstream, log);
        var query = Query(0xBEEF, "www.jeux.test");

        var response = await engine.ResolveAsync(query, DnsTransport.Udp, CancellationToken.None);

        Assert.NotNull(response);
        Assert.Equal(0xBE, response[0]);
        Assert.Equal(0xEF, response[1]);
        // The QR bit marks the packet as a response.
        Assert.Equal(0x80, response[2] & 0x80);
        // The low four bits of byte 3 hold the response code; 3 is name error.
        Assert.Equal(3, response[3] & 0x0F);
        // Everything after the header, the question section, is copied unchanged from the query.
        Assert.Equal(query[12..], response[12..]);
        // A blocked name is answered locally and never reaches upstream.
        Assert.Empty(upstream.Calls);
    }

    [Fact]
    public async Task UnreadablePacketsGetNoAnswer()
    {
        var engine = new DnsFilterEngine(Runtime(new WebFilterConfig()), new FakeUpstream([1]), new BlockLog(new FakeTimeProvider(), null, NullLogger<BlockLog>.Instance));
        var response = Query(1, "a.test");
        // Setting QR turns the query into a response, which the engine must not answer.
        response[2] |= 0x80;

        // Three bytes are shorter than the 12-byte header, so no reply is produced.
        Assert.Null(await engine.ResolveAsync([1, 2, 3], DnsTransport.Udp, CancellationToken.None));
        Assert.Null(await engine.ResolveAsync(response, DnsTransport.Udp, CancellationToken.None));
        // Dropping the last two bytes cuts off the query class, and TCP is refused the same way as
        // UDP.
        Assert.Null(await engine.ResolveAsync(Query(1, "a.test")[..^2], DnsTransport.Tcp, CancellationToken.None));
        // The name is a compression pointer (0xC0) to offset 12, which is the pointer itself, so
        // parsing refuses the question.
        Assert.Null(DnsMessage.TryParseQuery([0, 1, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0xC0, 12, 0, 1, 0, 1]));
        // The last value, 28, is where the question ends: 12 header bytes, 12 name bytes (3www 1a
        // 4test 0), then 4 bytes of type and class; the 1 is the A type written by Query.
        Assert.Equal(new DnsQuestion(7, "www.a.test", 1, 28), DnsMessage.TryParseQuery(Query(7, "www.a.test")));
    }

    [Fact]
    public async Task NameBlockedByAListIsLoggedOnceADayWithTheListsLabel()
    {
        using var temp = new TempDirectory();
        var library = BlocklistLibrary.InDataDirectory(temp.Path);
        library.Save("adult", BlocklistParser.Parse(new StringReader("adulte.test"), 10).Domains, new BlocklistInfo());
        library.Synchronize(["adult"]);
        var runtime = new WebFilterRuntime(library);
        var config = new WebFilterConfig { Categories = ["adult"] };
        // The filter is compiled against runtime.Blocklists, which holds the library synchronized
        // just above.
        runtime.Update(new WebFilterSnapshot(new CompiledWebFilter(config, runtime.Blocklists), true, WebFilterSnapshot.ParseServers(config.UpstreamDnsServers)));
        var log = new BlockLog(new FakeTimeProvider(), null, NullLogger<BlockLog>.Instance);
        var engine = new DnsFilterEngine(runtime, new FakeUpstream([1]), log);

        // The same name in mixed case and then lower case merges into a single log entry for the
        // day, with Count 2 and the list's French label.
        await engine.ResolveAsync(Query(1, "WWW.Adulte.Test"), DnsTransport.Udp, CancellationToken.None);
        await engine.ResolveAsync(Query(2, "www.adulte.test"), DnsTransport.Udp, CancellationToken.None);

        var entry = Assert.Single(log.GetEntries(1));
        Assert.Equal(("www.adulte.test", 2, "Adulte"), (entry.Domain, entry.Count, entry.List));
    }

    [Fact]
    public async Task AllowedNamesGoUpstreamAndAMissingAnswerIsAServerFailure()
    {
        // The unparsable server text is dropped, so only the valid server reaches upstream.
        var config = new WebFilterConfig { BlockedDomains = ["jeux.test"], UpstreamDnsServers = ["9.9.9.9", "pas une ip"] };
        var answering = new FakeUpstream([9, 9]);
        var log = new BlockLog(new FakeTimeProvider(), null, NullLogger<BlockLog>.Instance);

        var forwarded = await new DnsFilterEngine(Runtime(config), answering, log).ResolveAsync(Query(5, "ecole.test"), DnsTransport.Udp, CancellationToken.None);
        var failed = await new DnsFilterEngine(Runtime(config), new FakeUpstream(null), log).ResolveAsync(Query(5, "ecole.test"), DnsTransport.Udp, CancellationToken.None);
        var filteringOff = await new DnsFilterEngine(Runtime(config, active: false), answering, log).ResolveAsync(Query(6, "jeux.test"), DnsTransport.Udp, CancellationToken.None);
        var disabled = new WebFilterRuntime();
        var noFilter = await new DnsFilterEngine(disabled, answering, log).ResolveAsync(Query(6, "jeux.test"), DnsTransport.Udp, CancellationToken.None);

        Assert.Equal([9, 9], forwarded);
        Assert.Equal([IPAddress.Parse("9.9.9.9")], answering.Calls[0]);
        // With no upstream answer the engine replies SERVFAIL: 0x81 is QR plus recursion desired,
        // 0x82 is recursion available plus response code 2, and the ID 5 is kept.
        Assert.Equal((0, 5, 0x81, 0x82), (failed![0], failed[1], failed[2], failed[3]));
        // An inactive snapshot forwards even a blocked name.
        Assert.Equal([9, 9], filteringOff);
        Assert.Equal([9, 9], noFilter);
        // A runtime that was never updated forwards to the default servers.
        Assert.Equal([IPAddress.Parse("1.1.1.1"), IPAddress.Parse("1.0.0.1")], answering.Calls[^1]);
        // None of these queries was blocked, so nothing was logged.
        Assert.Empty(log.GetEntries(30));
    }

    [Fact]
    public void BlockLogKeepsEntriesByDayReloadsThemAndPrunesByAgeAndCount()
    {
        using var temp = new TempDirectory();
        var store = new Storage.ProtectedJsonStore<BlockLogData>(Path.Combine(temp.Path, "blocages.dat"), new TestProtector());
        var time = new FakeTimeProvider(new DateTimeOffset(2026, 12, 1, 10, 0, 0, TimeSpan.Zero));
        // Keeps at most 3 days and 2 entries.
        var log = new BlockLog(time, store, NullLogger<BlockLog>.Instance, retentionDays: 3, maxEntries: 2);
        log.Record("ancien.test");
        time.Advance(TimeSpan.FromDays(2));
        log.Record("hier.test");
        time.Advance(TimeSpan.FromDays(1));
        log.Record("jeux.test", "Jeux en ligne");
        log.Record("video.test");

        // Clock trace: ancien.test on day 0, hier.test on day 2, jeux.test and video.test on day
        // 3; the last day holds the two newest.
        Assert.Equal(["jeux.test", "video.test"], log.GetEntries(1).Select(e => e.Domain));
        // The live log still returns all four entries over seven days; the limits show up only in
        // what is reloaded below.
        Assert.Equal(4, log.GetEntries(7).Count);
        log.FlushIfDirty();

        var reloaded = new BlockLog(time, store, NullLogger<BlockLog>.Instance);
        // After FlushIfDirty and a reload, only the two newest survive the 3-day and 2-entry
        // limits.
        Assert.Equal(["jeux.test", "video.test"], reloaded.GetEntries(30).Select(e => e.Domain).Order());
        Assert.Equal("Jeux en ligne", reloaded.GetEntries(30).Single(e => e.Domain == "jeux.test").List);
    }
}
