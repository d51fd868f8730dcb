/*
 * Checks CompiledWebFilter verdicts in both filter modes, domain name normalisation, and the
 * registry values BrowserPolicyBuilder produces for browsers. The filter tests use only domains
 * from the config, with no blocklist library. The policy tests also check that each value written
 * sits under a key, or is a named value, listed in BrowserPolicySet for removal at cleanup.
 */
using ParentalControl.Core.Filtering;

namespace ParentalControl.Core.Tests;

public sealed class FilteringTests
{
    [Fact]
    public void BlocklistModeBlocksListedSitesAndTheirSubdomainsButAllowedWins()
    {
        // A blocked entry given as a full URL still counts as jeux.test, and video.test appears in
        // both lists.
        var filter = new CompiledWebFilter(new WebFilterConfig
        {
            BlockedDomains = ["https://www.jeux.test/accueil", "video.test"],
            AllowedDomains = ["video.test"],
        });

        Assert.Equal(FilterVerdict.Blocked, filter.Evaluate("jeux.test"));
        // Case and the trailing dot are ignored, and a subdomain of a blocked name is blocked.
        Assert.Equal(FilterVerdict.Blocked, filter.Evaluate("CDN.Jeux.Test."));
        // When a name is both blocked and allowed, allowed wins, and an allowed decision carries
        // no list label.
        Assert.Equal(new FilterDecision(FilterVerdict.Allowed), filter.Decide("www.video.test"));
        // autrejeux.test only ends with the same text; matching works on whole labels, so it is
        // not a subdomain.
        Assert.Equal(FilterVerdict.Allowed, filter.Evaluate("autrejeux.test"));
    }

    [Fact]
    public void AllowlistModeLetsOnlyAllowedAndEssentialSitesThrough()
    {
        var filter = new CompiledWebFilter(new WebFilterConfig { Mode = FilterMode.Allowlist, AllowedDomains = ["ecole.test"] });

        Assert.Equal(FilterVerdict.Allowed, filter.Evaluate("cours.ecole.test"));
        // Allowlist mode still lets through a built-in essential name that is not in
        // AllowedDomains.
        Assert.Equal(FilterVerdict.Allowed, filter.Evaluate("ctldl.windowsupdate.com"));
        Assert.Equal(FilterVerdict.Blocked, filter.Evaluate("jeux.test"));
    }

    [Fact]
    public void DnsOverHttpsResolversAreBlockedUnlessTheOptionIsOff()
    {
        var allowlisted = new WebFilterConfig { Mode = FilterMode.Allowlist, AllowedDomains = ["dns.google"] };
        var optionOff = new WebFilterConfig { AntiBypass = new AntiBypassOptions { BlockDnsOverHttps = false } };

        // A DNS-over-HTTPS resolver stays blocked even when listed as allowed.
        Assert.Equal(FilterVerdict.Blocked, new CompiledWebFilter(allowlisted).Evaluate("dns.google"));
        Assert.Equal(FilterVerdict.Blocked, new CompiledWebFilter(new WebFilterConfig()).Evaluate("mozilla.cloudflare-dns.com"));
        // With BlockDnsOverHttps off, the resolver is treated like any other site.
        Assert.Equal(FilterVerdict.Allowed, new CompiledWebFilter(optionOff).Evaluate("dns.google"));
    }

    [Fact]
    public void LocalAndInvalidNamesAreNeverFiltered()
    {
        var filter = new CompiledWebFilter(new WebFilterConfig { Mode = FilterMode.Allowlist, AllowedDomains = ["ecole.test"] });

        // Single-label names, .local, reverse-lookup, localhost names and invalid names are
        // allowed even in allowlist mode.
        Assert.All(new[] { "imprimante", "nas.local", "1.168.192.in-addr.arpa", "localhost", "app.localhost", "nom invalide!" },
            name => Assert.Equal(FilterVerdict.Allowed, filter.Evaluate(name)));
    }

    [Fact]
    public void DomainNamesAreNormalised()
    {
        // An accented name is lowercased, stripped of its trailing dot and converted to its ASCII
        // punycode form.
        Assert.Equal("xn--cole-9oa.fr", DomainName.Normalize("École.FR."));
        Assert.Equal("youtube.com", DomainName.NormalizeEntry("http://www.youtube.com:443/x"));
        // Here the leading www is kept.
        Assert.Equal("www.com", DomainName.NormalizeEntry("www.com"));
        Assert.Null(DomainName.Normalize("-tiret.test"));
        // A 64-character label exceeds the 63-character limit on DNS labels.
        Assert.Null(DomainName.Normalize(new string('a', 64) + ".test"));
        // "a.test" and "*.A.test" collapse to one entry and the invalid one is dropped: four
        // inputs give 2.
        Assert.Equal(2, new DomainSet(["a.test", "*.A.test", "b.test", "pas valide"]).Count);
    }

