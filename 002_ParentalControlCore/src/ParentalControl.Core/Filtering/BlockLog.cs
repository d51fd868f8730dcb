/*
 * Counts blocked domains per local day in memory and can persist them through a protected JSON
 * store. The constructor loads earlier entries, Record updates a shared dictionary, GetEntries
 * returns sorted copies, and FlushIfDirty prunes and saves a snapshot. The dictionary and the
 * dirty flag are only touched under one lock, and readers get copies because Record keeps changing
 * the live entries.
 */
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using ParentalControl.Core.Dns;
using ParentalControl.Core.Storage;

namespace ParentalControl.Core.Filtering;

/// <summary>Une ligne du journal : un domaine, combien de fois il a été bloqué un jour donné.</summary>
public sealed class BlockLogEntry
{
    public string Domain { get; set; } = string.Empty;
    public DateOnly Day { get; set; }
    public int Count { get; set; }
    /// <summary>Étiquette lisible de la liste l'ayant bloqué (s'il est connu).</summary>
    public string? List { get; set; }
    public DateTimeOffset LastBlockedUtc { get; set; }
}

/// <summary>Contenu du fichier persisté.</summary>
public sealed class BlockLogData
{
    public List<BlockLogEntry> Entries { get; set; } = [];
}

/// <summary>
/// Journal des blocages, agrégé par domaine et par jour.
/// Volume volontairement borné : rotation sur la durée de rétention,
/// nombre d'entrées plafonné.
/// </summary>
public sealed class BlockLog : IBlockRecorder
{
    public const int DefaultRetentionDays = 30;
    public const int DefaultMaxEntries = 10_000;

    readonly object _sync = new();
    /// <summary>
    /// The key pairs the local day with the exact domain string, so one domain on two days gives
    /// two entries.
    /// </summary>
    readonly Dictionary<(DateOnly Day, string Domain), BlockLogEntry> _entries = [];
    readonly TimeProvider _time;
    readonly ProtectedJsonStore<BlockLogData>? _store;
    readonly ILogger _logger;
    readonly int _retentionDays;
    readonly int _maxEntries;
    /// <summary>
    /// Set by Record and by a failed save, and cleared once a snapshot has been taken for saving.
    /// </summary>
    bool _dirty;

    public BlockLog(TimeProvider time, ProtectedJsonStore<BlockLogData>? store, ILogger<BlockLog> logger,
        int retentionDays = DefaultRetentionDays, int maxEntries = DefaultMaxEntries)
    {
        _time = time;
        _store = store;
        _logger = logger;
        _retentionDays = retentionDays;
        _maxEntries = maxEntries;
        LoadExisting();
    }

    public void Record(string domain, string? listLabel = null)
    {
        var today = DateOnly.FromDateTime(_time.GetLocalNow().DateTime);
        lock (_sync)
        {
            if (!_entries.TryGetValue((today, domain), out var entry))
            {
                entry = new BlockLogEntry { Domain = domain, Day = today };
                _entries[(today, domain)] = entry;
                _logger.LogInformation("Site bloqué : {Domain}", domain);
            }
            // The latest label replaces the earlier one, even when it is null.
            entry.List = listLabel;
            entry.Count++;
            entry.LastBlockedUtc = _time.GetUtcNow();
            _dirty = true;
        }
    }

    public IReadOnlyList<BlockLogEntry> GetEntries(int days)
    {
        // days counts today: with days = 7 the window starts six days back, days = 1 keeps only
        // today, and days = 0 gives an empty list.
        var firstDay = DateOnly.FromDateTime(_time.GetLocalNow().DateTime).AddDays(-(days - 1));
        lock (_sync)
        {
            return _entries.Values.Where(e => e.Day >= firstDay)
                .OrderByDescending(e => e.Day).ThenByDescending(e => e.Count)
                .ThenBy(e => e.Domain, StringComparer.Ordinal).Select(Copy).ToList();
        }
    }

    /// <summary>Sauvegarde si le contenu a changé.</summary>
    public void FlushIfDirty()
    {
        BlockLogData? data;
        lock (_sync)
        {
            // Pruning runs before the dirty check, so entries that age out are enough on their own
            // to trigger a save.
            var pruned = Prune();
            if (!_dirty && !pruned) return;
            data = new BlockLogData { Entries = _entries.Values.Select(Copy).ToList() };
            _dirty = false;
        }
        try
        {
            // The save works on a detached snapshot outside the lock, so Record is not held up by
            // disk I/O. With no store, nothing is written.
            _store?.Save(data);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.LogError(exception, "Impossible d'enregistrer le journal des blocages.");
            // Restoring the flag makes the next flush retry with the current content.
            lock (_sync) { _dirty = true; }
        }
    }

    /// <summary>Copie prise sous le verrou : Record modifie les entrées vivantes.</summary>
    static BlockLogEntry Copy(BlockLogEntry e) => new()
    {
        Domain = e.Domain, Day = e.Day, Count = e.Count, List = e.List, LastBlockedUtc = e.LastBlockedUtc,
    };

    bool Prune()
    {
        var oldestKept = DateOnly.FromDateTime(_time.GetLocalNow().DateTime).AddDays(-(_retentionDays - 1));
        var toRemove = _entries.Where(e => e.Key.Day < oldestKept).Select(e => e.Key).ToList();
        // Example: 10,050 entries, 30 past retention and a cap of 10,000 give overflow = 10,050 −
        // 30 − 10,000 = 20. The 20 least recently blocked entries still inside the window are then
        // removed too.
        var overflow = _entries.Count - toRemove.Count - _maxEntries;
        if (overflow > 0)
            toRemove.AddRange(_entries.Where(e => e.Key.Day >= oldestKept)
                .OrderBy(e => e.Value.LastBlockedUtc).Take(overflow).Select(e => e.Key));
        foreach (var key in toRemove)
            _entries.Remove(key);
        return toRemove.Count > 0;
    }

    void LoadExisting()
    {
        try
        {
            // A null store or null loaded data leaves the log empty. A later duplicate day and
            // domain pair overwrites an earlier one.
            foreach (var entry in _store?.Load()?.Entries ?? [])
                _entries[(entry.Day, entry.Domain)] = entry;
        }
        catch (InvalidDataException exception)
        {
            // Only InvalidDataException is caught. The log then starts empty.
            _logger.LogWarning(exception, "Journal des blocages illisible ; il est réinitialisé.");
        }
    }
}
