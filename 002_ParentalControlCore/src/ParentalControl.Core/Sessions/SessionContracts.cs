using ParentalControl.Core.Configuration;

namespace ParentalControl.Core.Sessions;

/// <summary>Arrêt d'urgence : tant qu'il est actif, rien n'est appliqué.</summary>
public interface IEmergencySwitch
{
    bool IsActive { get; }
}

/// <summary>Sessions Windows ouvertes par le compte enfant (fourni par le service).</summary>
public interface ISessionProvider
{
    IReadOnlyList<ChildSessionInfo> GetChildSessions(ChildAccountConfig child);
}

/// <summary>Verrouillage d'une session Windows (fourni par le service).</summary>
public interface ISessionLocker
{
    void LockSession(int sessionId);
}
