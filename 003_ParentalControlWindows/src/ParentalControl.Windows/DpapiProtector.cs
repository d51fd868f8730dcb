using System.Security.Cryptography;
using ParentalControl.Core.Storage;

namespace ParentalControl.Windows;

/// <summary>
/// Chiffrement DPAPI au niveau de la machine : le service (SYSTEM) et « Réglages » (un administrateur)
/// lisent les mêmes fichiers ; le dossier des données en réserve l'accès.
/// </summary>
public sealed class DpapiProtector : IPayloadProtector
{
    /// <summary>
    /// LocalMachine scope: any process on this machine can decrypt, while a file copied to another
    /// computer can't be read. No extra entropy is used.
    /// </summary>
    public byte[] Protect(byte[] plaintext) =>
        ProtectedData.Protect(plaintext, null, DataProtectionScope.LocalMachine);

    public byte[] Unprotect(byte[] protectedValue) =>
        ProtectedData.Unprotect(protectedValue, null, DataProtectionScope.LocalMachine);
}
