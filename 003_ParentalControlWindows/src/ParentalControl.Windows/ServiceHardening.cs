/*
 * Hardens the protection service. Harden runs sc.exe for the recovery settings, then sdset with a
 * restricted security descriptor, and stops at the first failure. It then creates the service's
 * entries under both SafeBoot modes. Unharden removes only those SafeBoot entries and leaves the
 * recovery settings and the descriptor in place. IsRegisteredForSafeMode is true only when both
 * entries exist. Each failure is logged and returned as false.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Security;
using Microsoft.Win32;
using ParentalControl.Core.Setup;

namespace ParentalControl.Windows;

/// <summary>
/// Durcissement du service : relance automatique après un arrêt brutal, droits restreints sur le
/// service, démarrage aussi en mode sans échec.
/// </summary>
public static class ServiceHardening
{
    private const string SafeBootKey = @"SYSTEM\CurrentControlSet\Control\SafeBoot";

    /// <summary>
    /// Minimal and Network are edited together, so the service is registered for both safe modes or
    /// for neither.
    /// </summary>
    private static readonly string[] SafeBootModes = ["Minimal", "Network"];

    /// <summary>Système et administrateurs gardent tous les droits ; les autres comptes ne font que consulter l'état.</summary>
    private const string RestrictedSecurity =
        "D:(A;;CCLCSWRPWPDTLOCRRC;;;SY)(A;;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;BA)(A;;CCLCSWLOCRRC;;;AU)";

    public static bool IsRegisteredForSafeMode() =>
        SafeBootModes.All(mode =>
        {
            using var key = Registry.LocalMachine.OpenSubKey(SafeBootPath(mode));
            return key is not null;
        });

    public static bool Harden(TextWriter log)
    {
        if (!RunSc(ServiceRegistration.Recovery(), log)
            || !RunSc(["sdset", ServiceRegistration.ServiceName, RestrictedSecurity], log))
        {
            return false;
        }

        return EditSafeBoot(log, path =>
        {
            using var key = Registry.LocalMachine.CreateSubKey(path);
            // The "Service" default value marks the entry as a service allowed to start in that
            // mode.
            key.SetValue(string.Empty, "Service");
        });
    }

    /// <summary>Retire le démarrage en mode sans échec.</summary>
    public static bool Unharden(TextWriter log) =>
        EditSafeBoot(log, path => Registry.LocalMachine.DeleteSubKeyTree(path, throwOnMissingSubKey: false));

    private static string SafeBootPath(string mode) => $@"{SafeBootKey}\{mode}\{ServiceRegistration.ServiceName}";

    private static bool EditSafeBoot(TextWriter log, Action<string> edit)
    {
        try
        {
            // If the first mode's edit throws, the second is not attempted, so one mode may stay
            // changed and the other not.
            foreach (var mode in SafeBootModes)
            {
                edit(SafeBootPath(mode));
            }
            return true;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException or IOException)
        {
            log.WriteLine($"Mode sans échec : modification du registre refusée ({ex.Message}).");
            return false;
        }
    }

    private static bool RunSc(string[] arguments, TextWriter log)
    {
        // The full system path is used so that sc.exe is not looked up through the search path.
        var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "sc.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
        };
        foreach (var argument in arguments)
        {
            start.ArgumentList.Add(argument);
        }

        try
        {
            using var process = Process.Start(start)!;
            // Standard output is read to the end before WaitForExit, so a full pipe cannot stall
            // sc.exe.
            var output = process.StandardOutput.ReadToEnd().Trim();
            process.WaitForExit();
            if (process.ExitCode == 0)
            {
                return true;
            }
            // The log line names the sc subcommand (arguments[0]) together with the exit code and
            // the output.
            log.WriteLine($"sc.exe {arguments[0]} a échoué (code {process.ExitCode}) : {output}");
            return false;
        }
        catch (Win32Exception ex)
        {
            // Win32Exception is thrown when sc.exe cannot be started at all.
            log.WriteLine($"sc.exe n'a pas pu être lancé : {ex.Message}");
            return false;
        }
    }
}
