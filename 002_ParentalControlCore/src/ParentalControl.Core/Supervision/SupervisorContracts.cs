using ParentalControl.Core.Configuration;

namespace ParentalControl.Core.Supervision;

/// <summary>Régime du superviseur.</summary>
public enum SupervisorMode
{
    Normal,
    NotConfigured,
    EmergencyStop,
}

/// <summary>Issue d'une demande faite depuis l'écran de l'enfant.</summary>
public enum GrantOutcome
{
    Granted,
    WrongPin,
    LockedOut,
    InvalidRequest,
    NotConfigured,
}

/// <summary>Configuration et état persistants du superviseur.</summary>
public interface ISupervisorStorage
{
    StoredConfiguration? LoadConfiguration();

    void SaveConfiguration(StoredConfiguration configuration);

    SupervisorState LoadState();

    void SaveState(SupervisorState state);
}
