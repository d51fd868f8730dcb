/*
 * Decides whether a started process should be closed, returning a reason string or null. The
 * constructor turns the extra blocked names from the options into a lowercase set. GetBlockReason
 * normalizes the process's executable and original file names the same way and checks that set
 * first. Only when closing unmanaged browsers is on does it then walk the known-application table.
 * NormalizeExecutableName serves both paths, so every file-name comparison is ordinal on lowercase
 * ".exe" names.
 */
using System.Text.RegularExpressions;
using ParentalControl.Core.Filtering;

namespace ParentalControl.Core.Hardening;

/// <summary>
/// Ferme les navigateurs non gérés lorsqu'un enfant les démarre.
///
/// Limite volontaire : on s'appuie sur la version du produit et le nom du fichier, pas sur un
/// hash d'exécutable. Chromium se renomme facilement sans cesser d'être lui-même. Ce filet aide
/// contre des copies évidentes, pas contre un renommage agressif.
/// </summary>
public sealed class ApplicationGuard
{
    /// <summary>
    /// Table order matters, because the first matching entry supplies the reason. An empty
    /// file-name list means that entry can match only through its product words.
    /// </summary>
    private static readonly KnownApplication[] KnownApplications =
    [
        new KnownApplication("Opera", ["opera.exe", "opera_gx.exe", "opera_crashreporter.exe"], ["Opera"]),
        new KnownApplication("Vivaldi", ["vivaldi.exe"], ["Vivaldi"]),
        new KnownApplication("Tor Browser", ["tor.exe"], ["Tor Browser", "Tor"]),
        new KnownApplication("Mullvad Browser", ["mullvadbrowser.exe", "mullvad-browser.exe"], ["Mullvad Browser"]),
        new KnownApplication("Yandex Browser", [], ["Yandex"]),
        new KnownApplication("Waterfox", ["waterfox.exe"], ["Waterfox"]),
        new KnownApplication("LibreWolf", ["librewolf.exe"], ["LibreWolf"]),
        new KnownApplication("Pale Moon", ["palemoon.exe"], ["Pale Moon"]),
        new KnownApplication("Floorp", ["floorp.exe"], ["Floorp"]),
        new KnownApplication("Thorium", ["thorium.exe"], ["Thorium"]),
        new KnownApplication("UC Browser", ["ucbrowser.exe"], ["UC Browser"]),
        new KnownApplication("Maxthon", ["maxthon.exe"], ["Maxthon"]),
        new KnownApplication("Comodo Dragon", ["dragon.exe"], ["Comodo Dragon"]),
        new KnownApplication("Epic Privacy Browser", [], ["Epic Privacy Browser"]),
        new KnownApplication("Avast Secure Browser", ["avastbrowser.exe"], ["Avast Secure Browser"]),
        new KnownApplication("Psiphon", ["psiphon3.exe", "psiphon.exe"], ["Psiphon"]),
        new KnownApplication("Ultrasurf", ["u.exe", "ultrasurf.exe"], ["UltraSurf"])
    ];

    private readonly HashSet<string> _extraFileNames;

    public ApplicationGuard(AntiBypassOptions options)
    {
        CloseUnmanagedBrowsers = options.CloseUnmanagedBrowsers;
        // A null list counts as empty, and names that normalization rejects are dropped from the
        // set.
        _extraFileNames = (options.ExtraBlockedApplications ?? [])
            .Select(NormalizeExecutableName)
            .OfType<string>()
            .ToHashSet(StringComparer.Ordinal);
    }

    public bool CloseUnmanagedBrowsers { get; }
    /// <summary>
    /// True when either source can block something, so a guard with no extra names and browser
    /// closing off never blocks.
    /// </summary>
    public bool IsEnabled => CloseUnmanagedBrowsers || _extraFileNames.Count > 0;

    /// <summary>Normalise « Opera », « opera » ou « opera.exe » vers « opera.exe » ; refuse les chemins.</summary>
    public static string? NormalizeExecutableName(string name)
    {
        // A null name stays null here and is rejected just below.
        var normalized = name?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(normalized) || normalized.IndexOfAny(['\\', '/', ':', '*', '?', '"', '<', '>', '|']) >= 0)
        {
            return null; // pas un simple nom de fichier
        }
        if (!normalized.EndsWith(".exe", StringComparison.Ordinal))
        {
            normalized += ".exe";
        }
        // For example, "Opera" becomes "opera.exe", while ".exe" alone has length 4, is not longer
        // than the suffix, and yields null.
        return normalized.Length > ".exe".Length ? normalized : null;
    }

    public string? GetBlockReason(ProcessDescription process)
    {
        // Both names are checked, so a renamed copy can still match through its original file
        // name; names that fail normalization drop out.
        var fileNames = new[] { process.ExecutableName, process.OriginalFileName }
            .Select(NormalizeExecutableName)
            .OfType<string>()
            .ToList();

        // The reason returned is the normalized name itself, such as "game.exe".
        var extra = fileNames.FirstOrDefault(_extraFileNames.Contains);
        if (extra is not null)
        {
            return extra;
        }
        if (!CloseUnmanagedBrowsers)
        {
            return null;
        }

        foreach (var application in KnownApplications)
        {
            var matchesFileName = fileNames.Any(f => application.FileNames.Contains(f, StringComparer.Ordinal));
            // Product words are tested only when no file name matched.
            var matchesProduct = !matchesFileName && application.ProductWords.Any(word => ContainsWord(process.ProductName, word));
            if (matchesFileName || matchesProduct)
            {
                return application.DisplayName;
            }
        }
        return null;
    }

    private static bool ContainsWord(string? text, string word)
    {
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }
        // The lookarounds forbid a letter or digit on either side, so "Tor" matches "Tor Browser"
        // but not "Torch". A match taking over 100 ms throws RegexMatchTimeoutException rather
        // than returning false.
        return Regex.IsMatch(text,
            @"(?<![\p{L}\p{N}])" + Regex.Escape(word) + @"(?![\p{L}\p{N}])",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
            TimeSpan.FromMilliseconds(100));
    }

    private sealed record KnownApplication(string DisplayName, string[] FileNames, string[] ProductWords);
}
