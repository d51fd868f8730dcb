namespace ParentalControl.Core.Editing;

/// <summary>
/// Résultat d'une conversion écran -> configuration. Les <c>Config</c> sont déjà validés par les
/// validateurs partagés ; les <c>Errors</c> sont déjà écrites pour un parent, pas pour un développeur.
/// </summary>
public sealed record EditResult<T>(T? Config, IReadOnlyList<string> Errors) where T : class
{
    /// <summary>
    /// Both edit models set Config only when Errors is empty.
    /// </summary>
    public bool IsValid => Errors.Count == 0;
}
