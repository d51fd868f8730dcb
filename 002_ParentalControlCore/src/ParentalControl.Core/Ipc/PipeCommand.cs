namespace ParentalControl.Core.Ipc;

/// <summary>Commandes de l'écran de l'enfant au service.</summary>
public enum PipeCommand
{
    GetStatus,
    GrantWithPin,
    SuspendWebFilterWithPin,
    RequestTime,
}
