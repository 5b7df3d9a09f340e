namespace BeldaLin.Core.Watch;

/// <summary>
/// Starts the program's own background watcher process.
/// </summary>
public interface IWatcherSpawner
{
    /// <summary>The new watcher's PID, or null when it could not be started.</summary>
    int? Start();
}
