namespace ParentalControl.Core.Filtering;

/// <summary>Liste noire (tout sauf les sites bloqués) ou liste blanche (seulement les sites autorisés).</summary>
public enum FilterMode
{
    /// <summary>
    /// Blocklist is the first member, so it is the value of any FilterMode left unset, such as a
    /// new WebFilterConfig.Mode.
    /// </summary>
    Blocklist,
    Allowlist,
}

public enum FilterVerdict
{
    Allowed,
    Blocked,
}

/// <summary>Pose les stratégies des navigateurs pour le compte enfant (fourni par le service).</summary>
public interface IBrowserPolicyApplier
{
    void Apply(string childSid, BrowserPolicySet policies);
}

/// <summary>Oriente le DNS de Windows vers le filtre local, ou le rétablit (fourni par le service).</summary>
public interface ISystemDnsConfigurator
{
    void EnsureRedirected(string fallbackServer);

    void EnsureRestored();
}
