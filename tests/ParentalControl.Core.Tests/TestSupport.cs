/*
 * Test helpers shared by the suite. They are an authenticated encryptor that replaces the platform
 * protector, a temporary folder, a clock whose wall time and monotonic counter can differ, and an
 * HTTP handler that records each request and returns prepared responses.
 */
using System.Security.Cryptography;
using ParentalControl.Core.Storage;

namespace ParentalControl.Core.Tests;

/// <summary>Chiffrement des tests (DPAPI n'existe que sous Windows) : refuse un contenu modifié.</summary>
public sealed class TestProtector : IPayloadProtector
{
    /// <summary>
    /// The key comes from a constant string, so a file written by one TestProtector can be opened
    /// by any other.
    /// </summary>
    private static readonly byte[] Key = SHA256.HashData("tests"u8.ToArray());

    public byte[] Protect(byte[] plaintext)
    {
        var nonce = RandomNumberGenerator.GetBytes(12);
        // Layout: 12-byte nonce, 16-byte tag, then ciphertext as long as the plaintext. A 100-byte
        // payload gives 128 bytes.
        var result = new byte[12 + 16 + plaintext.Length];
        nonce.CopyTo(result, 0);
        using var aes = new AesGcm(Key, 16);
        // The ciphertext goes from offset 28 onward, and the tag into bytes 12 to 27.
        aes.Encrypt(nonce, plaintext, result.AsSpan(28), result.AsSpan(12, 16));
        return result;
    }

    public byte[] Unprotect(byte[] protectedValue)
    {
        // Anything shorter than nonce plus tag cannot hold a valid value.
        if (protectedValue.Length < 28)
            throw new CryptographicException("Trop court.");
        var plaintext = new byte[protectedValue.Length - 28];
        using var aes = new AesGcm(Key, 16);
        // AesGcm checks the tag here, so a changed byte throws instead of returning altered data.
        aes.Decrypt(protectedValue.AsSpan(0, 12), protectedValue.AsSpan(28), protectedValue.AsSpan(12, 16), plaintext);
        return plaintext;
    }
}

/// <summary>Dossier temporaire effacé à la fin du test.</summary>
public sealed class TempDirectory : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("pc-tests-").FullName;

    /// <summary>
    /// The recursive delete also removes files the test left inside the folder.
    /// </summary>
    public void Dispose() => Directory.Delete(Path, recursive: true);
}

/// <summary>Horloge dont l'heure murale et le compteur monotone avancent séparément.</summary>
public sealed class SplitClock : TimeProvider
{
    public DateTimeOffset Wall { get; set; } = new(2026, 12, 7, 12, 0, 0, TimeSpan.Zero);

    public long Ticks { get; set; }

    /// <summary>
    /// Advance moves both values together; a test that wants them to differ sets Wall or Ticks
    /// directly.
    /// </summary>
    public void Advance(TimeSpan elapsed)
    {
        Wall += elapsed;
        Ticks += elapsed.Ticks;
    }

    public override DateTimeOffset GetUtcNow() => Wall;

    public override long GetTimestamp() => Ticks;

    /// <summary>
    /// One timestamp unit equals one TimeSpan tick, so differences in Ticks convert straight to
    /// elapsed time.
    /// </summary>
    public override long TimestampFrequency => TimeSpan.TicksPerSecond;
}

/// <summary>Serveur joué par le test : chaque requête reçue est gardée, la réponse vient de <c>respond</c>.</summary>
public sealed class FakeServer(Func<HttpRequestMessage, string, HttpResponseMessage> respond) : HttpMessageHandler
{
    public List<(HttpRequestMessage Request, string Body)> Requests { get; } = [];

    public static HttpResponseMessage Json(string json, System.Net.HttpStatusCode status = System.Net.HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json") };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The body is captured as text so tests can inspect it later; a request without content
        // records an empty string.
        var body = request.Content is null ? string.Empty : await request.Content.ReadAsStringAsync(cancellationToken);
        Requests.Add((request, body));
        return respond(request, body);
    }
}
