using ParentalControl.Core.Blocklists;
using ParentalControl.Core.Hardening;

namespace ParentalControl.Core.Filtering;

/// <summary>
/// Décision du filtre, avec la liste incriminée si un site est bloqué (elle alimente le
/// compteur « par catégorie » de la supervision — « Pornographie : 23 blocages ce jour »).
/// </summary>
public readonly record struct FilterDecision(FilterVerdict Verdict, string? ListLabel = null);

/// <summary>
/// Filtre compilé pour évaluer les requêtes DNS : les domaines sont normalisés une fois à la
/// compilation, et chaque requête remonte les suffixes du nom demandé
/// (a.b.example.com → b.example.com → example.com) pour la recherche en table de hachage.
/// </summary>
public sealed class CompiledWebFilter
{
    private readonly DomainSet _blocked;
    private readonly DomainSet _allowed;
    private readonly DomainSet _dnsOverHttps;
    /// <summary>
    /// Consulted only in allowlist mode; in blocklist mode these domains can still be blocked.
    /// </summary>
    private readonly DomainSet _essential = new(EssentialDomains);

    // Listes de blocage importées (clé de catalogue + libellé supervision),
    // résolues à la compilation pour le décompte « par catégorie ».
    private readonly BlocklistLibrary? _lists;
    private readonly (string Key, string Label)[] _listKeys;

    public CompiledWebFilter(WebFilterConfig config, BlocklistLibrary? lists = null)
    {
        Config = config;
        _lists = lists;
        // Unknown category keys are dropped and the imported list always comes last. Because lists
        // are checked in this order, a catalog category's label is reported before the imported
        // one.
        _listKeys = (config.Categories ?? [])
            .Where(key => BlocklistCatalog.Find(key) is not null)
            .Distinct(StringComparer.Ordinal)
            .Append(BlocklistCatalog.ImportedKey)
            .Select(key => (key, BlocklistCatalog.LabelOf(key)))
            .ToArray();
        Mode = config.Mode;
        _blocked = new DomainSet(config.BlockedDomains);
        _allowed = new DomainSet(config.AllowedDomains);
        // DoH endpoints are left unblocked only when BlockDnsOverHttps is explicitly false; a
        // missing AntiBypass section still blocks them.
        _dnsOverHttps = new DomainSet(
            config.AntiBypass?.BlockDnsOverHttps == false
                ? []
                : DohEndpoints.Domains);
    }

    public WebFilterConfig Config { get; }

    public FilterMode Mode { get; }

    /// <summary>Domaines toujours résolus, même en mode liste blanche (services Microsoft, PKI TLS…).</summary>
    public static readonly IReadOnlyList<string> EssentialDomains =
    [
        "msftconnecttest.com",
        "msftncsi.com",
        "windowsupdate.com",
        "update.microsoft.com",
        "delivery.mp.microsoft.com",
        "time.windows.com",
        "digicert.com",
        "lencr.org",
        "pki.goog",
        "sectigo.com",
        "usertrust.com",
        "globalsign.com",
        "entrust.net",
        "identrust.com",
        "amazontrust.com",
        "microsoft.com"
    ];

    public FilterVerdict Evaluate(string name) => Decide(name).Verdict;

    /// <summary>
    /// Évalue un nom demandé et remonte la liste incriminée en cas de blocage (décompte par
    /// catégorie).
    /// </summary>
    public FilterDecision Decide(string name)
    {
        var normalized = DomainName.Normalize(name);
        // A name that can't be normalized is allowed, not blocked.
        if (normalized is null || IsAlwaysAllowed(normalized))
            return new FilterDecision(FilterVerdict.Allowed);

        // Toujours bloqué, en toute circonstance (y compris en mode liste blanche) : sinon un DoH
        // résolu hors-contrôle — y compris par les modules intégrés à l'app tiers (WebView/CEF) —
        // permettrait de contourner le filtrage par nom.
        if (_dnsOverHttps.Matches(normalized))
            return new FilterDecision(FilterVerdict.Blocked);

        if (Mode == FilterMode.Allowlist)
        {
            return new FilterDecision(_allowed.Matches(normalized) || _essential.Matches(normalized)
                ? FilterVerdict.Allowed
                : FilterVerdict.Blocked);
        }

        // In blocklist mode an explicit allow wins over both the manual blocklist and the imported
        // lists.
        if (_allowed.Matches(normalized))
            return new FilterDecision(FilterVerdict.Allowed);

        // A manual block carries no list label, so it is not counted under any category.
        if (_blocked.Matches(normalized))
            return new FilterDecision(FilterVerdict.Blocked);

        var list = MatchLists(normalized);
        return list is null ? new FilterDecision(FilterVerdict.Allowed) : new FilterDecision(FilterVerdict.Blocked, list);
    }

    /// <summary>
    /// Libellé de la première liste qui couvre ce nom, null si aucune.
    /// </summary>
    private string? MatchLists(string normalized)
    {
        if (_lists is null)
            return null;

        // Suffix hashes are computed at most once, and only if some list actually has entries.
        ulong[]? suffixHashes = null;
        foreach (var (key, label) in _listKeys)
        {
            var set = _lists.Get(key);
            if (set is null || set.Count == 0)
                continue;
            suffixHashes ??= HashedDomainSet.SuffixHashes(normalized);
            if (set.MatchesAny(suffixHashes))
                return label;
        }

        return null;
    }

    /// <summary>Ces noms ne sont jamais soumis au filtrage.</summary>
    private static bool IsAlwaysAllowed(string name)
        => !name.Contains('.') // hôte nu : problème de configuration locale, pas du trafic web
           || name.EndsWith(".arpa", StringComparison.Ordinal)
           || name.EndsWith(".local", StringComparison.Ordinal)
           || name == "localhost"
           || name.EndsWith(".localhost", StringComparison.Ordinal);
}
