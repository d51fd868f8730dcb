/*
 * Two fixed lists of public resolvers that answer DNS over HTTPS: one of host names, one of
 * literal IPv4 and IPv6 addresses, both kept as plain text.
 */
namespace ParentalControl.Core.Filtering;

/// <summary>Résolveurs publics de DNS sur HTTPS : ils permettraient de résoudre hors du filtre.</summary>
public static class DohEndpoints
{
    /// <summary>
    /// Host names are lower case and have no trailing dot, so a caller matching them against
    /// queried names must normalize those names the same way.
    /// </summary>
    public static readonly IReadOnlyList<string> Domains =
    [
        "dns.google",
        "cloudflare-dns.com",
        "one.one.one.one",
        "dns.quad9.net",
        "doh.opendns.com",
        "dns.adguard.com",
        "dns.adguard-dns.com",
        "dns.nextdns.io",
        "doh.cleanbrowsing.org",
        "doh.mullvad.net",
        "dns.controld.com",
    ];

    /// <summary>
    /// IPv4 and IPv6 forms are mixed here, so a reader parsing these strings must accept both
    /// address families.
    /// </summary>
    public static readonly IReadOnlyList<string> Addresses =
    [
        "8.8.8.8",
        "8.8.4.4",
        "1.1.1.1",
        "1.0.0.1",
        "9.9.9.9",
        "149.112.112.112",
        "208.67.222.222",
        "208.67.220.220",
        "94.140.14.14",
        "94.140.15.15",
        "2001:4860:4860::8888",
        "2001:4860:4860::8844",
        "2606:4700:4700::1111",
        "2606:4700:4700::1001",
        "2620:fe::fe",
        "2620:fe::9",
    ];
}
