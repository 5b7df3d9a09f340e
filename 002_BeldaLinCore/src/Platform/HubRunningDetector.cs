using System.Diagnostics;
using System.Runtime.Versioning;
using BeldaLin.Core.Protection;

namespace BeldaLin.Core.Platform;

/// <summary>Whether the installed hub (BeldaLin.exe from this program's folder) runs beside this process.</summary>
[SupportedOSPlatform("windows")]
public static class HubRunningDetector
{
    public const string ProcessName = "BeldaLin";

    /// <param name="watcherPid">The background watcher (WatchPidFile): the same image started with --watcher, not a hub.</param>
    public static bool IsInstalledHubRunning(int? watcherPid = null)
    {
        var ownPath = Environment.ProcessPath;
        foreach (var process in Process.GetProcessesByName(ProcessName))
        {
            using (process)
            {
                if (process.Id == Environment.ProcessId || process.Id == watcherPid) continue;
                var path = ProcessImagePath.TryGet(process.Id);
                // A hub whose path can't be read counts, since it may be the installed one.
                if (path is null || ownPath is null || PathMatcher.SamePath(path, ownPath)) return true;
            }
        }
        return false;
    }
}
