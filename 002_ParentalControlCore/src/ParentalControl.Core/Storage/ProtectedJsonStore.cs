/*
 * Keeps one object of type T on disk as JSON encrypted by the injected protector. Load reads,
 * decrypts and deserializes it. Save serializes, encrypts and replaces the file through a
 * temporary copy.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ParentalControl.Core.Configuration;

namespace ParentalControl.Core.Storage;

/// <summary>
/// Persistance JSON chiffrée et protégée pour les données modifiées par le service.
/// </summary>
public sealed class ProtectedJsonStore<T>
    where T : class
{
    private readonly string _path;
    private readonly IPayloadProtector _protector;

    public ProtectedJsonStore(string path, IPayloadProtector protector)
    {
        _path = path;
        _protector = protector;
    }

    public string Path => _path;

    public bool Exists => File.Exists(_path);

    public T Load()
    {
        // A missing file returns null instead of throwing, so callers must test the result or
        // check Exists.
        if (!File.Exists(_path))
            return default!;
        try
        {
            var protectedValue = File.ReadAllBytes(_path);
            var json = _protector.Unprotect(protectedValue);
            // Désérialisation depuis le buffer protégé directement : évite une chaîne
            // intermédiaire contenant des secrets.
            return JsonSerializer.Deserialize<T>(json, JsonDefaults.Options)
                ?? throw new InvalidDataException("Fichier vide : " + _path);
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException)
        {
            // Decryption and parse failures both become InvalidDataException naming the path. A
            // file that decodes to JSON null throws that exception from the line above.
            throw new InvalidDataException(
                "Fichier chiffré illisible ou modifié : " + _path, ex);
        }
    }

    public void Save(T value)
    {
        var plaintext = JsonSerializer.SerializeToUtf8Bytes(value, JsonDefaults.Options);
        var protectedValue = _protector.Protect(plaintext);
        CryptographicOperations.ZeroMemory(plaintext);   // JSON en clair : seulement en mémoire
        var directory = System.IO.Path.GetDirectoryName(_path);
        // GetDirectoryName gives an empty result for a bare file name, and then there is no folder
        // to create.
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);
        // The data is written to a ".tmp" file and then moved over the target, so a crash
        // mid-write leaves the previous file whole, not truncated.
        var temporaryPath = _path + ".tmp";
        File.WriteAllBytes(temporaryPath, protectedValue);
        File.Move(temporaryPath, _path, overwrite: true);
    }
}
