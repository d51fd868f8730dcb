namespace ParentalControl.Core.Filtering;

/// <summary>Applicateur neutre : les politiques sont calculées mais simplement ignorées.</summary>
public sealed class NoBrowserPolicyApplier : IBrowserPolicyApplier
{
    /// <summary>
    /// Does nothing: childSid and policies are ignored and nothing is stored.
    /// </summary>
    public void Apply(string childSid, BrowserPolicySet policies)
    {
    }
}

/// <summary>
/// Configurateur DNS neutre : l'état DNS reste intact.
/// </summary>
public sealed class NoSystemDnsConfigurator : ISystemDnsConfigurator
{
    /// <summary>
    /// Both methods leave the system DNS untouched, and fallbackServer is unused.
    /// </summary>
    public void EnsureRedirected(string fallbackServer)
    {
    }

    public void EnsureRestored()
    {
    }
}
