/*
 * Groups the schedule, which defaults to a new instance, with an optional web filter and admin PIN
 * hash.
 */
using ParentalControl.Core.Filtering;
using ParentalControl.Core.Security;

namespace ParentalControl.Core.Configuration;

public sealed class StoredConfiguration
{
    public ScheduleConfig Schedule { get; set; } = new();
    public WebFilterConfig? WebFilter { get; set; }
    public PinHash? AdminPin { get; set; }
}
