namespace ParentalControl.Core.Relay;

/// <summary>Boîte d'envoi inerte, quand aucun serveur relais n'est configuré.</summary>
public sealed class NoRelayOutbox : IRelayOutbox
{
    public bool IsConnected => false;

    public bool IsConfigured => false;

    /// <summary>
    /// Requests are dropped silently; with no relay, nothing is stored or sent.
    /// </summary>
    public void EnqueueTimeRequest(TimeRequestPayload request)
    {
    }
}
