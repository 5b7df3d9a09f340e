/*
 * Holds one app's state read from a Steam manifest. From the StateFlags bit flags, the build ids
 * and the byte counters, it works out whether an update is needed, whether it is paused or
 * downloading, and how many bytes remain.
 */
using System;

namespace BeldaLin.Core.Companion.Updates;

/// <summary>
/// Subset of Steam's <code class="reference">AppUpdaterStateFlags</code> values.
/// </summary>
public class SteamManifestState
{
    public const int UpdateRequired = 0x00000002;
    public const int FullyInstalled = 0x00000004;
    public const int UpdateRunning = 0x00000100;
    public const int UpdatePaused = 0x00000200;
    public const int UpdateStarted = 0x00000400;

    public string AppId { get; set; } = string.Empty;
    public string Name { get; set; }
    public string BuildId { get; set; }
    public string TargetBuildId { get; set; }
    public int StateFlags { get; set; }
    public long BytesToDownload { get; set; }
    public long BytesDownloaded { get; set; }

    public bool NeedsUpdate
    {
        get
        {
            // Only fully installed apps count: flags 0x6 (installed plus update required) give
            // true, while 0x2 alone gives false.
            if ((StateFlags & FullyInstalled) == 0) return false;
            if ((StateFlags & (UpdateRequired | UpdateRunning | UpdateStarted | UpdatePaused)) != 0) return true;
            // With only the installed flag set, a different target build, such as 101 against 100,
            // still counts; a target of "0" or an empty one is ignored.
            if (!string.IsNullOrEmpty(TargetBuildId) && TargetBuildId != "0" && !string.IsNullOrEmpty(BuildId) && TargetBuildId != BuildId)
                return true;
            return BytesToDownload > 0 && BytesDownloaded < BytesToDownload;
        }
    }

    public bool Paused => (StateFlags & UpdatePaused) != 0;
    public bool IsDownloading => (StateFlags & (UpdateRunning | UpdateStarted)) != 0;
    /// <summary>
    /// Clamped at zero when the downloaded count is larger than the expected total.
    /// </summary>
    public long BytesRemaining => Math.Max(0, BytesToDownload - BytesDownloaded);
}
