namespace ParentalControl.Core.Relay;

/// <summary>Demandes de temps de l'enfant à transmettre au parent.</summary>
public interface IRelayOutbox
{
    bool IsConnected { get; }

    bool IsConfigured { get; }

    void EnqueueTimeRequest(TimeRequestPayload request);
}
