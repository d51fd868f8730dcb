using System.Formats.Tar;
using System.IO.Compression;
using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;
using ParentalControl.Core.Filtering;

namespace ParentalControl.Core.Blocklists;

/// <summary>Paramètres de téléchargement des listes (URL et plafonds de sécurité).</summary>
public sealed class BlocklistUpdaterSettings
{
    /// <summary>Archive UT1 d'une catégorie. <c>{0}</c> = nom de la catégorie.</summary>
    public string PrimaryUrlFormat { get; init; } =
        "https://dsi.ut-capitole.fr/blacklists/download/{0}.tar.gz";

    /// <summary>Liste extraite du même catalogue, en texte brut. <c>{0}</c> = nom de la liste.</summary>
    public string MirrorUrlFormat { get; init; } =
        "https://raw.githubusercontent.com/blocklist-mirror/ut1-blacklists/master/blacklists/{0}/domains";

    /// <summary>Pause entre deux vérifications pour les listes restées indexées.</summary>
    public TimeSpan UpdateInterval { get; init; } = TimeSpan.FromDays(7);

    /// <summary>Délai avant de réessayer une liste dont le téléchargement a échoué.</summary>
    public TimeSpan RetryDelay { get; init; } = TimeSpan.FromHours(6);

    /// <summary>Plafond par source avant décompression : une archive trop grosse est rejetée plutôt que téléchargée entièrement.</summary>
    public long MaxDownloadBytes { get; init; } = 150L * 1024 * 1024;

    /// <summary>
    /// Plafond de domaines uniques au-delà duquel la liste est tronquée.
    /// </summary>
    public int MaxDomains { get; init; } = 10_000_000;
}
