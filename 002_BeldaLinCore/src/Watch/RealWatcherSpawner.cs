using System.Diagnostics;
using System.Runtime.Versioning;
using BeldaLin.Core.Platform;

namespace BeldaLin.Core.Watch;

/// <summary>
/// Starts BeldaLin.exe from the install folder in its watcher mode (<see cref="WatcherLoop.Argument"/>),
/// with no window. The watcher is not tied to this process, so it outlives the window.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RealWatcherSpawner : IWatcherSpawner
{
    public int? Start()
    {
        try
        {
            // Only this image passes the PID file's check (RealProcessStartTimeQuery).
            var exe = Path.Combine(AppContext.BaseDirectory, RealProcessStartTimeQuery.WatcherImageName);
            if (!File.Exists(exe)) return null;
            using var process = Process.Start(new ProcessStartInfo(exe, WatcherLoop.Argument)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = AppContext.BaseDirectory,
            });
            return process?.Id;
        }
        catch
        {
            return null;
        }
    }
}
