using ParentalControl.Core.Filtering;

namespace ParentalControl.Core.Dns;

/// <summary>
/// Décide du sort d'une requête DNS : un domaine bloqué reçoit une erreur « nom inexistant » et est
/// enregistré ; le reste est transmis au serveur amont.
/// </summary>
public sealed class DnsFilterEngine
{
    private readonly WebFilterRuntime _runtime;
    private readonly IDnsUpstream _upstream;
    private readonly IBlockRecorder _recorder;

    public DnsFilterEngine(WebFilterRuntime runtime, IDnsUpstream upstream, IBlockRecorder recorder)
    {
        _runtime = runtime;
        _upstream = upstream;
        _recorder = recorder;
    }

    /// <returns>Une réponse, même en cas d'échec amont ; <c>null</c> si la requête est illisible.</returns>
    public async Task<byte[]?> ResolveAsync(byte[] query, DnsTransport transport, CancellationToken cancellationToken)
    {
        var question = DnsMessage.TryParseQuery(query);
        if (question is null)
        {
            return null; // paquet inintelligible : le serveur n'en fait rien
        }

        // The configuration is read once, so the filter and the upstream servers used for this
        // request belong to the same snapshot, even if the runtime switches configuration during
        // the await.
        var snapshot = _runtime.Current;
        if (snapshot.IsFilteringActive)
        {
            // Sans filtre chargé, la requête part telle quelle vers l'amont.
            var decision = snapshot.Filter?.Decide(question.Name);
            if (decision is { Verdict: FilterVerdict.Blocked })
            {
                // The normalized name is recorded when there is one; otherwise the name as read
                // from the packet is recorded.
                _recorder.Record(DomainName.Normalize(question.Name) ?? question.Name, decision.Value.ListLabel);
                // Response code 3 means the name does not exist.
                return DnsMessage.BuildErrorResponse(query, question, 3);
            }
        }

        var response = await _upstream.ForwardAsync(query, transport, snapshot.UpstreamServers, cancellationToken)
            .ConfigureAwait(false);
        // When the upstream returns nothing, the reply uses code 2 (server failure), so every
        // readable query still gets an answer.
        return response ?? DnsMessage.BuildErrorResponse(query, question, 2);
    }
}
