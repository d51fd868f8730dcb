namespace ParentalControl.Core.Sessions;

/// <summary>
/// Emergency switch backed by a file named <c>DESACTIVER</c> in the
/// data directory: enforcement steps back while that file exists. Its
/// content is deliberately irrelevant - a presence check only.
/// </summary>
public sealed class FileEmergencySwitch : IEmergencySwitch
{
    /// <summary>File name of the switch inside the data directory.</summary>
    public const string FileName = "DESACTIVER";

    private readonly string _path;

    public FileEmergencySwitch(string dataDirectory)
    {
        // Existence is checked again on every read of IsActive, so creating or deleting the file
        // takes effect without a restart.
        _path = Path.Combine(dataDirectory, FileName);
    }

    /// <inheritdoc />
    public bool IsActive => File.Exists(_path);
}
