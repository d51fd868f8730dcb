/*
 * Holds the web-filter screen: one CategoryChoice checkbox per catalog blocklist category, plus
 * the filtering mode, the anti-bypass options and the blocked and allowed domain lists. FromConfig
 * loads a saved WebFilterConfig, or sets defaults with filtering off when there is none.
 * TryAddDomain normalises each domain before it enters either list and rejects duplicates.
 * ApplyStatuses pushes the status of each local list copy onto the matching checkbox. ToConfig
 * rebuilds a config, keeps the upstream DNS servers from the existing one, and returns it only if
 * the shared WebFilterValidator reports no errors.
 */
using System.Collections.ObjectModel;
using System.Linq;
using ParentalControl.Core.Blocklists;
using ParentalControl.Core.Filtering;

namespace ParentalControl.Core.Editing;

/// <summary>Case à cocher d'une catégorie de liste communautaire.</summary>
public sealed class CategoryChoice : ObservableObject
{
    /// <summary>
    /// Key is the value written to config.Categories, and ApplyStatuses matches statuses on it.
    /// </summary>
    public CategoryChoice(BlocklistCategory category)
    {
        Key = category.Key;
        Label = category.Label;
        Description = category.Description;
    }

    public string Key { get; }

    public string Label { get; }

    public string Description { get; }

    public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }

    private bool _isSelected;

    /// <summary>État de la copie locale de la liste.</summary>
    public string Status { get => _status; set => Set(ref _status, value); }

    private string _status = string.Empty;
}

/// <summary>
/// Filtrage Internet, écrit par un parent. Ne produit que des <see cref="WebFilterConfig"/> déjà
/// validés par le validateur partagé.
/// </summary>
public sealed class WebFilterEditModel : ObservableObject
{
    public bool IsEnabled { get => _isEnabled; set => Set(ref _isEnabled, value); }

    private bool _isEnabled;

    private bool _isAllowlistMode;

    public bool IsAllowlistMode
    {
        get => _isAllowlistMode;
        set
        {
            // Set's result is used to tell whether the value changed. IsBlocklistMode is notified
            // only then, so both bound mode controls refresh together.
            if (Set(ref _isAllowlistMode, value))
            {
                Notify(nameof(IsBlocklistMode));
            }
        }
    }

    /// <summary>
    /// IsBlocklistMode has no field of its own; setting it goes through IsAllowlistMode, which
    /// raises both notifications.
    /// </summary>
    public bool IsBlocklistMode { get => !_isAllowlistMode; set => IsAllowlistMode = !value; }

    public bool BlockDnsOverHttps { get => _blockDnsOverHttps; set => Set(ref _blockDnsOverHttps, value); }

    public bool DisablePrivateBrowsing { get => _disablePrivateBrowsing; set => Set(ref _disablePrivateBrowsing, value); }

    public bool BlockVpn { get => _blockVpn; set => Set(ref _blockVpn, value); }

    public bool LockProxySettings { get => _lockProxySettings; set => Set(ref _lockProxySettings, value); }

    public bool CloseUnmanagedBrowsers { get => _closeUnmanagedBrowsers; set => Set(ref _closeUnmanagedBrowsers, value); }

    public bool BlockExtensions { get => _blockExtensions; set => Set(ref _blockExtensions, value); }

    public string AllowedExtensionsText { get => _allowedExtensionsText; set => Set(ref _allowedExtensionsText, value); }

    public string ExtraBlockedApplicationsText { get => _extraBlockedApplicationsText; set => Set(ref _extraBlockedApplicationsText, value); }

    /// <summary>
    /// All the anti-bypass options start as true, so filtering turned on from a blank model begins
    /// with every protection enabled.
    /// </summary>
    private bool _blockDnsOverHttps = true;

    private bool _disablePrivateBrowsing = true;

    private bool _blockVpn = true;

    private bool _lockProxySettings = true;

    private bool _closeUnmanagedBrowsers = true;

    private bool _blockExtensions = true;

    private string _allowedExtensionsText = string.Empty;

    private string _extraBlockedApplicationsText = string.Empty;

    public ObservableCollection<string> BlockedDomains { get; } = new();

    public ObservableCollection<string> AllowedDomains { get; } = new();

    /// <summary>
    /// Each instance builds its own choices from BlocklistCatalog.Categories, in catalog order.
    /// </summary>
    public IReadOnlyList<CategoryChoice> Categories { get; } =
        BlocklistCatalog.Categories.Select(c => new CategoryChoice(c)).ToList();

