namespace ParentalControl.Core.Filtering;

/// <summary>Type d'une valeur de registre.</summary>
public enum PolicyValueKind
{
    /// <summary>
    /// These mirror the registry types REG_SZ, REG_EXPAND_SZ, REG_DWORD and REG_QWORD; Value stays
    /// text whatever the kind.
    /// </summary>
    String,
    ExpandString,
    DWord,
    QWord,
}

/// <summary>
/// Une valeur de registre à poser sous une clé de politique du navigateur.
/// </summary>
public sealed record RegistryPolicyValue(
    string KeyPath,
    string Name,
    string Value,
    PolicyValueKind Kind = PolicyValueKind.String);

/// <summary>
/// Une valeur nominative que l'agent gère au sein d'une clé de politique.
/// </summary>
public sealed record ManagedRegistryValue(string KeyPath, string Name);

/// <summary>
/// Record equality compares Values by list reference, not by content, so two sets built separately
/// differ even with the same entries; Fingerprint, a string, compares by value.
/// </summary>
public sealed record BrowserPolicySet(
    IReadOnlyList<RegistryPolicyValue> Values,
    string Fingerprint)
{
    // Chromium : Google Chrome, Microsoft Edge, Brave et Chromium.
    internal const string ChromeKey = @"Software\Policies\Google\Chrome";
    internal const string EdgeKey = @"Software\Policies\Microsoft\Edge";
    internal const string BraveKey = @"Software\Policies\BraveSoftware\Brave";
    internal const string ChromiumKey = @"Software\Policies\Chromium";
    internal const string FirefoxKey = @"Software\Policies\Mozilla\Firefox";

    /// <summary>
    /// These paths carry no hive. These two keys are Windows-wide rather than per browser, so only
    /// named values in them are managed, never subkeys.
    /// </summary>
    internal const string WindowsProxyKey = @"Software\Policies\Microsoft\Internet Explorer\Control Panel";
    internal const string NetworkConnectionsKey = @"Software\Policies\Microsoft\Windows\Network Connections";

    /// <summary>
    /// Keep this above ManagedKeys and ManagedValues: static fields initialize in textual order,
    /// and both read it. Each key adds 4 subkeys and 6 values, giving 16 + 3 = 19 keys and 24 + 5 =
    /// 29 values.
    /// </summary>
    internal static readonly IReadOnlyList<string> ChromiumBrowserKeys =
        [ChromeKey, EdgeKey, BraveKey, ChromiumKey];

    /// <summary>
    /// Sous-clés de politique gérées par l'application. Les clés parentes ne se
    /// suppriment <b>jamais entièrement</b> : on ne retire que ces sous-arbres.
    /// </summary>
    public static readonly IReadOnlyList<string> ManagedKeys =
    [
        .. ChromiumBrowserKeys
            .SelectMany(k => new[] { k + @"\URLBlocklist", k + @"\URLAllowlist",
                k + @"\ExtensionInstallBlocklist", k + @"\ExtensionInstallAllowlist" }),
        FirefoxKey + @"\WebsiteFilter",
        FirefoxKey + @"\DNSOverHTTPS",
        FirefoxKey + @"\Proxy",
    ];

    /// <summary>
    /// Les seules valeurs nominatives que l'agent gère, au sein d'une clé que le
    /// parent peut aussi administrer. Les retirer au nettoyage défait l'option
    /// correspondante dans le navigateur.
    /// </summary>
    public static readonly IReadOnlyList<ManagedRegistryValue> ManagedValues =
    [
        .. ChromiumBrowserKeys.SelectMany(k => new ManagedRegistryValue[]
        {
            new(k, "DnsOverHttpsMode"),
            new(k, "IncognitoModeAvailability"),
            new(k, "InPrivateModeAvailability"),
            new(k, "BrowserGuestModeEnabled"),
            new(k, "ProxyMode"),
            new(k, "TorDisabled"),
        }),
        new ManagedRegistryValue(FirefoxKey, "DisablePrivateBrowsing"),
        new ManagedRegistryValue(FirefoxKey, "ExtensionSettings"),
        new ManagedRegistryValue(WindowsProxyKey, "Proxy"),
        new ManagedRegistryValue(NetworkConnectionsKey, "NC_RasConnect"),
        new ManagedRegistryValue(NetworkConnectionsKey, "NC_NewConnectionWizard"),
    ];
}
