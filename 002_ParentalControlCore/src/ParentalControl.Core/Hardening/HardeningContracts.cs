namespace ParentalControl.Core.Hardening;

/// <summary>Décision de <see cref="ChildUiWatchdogPolicy"/>.</summary>
public enum WatchdogAction
{
    None,
    Launch,
    GiveUp,
}

/// <summary>À qui s'applique une règle de pare-feu.</summary>
public enum FirewallScope
{
    /// <summary>Au seul compte enfant.</summary>
    ChildAccount,

    /// <summary>À tous les programmes, sauf le service.</summary>
    AllExceptService,
}

/// <summary>Pose les règles de pare-feu (fourni par le service).</summary>
public interface IFirewallApplier
{
    void Apply(FirewallRuleSet rules);
}
