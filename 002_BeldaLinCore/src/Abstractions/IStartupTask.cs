namespace BeldaLin.Core.Abstractions;

/// <summary>
/// The logon entry that starts the program with Windows.
/// </summary>
public interface IStartupTask
{
    /// <summary>The entry's command, or null when there is none.</summary>
    string? GetCommand();
    bool Enable(string exePath);
    bool Disable();
}
