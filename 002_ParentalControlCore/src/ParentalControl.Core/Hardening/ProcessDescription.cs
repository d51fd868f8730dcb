namespace ParentalControl.Core.Hardening;

/// <summary>Minimal description of a process executable, sufficient for name-based validation.</summary>
public sealed record ProcessDescription(string ExecutableName, string OriginalFileName, string ProductName);