    /// <summary>Édition d'une configuration existante (ou d'une configuration neuve si <c>null</c>).</summary>
    public static WebFilterEditModel FromConfig(WebFilterConfig? config)
    {
        // IsEnabled is true only when a config exists; with null the model keeps its defaults and
        // filtering stays off.
        var model = new WebFilterEditModel { IsEnabled = config is not null };
        if (config is null)
        {
            return model;
        }

        model.IsAllowlistMode = config.Mode == FilterMode.Allowlist;
        foreach (var domain in config.BlockedDomains)
        {
            model.BlockedDomains.Add(domain);
        }

        foreach (var domain in config.AllowedDomains)
        {
            model.AllowedDomains.Add(domain);
        }

        foreach (var category in model.Categories)
        {
            // A null Categories list counts as nothing selected. Saved keys that match no catalog
            // category get no checkbox and are not written back by ToConfig.
            category.IsSelected = config.Categories?.Contains(category.Key) == true;
        }

        var antiBypass = config.AntiBypass;
        model.BlockDnsOverHttps = antiBypass.BlockDnsOverHttps;
        model.DisablePrivateBrowsing = antiBypass.DisablePrivateBrowsing;
        model.BlockVpn = antiBypass.BlockVpn;
        model.LockProxySettings = antiBypass.LockProxySettings;
        model.CloseUnmanagedBrowsers = antiBypass.CloseUnmanagedBrowsers;
        model.BlockExtensions = antiBypass.BlockExtensions;
        // Lists are shown one item per line; Lines splits them back in ToConfig.
        model.AllowedExtensionsText = string.Join(Environment.NewLine, antiBypass.AllowedExtensions);
        model.ExtraBlockedApplicationsText = string.Join(Environment.NewLine, antiBypass.ExtraBlockedApplications);
        return model;
    }

    /// <summary>Répercute l'état des copies locales des listes cochées.</summary>
    public void ApplyStatuses(IEnumerable<BlocklistStatusItem> statuses)
    {
        foreach (var status in statuses)
        {
            // Status keys that match no category are ignored; the match uses ordinal string
            // equality.
            var match = Categories.FirstOrDefault(c => c.Key == status.Key);
            if (match is not null)
            {
                match.Status = status.Status;
            }
        }
    }

    /// <summary>
    /// Ajoute un domaine à une liste après validation. Retourne <c>null</c> si c'est bon, sinon le
    /// message à afficher. Partagé pour que la liste noire et la liste blanche soient traitées pareil.
    /// </summary>
    public static string? TryAddDomain(ObservableCollection<string> list, string? input)
    {
        // NormalizeEntry returns null for input it cannot accept, and the message then shows the
        // raw input, trimmed.
        var normalized = DomainName.NormalizeEntry(input);
        if (normalized is null)
        {
            return $"« {input?.Trim()} » n'est pas une adresse de site valide (exemple : youtube.com).";
        }

        // The duplicate check ignores case, so an entry differing only in case from one already
        // listed is refused.
        if (list.Contains(normalized, StringComparer.OrdinalIgnoreCase))
        {
            return $"« {normalized} » est déjà dans la liste.";
        }

        list.Add(normalized);
        return null;
    }

    /// <param name="existing">Pour conserver <c>upstreamDnsServers</c> s'il a déjà été personnalisé.</param>
    /// <remarks>
    /// Filtrage désactivé : <c>disabled</c> vaut <c>true</c>, et le résultat n'a ni configuration ni erreur.
    /// </remarks>
    public EditResult<WebFilterConfig> ToConfig(WebFilterConfig? existing, out bool disabled)
    {
        // When filtering is off the result has no config and no errors, so IsValid is true;
        // callers must check disabled before reading Config.
        disabled = !IsEnabled;
        if (!IsEnabled)
        {
            return new EditResult<WebFilterConfig>(null, Array.Empty<string>());
        }

        // The domain lists are copied with ToList, so the config does not share the screen's
        // observable collections.
        var config = new WebFilterConfig
        {
            Mode = IsAllowlistMode ? FilterMode.Allowlist : FilterMode.Blocklist,
            BlockedDomains = BlockedDomains.ToList(),
            AllowedDomains = AllowedDomains.ToList(),
        };
        config.Categories = Categories.Where(c => c.IsSelected).Select(c => c.Key).ToList();
        // This is the only place the existing config is used: its servers are kept, otherwise the
        // defaults apply.
        config.UpstreamDnsServers = existing?.UpstreamDnsServers.ToList() ?? WebFilterConfig.DefaultUpstreamDnsServers.ToList();
        config.AntiBypass = new AntiBypassOptions
        {
            BlockDnsOverHttps = BlockDnsOverHttps,
            DisablePrivateBrowsing = DisablePrivateBrowsing,
            BlockVpn = BlockVpn,
            LockProxySettings = LockProxySettings,
            CloseUnmanagedBrowsers = CloseUnmanagedBrowsers,
            BlockExtensions = BlockExtensions,
            AllowedExtensions = Lines(AllowedExtensionsText),
            ExtraBlockedApplications = Lines(ExtraBlockedApplicationsText),
        };

        // Validator messages that name "(allowedDomains)" are rewritten with the screen label, so
        // the parent sees the field name they know.
        var errors = WebFilterValidator.Validate(config)
            .Select(e => e.Replace("(allowedDomains)", "(« Sites autorisés »)", StringComparison.Ordinal))
            .ToList();

        return new EditResult<WebFilterConfig>(errors.Count == 0 ? config : null, errors);
    }

    /// <summary>
    /// Splits on CR and LF, drops blank and whitespace-only lines, trims each entry and removes
    /// case-insensitive duplicates, keeping the first. For example, "a.exe\r\n\r\nA.EXE " gives
    /// ["a.exe"].
    /// </summary>
    private static List<string> Lines(string text) =>
        text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
}
