/*
 * Writes a browser policy set into the child's registry hive. If the hive is already loaded under
 * HKEY_USERS because the child is signed in, it is written in place. Otherwise the profile path is
 * read from ProfileList, the backup and restore privileges are enabled, NTUSER.DAT is mounted
 * under a temporary name, written, and unloaded in a finally block. Write first removes every key
 * and value the application manages, so a policy dropped from the set also disappears from the
 * hive. Failures of the caught exception types end as false plus a log line instead of an
 * exception.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32;
using ParentalControl.Core.Filtering;

namespace ParentalControl.Windows;

/// <summary>
/// Écrit les stratégies des navigateurs dans la ruche du compte enfant (<c>HKEY_USERS\&lt;sid&gt;</c>), en
/// chargeant son profil (NTUSER.DAT) le temps de l'écriture s'il n'est pas connecté.
/// </summary>
public static class BrowserPolicyRegistryApplier
{
    /// <summary>
    /// Each SID subkey under this path holds the profile folder in ProfileImagePath.
    /// </summary>
    private const string ProfileListKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList";
    /// <summary>
    /// This is the predefined HKEY_USERS handle. The int cast makes it negative, so on 64-bit
    /// IntPtr sign-extends it the way Windows represents predefined keys.
    /// </summary>
    private static readonly IntPtr HkeyUsers = unchecked((IntPtr)(int)0x80000003);

    /// <returns>Vrai si les règles sont écrites ; sinon la raison est dans <paramref name="log"/>.</returns>
    public static bool ApplyNowEvenIfLoggedOff(string sid, BrowserPolicySet policies, TextWriter log)
    {
        try
        {
            // A subkey named after the SID exists only while the hive is loaded. Writing there
            // avoids loading NTUSER.DAT a second time while Windows already has it open.
            using (var loaded = Registry.Users.OpenSubKey(sid, writable: true))
            {
                if (loaded is not null)
                {
                    Write(loaded, policies);
                    return true;
                }
            }

            string? profile;
            using (var profileKey = Registry.LocalMachine.OpenSubKey($@"{ProfileListKey}\{sid}"))
            {
                profile = profileKey?.GetValue("ProfileImagePath") as string;
            }
            // With no ProfileList entry there is no NTUSER.DAT to mount, so the caller gets false
            // with a message meant for a parent.
            if (profile is null)
            {
                log.WriteLine("L'enfant ne s'est encore jamais connecté à son compte : son profil n'existe pas encore.");
                return false;
            }

            // RegLoadKey needs both privileges. EnablePrivilege throws Win32Exception, which the
            // outer filter turns into false.
            EnablePrivilege("SeBackupPrivilege");
            EnablePrivilege("SeRestorePrivilege");
            // The SID is part of the mount name, so it cannot clash with the real SID subkey or
            // with another child's mount.
            var mountName = "ParentalControl-" + sid;
            var status = RegLoadKey(HkeyUsers, mountName, Path.Combine(Environment.ExpandEnvironmentVariables(profile), "NTUSER.DAT"));
            // RegLoadKey returns its error code directly instead of through the last error. The
            // code is wrapped in Win32Exception here only to get its text.
            if (status != 0)
            {
                log.WriteLine($"Profil de l'enfant inaccessible : {new Win32Exception(status).Message}");
                return false;
            }

            try
            {
                using var root = Registry.Users.OpenSubKey(mountName, writable: true)
                    ?? throw new IOException("Ruche chargée introuvable.");
                Write(root, policies);
            }
            finally
            {
                // The hive is unloaded even when Write throws, so NTUSER.DAT is not left mounted.
                // The unload status is not checked.
                RegUnLoadKey(HkeyUsers, mountName);
            }
            return true;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException or IOException or Win32Exception)
        {
            log.WriteLine($"Règles des navigateurs non écrites : {ex.Message}");
            return false;
        }
    }

    /// <summary>Retire ce que l'application gère, puis écrit le nouveau jeu.</summary>
    private static void Write(RegistryKey root, BrowserPolicySet policies)
    {
        // Deleting with throwOnMissingSubKey false keeps a first run, or a repeated run, from
        // failing on trees that are already gone.
        foreach (var path in BrowserPolicySet.ManagedKeys)
        {
            root.DeleteSubKeyTree(path, throwOnMissingSubKey: false);
        }

        // These values sit in keys that can also hold other settings, so only the value is
        // removed. A missing key gives null, and key?. skips it.
        foreach (var managed in BrowserPolicySet.ManagedValues)
        {
            using var key = root.OpenSubKey(managed.KeyPath, writable: true);
            key?.DeleteValue(managed.Name, throwOnMissingValue: false);
        }

        foreach (var value in policies.Values)
        {
            using var key = root.CreateSubKey(value.KeyPath, writable: true);
            switch (value.Kind)
            {
                case PolicyValueKind.DWord:
                    // Numbers are stored as text in the set and parsed with the invariant culture.
                    // Non-numeric text throws FormatException, which the caller's filter does not
                    // list, so it escapes ApplyNowEvenIfLoggedOff. On a mounted hive the finally
                    // block still unloads it.
                    key.SetValue(value.Name, int.Parse(value.Value, CultureInfo.InvariantCulture), RegistryValueKind.DWord);
                    break;
                case PolicyValueKind.QWord:
                    key.SetValue(value.Name, long.Parse(value.Value, CultureInfo.InvariantCulture), RegistryValueKind.QWord);
                    break;
                case PolicyValueKind.ExpandString:
                    key.SetValue(value.Name, value.Value, RegistryValueKind.ExpandString);
                    break;
                // String and any kind not listed above are written as plain REG_SZ.
                default:
                    key.SetValue(value.Name, value.Value, RegistryValueKind.String);
                    break;
            }
        }
    }

    /// <summary>Charger une ruche demande les privilèges de sauvegarde et de restauration, désactivés par défaut.</summary>
    private static void EnablePrivilege(string name)
    {
        if (!OpenProcessToken(GetCurrentProcess(), TokenAdjustPrivileges | TokenQuery, out var token))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        try
        {
            var privileges = new TokenPrivileges { Count = 1, Attributes = PrivilegeEnabled };
            // AdjustTokenPrivileges returns true even when the process lacks the privilege and
            // reports ERROR_NOT_ALL_ASSIGNED through the last error. The extra last-error check
            // catches that case.
            if (!LookupPrivilegeValue(null, name, out privileges.Luid)
                || !AdjustTokenPrivileges(token, false, ref privileges, 0, IntPtr.Zero, IntPtr.Zero)
                || Marshal.GetLastWin32Error() != 0)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }
        finally
        {
            // The token handle is closed whether or not enabling succeeded.
            CloseHandle(token);
        }
    }

    private const int TokenAdjustPrivileges = 0x0020;
    private const int TokenQuery = 0x0008;
    private const int PrivilegeEnabled = 0x0002;

    /// <summary>
    /// With Pack = 4 this matches TOKEN_PRIVILEGES holding a single LUID_AND_ATTRIBUTES: count,
    /// 8-byte LUID, attributes, 16 bytes in all.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct TokenPrivileges
    {
        public int Count;
        public long Luid;
        public int Attributes;
    }

    /// <summary>
    /// Neither registry call sets the last error, so SetLastError is omitted and the return value
    /// is the status.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegLoadKeyW")]
    private static extern int RegLoadKey(IntPtr key, string subKey, string file);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegUnLoadKeyW")]
    private static extern int RegUnLoadKey(IntPtr key, string subKey);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr process, int access, out IntPtr token);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "LookupPrivilegeValueW")]
    private static extern bool LookupPrivilegeValue(string? systemName, string name, out long luid);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll, ref TokenPrivileges newState,
        int bufferLength, IntPtr previousState, IntPtr returnLength);

    /// <summary>
    /// Returns a pseudo-handle for the current process that needs no CloseHandle.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);
}