    [Fact]
    public void BrowserPoliciesCarryUrlRulesAndAntiBypassOptions()
    {
        var config = new WebFilterConfig
        {
            BlockedDomains = ["jeux.test"],
            AllowedDomains = ["ecole.test"],
            AntiBypass = new AntiBypassOptions { AllowedExtensions = ["cjpalhdlnbpafiamejdnhcphjbkeiagm", "uBlock0@raymondhill.net"] },
        };

        var values = BrowserPolicyBuilder.Build(config).Values;

        // Domain lists go under each browser's list key with numbered value names starting at "1";
        // Firefox gets a wildcard pattern covering every subdomain.
        Assert.Contains(new RegistryPolicyValue(@"Software\Policies\Google\Chrome\URLBlocklist", "1", "jeux.test"), values);
        Assert.Contains(new RegistryPolicyValue(@"Software\Policies\Microsoft\Edge\URLAllowlist", "1", "ecole.test"), values);
        Assert.Contains(new RegistryPolicyValue(@"Software\Policies\Mozilla\Firefox\WebsiteFilter\Block", "1", "*://*.jeux.test/*"), values);
        Assert.Contains(new RegistryPolicyValue(@"Software\Policies\Microsoft\Edge", "InPrivateModeAvailability", "1", PolicyValueKind.DWord), values);
        Assert.Contains(new RegistryPolicyValue(@"Software\Policies\Google\Chrome", "IncognitoModeAvailability", "1", PolicyValueKind.DWord), values);
        Assert.Contains(new RegistryPolicyValue(@"Software\Policies\BraveSoftware\Brave", "TorDisabled", "1", PolicyValueKind.DWord), values);
        Assert.Contains(new RegistryPolicyValue(@"Software\Policies\Google\Chrome\ExtensionInstallAllowlist", "1", "cjpalhdlnbpafiamejdnhcphjbkeiagm"), values);
        // Firefox extension permissions are a single JSON value named ExtensionSettings.
        var firefoxExtensions = values.Single(v => v.Name == "ExtensionSettings").Value;
        Assert.Contains("\"uBlock0@raymondhill.net\":{\"installation_mode\":\"allowed\"}", firefoxExtensions);
        // Each written value must be removable at cleanup: either under a managed key or listed as
        // a managed value.
        Assert.All(values, v => Assert.True(
            BrowserPolicySet.ManagedKeys.Any(k => v.KeyPath.StartsWith(k)) || BrowserPolicySet.ManagedValues.Contains(new ManagedRegistryValue(v.KeyPath, v.Name)),
            $"{v.KeyPath}\\{v.Name} n'est pas retiré au nettoyage"));
    }

    [Fact]
    public void AllowlistModeBlocksEverythingElseInBrowsersAndSuspensionKeepsOnlyAntiBypass()
    {
        var config = new WebFilterConfig { Mode = FilterMode.Allowlist, AllowedDomains = ["ecole.test"] };

        var full = BrowserPolicyBuilder.Build(config);
        var suspended = BrowserPolicyBuilder.Build(config, includeUrlRules: false);
        var none = BrowserPolicyBuilder.Build(null!);

        // In allowlist mode Chrome blocks "*", and its allowlist adds the browsers' internal pages
        // after the allowed domain.
        Assert.Equal(["*"], full.Values.Where(v => v.KeyPath.EndsWith(@"Chrome\URLBlocklist")).Select(v => v.Value));
        Assert.Equal(["ecole.test", "chrome://*", "edge://*", "brave://*"], full.Values.Where(v => v.KeyPath.EndsWith(@"Chrome\URLAllowlist")).Select(v => v.Value));
        Assert.Equal(["<all_urls>"], full.Values.Where(v => v.KeyPath.EndsWith(@"WebsiteFilter\Block")).Select(v => v.Value));
        // Without URL rules the URL and WebsiteFilter lists disappear, while anti-bypass values
        // such as DnsOverHttpsMode remain and the fingerprint differs from the full set.
        Assert.DoesNotContain(suspended.Values, v => v.KeyPath.Contains("URL") || v.KeyPath.Contains("WebsiteFilter"));
        Assert.Contains(suspended.Values, v => v.Name == "DnsOverHttpsMode");
        Assert.NotEqual(full.Fingerprint, suspended.Fingerprint);
        // A null config produces no values.
        Assert.Empty(none.Values);
    }
}
