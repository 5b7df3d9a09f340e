namespace BeldaLin.Core.Abstractions;

/// <summary>
/// Opens a file, applet or URL through its shell handler.
/// </summary>
public interface IShellLauncher
{
    void Open(string fileName, string arguments);
}
