/*
 * Turns a web filter configuration into an ordered list of registry policy values for the Chromium
 * browser keys, the Firefox key and a few Windows-wide keys, plus a SHA-256 fingerprint of that
 * list. Domain lists are normalized, deduplicated and sorted, and each enabled anti-bypass option
 * adds its own group of values. Sorted lists and a sorted dictionary for the Firefox extension
 * JSON make the same configuration give the same values in the same order, and so the same
 * fingerprint.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ParentalControl.Core.Hardening;

namespace ParentalControl.Core.Filtering;

/// <summary>
/// Traduit la config web + protections anti-contournement en valeurs de politique de groupe
/// (GPO) pour Chrome, Edge (HKLM) et Firefox (politiques). Le helper pousse le jeu obtenu sous
/// les clés de l'utilisateur enfant : le navigateur voit une politique de compte (niveau le plus
/// fort, non modifiable sans droits administrateur).
/// </summary>
public static partial class BrowserPolicyBuilder
{
    /// <summary>
    /// Added to the Chromium allowlist in allowlist mode, so browser internal pages stay reachable
    /// under the catch-all block.
    /// </summary>
    private static readonly string[] InternalPages =
    {
        "chrome://*",
        "edge://*",
        "brave://*"
    };

    /// <param name="includeUrlRules">
    /// false : ne fournir que les protections anti-contournement (tant que le proxy de repli est
    /// utilisé — un blocage URL natif ne permettrait pas au proxy de voir la requête, qui doit
    /// passer par lui pour être re-filtrée).
    /// </param>
    public static BrowserPolicySet Build(WebFilterConfig config, bool includeUrlRules = true)
    {
        // A null config gives an empty value list, which still gets a fingerprint.
        var values = new List<RegistryPolicyValue>();

        if (config is not null)
        {
            if (includeUrlRules)
                AddUrlRules(values, config);

            // A null AntiBypass section falls back to a default options object, so the protections
            // are not skipped.
            AddAntiBypass(values, config.AntiBypass ?? new AntiBypassOptions());
        }

        return new BrowserPolicySet(values, ComputeFingerprint(values));
    }

    private static void AddUrlRules(List<RegistryPolicyValue> values, WebFilterConfig config)
    {
        var blocked = Normalize(config.BlockedDomains);
        var allowed = Normalize(config.AllowedDomains);

        // Chromium : URLBlocklist / URLAllowlist (wildcards de domaine).
        var chromiumBlock = config.Mode != FilterMode.Allowlist ? blocked : new List<string> { "*" };
        // In allowlist mode the block list is just "*", and this list reopens the allowed domains
        // plus internal pages. Otherwise only the blocked domains are blocked and the allowed ones
        // are exempted.
        var chromiumAllow = config.Mode == FilterMode.Allowlist
            ? allowed.Concat(InternalPages).ToList()
            : allowed;

        foreach (var browserKey in BrowserPolicySet.ChromiumBrowserKeys)
        {
            AddList(values, browserKey + @"\URLBlocklist", chromiumBlock);
            AddList(values, browserKey + @"\URLAllowlist", chromiumAllow);
        }

        // Firefox : WebsiteFilter (motifs « match patterns », allowlist = deux politiques).
        var firefoxBlock = config.Mode != FilterMode.Allowlist
            ? blocked.Select(FirefoxPattern).ToList()
            : new List<string> { "<all_urls>" };
        AddList(values, BrowserPolicySet.FirefoxKey + @"\WebsiteFilter\Block", firefoxBlock);
        AddList(
            values,
            BrowserPolicySet.FirefoxKey + @"\WebsiteFilter\Exceptions",
            allowed.Select(FirefoxPattern).ToList());
    }

    private static void AddAntiBypass(List<RegistryPolicyValue> values, AntiBypassOptions options)
    {
        var firefoxKey = BrowserPolicySet.FirefoxKey;

        // Under BlockExtensions, only IDs that match the Chromium format reach the install
        // allowlist; every other extension falls under "*".
        foreach (var browserKey in BrowserPolicySet.ChromiumBrowserKeys)
        {
            if (options.BlockDnsOverHttps)
                values.Add(new RegistryPolicyValue(browserKey, "DnsOverHttpsMode", "off", PolicyValueKind.String));

            if (options.DisablePrivateBrowsing)
            {
                // Edge n'a pas IncognitoModeAvailability : son équivalent est InPrivateModeAvailability.
                var privateKey = browserKey == BrowserPolicySet.EdgeKey
                    ? "InPrivateModeAvailability"
                    : "IncognitoModeAvailability";
                // Edge gets InPrivateModeAvailability and the other Chromium keys get
                // IncognitoModeAvailability; only Brave also gets TorDisabled.
                values.Add(new RegistryPolicyValue(browserKey, privateKey, "1", PolicyValueKind.DWord));
                values.Add(new RegistryPolicyValue(browserKey, "BrowserGuestModeEnabled", "0", PolicyValueKind.DWord));
                if (browserKey == BrowserPolicySet.BraveKey)
                    values.Add(new RegistryPolicyValue(browserKey, "TorDisabled", "1", PolicyValueKind.DWord));
            }

            if (options.LockProxySettings)
                values.Add(new RegistryPolicyValue(browserKey, "ProxyMode", "direct", PolicyValueKind.String));

            if (options.BlockExtensions)
            {
                AddList(values, browserKey + @"\ExtensionInstallBlocklist", new[] { "*" });
                AddList(
                    values,
                    browserKey + @"\ExtensionInstallAllowlist",
                    NormalizeIds(options.AllowedExtensions, IsChromiumExtensionId));
            }
        }

        if (options.BlockDnsOverHttps)
        {
            values.Add(new RegistryPolicyValue(firefoxKey + @"\DNSOverHTTPS", "Enabled", "0", PolicyValueKind.DWord));
            values.Add(new RegistryPolicyValue(firefoxKey + @"\DNSOverHTTPS", "Locked", "1", PolicyValueKind.DWord));
        }

        if (options.DisablePrivateBrowsing)
            values.Add(new RegistryPolicyValue(firefoxKey, "DisablePrivateBrowsing", "1", PolicyValueKind.DWord));

        if (options.LockProxySettings)
        {
            values.Add(new RegistryPolicyValue(firefoxKey + @"\Proxy", "Mode", "none", PolicyValueKind.String));
            values.Add(new RegistryPolicyValue(firefoxKey + @"\Proxy", "Locked", "1", PolicyValueKind.DWord));
            // Couvre aussi IE/WebView via l'interface des paramètres réseau.
            values.Add(new RegistryPolicyValue(
                BrowserPolicySet.WindowsProxyKey,
                "Proxy",
                "1",
                PolicyValueKind.DWord));
        }

        if (options.BlockExtensions)
        {
            values.Add(new RegistryPolicyValue(
                firefoxKey,
                "ExtensionSettings",
                FirefoxExtensionSettings(options.AllowedExtensions),
                PolicyValueKind.String));
        }

        // This option writes two values under the network connections key and doesn't depend on
        // any browser key.
        if (options.BlockVpn)
        {
            values.Add(new RegistryPolicyValue(
                BrowserPolicySet.NetworkConnectionsKey,
                "NC_RasConnect",
                "0",
                PolicyValueKind.DWord));
            values.Add(new RegistryPolicyValue(
                BrowserPolicySet.NetworkConnectionsKey,
                "NC_NewConnectionWizard",
                "0",
                PolicyValueKind.DWord));
        }
    }

    /// <summary>
    /// Builds the JSON from a "*" entry that blocks installs and shows a message, plus one
    /// "allowed" entry for each valid Firefox ID. Ordinal sorting puts "*" first and keeps the
    /// output stable for the fingerprint.
    /// </summary>
    private static string FirefoxExtensionSettings(IEnumerable<string> allowedExtensions)
    {
        var settings = new SortedDictionary<string, Dictionary<string, string>>(StringComparer.Ordinal)
        {
            ["*"] = new Dictionary<string, string>
            {
                ["installation_mode"] = "blocked",
                ["blocked_install_message"] = "Installation d'extensions bloquée par le contrôle parental."
            }
        };

        foreach (var id in NormalizeIds(allowedExtensions, IsFirefoxExtensionId))
            settings[id] = new Dictionary<string, string> { ["installation_mode"] = "allowed" };

        return JsonSerializer.Serialize(settings);
    }

    private static List<string> Normalize(IEnumerable<string> entries)
        => entries
            .Select(DomainName.NormalizeEntry)
            .OfType<string>()
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// A null list counts as empty. IDs are trimmed before the format check, so " id " and "id"
    /// become one entry.
    /// </summary>
    private static List<string> NormalizeIds(IEnumerable<string> ids, Func<string, bool> accept)
        => (ids ?? [])
            .Select(id => id.Trim())
            .Where(accept)
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .ToList();

    private static string FirefoxPattern(string domain)
        => "*://*." + domain + "/*";

    /// <summary>
    /// Writes the items as values named "1", "2", … under the key, with invariant digits; an empty
    /// list writes nothing.
    /// </summary>
    private static void AddList(List<RegistryPolicyValue> values, string key, IReadOnlyList<string> items)
    {
        for (var i = 0; i < items.Count; i++)
            values.Add(new RegistryPolicyValue(key, (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), items[i], PolicyValueKind.String));
    }

    /// <summary>
    /// Hashes one key|name|kind|value line per value, joined by newlines, into uppercase hex. Any
    /// change in content or in order changes the result.
    /// </summary>
    private static string ComputeFingerprint(IEnumerable<RegistryPolicyValue> values)
    {
        var joined = string.Join('\n', values.Select(v => $"{v.KeyPath}|{v.Name}|{v.Kind}|{v.Value}"));
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(joined)));
    }

    public static bool IsChromiumExtensionId(string id)
        => ChromiumExtensionIdRegex().IsMatch(id);

    public static bool IsFirefoxExtensionId(string id)
        => FirefoxExtensionIdRegex().IsMatch(id);

    /// <summary>
    /// Exactly 32 letters from a to p.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^[a-p]{32}$")]
    private static partial System.Text.RegularExpressions.Regex ChromiumExtensionIdRegex();

    /// <summary>
    /// Accepts either an e-mail-like ID or 36 hex digits and dashes inside braces.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^([A-Za-z0-9._+\\-]+@[A-Za-z0-9.\\-]+|\\{[0-9A-Fa-f\\-]{36}\\})$")]
    private static partial System.Text.RegularExpressions.Regex FirefoxExtensionIdRegex();
}
