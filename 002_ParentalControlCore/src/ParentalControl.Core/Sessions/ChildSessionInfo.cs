namespace ParentalControl.Core.Sessions;

/// <summary>Point-in-time view of a Windows session, for lock decisions.</summary>
public sealed record ChildSessionInfo(int SessionId, bool IsActiveAndUnlocked, bool IsAdministrator);
