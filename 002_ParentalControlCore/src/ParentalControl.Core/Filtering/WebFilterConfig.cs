using System.Net;

namespace ParentalControl.Core.Filtering;

/// <summary>
/// Configuration du filtrage web (domaines et listes), appliquée au niveau DNS.
/// </summary>
public sealed class WebFilterConfig
{
    public FilterMode Mode { get; set; }

    public List<string> BlockedDomains { get; set; } = [];

    /// <summary>
    /// En mode liste blanche : seuls ces domaines (et leurs sous-domaines) résolvent. En mode
    /// liste noire : ces domaines sont toujours autorisés, même si une catégorie les bloque.
    /// </summary>
    public List<string> AllowedDomains { get; set; } = [];

    /// <summary>
    /// Listes de blocage activées (clés de <see cref="Blocklists.BlocklistCatalog"/>). Elles ne
    /// s'appliquent qu'en mode liste noire ; le mode liste blanche est une permission explicite
    /// qui domine.
    /// </summary>
    public List<string> Categories { get; set; } = [];

    /// <summary>
    /// Serveurs amont utilisés pour résoudre les domaines autorisés (par défaut 1.1.1.1 / 1.0.0.1).
    /// </summary>
    public List<string> UpstreamDnsServers { get; set; } = [.. DefaultUpstreamDnsServers];

    /// <summary>
    /// Protections anti-contournement (navigation privée, proxy, DoH, extensions, VPN,
    /// programmes alternatifs) : traduites en politiques de navigateurs.
    /// </summary>
    public AntiBypassOptions AntiBypass { get; set; } = new();

    /// <summary>
    /// Each config gets its own copy through the spread, so editing one configuration's servers
    /// leaves this default untouched.
    /// </summary>
    public static readonly IReadOnlyList<string> DefaultUpstreamDnsServers = ["1.1.1.1", "1.0.0.1"];
}

/// <summary>Validation de la configuration web (messages affichés tels quels côté Windows).</summary>
public static class WebFilterValidator
{
    public const int MaxEntries = 5000;

    public static IReadOnlyList<string> Validate(WebFilterConfig config)
    {
        var errors = new List<string>();
        // Both lists are checked together, so every bad entry gets its own message whichever list
        // holds it.
        var all = config.BlockedDomains.Concat(config.AllowedDomains);

        foreach (var entry in all)
        {
            if (DomainName.NormalizeEntry(entry) is null)
                errors.Add($"« {entry} » n'est pas un nom de domaine valide (exemple attendu : youtube.com).");
        }

        // The limit covers both lists combined; for example, 3000 blocked plus 2001 allowed is
        // refused.
        if (config.BlockedDomains.Count + config.AllowedDomains.Count > MaxEntries)
            errors.Add($"Trop de domaines (maximum {MaxEntries}).");

        // Categories can be null after deserialization. The loop tolerates that, and the null is
        // reported just below.
        foreach (var category in config.Categories ?? [])
        {
            if (Blocklists.BlocklistCatalog.Find(category) is null)
                errors.Add($"« {category} » n'est pas une catégorie de sites connue.");
        }

        if (config.Categories is null)
            errors.Add("La liste des catégories ne peut pas être vide : supprimez-la ou indiquez [].");

        if (config.Mode == FilterMode.Allowlist && config.AllowedDomains.Count == 0)
            errors.Add("En mode liste blanche, indiquez au moins un domaine autorisé (allowedDomains).");

        if (config.UpstreamDnsServers.Count == 0)
            errors.Add("Indiquez au moins un serveur DNS (upstreamDnsServers), par exemple 1.1.1.1.");

        foreach (var server in config.UpstreamDnsServers)
        {
            if (!IPAddress.TryParse(server, out var address) || IPAddress.IsLoopback(address))
                errors.Add($"« {server} » n'est pas une adresse de serveur DNS valide.");
        }

        ValidateAntiBypass(config.AntiBypass, errors);

        return errors;
    }

    /// <summary>
    /// Null means antiBypass was explicitly set to null. Leaving it out keeps the default instance,
    /// as the message tells the parent.
    /// </summary>
    private static void ValidateAntiBypass(AntiBypassOptions? options, List<string> errors)
    {
        if (options is null)
        {
            errors.Add("La section antiBypass ne peut pas être vide : supprimez-la pour garder les réglages par défaut.");
            return;
        }

        if (options.AllowedExtensions.Count > AntiBypassOptions.MaxListEntries || options.ExtraBlockedApplications.Count > AntiBypassOptions.MaxListEntries)
            errors.Add($"antiBypass : {AntiBypassOptions.MaxListEntries} éléments au maximum par liste.");

        // The trimmed id is checked, but the message shows it as typed.
        foreach (var id in options.AllowedExtensions)
        {
            var trimmed = id.Trim();
            if (!BrowserPolicyBuilder.IsChromiumExtensionId(trimmed)
                && !BrowserPolicyBuilder.IsFirefoxExtensionId(trimmed))
            {
                errors.Add($"« {id} » n'est pas un identifiant d'extension valide (Chrome/Edge : 32 lettres, ex. cjpalhdlnbpafiamejdnhcphjbkeiagm ; Firefox : ex. uBlock0@raymondhill.net).");
            }
        }

        foreach (var name in options.ExtraBlockedApplications)
        {
            if (Hardening.ApplicationGuard.NormalizeExecutableName(name) is null)
                errors.Add($"« {name} » n'est pas un nom de programme valide (exemple attendu : jeu.exe, sans dossier).");
        }
    }
}
