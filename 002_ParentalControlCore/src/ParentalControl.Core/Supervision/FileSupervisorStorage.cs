using Microsoft.Extensions.Logging;
using ParentalControl.Core.Configuration;
using ParentalControl.Core.Storage;

namespace ParentalControl.Core.Supervision;

/// <summary>
/// Configuration (<c>config.dat</c>, écrite par « Réglages ») et état du superviseur (<c>etat.dat</c>),
/// chiffrés dans le dossier des données. La configuration n'est relue que si son fichier a changé :
/// tant qu'elle ne change pas, c'est le même objet qui est rendu.
/// </summary>
public sealed class FileSupervisorStorage : ISupervisorStorage
{
    public const string ConfigurationFileName = "config.dat";
    public const string StateFileName = "etat.dat";

    private readonly ProtectedJsonStore<StoredConfiguration> _configuration;
    private readonly ProtectedJsonStore<SupervisorState> _state;
    private readonly ILogger<FileSupervisorStorage> _logger;
    private readonly object _sync = new();
    private StoredConfiguration? _loaded;
    private DateTime? _loadedWriteTime;

    public FileSupervisorStorage(string dataDirectory, IPayloadProtector protector, ILogger<FileSupervisorStorage> logger)
    {
        _configuration = new ProtectedJsonStore<StoredConfiguration>(Path.Combine(dataDirectory, ConfigurationFileName), protector);
        _state = new ProtectedJsonStore<SupervisorState>(Path.Combine(dataDirectory, StateFileName), protector);
        _logger = logger;
    }

    /// <summary>La configuration, ou <c>null</c> si elle n'a pas encore été écrite.</summary>
    /// <exception cref="InvalidDataException">Fichier illisible.</exception>
    public StoredConfiguration? LoadConfiguration()
    {
        lock (_sync)
        {
            var writeTime = File.GetLastWriteTimeUtc(_configuration.Path);
            if (writeTime != _loadedWriteTime)
            {
                _loaded = _configuration.Load();
                _loadedWriteTime = writeTime;
            }
            return _loaded;
        }
    }

    public void SaveConfiguration(StoredConfiguration configuration)
    {
        lock (_sync)
        {
            _configuration.Save(configuration);
            _loaded = configuration;
            _loadedWriteTime = File.GetLastWriteTimeUtc(_configuration.Path);
        }
    }

    /// <summary>L'état enregistré ; un état absent ou illisible repart de zéro.</summary>
    public SupervisorState LoadState()
    {
        try
        {
            return _state.Load() ?? new SupervisorState();
        }
        catch (InvalidDataException ex)
        {
            _logger.LogWarning(ex, "État du superviseur illisible : il repart de zéro.");
            return new SupervisorState();
        }
    }

    public void SaveState(SupervisorState state) => _state.Save(state);
}
