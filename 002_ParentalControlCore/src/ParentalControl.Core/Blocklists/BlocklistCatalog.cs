using System.Text.Json;
using ParentalControl.Core.Configuration;
using ParentalControl.Core.Filtering;

namespace ParentalControl.Core.Blocklists;

/// <summary>Une catégorie de listes gérée par l'app (conteneur).</summary>
public sealed record BlocklistCategory(string Key, string Label, string Description);

/// <summary>Les catégories pour lesquelles l'app télécharge une liste (même clé que l'enfant coche).</summary>
/// <remarks>
/// Toutes viennent des archives UT1, y compris « Jeux en ligne ».
/// </remarks>
public static class BlocklistCatalog
{
    /// <summary>Segments automatiquement téléchargés, maintenus et comptés.</summary>
    public static readonly IReadOnlyList<BlocklistCategory> Categories =
    [
        new("adult", "Adulte", "Sites pornographiques et pour adultes (liste très grande : plusieurs millions de sites)."),
        new("gambling", "Jeux d'argent", "Paris en ligne, casinos, poker."),
        new("social_networks", "Réseaux sociaux", "Facebook, Instagram, TikTok, X…"),
        new("games", "Jeux en ligne", "Sites de jeux (navigateur, plateformes de jeux)."),
        new("dating", "Rencontres", "Sites et applications de rencontre."),
        new("drogue", "Drogue", "Vente et promotion de drogues."),
        new("agressif", "Violence et haine", "Sites violents, racistes ou haineux."),
        new("warez", "Téléchargement illégal", "Logiciels piratés, sites de téléchargement illégal."),
        new("vpn", "VPN", "Services de VPN permettant de contourner le filtrage."),
        new("redirector", "Proxys de contournement", "Sites servant à contourner un filtrage (proxys web, traducteurs détournés)."),
        new("malware", "Logiciels malveillants", "Sites diffusant des virus et logiciels malveillants."),
        new("phishing", "Hameçonnage", "Faux sites qui volent les mots de passe ou les données bancaires.")
    ];

    /// <summary>
    /// This key is not in Categories, so Find returns null for it. It still passes SafeKey because
    /// it is lowercase letters only.
    /// </summary>
    public const string ImportedKey = "importee";
    public const string ImportedLabel = "Liste importée";

    /// <summary>
    /// The comparison is ordinal and case-sensitive. It returns null for the imported key and for
    /// any key no longer in the catalog.
    /// </summary>
    public static BlocklistCategory? Find(string key)
        => Categories.FirstOrDefault(c => string.Equals(c.Key, key, StringComparison.Ordinal));

    /// <summary>Nom d'affichage d'une clé de liste (gère aussi la liste importée et les clés obsolètes).</summary>
    public static string LabelOf(string key)
    {
        // This is checked before Find because the imported key is not part of Categories.
        if (key == ImportedKey) return ImportedLabel;
        // Obsolete or unknown keys fall back to the raw key, so a label is never null.
        return Find(key)?.Label ?? key;
    }
}
