using Microsoft.Extensions.Logging;
using ParentalControl.Core.Blocklists;
using ParentalControl.Core.Configuration;
using ParentalControl.Core.Filtering;
using ParentalControl.Core.Scheduling;
using ParentalControl.Core.Supervision;

namespace ParentalControl.Core.Relay;

/// <summary>Daily usage shown to the parent: one day (YYYY-MM-DD) and the minutes used.</summary>
public sealed record DailyUsageItem(DateOnly Day, int Minutes);

/// <summary>A distinct blocked site shown to the parent: attempts aggregated over the shown period
/// (per block-list, when per-entry detail is available) and the most recent day.</summary>
public sealed record BlockedSiteItem(string Domain, int Attempts, DateOnly LastDay, string? List = null);

/// <summary>The activity history shown to the parent (current and previous months): daily usage in
/// minutes and the blocked sites aggregated over the shown period.</summary>
public sealed class RemoteHistory
{
    public List<DailyUsageItem> Days { get; set; } = new();

    public List<BlockedSiteItem> BlockedSites { get; set; } = new();
}

/// <summary>
/// Handles the messages of the domestic remote-control channel: read the settings and the usage
/// history, modify the schedule and the web filter. Every change goes through the supervisor
/// (validation, audit, apply now), so a change made from the phone applies right away.
/// </summary>
public sealed class RemoteControlHandler
{
    /// <summary>
    /// This is the maximum number of entries in the get_history blocked-site list; sites beyond it
    /// are dropped after sorting.
    /// </summary>
    public const int MaxBlockedSites = 300;

    private readonly SessionSupervisor _supervisor;
    private readonly BlockLog _blockLog;
    private readonly ILogger<RemoteControlHandler> _logger;
    private readonly BlocklistLibrary? _blocklists;

    public RemoteControlHandler(SessionSupervisor supervisor, BlockLog blockLog,
        ILogger<RemoteControlHandler> logger, BlocklistLibrary? blocklists = null)
    {
        _supervisor = supervisor;
        _blockLog = blockLog;
        _logger = logger;
        _blocklists = blocklists;
    }

    /// <summary>Computes the response to a valid, authenticated request.</summary>
    public RpcResponse Handle(RpcRequest request)
    {
        var response = request.Method switch
        {
            "get_settings" => GetSettings(),
            "set_schedule" => SetSchedule(request.Schedule),
            "set_web_filter" => SetWebFilter(request.WebFilter),
            "get_history" => GetHistory(),
            _ => Failure("Demande inconnue : mettez à jour le logiciel du PC.")
        };
        // The request's RpcId is copied onto every response, including failures and unknown
        // methods, so the caller can match each reply to its request.
        response.RpcId = request.RpcId;
        return response;
    }

    private RpcResponse GetSettings()
    {
        var config = _supervisor.GetConfiguration();
        if (config is null)
        {
            return Failure("Aucune configuration sur cet ordinateur : faites d'abord la configuration avec « Réglages » sur le PC.");
        }

        return new RpcResponse
        {
            Ok = true,
            Settings = new RemoteSettings
            {
                ChildUserName = config.Schedule.ChildAccount.UserName,
                Schedule = new RemoteSchedule { Days = config.Schedule.Days },
                WebFilter = config.WebFilter is null
                    ? null
                    : new RemoteWebFilter
                    {
                        Mode = config.WebFilter.Mode,
                        BlockedDomains = config.WebFilter.BlockedDomains,
                        AllowedDomains = config.WebFilter.AllowedDomains,
                        Categories = config.WebFilter.Categories
                    },
                Blocklists = BlocklistStatus.ForCategories(_blocklists, config.WebFilter?.Categories ?? new List<string>()),
                ImportedBlocklist = BlocklistStatus.ForImported(_blocklists)
            }
        };
    }

    private RpcResponse SetSchedule(RemoteSchedule? schedule)
    {
        // A missing schedule or a missing day list is refused before the configuration is touched.
        // An empty day list still goes on to the validator.
        if (schedule?.Days is null)
        {
            return Failure("Horaires manquants.");
        }

        // The change and its validation both run inside UpdateConfiguration. A non-empty error
        // list is reported as a refusal.
        var errors = _supervisor.UpdateConfiguration(config =>
        {
            config.Schedule.Days = schedule.Days;
            return ScheduleConfigValidator.Validate(config.Schedule);
        });

        if (errors.Count > 0)
        {
            return Failure("Horaires refusés.", errors);
        }

        _logger.LogInformation("Horaires modifiés à distance par le parent.");
        return new RpcResponse { Ok = true, Message = "Horaires enregistrés sur l'ordinateur." };
    }

    private RpcResponse SetWebFilter(RemoteWebFilter? filter)
    {
        if (filter is null)
        {
            return Failure("Réglages des sites manquants.");
        }

        var errors = _supervisor.UpdateConfiguration(config =>
        {
            // If no web filter is configured yet, one is created from the phone's settings.
            var webFilter = config.WebFilter ?? new WebFilterConfig();
            webFilter.Mode = filter.Mode;
            // Unlike categories, missing domain lists are treated as empty and replace the
            // existing entries.
            webFilter.BlockedDomains = filter.BlockedDomains ?? new List<string>();
            webFilter.AllowedDomains = filter.AllowedDomains ?? new List<string>();
            // Categories are optional: a phone app older than this feature doesn't send them,
            // and then the existing selection is left untouched.
            if (filter.Categories is not null)
            {
                // Duplicates are removed by case-sensitive comparison: ["a", "a", "A"] becomes
                // ["a", "A"].
                webFilter.Categories = filter.Categories.Distinct(StringComparer.Ordinal).ToList();
            }
            config.WebFilter = webFilter;
            return WebFilterValidator.Validate(webFilter);
        });

        if (errors.Count > 0)
        {
            return Failure("Réglages des sites refusés.", errors);
        }

        // The logged counts come from the request; missing lists are logged as 0.
        _logger.LogInformation("Filtrage web modifié à distance par le parent ({Mode}, {Blocked} bloqué(s), {Allowed} autorisé(s), catégories : {Categories}).",
            filter.Mode, filter.BlockedDomains?.Count ?? 0, filter.AllowedDomains?.Count ?? 0,
            filter.Categories is null ? "inchangées" : string.Join(", ", filter.Categories.Select(BlocklistCatalog.LabelOf)));
        return new RpcResponse { Ok = true, Message = "Sites enregistrés sur l'ordinateur." };
    }

    private RpcResponse GetHistory()
    {
        // Aggregated over the last 30 days: attempts per domain summed over all its entries,
        // most attempts first; when a domain appears on several lists, the most recent attempt
        // decides the list.
        var blockedSites = (_blockLog?.GetEntries(30) ?? Array.Empty<BlockLogEntry>())
            .GroupBy(e => e.Domain, StringComparer.Ordinal)
            .Select(g => new BlockedSiteItem(
                g.Key,
                g.Sum(e => e.Count),
                g.Max(e => e.Day),
                g.MaxBy(e => e.Day)?.List))
            .OrderByDescending(s => s.Attempts)
            .ThenBy(s => s.Domain, StringComparer.Ordinal)
            .Take(MaxBlockedSites)
            .ToList();

        return new RpcResponse
        {
            Ok = true,
            History = new RemoteHistory
            {
                Days = _supervisor.GetUsageHistory().ToList(),
                BlockedSites = blockedSites
            }
        };
    }

    private static RpcResponse Failure(string message, IReadOnlyList<string>? errors = null)
        => new() { Ok = false, Message = message, Errors = errors?.ToList() };
}
