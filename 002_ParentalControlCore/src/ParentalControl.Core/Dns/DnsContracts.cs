using System.Net;

namespace ParentalControl.Core.Dns;

/// <summary>Transport de la requête reçue.</summary>
public enum DnsTransport
{
    Udp,
    Tcp,
}

/// <summary>Envoi d'une requête aux serveurs DNS amont (fourni par le service).</summary>
public interface IDnsUpstream
{
    /// <returns>La réponse d'un serveur, ou <c>null</c> si aucun n'a répondu.</returns>
    Task<byte[]?> ForwardAsync(byte[] query, DnsTransport transport, IReadOnlyList<IPAddress> servers, CancellationToken cancellationToken);
}

/// <summary>Enregistre un site bloqué.</summary>
public interface IBlockRecorder
{
    void Record(string domain, string? listLabel = null);
}
