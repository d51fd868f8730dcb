using System.Collections.Immutable;
using System.Text.Json;
using ParentalControl.Core.Configuration;

namespace ParentalControl.Core.Blocklists;

/// <summary>Métadonnées d'une liste téléchargée, écrites à côté d'elle (fichier JSON).</summary>
/// <remarks>Survivent aux redémarrages du service, ce qui n'est pas le cas d'un état gardé en mémoire.</remarks>
public sealed class BlocklistInfo
{
    /// <summary>Nombre de domaines exploitables de la copie en place.</summary>
    public int Count { get; set; }

    /// <summary>Quand cette copie a été téléchargée et vérifiée. <c>null</c> = jamais téléchargée.</summary>
    public DateTimeOffset? UpdatedUtc { get; set; }

    /// <summary>D'où vient cette copie (URL, ou nom du fichier importé).</summary>
    public string? Source { get; set; }

    /// <summary>Quand le dernier téléchargement a été tenté, même s'il a échoué.</summary>
    public DateTimeOffset? LastAttemptUtc { get; set; }

    /// <summary>Pourquoi le dernier téléchargement a échoué (réseau, signature, place disque…).</summary>
    public string? LastError { get; set; }

    /// <summary>Lignes illisibles rencontrées en dernier import.</summary>
    public int InvalidLines { get; set; }

    /// <summary>Une source contenait plus de lignes que le plafond : elle a été tronquée.</summary>
    public bool Truncated { get; set; }
}

/// <summary>
/// Répertoire des listes téléchargées (<c>%ProgramData%\ParentalControl\Listes</c>).
/// </summary>
/// <remarks>
/// Les fichiers de domaines sont écrits d'abord à côté puis basculés d'un <c>Move</c> atomique, et
/// rechargés seulement lorsque leur date d'écriture change.
/// </remarks>
public sealed class BlocklistLibrary
{
    /// <summary>Sous-dossier des fichiers de listes.</summary>
    public const string FolderName = "Listes";

    /// <summary>Plafond de sécurité : au-delà, une liste malformée remplirait la mémoire du service et le disque.</summary>
    public const int MaxStoredDomains = 20_000_000;

    /// <summary>
    /// Only Synchronize takes this lock; Get reads _loaded without it.
    /// </summary>
    private readonly object _sync = new();

    /// <summary>Date d'écriture de chaque copie chargée, comparée d'un rechargement à l'autre.</summary>
    private readonly Dictionary<string, DateTime> _loadedWriteTimes =
        new(StringComparer.Ordinal);

    /// <summary>
    /// This dictionary is never modified in place, only replaced whole, so Get sees either the old
    /// set or the new one.
    /// </summary>
    private ImmutableDictionary<string, HashedDomainSet> _loaded = ImmutableDictionary<string, HashedDomainSet>.Empty;

    public BlocklistLibrary(string directory)
    {
        Directory = directory;
    }

    public string Directory { get; }

    public static BlocklistLibrary InDataDirectory(string dataDirectory)
        => new(Path.Combine(dataDirectory, FolderName));

    /// <summary>Liste téléchargée pour une clé, sans disque (table déjà gardée en mémoire).</summary>
    public HashedDomainSet Get(string key) => Volatile.Read(ref _loaded).GetValueOrDefault(key);

