namespace ParentalControl.Core.Filtering;

/// <summary>
/// Options de durcissement. Toutes les protections sont activées par défaut.
/// </summary>
public sealed class AntiBypassOptions
{
    public const int MaxListEntries = 200;
    /// <summary>Bloque l'accès direct aux résolveurs DNS-HTTPS publics.</summary>
    public bool BlockDnsOverHttps { get; set; } = true;

    /// <summary>Désactive la navigation privée (Chrome, Edge, Firefox).</summary>
    public bool DisablePrivateBrowsing { get; set; } = true;

    /// <summary>Bloque les réseaux privés virtuels usuels (pare-feu + navigateurs).</summary>
    public bool BlockVpn { get; set; } = true;

    /// <summary>Verrouille les paramètres de proxy.</summary>
    public bool LockProxySettings { get; set; } = true;

    /// <summary>Ferme les navigateurs non gérés en cours d'exécution.</summary>
    public bool CloseUnmanagedBrowsers { get; set; } = true;

    /// <summary>Bloque l'installation d'extensions de navigateur hors liste autorisée.</summary>
    public bool BlockExtensions { get; set; } = true;

    /// <summary>
    /// Starts empty, so with BlockExtensions on by default, no extension counts as allowed until a
    /// parent adds one here.
    /// </summary>
    public List<string> AllowedExtensions { get; set; } = [];

    /// <summary>
    /// Applications supplémentaires, explicitement nommées par un parent :
    /// noms d'exécutables (<c>chrome.exe</c>), chemins ou SHA-256.
    /// </summary>
    public List<string> ExtraBlockedApplications { get; set; } = [];
}
