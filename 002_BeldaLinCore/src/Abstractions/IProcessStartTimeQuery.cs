namespace BeldaLin.Core.Abstractions;

/// <summary>
/// The start time of the program's own watcher process.
/// </summary>
public interface IProcessStartTimeQuery
{
    /// <summary>Null when the pid is not the watcher's image or has exited.</summary>
    DateTime? GetStartTimeUtc(int pid);
}
