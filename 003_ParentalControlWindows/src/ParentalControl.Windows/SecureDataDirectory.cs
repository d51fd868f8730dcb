using System.Security.AccessControl;
using System.Security.Principal;

namespace ParentalControl.Windows;

/// <summary>
/// Dossier des données (empreinte du code parent, secrets de liaison) : réservé au système et aux
/// administrateurs, sans droits hérités du dossier parent.
/// </summary>
public static class SecureDataDirectory
{
    public static void EnsureCreated(string path)
    {
        var security = new DirectorySecurity();
        // Protection without preserving inheritance drops every rule inherited from the parent
        // folder, so only the two entries added below grant access.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (var account in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
        {
            security.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(account, null),
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
        }

        var directory = new DirectoryInfo(path);
        if (directory.Exists)
        {
            // An existing folder has its rules replaced too, so a folder created earlier with
            // wider rights is narrowed.
            directory.SetAccessControl(security);
        }
        else
        {
            directory.Create(security);
        }
    }
}
