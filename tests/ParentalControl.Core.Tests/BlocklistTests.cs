using ParentalControl.Core.Blocklists;
using ParentalControl.Core.Filtering;

namespace ParentalControl.Core.Tests;

public sealed class BlocklistTests
{
    [Fact]
    public void HostsListIsSavedSynchronizedAndBlocksSubdomainsWithTheCategoryLabel()
    {
        using var temp = new TempDirectory();
        var parsed = BlocklistParser.Parse(new StringReader("""
            # liste de test
            0.0.0.0 casino-exemple.com
            127.0.0.1 poker.test
            """), maxDomains: 100);
        var library = BlocklistLibrary.InDataDirectory(temp.Path);
        library.Save("gambling", parsed.Domains, new BlocklistInfo { UpdatedUtc = DateTimeOffset.UtcNow });

        Assert.Empty(library.Synchronize(["gambling"]));
        var filter = new CompiledWebFilter(new WebFilterConfig { Categories = ["gambling"] }, library);

        Assert.Equal(new FilterDecision(FilterVerdict.Blocked, "Jeux d'argent"), filter.Decide("www.casino-exemple.com"));
        Assert.Equal(FilterVerdict.Allowed, filter.Evaluate("wikipedia.org"));
        Assert.Equal(2, library.GetInfo("gambling")!.Count);
    }
}
