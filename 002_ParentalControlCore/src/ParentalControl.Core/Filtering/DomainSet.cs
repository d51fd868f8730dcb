using System.Globalization;

namespace ParentalControl.Core.Filtering;

/// <summary>
/// Normalisation des noms de domaine : minuscules ASCII, sans point final, échappement punycode
/// des noms internationalisés, validation de base. Un nom invalide normalise en <c>null</c>.
/// </summary>
public static class DomainName
{
    private static readonly IdnMapping Idn = new();

    /// <summary>
    /// Normalise la saisie utilisateur d'une entrée de liste blanche / liste noire : tolère
    /// un collage d'URL complète (schéma, chemin, port) et les jokers <c>*.</c>. « www. » est
    /// retiré uniquement s'il cache un sous-domaine (youtube.com inchangé, www.youtube.com →
    /// youtube.com).
    /// </summary>
    public static string? NormalizeEntry(string? input)
    {
        if (string.IsNullOrWhiteSpace(input))
            return null;

        var value = input.Trim();
        var schemeIndex = value.IndexOf("://", StringComparison.Ordinal);
        if (schemeIndex >= 0)
            value = value[(schemeIndex + 3)..];
        var cutIndex = value.IndexOfAny(['/', '?', '#', ':']);
        if (cutIndex >= 0)
            value = value[..cutIndex];
        // Only one leading "*." is removed.
        if (value.StartsWith("*.", StringComparison.Ordinal))
            value = value[2..];

        var normalized = Normalize(value);
        if (normalized is not null && normalized.StartsWith("www.", StringComparison.Ordinal)
                                   && normalized.Count(c => c == '.') >= 2)
        {
            normalized = normalized[4..];
        }

        return normalized;
    }

    /// <returns>Le nom normalisé, ou null s'il n'est pas un nom de domaine valide.</returns>
    public static string? Normalize(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return null;

        // Trailing dots are removed first, so "." or "..." becomes empty and returns null.
        var value = name.Trim().TrimEnd('.').ToLowerInvariant();
        if (value.Length == 0)
            return null;

        try
        {
            // GetAscii lève ArgumentException sur un nom invalide.
            value = Idn.GetAscii(value);
        }
        catch (ArgumentException)
        {
            return null;
        }

        return IsValid(value) ? value : null;
    }

    private static bool IsValid(string name)
    {
        // The limits are 253 characters for the whole name and 63 per label. An empty label
        // rejects "a..b" and a leading dot.
        if (name.Length > 253)
            return false;

        foreach (var label in name.Split('.'))
        {
            if (label.Length is 0 or > 63)
                return false;
            if (label.StartsWith('-') || label.EndsWith('-'))
                return false;
            // Seuls lettres ASCII, chiffres, tirets et soulignés sont admis.
            if (!label.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))
                return false;
        }

        return true;
    }

    /// <summary>Le nom lui-même puis chacun de ses suffixes parents (a.b.c → a.b.c, b.c, c).</summary>
    public static IEnumerable<string> SelfAndParents(string domain)
    {
        var current = domain;
        // Stops after the last label. A name without a dot yields only itself.
        while (true)
        {
            yield return current;
            var dot = current.IndexOf('.');
            if (dot < 0)
                yield break;
            current = current[(dot + 1)..];
        }
    }
}

/// <summary>
/// Ensemble de noms de domaine avec correspondance « le domaine lui-même ou un de ses
/// sous-domaines » : ajouter exemple.com vaut aussi pour www.exemple.com et cdn.exemple.com.
/// </summary>
public sealed class DomainSet
{
    private readonly HashSet<string> _domains;

    public DomainSet(IEnumerable<string> entries)
    {
        // Invalid entries are silently dropped, and duplicates collapse after normalization, so
        // Count can be lower than the number of entries.
        _domains = entries
            .Select(DomainName.NormalizeEntry)
            .OfType<string>()
            .ToHashSet(StringComparer.Ordinal);
    }

    public int Count => _domains.Count;

    /// <param name="normalizedName">Nom demandé déjà normalisé (voir <see cref="DomainName.Normalize"/>).</param>
    public bool Matches(string normalizedName)
        => DomainName.SelfAndParents(normalizedName).Any(_domains.Contains);
}
