namespace BeldaLin.Core.Abstractions;

/// <summary>
/// Starts the capture tool without a shell or a window.
/// </summary>
public interface IProcessLauncher
{
    IProcessHandle Start(string fileName, string arguments);
}

/// <summary>
/// A process this program started.
/// </summary>
public interface IProcessHandle : IDisposable
{
    int Id { get; }
    bool HasExited { get; }
    bool WaitForExit(TimeSpan timeout);
    void Kill();
}
