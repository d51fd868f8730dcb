namespace ParentalControl.Core.Dns;

/// <summary>La première question d'un message DNS.</summary>
/// <param name="Id">Identifiant du message.</param>
/// <param name="Name">Nom demandé, tel que lu dans le paquet.</param>
/// <param name="Type">Type de requête (1 = A, 28 = AAAA, 65 = HTTPS...).</param>
/// <param name="QuestionEnd">Position juste après la section question.</param>
public sealed record DnsQuestion(ushort Id, string Name, ushort Type, int QuestionEnd);
