using System.Net;
using ParentalControl.Core.Filtering;

namespace ParentalControl.Core.Blocklists;

/// <summary>Résultat de lecture d'une liste de domaines.</summary>
/// <param name="Domains">Domaines <b>hachés</b> lus, dans la limite demandée.</param>
/// <param name="InvalidLines">Lignes exploitables mais ignorées parce qu'illisibles.</param>
/// <param name="Truncated">Vrai si la limite a été atteinte avant la fin du fichier.</param>
public sealed record BlocklistParseResult(
    HashedDomainSet Domains,
    int InvalidLines,
    bool Truncated);

/// <summary>
/// Lecture des deux formats de listes de blocage courants : une ligne = un domaine (UT1) et syntaxe
/// Adblock Plus <c>||domaine^</c>. Les lignes vides, les commentaires et les listes d'adresses IP pures
/// sont ignorés.
/// </summary>
public static class BlocklistParser
{
    /// <summary>Lit une liste dans la limite demandée, ligne par ligne (mémoire bornée : jamais le fichier entier).</summary>
    public static BlocklistParseResult Parse(
        TextReader reader,
        int maxDomains,
        CancellationToken cancellationToken = default)
    {
        var builder = new HashedDomainSet.Builder();
        int invalid = 0;
        bool truncated = false;
        string? line;
        int lineCount = 0;
        while ((line = reader.ReadLine()) is not null)
        {
            // Vérifié tous les 100 000 lignes : ne ralentit pas la boucle, mais une annulation est prise
            // en compte avant la fin d'un fichier de plusieurs Go.
            if (++lineCount % 100_000 == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }
            var kind = ParseLine(line, out string? domain);
            if (kind == LineKind.Invalid)
            {
                // Invalid lines are counted only up to truncation; lines after the break are never
                // read.
                invalid++;
                continue;
            }
            if (kind != LineKind.Domain)
            {
                continue;
            }
            // The cap is checked only when a domain line arrives. With maxDomains = 3, a file of
            // exactly 3 domains is not truncated; a 4th domain line sets Truncated.
            if (builder.Added >= maxDomains)
            {
                truncated = true;
                break;
            }
            builder.Add(domain!);
        }
        return new BlocklistParseResult(builder.Build(), invalid, truncated);
    }

    /// <summary>Nature d'une ligne de liste.</summary>
    public enum LineKind
    {
        /// <summary>Vide, commentaire ou élément de structure sans domaine : simplement ignorée.</summary>
        Ignored,

        /// <summary>Domaine exploitable (déjà normalisé par le filtrage central).</summary>
        Domain,

        /// <summary>Ligne mal formée ou domaine rejeté : comptée comme invalide.</summary>
        Invalid
    }

    /// <summary>Analyse une ligne.</summary>
    /// <param name="line">Texte brut.</param>
    /// <param name="domain">Domaine normalisé, ou <c>null</c>.</param>
    /// <returns>
    /// <see cref="LineKind.Ignored"/> si la ligne est un commentaire / ligne de structure,
    /// <see cref="LineKind.Invalid"/> si le domaine est mal formé, <see cref="LineKind.Domain"/> si le
    /// domaine est une vraie cible de liste de blocage.
    /// </returns>
    public static LineKind ParseLine(string line, out string? domain)
    {
        domain = null;
        string trimmed = line.Trim();
        // Handles '!' comments and '[Adblock Plus …]' headers (ABP) and '#' comments (hosts
        // files).
        if (trimmed.Length == 0 || trimmed[0] is '!' or '#' or '[')
        {
            return LineKind.Ignored;
        }
        // Commentaire de fin de ligne ("domaine # raison") ; collé au domaine, « # » ouvre une règle de
        // masquage AdBlock ("domaine##.pub"), qui ne bloque aucun site.
        int comment = trimmed.IndexOf('#');
        // Index 0 was handled above, so a '#' here always has a preceding character.
        if (comment > 0)
        {
            // For example, "ads.example.com##.banner" is ignored, while "ads.example.com #
            // tracker" keeps "ads.example.com".
            if (!char.IsWhiteSpace(trimmed[comment - 1]))
            {
                return LineKind.Ignored;
            }
            trimmed = trimmed[..comment].TrimEnd();
        }
        // Syntaxe ABP : "||domaine^" ou "||domaine^$options".
        if (trimmed.StartsWith("||", StringComparison.Ordinal))
        {
            // For example, "||ads.example.com^$third-party" becomes "ads.example.com".
            int end = trimmed.IndexOfAny(['^', '$', '/']);
            trimmed = end > 2 ? trimmed[2..end] : trimmed[2..];
        }
        // Format "hosts fichier" (0.0.0.0 domaine / 127.0.0.1 domaine).
        var fields = trimmed.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
        if (fields.Length == 0)
        {
            return LineKind.Ignored;
        }
        string candidate = fields.Length >= 2 && IPAddress.TryParse(fields[0], out _)
            ? fields[1]
            : fields[0];
        // Une liste d'adresses IP pures n'est pas une liste de domaines.
        if (IPAddress.TryParse(candidate, out _))
        {
            return LineKind.Invalid;
        }
        // Leading dots are stripped, so ".example.com" is accepted. A null result means
        // NormalizeEntry rejected the entry.
        string? normalized = DomainName.NormalizeEntry(candidate.TrimStart('.'));
        // Single labels such as "localhost" have no dot and are therefore invalid.
        if (normalized is null
            || !normalized.Contains('.')
            || normalized.EndsWith(".localhost", StringComparison.Ordinal))
        {
            return LineKind.Invalid;
        }
        domain = normalized;
        return LineKind.Domain;
    }
}
