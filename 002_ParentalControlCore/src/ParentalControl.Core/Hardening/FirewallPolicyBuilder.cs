/*
 * Turns the anti-bypass options into an outbound firewall rule set. Child rules are added only
 * when a child SID is given. A rule reserving DNS for the local filter is added when both
 * DNS-over-HTTPS blocking and the reserve flag are on. The set keeps the SID only if a
 * child-scoped rule exists. It also carries a SHA-256 fingerprint of its canonical text.
 * TryParseAddress is a separate parser for an address with an optional prefix.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using ParentalControl.Core.Filtering;

namespace ParentalControl.Core.Hardening;

/// <summary>
/// Règles de pare-feu sortant pour les comptes enfants : DNS direct, DNS sur HTTPS
/// vers les résolveurs publics et VPN usuels, plus le DNS réservé au filtre local.
/// </summary>
public static class FirewallPolicyBuilder
{
    /// <summary>Ports DNS, y compris DNS-sur-TLS.</summary>
    public static readonly IReadOnlyList<ushort> DnsPorts = [53, 853];

    /// <summary>Ports d'accès aux réseaux privés virtuels usuels.</summary>
    public static readonly IReadOnlyList<ushort> VpnPorts = [1194, 1701, 1723, 500, 4500, 51820];

    /// <summary>Construit l'ensemble cible. <paramref name="reserveDnsForService"/> : réserve le DNS au filtre local.</summary>
    public static FirewallRuleSet Build(AntiBypassOptions options, string childSid, bool reserveDnsForService)
    {
        var rules = new List<FirewallRule>();

        // Null options give no rules, and so the empty set.
        if (options is not null)
        {
            if (!string.IsNullOrEmpty(childSid))
                AddChildRules(rules, options);

            // This rule does not need the child SID. With an empty SID it can be the only rule,
            // and the set then has a null SID.
            if (options.BlockDnsOverHttps && reserveDnsForService)
                rules.Add(new FirewallRule(
                    "DNS réservé au filtre local",
                    FirewallScope.AllExceptService,
                    [17, 6], DnsPorts, [], ExceptLoopback: true));
        }

        var sid = rules.Any(r => r.Scope == FirewallScope.ChildAccount) ? childSid : null;
        if (rules.Count == 0)
            return FirewallRuleSet.Empty;

        return new FirewallRuleSet(sid, rules, Fingerprint(sid, rules));
    }

    private static void AddChildRules(List<FirewallRule> rules, AntiBypassOptions options)
    {
        if (options.BlockDnsOverHttps)
        {
            // Protocol 17 is UDP and 6 is TCP. ExceptLoopback keeps loopback destinations out of
            // the block.
            rules.Add(new FirewallRule(
                "Enfant : DNS direct vers Internet", FirewallScope.ChildAccount,
                [17, 6], DnsPorts, [], ExceptLoopback: true));
            // This rule is limited to the public resolver addresses on port 443, so other HTTPS
            // traffic is not matched.
            rules.Add(new FirewallRule(
                "Enfant : DNS sur HTTPS (résolveurs publics)", FirewallScope.ChildAccount,
                [6, 17], [443], DohEndpoints.Addresses, ExceptLoopback: false));
        }

        if (options.BlockVpn)
        {
            rules.Add(new FirewallRule(
                "Enfant : VPN (ports usuels)", FirewallScope.ChildAccount,
                [17, 6], VpnPorts, [], ExceptLoopback: false));
            // Protocol 47 is GRE, which carries PPTP data, so it is blocked with no port or
            // address limit.
            rules.Add(new FirewallRule(
                "Enfant : VPN PPTP (GRE)", FirewallScope.ChildAccount,
                [47], [], [], ExceptLoopback: false));
        }
    }

    /// <summary>
    /// Accepte « 10.112.112.0/20 », « 203.0.113.34 » ou « 2001:db8::/32 ».
    /// </summary>
    public static bool TryParseAddress(string text, out IPAddress address, out int prefixLength)
    {
        prefixLength = 0;
        var parts = text.Split('/');
        // More than one slash, as in "a/b/c", or an unparsable address fails with IPAddress.None.
        if (parts.Length > 2 || !IPAddress.TryParse(parts[0], out address!))
        {
            address = IPAddress.None;
            return false;
        }
        var maximum = address.AddressFamily == AddressFamily.InterNetworkV6 ? 128 : 32;
        if (parts.Length == 1)
        {
            prefixLength = maximum;
            return true;
        }
        return int.TryParse(parts[1], System.Globalization.NumberStyles.None,
                   System.Globalization.CultureInfo.InvariantCulture, out prefixLength)
               && prefixLength is >= 1 and <= 128 && prefixLength <= maximum;
    }

    private static string Fingerprint(string? sid, IEnumerable<FirewallRule> rules)
    {
        // A null SID joins as an empty string. Rules join in order, so the same rules in another
        // order give a different fingerprint.
        var canonical = sid + "\n" + string.Join('\n', rules.Select(r =>
            $"{r.Name}|{r.Scope}|{string.Join(',', r.Protocols)}|" +
            $"{string.Join(',', r.RemotePorts)}|{string.Join(',', r.RemoteAddresses)}|{r.ExceptLoopback}"));
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
    }
}
