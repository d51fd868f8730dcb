/*
 * Exercises the blocklist pipeline end to end: text is parsed into domains, saved in a library
 * under a temporary data directory, loaded by Synchronize and consulted by CompiledWebFilter.
 * Other tests pin the parser's per-line classification and its domain cap, the size cap when
 * reading a hashed set, and the French status texts shown to parents. Each test that touches disk
 * creates its own TempDirectory, so tests share no state. The tests call Synchronize after
 * changing lists on disk and before reading them through Get, GetInfo or a filter.
 */
using ParentalControl.Core.Blocklists;
using ParentalControl.Core.Filtering;

namespace ParentalControl.Core.Tests;

public sealed class BlocklistTests
{
    [Fact]
    public void HostsListIsSavedSynchronizedAndBlocksSubdomainsWithTheCategoryLabel()
    {
        // Saved lists live only in this directory; the using declaration releases it when the test
        // ends.
        using var temp = new TempDirectory();
        // Two hosts-format lines with different sink addresses plus a comment line; both hosts
        // lines must yield a domain, as the count of 2 checked at the end shows.
        var parsed = BlocklistParser.Parse(new StringReader("""
            # liste de test
            0.0.0.0 casino-exemple.com
            127.0.0.1 poker.test
            """), maxDomains: 100);
        var library = BlocklistLibrary.InDataDirectory(temp.Path);
        // The key "gambling" is the name that WebFilterConfig.Categories refers to.
        library.Save("gambling", parsed.Domains, new BlocklistInfo { UpdatedUtc = DateTimeOffset.UtcNow });

        // Synchronize returns one message per list it could not load, so an empty result means
        // every requested list loaded.
        Assert.Empty(library.Synchronize(["gambling"]));
        var filter = new CompiledWebFilter(new WebFilterConfig { Categories = ["gambling"] }, library);

        Assert.Equal(new FilterDecision(FilterVerdict.Blocked, "Jeux d'argent"), filter.Decide("www.casino-exemple.com"));
        // Evaluate gives only the verdict, while Decide also names the list that matched.
        Assert.Equal(FilterVerdict.Allowed, filter.Evaluate("wikipedia.org"));
        // Count is recorded by Save: two domains were parsed.
        Assert.Equal(2, library.GetInfo("gambling")!.Count);
    }

    [Fact]
    public void ParserReadsPlainHostsAndAdBlockLinesAndSkipsTheRest()
    {
        // Each case pairs a raw line with the expected kind and normalised domain, which is null
        // whenever the kind is not Domain; trailing dots, upper case, hosts addresses, trailing
        // comments, AdBlock markers and options, and a leading dot are all stripped.
        var cases = new (string Line, BlocklistParser.LineKind Kind, string? Domain)[]
        {
            ("Casino.Test.", BlocklistParser.LineKind.Domain, "casino.test"),
            ("0.0.0.0\tpoker.test # pub", BlocklistParser.LineKind.Domain, "poker.test"),
            ("||pari.test^$third-party", BlocklistParser.LineKind.Domain, "pari.test"),
            (".sous.test", BlocklistParser.LineKind.Domain, "sous.test"),
            ("! commentaire AdBlock", BlocklistParser.LineKind.Ignored, null),
            ("# commentaire", BlocklistParser.LineKind.Ignored, null),
            ("[Adblock Plus 2.0]", BlocklistParser.LineKind.Ignored, null),
            ("journal.test##.banniere-pub", BlocklistParser.LineKind.Ignored, null),
            ("   ", BlocklistParser.LineKind.Ignored, null),
            ("203.0.113.7", BlocklistParser.LineKind.Invalid, null),
            ("127.0.0.1 localhost", BlocklistParser.LineKind.Invalid, null),
            ("machine.localhost", BlocklistParser.LineKind.Invalid, null),
            ("pas_de-point", BlocklistParser.LineKind.Invalid, null),
        };

        foreach (var (line, kind, domain) in cases)
        {
            // Comparing one tuple reports a wrong kind and a wrong domain in the same failure
            // message.
            Assert.Equal((kind, domain), (BlocklistParser.ParseLine(line, out var parsed), parsed));
        }
    }

    [Fact]
    public void ParserStopsAtTheCapAndCountsInvalidLines()
    {
        // Six lines with a cap of 2: one bare address counts as invalid, a.test appears twice, and
        // further domains follow once two are kept, so the expectation is 2 domains, 1 invalid
        // line and Truncated set.
        var result = BlocklistParser.Parse(new StringReader("a.test\n1.2.3.4\na.test\nb.test\nc.test\nd.test\n"), maxDomains: 2);

        Assert.Equal((2, 1, true), (result.Domains.Count, result.InvalidLines, result.Truncated));
        // Exactly reaching the cap with nothing left to read does not count as truncation.
        Assert.False(BlocklistParser.Parse(new StringReader("a.test\nb.test"), maxDomains: 2).Truncated);
    }

