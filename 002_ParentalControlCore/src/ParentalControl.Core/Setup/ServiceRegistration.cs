/*
 * Builds the `sc.exe` argument arrays that create, reconfigure, describe, set crash recovery for
 * and delete the service. Create and Update set the same path, automatic start and display name.
 */
namespace ParentalControl.Core.Setup;

/// <summary>
/// Enregistrement du service <c>ParentalControl</c> via <c>sc.exe</c>.
/// Chaque action est une ligne d'arguments affichable telle quelle : rien n'est exécuté ici.
/// </summary>
public static class ServiceRegistration
{
    public const string ServiceName = "ParentalControl";
    public static string[] Create(string executablePath) => [
        "create", ServiceName,
        "binPath=", Quote(executablePath),
        "start=", "auto",           // Démarrage automatique
        "DisplayName=", "Drarotec – Protection",
    ];

    public static string[] Update(string executablePath) => [
        "config", ServiceName,
        "binPath=", Quote(executablePath),
        "start=", "auto",
        "DisplayName=", "Drarotec – Protection",
    ];

    public static string[] Description() => [
        "description", ServiceName,
        "Applique les horaires, le temps d'écran et le filtrage web du compte enfant.",
    ];

    /// <summary>
    /// The failure count resets after 86400 seconds, one day. The first two crashes restart the
    /// service after 5000 ms and the third after 30000 ms.
    /// </summary>
    public static string[] Recovery() => [
        "failure", ServiceName, "reset=", "86400", "actions=", "restart/5000/restart/5000/restart/30000",
    ];

    public static string[] Delete() => ["delete", ServiceName];

    /// <summary>
    /// Strips any quotes around the path, then wraps it once, so a path with spaces stays one
    /// argument even if it was already quoted.
    /// </summary>
    private static string Quote(string path) => "\"" + path.Trim('"') + "\"";
}
