/*
 * Builds the French status lines shown on the lists screen from each list's metadata file and
 * whether its data file exists. ForCategories walks the catalogue, reads info and data presence
 * per key from the library and passes them to Describe, while ForImported builds the one line for
 * the imported list. Counts and dates share the French formatting helpers at the end.
 */
using System.Globalization;

namespace ParentalControl.Core.Blocklists;

/// <summary>Ligne d'état d'une catégorie pour l'écran « Listes » (présent au catalogue : <see cref="BlocklistCatalog.Categories"/>).</summary>
public sealed record BlocklistStatusItem(
    string Key, string Label, string Description, string Status, int Count);

/// <summary>Présentation de l'état des listes pour l'écran « Listes » (logique pure, testable).</summary>
public static class BlocklistStatus
{
    private static readonly CultureInfo French = CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>Lignes d'état à afficher pour chaque catégorie du catalogue.</summary>
    public static List<BlocklistStatusItem> ForCategories(
        BlocklistLibrary? library,
        IReadOnlyCollection<string> selected)
        => BlocklistCatalog.Categories.Select(c =>
        {
            // With no library, info stays null and hasData false, so each line falls back to the
            // pending or not-downloaded sentence with a count of 0.
            var info = library?.GetInfo(c.Key);
            bool hasData = library?.HasData(c.Key) ?? false;
            // The count comes from metadata but is shown only when the data file exists, so
            // leftover metadata never reports sites.
            return new BlocklistStatusItem(
                c.Key, c.Label, c.Description,
                Describe(info, hasData, selected.Contains(c.Key)),
                hasData ? info?.Count ?? 0 : 0);
        }).ToList();

    /// <summary>Ligne d'état de la liste importée depuis un fichier (jamais proposée au téléchargement).</summary>
    public static BlocklistStatusItem? ForImported(BlocklistLibrary? library)
    {
        if (library is null || !library.HasData(BlocklistCatalog.ImportedKey))
        {
            return null;
        }
        var info = library.GetInfo(BlocklistCatalog.ImportedKey);
        int count = info?.Count ?? 0;
        // The source and truncation notes are appended only when present, so a plain import of
        // 1234 sites reads as a count, "site(s), importée le" and a date.
        string status = FormatCount(count) + " site(s), importée le " + FormatDate(info?.UpdatedUtc)
            + (string.IsNullOrEmpty(info?.Source) ? string.Empty : " depuis « " + info!.Source + " »")
            + (info?.Truncated == true ? " (fichier trop long : la fin a été ignorée)" : string.Empty)
            + ".";
        return new BlocklistStatusItem(
            BlocklistCatalog.ImportedKey, BlocklistCatalog.ImportedLabel,
            "Sites lus dans un fichier sur le PC.", status, count);
    }

    /// <summary>Phrase d'état d'une liste téléchargée.</summary>
    public static string Describe(BlocklistInfo? info, bool hasData, bool selected)
    {
        // A dated copy on disk takes precedence over a recorded error: the old copy stays in force
        // and the error is appended to its status.
        if (hasData && info?.UpdatedUtc is { } updatedUtc)
        {
            string status = $"À jour le {FormatDate(updatedUtc)} : {FormatCount(info.Count)} sites.";
            if (info.LastError is not null)
            {
                status += $" Dernière mise à jour échouée : {info.LastError} "
                    + $"La copie du {FormatDate(updatedUtc)} reste appliquée.";
            }
            return status;
        }
        // An error without a usable copy means no download has succeeded yet.
        if (info?.LastError is not null)
        {
            return "Pas encore téléchargée : " + info.LastError + " Nouvel essai automatique dans quelques heures.";
        }
        return selected
            ? "Téléchargement en attente (le service doit être démarré et l'ordinateur connecté à Internet)."
            : "Non téléchargée : cochez la case puis enregistrez.";
    }

    /// <summary>
    /// "N0" groups thousands in the French style and drops decimals.
    /// </summary>
    public static string FormatCount(int count) => count.ToString("N0", French);

    /// <summary>
    /// The date is shifted to the machine's local time before formatting, and a missing date prints
    /// as "?".
    /// </summary>
    private static string FormatDate(DateTimeOffset? utc)
        => utc?.ToLocalTime().ToString("dd/MM/yyyy", French) ?? "?";
}
