namespace BeldaLin.Core.Abstractions;

/// <summary>
/// The machine's special folders.
/// </summary>
public interface ISpecialFolders
{
    string CommonApplicationData { get; }
    string ProgramFiles { get; }
    string ProgramFilesX86 { get; }
    /// <summary>The system drive's root, such as "C:\", or null when it can't be read.</summary>
    string? SystemDriveRoot { get; }
}

/// <summary>
/// The shortcuts of the Start Menu's Programs folders.
/// </summary>
public interface IStartMenuIndex
{
    IReadOnlyList<StartMenuEntry> GetShortcuts();
}
