namespace ParentalControl.Core.Relay;

/// <summary>
/// Demandes de temps en attente d'envoi au serveur relais. Bornée : au-delà de
/// <see cref="MaxPending"/>, les plus anciennes sont abandonnées.
/// </summary>
public sealed class RelayOutbox : IRelayOutbox
{
    private const int MaxPending = 20;

    private readonly TimeProvider _time;
    private readonly object _sync = new();
    private readonly Queue<TimeRequestPayload> _pending = new();
    /// <summary>
    /// Volatile, so other threads see updates without taking the lock.
    /// </summary>
    private volatile bool _isConnected;
    private volatile bool _isConfigured;

    public RelayOutbox(TimeProvider time) => _time = time;

    public bool IsConnected
    {
        get => _isConnected;
        set => _isConnected = value;
    }

    public bool IsConfigured
    {
        get => _isConfigured;
        set => _isConfigured = value;
    }

    public void EnqueueTimeRequest(TimeRequestPayload request)
    {
        lock (_sync)
        {
            // When 20 requests are pending, the oldest is dropped to make room.
            if (_pending.Count >= MaxPending)
            {
                _pending.Dequeue();
            }

            _pending.Enqueue(request);
        }
    }

    /// <summary>Vide la file et rend les demandes encore dans leur durée de vie.</summary>
    public IReadOnlyList<TimeRequestPayload> TakePending()
    {
        lock (_sync)
        {
            var now = _time.GetUtcNow();
            // Requests aged 10 minutes or more are discarded here, not returned.
            var fresh = _pending.Where(r => now - r.RequestedAtUtc < RelayProtocol.CommandLifetime).ToList();
            _pending.Clear();
            return fresh;
        }
    }

    /// <summary>Remet en file des demandes non envoyées, devant celles arrivées entre-temps.</summary>
    public void Requeue(IEnumerable<TimeRequestPayload> requests)
    {
        lock (_sync)
        {
            // Requeued requests go first, then newer ones. TakeLast keeps the 20 most recent,
            // trimming from the requeued side.
            var current = _pending.ToList();
            _pending.Clear();
            foreach (var request in requests.Concat(current).TakeLast(MaxPending))
            {
                _pending.Enqueue(request);
            }
        }
    }
}
