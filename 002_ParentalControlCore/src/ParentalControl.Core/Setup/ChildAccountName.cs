namespace ParentalControl.Core.Setup;

/// <summary>
/// Nom du compte enfant. Le prénom saisi devient le nom du compte : c'est ce qui s'affiche à l'écran
/// de connexion, en clair.
/// </summary>
public static class ChildAccountName
{
    public const int MaxLength = 20;

    // Mêmes caractères interdits que les comptes Windows ("/\[]:;|=,+*?<>@ guillemets).
    private static readonly char[] Forbidden = ['"', '/', '\\', '[', ']', ':', ';', '|', '=', ',', '+', '*', '?', '<', '>', '@'];

    /// <summary>Message d'erreur, ou <c>null</c> si le nom convient.</summary>
    public static string? Validate(string? name, IEnumerable<string> existingAccounts)
    {
        // Null and whitespace-only input both become empty here, so every later check, including
        // the duplicate test, sees the trimmed form.
        var trimmed = name?.Trim() ?? string.Empty;
        if (trimmed.Length == 0)
            return "Indiquez le prénom de l'enfant (il sera le nom du compte).";
        if (trimmed.Length > MaxLength)
            return $"Le nom du compte doit faire {MaxLength} caractères au plus.";
        if (trimmed.IndexOfAny(Forbidden) >= 0 || trimmed.Any(char.IsControl))
            return "Le nom ne peut pas contenir ces caractères : \" / \\ [ ] : ; | = , + * ? < > @";
        // Such names pass the character check but are rejected here, e.g. "..." or ". .".
        if (trimmed.All(c => c == '.' || c == ' '))
            return "Le nom ne peut pas être composé seulement de points ou d'espaces.";
        // The duplicate check ignores case, so "Lea" matches an existing "LEA".
        if (existingAccounts.Any(a => string.Equals(a, trimmed, StringComparison.OrdinalIgnoreCase)))
            return "Un compte « " + trimmed + " » existe déjà : choisissez-le dans la liste au lieu de le créer.";
        return null;
    }
}
