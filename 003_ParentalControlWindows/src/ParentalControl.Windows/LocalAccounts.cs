/*
 * Reads and creates local Windows accounts. AccountResolver turns a name into a SID string and
 * returns null for an unknown or invalid name. List pages through NetUserEnum at level 1, keeps
 * only enabled accounts and frees each buffer the API allocated. CreateStandardUser calls
 * NetUserAdd at level 1 and maps known status codes to messages for a parent. Both netapi32 calls
 * read or fill the same UserInfo1 layout.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace ParentalControl.Windows;

/// <summary>Un compte local de l'ordinateur.</summary>
public sealed record LocalAccount(string UserName, bool IsAdministrator);

/// <summary>Nom de compte Windows → SID.</summary>
public static class AccountResolver
{
    /// <summary>Le SID du compte (texte), ou <c>null</c> si aucun compte ne porte ce nom.</summary>
    public static string? TryTranslate(string userName)
    {
        try
        {
            // An unknown name throws IdentityNotMappedException, and an empty or malformed name
            // throws ArgumentException. Both end as null.
            return new NTAccount(userName.Trim()).Translate(typeof(SecurityIdentifier)).Value;
        }
        catch (Exception ex) when (ex is IdentityNotMappedException or ArgumentException)
        {
            return null;
        }
    }
}

/// <summary>Comptes locaux de l'ordinateur (netapi32).</summary>
public static class LocalAccounts
{
    /// <summary>
    /// These are the netapi32 status codes that List and CreateStandardUser compare results
    /// against.
    /// </summary>
    private const int Success = 0;
    private const int AccessDenied = 5;
    private const int MoreData = 234;
    private const int BadUsername = 2202;
    private const int UserExists = 2224;
    private const int PasswordTooShort = 2245;
    private const int FilterNormalAccount = 0x0002;
    /// <summary>
    /// MAX_PREFERRED_LENGTH lets the API allocate whatever the full list needs, so usually one call
    /// returns every account.
    /// </summary>
    private const int MaxPreferredLength = -1;
    private const int PrivilegeUser = 1;
    private const int PrivilegeAdmin = 2;
    private const int FlagScript = 0x0001;
    private const int FlagAccountDisabled = 0x0002;
    private const int FlagDontExpirePassword = 0x10000;

    /// <summary>Comptes utilisateurs actifs, administrateurs signalés.</summary>
    public static IReadOnlyList<LocalAccount> List()
    {
        var accounts = new List<LocalAccount>();
        // The resume handle carries over between calls, so each call made after MoreData continues
        // where the previous one stopped.
        var resume = 0;
        int status;
        do
        {
            status = NetUserEnum(null, 1, FilterNormalAccount, out var buffer, MaxPreferredLength, out var read, out _, ref resume);
            try
            {
                // The throw happens inside try so that finally still frees any buffer the failed
                // call returned.
                if (status is not (Success or MoreData))
                {
                    throw new Win32Exception(status);
                }

                for (var i = 0; i < read; i++)
                {
                    // Entries lie side by side in the buffer, so entry i starts i ×
                    // sizeof(UserInfo1) bytes in.
                    var info = Marshal.PtrToStructure<UserInfo1>(buffer + (i * Marshal.SizeOf<UserInfo1>()));
                    // Accounts with the disabled flag are skipped, and only privilege level 2
                    // counts as administrator.
                    if ((info.Flags & FlagAccountDisabled) == 0)
                    {
                        accounts.Add(new LocalAccount(info.Name, info.Privilege == PrivilegeAdmin));
                    }
                }
            }
            finally
            {
                // A failed call can leave buffer as IntPtr.Zero, which must not be freed.
                if (buffer != IntPtr.Zero)
                {
                    NetApiBufferFree(buffer);
                }
            }
        }
        while (status == MoreData);

        // Sorted ignoring case under the current culture, so "anna" and "Bob" come out in
        // alphabetical order.
        return accounts.OrderBy(a => a.UserName, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>Crée un compte « Utilisateur standard ».</summary>
    /// <returns><c>null</c> si le compte est créé, sinon le message à afficher.</returns>
    public static string? CreateStandardUser(string userName, string password)
    {
        var info = new UserInfo1
        {
            Name = userName.Trim(),
            Password = password,
            Privilege = PrivilegeUser,
            Flags = FlagScript | FlagDontExpirePassword,
        };
        // Any status not matched here falls to the last arm, which shows both the Windows message
        // and the raw code.
        return NetUserAdd(null, 1, ref info, out _) switch
        {
            Success => null,
            UserExists => $"Un compte « {info.Name} » existe déjà sur cet ordinateur.",
            PasswordTooShort => "Windows refuse ce mot de passe (trop court ou trop simple pour les règles de l'ordinateur). Choisissez-en un plus long.",
            BadUsername => $"Windows refuse le nom de compte « {info.Name} ».",
            AccessDenied => "Windows a refusé la création du compte : lancez « Réglages » en tant qu'administrateur.",
            var status => $"Création du compte impossible : {new Win32Exception(status).Message} ({status}).",
        };
    }

    /// <summary>
    /// Field order and types must match USER_INFO_1, because NetUserEnum output is read and
    /// NetUserAdd input is written through this layout. Strings are marshalled as Unicode pointers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct UserInfo1
    {
        public string Name;
        public string? Password;
        public int PasswordAge;
        public int Privilege;
        public string? HomeDirectory;
        public string? Comment;
        public int Flags;
        public string? ScriptPath;
    }

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetUserEnum(string? serverName, int level, int filter, out IntPtr buffer,
        int preferredMaximumLength, out int entriesRead, out int totalEntries, ref int resumeHandle);

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetUserAdd(string? serverName, int level, ref UserInfo1 buffer, out int parameterError);

    [DllImport("netapi32.dll")]
    private static extern int NetApiBufferFree(IntPtr buffer);
}
