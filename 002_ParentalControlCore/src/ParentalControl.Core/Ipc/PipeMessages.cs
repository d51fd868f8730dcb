using System.Buffers.Binary;
using System.IO;
using System.Text.Json;
using ParentalControl.Core.Configuration;

namespace ParentalControl.Core.Ipc;

/// <summary>Requests the parent app sends to the service over the local pipe.</summary>
public sealed class PipeRequest
{
    public PipeCommand Command { get; set; }
    public string? Pin { get; set; }
    public int Minutes { get; set; }
    public string? Message { get; set; }
}

/// <summary>Response returned by the service over the pipe.</summary>
public sealed class PipeResponse
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public ChildStatus? Status { get; set; }
}

/// <summary>Current access state of the child session, as seen by the service.</summary>
public sealed class ChildStatus
{
    public bool IsChildSession { get; set; }
    public bool IsEnforced { get; set; }
    public bool IsAllowed { get; set; }
    public string? ReasonText { get; set; }
    public double? RemainingSeconds { get; set; }
    public double? LockInSeconds { get; set; }
    public double ConsumedTodaySeconds { get; set; }
    /// <summary>"Filtre web actif" / "Filtre web suspendu jusqu'à 18:45", or null when unavailable.</summary>
    public string? WebFilterText { get; set; }
    /// <summary>The parent's reply to the last time request, or null when there is none yet.</summary>
    public string? RequestAnswerText { get; set; }
}

/// <summary>Length-prefixed JSON framing shared by the service and the parent app.</summary>
public static class PipeMessageSerializer
{
    public static async Task WriteAsync<T>(Stream stream, T message, CancellationToken cancellationToken)
    {
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(message, JsonDefaults.Options);
        // The cap matches the one ReadAsync enforces, so any message that is written can also be
        // read back. The check runs before anything is written, so an oversized message leaves the
        // stream untouched.
        if (payload.Length > 8192)
        {
            throw new InvalidDataException("Message trop volumineux.");
        }

        byte[] header = new byte[4];
        // The header is the payload length as 4 little-endian bytes. For example, a 300-byte
        // payload gets the header 2C 01 00 00.
        BinaryPrimitives.WriteInt32LittleEndian(header, payload.Length);
        await stream.WriteAsync(header, cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(payload, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    public static async Task<T> ReadAsync<T>(Stream stream, CancellationToken cancellationToken)
    {
        byte[] header = new byte[4];
        // ReadExactlyAsync throws if the stream ends before all 4 bytes arrive, so a half-received
        // header never gets decoded.
        await stream.ReadExactlyAsync(header, cancellationToken).ConfigureAwait(false);
        int length = BinaryPrimitives.ReadInt32LittleEndian(header);
        // The length is checked before the buffer is allocated, so a corrupt header cannot make
        // this allocate up to 2 GB. A zero-length payload is rejected too.
        if (length is <= 0 or > 8192)
        {
            throw new InvalidDataException($"Taille de message invalide : {length}.");
        }

        byte[] payload = new byte[length];
        await stream.ReadExactlyAsync(payload, cancellationToken).ConfigureAwait(false);

        try
        {
            // A JSON literal null deserializes to null and is reported as an empty message. Parse
            // errors are rewrapped, so callers only ever see InvalidDataException.
            return JsonSerializer.Deserialize<T>(payload, JsonDefaults.Options)
                ?? throw new InvalidDataException("Message vide.");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("Message illisible.", ex);
        }
    }
}
