using System.Security.Cryptography;
using System.Text;

namespace ParentalControl.Core.Relay;

/// <summary>
/// Jetons du serveur relais : le PC jumelé obtient un jeton long-vivant (stocké localement),
/// le serveur ne garde que son empreinte. Le code de jumelage fait 8 caractères sûrs à l'oral,
/// affichés en deux groupes de quatre (<c>ABCD-EFGH</c>).
/// </summary>
public static class RelayTokens
{
    /// <summary>
    /// Alphabet sans caractères ambigus : 8 caractères dictés à voix haute ou recopiés d'un écran.
    /// </summary>
    private const string CodeAlphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";

    /// <summary>Longueur du code de jumelage normalisé (sans le tiret du milieu).</summary>
    public const int CodeLength = 8;

    /// <summary>Jeton long-vivant de l'appareil : 32 octets aléatoires, en base64url sans remplissage.</summary>
    public static string GenerateToken() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Empreinte stockée côté serveur pour un jeton (on ne conserve jamais le jeton brut).</summary>
    public static string Hash(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    /// <summary>Nouveau code de jumelage aléatoire, au format <c>ABCD-EFGH</c>.</summary>
    public static string GeneratePairingCode()
    {
        var chars = new char[CodeLength];
        for (var i = 0; i < CodeLength; i++)
        {
            // GetInt32 draws uniformly from the 31-character alphabet, giving 31^8 =
            // 852,891,037,441 possible codes.
            chars[i] = CodeAlphabet[RandomNumberGenerator.GetInt32(CodeAlphabet.Length)];
        }

        // The dash is for display only, and NormalizePairingCode strips it back out.
        return new string(chars, 0, 4) + "-" + new string(chars, 4, 4);
    }

    /// <summary>
    /// Normalise ce que l'utilisateur a tapé (espaces, tiret, casse) et refuse tout autre format :
    /// <c>abcd efgh</c> → <c>ABCDEFGH</c>, <c>1234-5678</c> ou <c>ABCD%EFGH</c> → refusé.
    /// </summary>
    public static string? NormalizePairingCode(string? input)
    {
        if (input is null) return null;
        // Only spaces and dashes are removed. Tabs or other separators make the code fail the
        // length or alphabet check.
        var normalized = new string(input.Where(c => c is not (' ' or '-')).Select(char.ToUpperInvariant).ToArray());
        // Lowercase input passes once upper-cased. Characters outside the alphabet, such as 0, 1,
        // I, L or O, are refused.
        return normalized.Length == CodeLength && normalized.All(c => CodeAlphabet.Contains(c, StringComparison.Ordinal))
            ? normalized
            : null;
    }
}