    [Fact]
    public void LibraryReportsMissingCorruptAndDeletedLists()
    {
        using var temp = new TempDirectory();
        var library = BlocklistLibrary.InDataDirectory(temp.Path);
        var domains = BlocklistParser.Parse(new StringReader("casino.test"), 10).Domains;
        library.Save("gambling", domains, new BlocklistInfo { Source = "https://exemple.test/liste" });
        library.Save("adult", domains, new BlocklistInfo());
        Assert.Equal(("https://exemple.test/liste", 1), (library.GetInfo("gambling")!.Source, library.GetInfo("gambling")!.Count));
        // A key that was never saved has no info at all.
        Assert.Null(library.GetInfo("dating"));

        // Overwriting both stored files of "adult" with junk bytes and broken JSON makes that list
        // unreadable on the next Synchronize.
        File.WriteAllBytes(Path.Combine(library.Directory, "adult.bin"), [1, 2, 3]);
        File.WriteAllText(Path.Combine(library.Directory, "adult.json"), "{ pas du json");
        // "dating" was never saved, yet only one failure comes back: a missing list is not
        // reported, only the unreadable one.
        var failures = library.Synchronize(["gambling", "adult", "dating"]);

        Assert.StartsWith("Liste « Adulte » illisible : ", Assert.Single(failures));
        // A list that failed to load exposes no info, while the healthy one beside it still loads.
        Assert.Null(library.GetInfo("adult"));
        Assert.Equal(1, library.Get("gambling").Count);

        // After Delete and a new Synchronize, Get returns null and HasData is false.
        library.Delete("gambling");
        Assert.Empty(library.Synchronize(["gambling"]));
        Assert.Null(library.Get("gambling"));
        Assert.False(library.HasData("gambling"));
        // Keys are checked: one holding a relative path is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => library.HasData("../config"));
    }

    [Fact]
    public void HashedSetFileOverItsCapIsRefused()
    {
        var builder = new HashedDomainSet.Builder();
        builder.Add("a.test");
        builder.Add("b.test");
        using var stream = new MemoryStream();
        builder.Build().WriteTo(stream);

        stream.Position = 0;
        // Two stored entries exceed a maxCount of 1 and the read fails; the stream is rewound
        // first because WriteTo left it at the end.
        Assert.Throws<InvalidDataException>(() => HashedDomainSet.ReadFrom(stream, maxCount: 1));
        stream.Position = 0;
        Assert.True(HashedDomainSet.ReadFrom(stream, maxCount: 2).MatchesAny(HashedDomainSet.SuffixHashes("www.b.test")));
    }

    [Fact]
    public void StatusTextsDescribeEachStateOfAList()
    {
        var updated = new DateTimeOffset(2026, 3, 14, 12, 0, 0, TimeSpan.Zero);
        // The expected date is built from local time the same way Describe is expected to, so the
        // test passes in any time zone.
        var date = updated.ToLocalTime().ToString("dd/MM/yyyy");

        // The narrow no-break space U+202F is the French thousands separator: 1234 prints as 1
        // 234.
        Assert.Equal($"À jour le {date} : 1\u202F234 sites.", BlocklistStatus.Describe(new BlocklistInfo { UpdatedUtc = updated, Count = 1234 }, true, true));
        // A failed update with data still present keeps the old date and says the previous copy
        // stays applied.
        Assert.Equal($"À jour le {date} : 5 sites. Dernière mise à jour échouée : Réseau. La copie du {date} reste appliquée.",
            BlocklistStatus.Describe(new BlocklistInfo { UpdatedUtc = updated, Count = 5, LastError = "Réseau." }, true, true));
        Assert.Equal("Pas encore téléchargée : Réseau. Nouvel essai automatique dans quelques heures.",
            BlocklistStatus.Describe(new BlocklistInfo { LastError = "Réseau." }, false, true));
        Assert.StartsWith("Téléchargement en attente", BlocklistStatus.Describe(null, false, true));
        // With the third flag false and no info, the text asks the parent to tick the box and
        // save.
        Assert.Equal("Non téléchargée : cochez la case puis enregistrez.", BlocklistStatus.Describe(null, false, false));
    }

    [Fact]
    public void StatusOfCategoriesAndImportedListComesFromTheLibrary()
    {
        using var temp = new TempDirectory();
        var library = BlocklistLibrary.InDataDirectory(temp.Path);
        var domains = BlocklistParser.Parse(new StringReader("a.test\nb.test"), 10).Domains;
        library.Save("vpn", domains, new BlocklistInfo { UpdatedUtc = DateTimeOffset.UtcNow });
        // ForImported is null while nothing is saved under ImportedKey, even though another list
        // exists.
        Assert.Null(BlocklistStatus.ForImported(library));
        library.Save(BlocklistCatalog.ImportedKey, domains, new BlocklistInfo { UpdatedUtc = DateTimeOffset.UtcNow, Source = "hosts", Truncated = true });

        var categories = BlocklistStatus.ForCategories(library, ["vpn"]);
        var imported = BlocklistStatus.ForImported(library)!;

        // ForCategories returns one item per catalog category, selected or not.
        Assert.Equal(BlocklistCatalog.Categories.Count, categories.Count);
        Assert.Equal(2, categories.Single(c => c.Key == "vpn").Count);
        // "adult" was neither saved nor selected, so its status says it is not downloaded.
        Assert.StartsWith("Non téléchargée", categories.Single(c => c.Key == "adult").Status);
        Assert.Equal(("importee", "Liste importée", 2), (imported.Key, imported.Label, imported.Count));
        // The status gives the count, the import date as dd/MM/yyyy, the source in French quotes
        // and, because Truncated was set, a note that the end of the file was ignored.
        Assert.Matches(@"^2 site\(s\), importée le \d\d/\d\d/\d{4} depuis « hosts » \(fichier trop long : la fin a été ignorée\)\.$", imported.Status);
    }
}
