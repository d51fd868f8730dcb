using System.Net;
using ParentalControl.Core.Blocklists;

namespace ParentalControl.Core.Filtering;

/// <summary>État du filtre lu par le résolveur DNS : remplacé d'un bloc, jamais modifié.</summary>
public sealed record WebFilterSnapshot(
    CompiledWebFilter? Filter,
    bool IsFilteringActive,
    IReadOnlyList<IPAddress> UpstreamServers)
{
    /// <summary>Aucun filtrage : les requêtes partent vers les serveurs DNS par défaut.</summary>
    public static WebFilterSnapshot Disabled { get; } =
        new(null, false, ParseServers(WebFilterConfig.DefaultUpstreamDnsServers));

    /// <summary>Adresses des serveurs amont ; les entrées illisibles sont ignorées.</summary>
    public static IReadOnlyList<IPAddress> ParseServers(IEnumerable<string> servers) =>
        servers.Select(s => IPAddress.TryParse(s.Trim(), out var address) ? address : null)
            .OfType<IPAddress>()
            .ToList();
}

/// <summary>
/// Filtre en vigueur, partagé entre le superviseur (qui le met à jour) et le résolveur DNS (qui le lit).
/// </summary>
public sealed class WebFilterRuntime
{
    /// <summary>
    /// Starts disabled until the supervisor's first Update.
    /// </summary>
    private WebFilterSnapshot _current = WebFilterSnapshot.Disabled;
    /// <summary>
    /// Set by one side and read by another without a lock; volatile makes the last write visible to
    /// the reader.
    /// </summary>
    private volatile bool _isResolverListening;

    public WebFilterRuntime(BlocklistLibrary? blocklists = null) => Blocklists = blocklists;

    /// <summary>Listes téléchargées, consultées par le filtre compilé.</summary>
    public BlocklistLibrary? Blocklists { get; }

    /// <summary>
    /// This volatile read pairs with Update's volatile write, so a reader always sees a fully built
    /// snapshot. Read Current once per request to keep its fields consistent with each other.
    /// </summary>
    public WebFilterSnapshot Current => Volatile.Read(ref _current);

    /// <summary>Vrai tant que le résolveur local écoute : le DNS de Windows peut pointer vers lui.</summary>
    public bool IsResolverListening
    {
        get => _isResolverListening;
        set => _isResolverListening = value;
    }

    public void Update(WebFilterSnapshot snapshot) => Volatile.Write(ref _current, snapshot);
}