    /// <summary>
    /// Amène en mémoire exactement les listes voulues, recharge celles qui ont changé sur disque, et
    /// libère les autres.
    /// </summary>
    /// <returns>Pourquoi une liste connue du catalogue n'a pas pu être chargée (laissée inchangée).</returns>
    public IReadOnlyList<string> Synchronize(IEnumerable<string> wantedKeys)
    {
        var failures = new List<string>();
        lock (_sync)
        {
            // Duplicates are removed so each wanted list is loaded at most once.
            List<string> wanted = [.. wantedKeys.Distinct(StringComparer.Ordinal)];
            // Start from the sets already loaded for wanted keys; sets that are no longer wanted
            // are dropped here.
            ImmutableDictionary<string, HashedDomainSet> next = _loaded
                .Where(e => wanted.Contains(e.Key))
                .ToImmutableDictionary(StringComparer.Ordinal);
            // ToList copies the keys first, because the loop removes entries from the dictionary
            // it reads.
            foreach (string key in _loadedWriteTimes.Keys.Where(k => !wanted.Contains(k)).ToList())
            {
                _loadedWriteTimes.Remove(key);
            }
            foreach (var key in wanted)
            {
                // SafeKey throws ArgumentException for a malformed key. That exception is not
                // caught here, so nothing is published.
                string path = DataFilePath(key);
                // A file that disappeared from disk unloads its set even though the key is still
                // wanted.
                if (!File.Exists(path))
                {
                    next = next.Remove(key);
                    _loadedWriteTimes.Remove(key);
                    continue;
                }
                // Save moves a freshly written temp file into place, so a new copy carries a new
                // write time and gets reloaded.
                DateTime writeTime = File.GetLastWriteTimeUtc(path);
                // Skip only if the write time is unchanged and the set is still held. A previously
                // failed load has no recorded time, so it is retried.
                if (_loadedWriteTimes.TryGetValue(key, out DateTime loaded)
                    && loaded == writeTime
                    && next.ContainsKey(key))
                {
                    continue;
                }
                try
                {
                    using var stream = new FileStream(
                        path, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 64 * 1024);
                    next = next.SetItem(key, HashedDomainSet.ReadFrom(stream, MaxStoredDomains));
                    // The write time is recorded only after a successful read, so a read that
                    // fails is retried on the next call.
                    _loadedWriteTimes[key] = writeTime;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
                {
                    // On failure, the previously loaded set for this key (if any) stays in next
                    // unchanged.
                    failures.Add($"Liste « {BlocklistCatalog.LabelOf(key)} » illisible : {ex.Message}");
                }
            }
            // Published once, after every key is handled, so readers never see a half-updated
            // dictionary.
            Volatile.Write(ref _loaded, next);
        }
        return failures;
    }

    /// <summary>Métadonnées d'une liste, ou <c>null</c> si rien n'a jamais été téléchargé.</summary>
    public BlocklistInfo? GetInfo(string key)
    {
        string path = InfoFilePath(key);
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<BlocklistInfo>(File.ReadAllText(path), JsonDefaults.Options)
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Fichier d'état corrompu : on perd juste l'affichage, pas les listes.
            return null;
        }
    }

    /// <summary>Existe-t-il déjà une copie téléchargée pour cette clé ?</summary>
    public bool HasData(string key) => File.Exists(DataFilePath(key));

    /// <summary>
    /// Enregistre une liste téléchargée : d'abord les domaines, puis les métadonnées — celles-ci font foi
    /// pour l'affichage, donc elles sont renseignées en dernier.
    /// </summary>
    public void Save(string key, HashedDomainSet domains, BlocklistInfo info)
    {
        System.IO.Directory.CreateDirectory(Directory);
        string dataPath = DataFilePath(key);
        // The temp file sits in the same folder, so the Move below stays on one volume.
        string temp = dataPath + ".tmp";
        using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 64 * 1024))
        {
            domains.WriteTo(stream);
            // The data is flushed to disk before the rename, so the final name never points at a
            // partly written file.
            stream.Flush(flushToDisk: true);
        }
        File.Move(temp, dataPath, overwrite: true);
        // Count is always taken from the set actually written, whatever the caller put in info.
        info.Count = domains.Count;
        // The metadata is written last. If the process stops between the two writes, the new
        // domains remain with the old metadata.
        SaveInfo(key, info);
    }

    /// <summary>Écrit les métadonnées sans toucher aux domaines (échec de téléchargement : on garde la copie).</summary>
    public void SaveInfo(string key, BlocklistInfo info)
    {
        System.IO.Directory.CreateDirectory(Directory);
        string path = InfoFilePath(key);
        string temp = path + ".tmp";
        // Same temp-then-Move pattern, so GetInfo never reads half-written JSON.
        File.WriteAllText(temp, JsonSerializer.Serialize(info, JsonDefaults.Options));
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>Supprime la copie locale et ses métadonnées.</summary>
    public void Delete(string key)
    {
        // File.Delete does nothing when the file is missing. The set stays in memory until
        // Synchronize sees the file is gone.
        File.Delete(DataFilePath(key));
        File.Delete(InfoFilePath(key));
    }

    /// <summary>
    /// Keys are limited to 1–40 lowercase ASCII letters or '_', so no separator or dot reaches
    /// Path.Combine.
    /// </summary>
    private string DataFilePath(string key) => Path.Combine(Directory, SafeKey(key) + ".bin");

    private string InfoFilePath(string key) => Path.Combine(Directory, SafeKey(key) + ".json");

    /// <summary>La clé sert de nom de fichier : refuser tout ce qui ressemble à un chemin.</summary>
    private static string SafeKey(string key)
        => key.Length is > 0 and <= 40 && key.All(c => char.IsAsciiLetterLower(c) || c == '_')
            ? key
            : throw new ArgumentException($"Nom de liste invalide : « {key} ».", nameof(key));
}
