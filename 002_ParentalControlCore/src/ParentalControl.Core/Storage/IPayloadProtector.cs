namespace ParentalControl.Core.Storage;

/// <summary>Chiffrement des fichiers de données au repos.</summary>
public interface IPayloadProtector
{
    byte[] Protect(byte[] plaintext);

    byte[] Unprotect(byte[] protectedValue);
}
