/*
 * Accepts a firewall rule set and ignores it, leaving firewall state unchanged.
 */
using ParentalControl.Core.Hardening;

namespace ParentalControl.Core.Filtering;

public sealed class NoFirewallApplier : IFirewallApplier
{
    public void Apply(FirewallRuleSet rules)
    {
    }
}
