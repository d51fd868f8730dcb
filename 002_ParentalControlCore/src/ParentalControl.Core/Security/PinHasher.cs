/*
 * Hashes numeric PINs with PBKDF2-SHA256 and stores the result as a PinHash carrying the algorithm
 * name, iteration count, base64 salt and base64 hash. Hash checks the format with PinFormat, draws
 * a fresh 16-byte salt and derives 32 bytes. Verify reads those stored parameters back, derives
 * again and compares the results in fixed time.
 */
using System.Security.Cryptography;
using System.Text;

namespace ParentalControl.Core.Security;

/// <summary>Stored form of a hashed PIN.</summary>
public sealed class PinHash
{
    public string Algorithm { get; set; } = PinHasher.AlgorithmName;

    public int Iterations { get; set; }

    public string Salt { get; set; } = string.Empty;

    public string Hash { get; set; } = string.Empty;
}

public static class PinHasher
{
    public const string AlgorithmName = "PBKDF2-SHA256";

    /// <summary>OWASP-aligned PBKDF2-SHA256 iteration count.</summary>
    public const int DefaultIterations = 600_000;

    private const int SaltSize = 16;
    private const int HashSize = 32;

    /// <summary>Hashes <paramref name="pin"/> with a fresh random salt.</summary>
    public static PinHash Hash(string pin, int iterations = DefaultIterations)
    {
        // Only Hash enforces the format; Verify runs any string through the derivation, so a
        // malformed PIN simply fails the comparison.
        if (!PinFormat.IsValid(pin))
        {
            throw new ArgumentException(PinFormat.Description, nameof(pin));
        }

        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var hash = Derive(pin, salt, iterations);

        return new PinHash
        {
            Algorithm = AlgorithmName,
            Iterations = iterations,
            Salt = Convert.ToBase64String(salt),
            Hash = Convert.ToBase64String(hash),
        };
    }

    /// <summary>
    /// Verifies <paramref name="pin"/> against a stored hash in constant
    /// time, using the parameters recorded in the hash itself.
    /// </summary>
    public static bool Verify(string pin, PinHash stored)
    {
        // Rejecting a foreign algorithm or a non-positive count here returns false instead of
        // letting Pbkdf2 throw on an invalid iteration count.
        if (stored.Algorithm != AlgorithmName || stored.Iterations <= 0)
        {
            return false;
        }

        byte[] salt, expected;
        try
        {
            salt = Convert.FromBase64String(stored.Salt);
            expected = Convert.FromBase64String(stored.Hash);
        }
        catch (FormatException)
        {
            return false;
        }

        // Deriving exactly expected.Length bytes lets a stored hash of another length still match,
        // since FixedTimeEquals needs equal lengths to return true.
        var actual = Derive(pin, salt, stored.Iterations, expected.Length);
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }

    private static byte[] Derive(string pin, byte[] salt, int iterations, int length = HashSize) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(pin), salt, iterations, HashAlgorithmName.SHA256, length);
}

public static class PinFormat
{
    public const int MinLength = 6;
    public const int MaxLength = 12;

    /// <summary>
    /// Tells the user 6 to 12 digits, matching MinLength and MaxLength.
    /// </summary>
    public const string Description = "Le code doit contenir de 6 à 12 chiffres.";

    /// <summary>True for 6 to 12 ASCII decimal digits.</summary>
    public static bool IsValid(string? pin) =>
        pin is not null
        && pin.Length is >= MinLength and <= MaxLength
        && pin.All(char.IsAsciiDigit);
}
