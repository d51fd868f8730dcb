using System.Net;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Time.Testing;
using ParentalControl.Core.Dns;
using ParentalControl.Core.Filtering;

namespace ParentalControl.Core.Tests;

public sealed class DnsTests
{
    /// <summary>Requête DNS de type A pour <paramref name="name"/>.</summary>
    internal static byte[] Query(ushort id, string name)
    {
        var bytes = new List<byte> { (byte)(id >> 8), (byte)id, 0x01, 0x00, 0, 1, 0, 0, 0, 0, 0, 0 };
        foreach (var label in name.Split('.'))
        {
            bytes.Add((byte)label.Length);
            bytes.AddRange(System.Text.Encoding.ASCII.GetBytes(label));
        }
        bytes.AddRange([0, 0, 1, 0, 1]);
        return [.. bytes];
    }

    internal sealed class FakeUpstream(byte[]? answer) : IDnsUpstream
    {
        public List<IReadOnlyList<IPAddress>> Calls { get; } = [];

        public Task<byte[]?> ForwardAsync(byte[] query, DnsTransport transport, IReadOnlyList<IPAddress> servers, CancellationToken cancellationToken)
        {
            Calls.Add(servers);
            return Task.FromResult(answer);
        }
    }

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
        Assert.Equal(0x80, response[2] & 0x80);
        Assert.Equal(3, response[3] & 0x0F);
        Assert.Equal(query[12..], response[12..]);
        Assert.Empty(upstream.Calls);
    }
}
