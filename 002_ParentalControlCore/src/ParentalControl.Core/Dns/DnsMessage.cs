namespace ParentalControl.Core.Dns;

/// <summary>La première question d'un message DNS.</summary>
/// <param name="Id">Identifiant du message.</param>
/// <param name="Name">Nom demandé, tel que lu dans le paquet.</param>
/// <param name="Type">Type de requête (1 = A, 28 = AAAA, 65 = HTTPS...).</param>
/// <param name="QuestionEnd">Position juste après la section question.</param>
public sealed record DnsQuestion(ushort Id, string Name, ushort Type, int QuestionEnd);

/// <summary>Lecture d'une requête DNS et réponses d'erreur (RFC 1035).</summary>
public static class DnsMessage
{
    private const int HeaderLength = 12;

    /// <summary>La première question d'une requête, ou <c>null</c> si ce n'est pas une requête lisible.</summary>
    public static DnsQuestion? TryParseQuery(byte[] message)
    {
        // Rejected: anything shorter than the 12-byte header, messages with the QR bit set, and
        // messages whose question count is zero.
        if (message.Length < HeaderLength
            || (message[2] & 0x80) != 0 // réponse, pas requête
            || ReadUInt16(message, 4) == 0)
        {
            return null;
        }

        var labels = new List<string>();
        var offset = HeaderLength;
        while (true)
        {
            if (offset >= message.Length)
                return null;
            // Each label starts with a length byte, and a zero byte ends the name. Compression
            // pointers (0xC0 and above) exceed 63, so they are rejected.
            int length = message[offset++];
            if (length == 0)
                break;
            // Pas de compression dans une question ; libellé de 63 octets au plus.
            if (length > 63 || offset + length > message.Length)
                return null;
            labels.Add(System.Text.Encoding.ASCII.GetString(message, offset, length));
            offset += length;
        }

        // QTYPE and QCLASS take two bytes each after the name, and QuestionEnd points just past
        // them.
        if (offset + 4 > message.Length)
            return null;
        var name = string.Join('.', labels);
        // 253 characters is the longest name allowed in dotted text form.
        return name.Length > 253 ? null : new DnsQuestion(ReadUInt16(message, 0), name, ReadUInt16(message, offset), offset + 4);
    }

    /// <summary>Réponse sans enregistrement : même identifiant et même question, code <paramref name="responseCode"/>
    /// (3 = nom inexistant, 2 = échec du serveur).</summary>
    public static byte[] BuildErrorResponse(byte[] query, DnsQuestion question, int responseCode)
    {
        // Only the header and the first question are kept. Any later questions or additional
        // records in the query are dropped.
        var response = new byte[question.QuestionEnd];
        Array.Copy(query, response, question.QuestionEnd);
        // The mask 0x79 keeps the opcode bits (0x78) and RD (0x01), and clears AA and TC.
        response[2] = (byte)(0x80 | (query[2] & 0x79)); // QR, opcode et RD repris
        response[3] = (byte)(0x80 | (responseCode & 0x0F)); // RA + code
        // The question count is forced to 1, because only the first question was copied.
        response[4] = 0;
        response[5] = 1;
        // The answer, authority and additional counts are all zero: the reply carries no records.
        Array.Clear(response, 6, 6);
        return response;
    }

    /// <summary>
    /// Values are big-endian (network order).
    /// </summary>
    private static ushort ReadUInt16(byte[] data, int offset) => (ushort)((data[offset] << 8) | data[offset + 1]);
}
