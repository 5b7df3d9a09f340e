namespace BeldaLin.Core.Sleep;

/// <summary>
/// Process names for smart sleep: the Windows shell and system windows never put the hub to
/// rest, and the CPU load of apps that are busy without being games doesn't either (their GPU
/// load still counts). Names compare without ".exe" and without regard to case.
/// </summary>
public static class SleepExclusions
{
    private static readonly HashSet<string> Excluded = new(StringComparer.OrdinalIgnoreCase)
    {
        "explorer", "dwm", "ShellExperienceHost", "StartMenuExperienceHost", "SearchHost", "SearchApp",
        "LockApp", "LogonUI", "TextInputHost", "ScreenClippingHost", "SnippingTool", "Taskmgr",
        "SystemSettings", "mmc", "consent", "Magnify",
    };

    private static readonly HashSet<string> CpuExempt = new(StringComparer.OrdinalIgnoreCase)
    {
        "chrome", "msedge", "firefox", "opera", "brave", "Discord", "Spotify", "Code", "devenv",
        "MSBuild", "obs64", "HandBrake", "ffmpeg", "7zG", "WinRAR", "blender",
    };

    /// <summary>"game.exe" gives "game", the name Windows' "Process" counters and the hub show.</summary>
    public static string DisplayName(string processName) =>
        processName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? processName[..^4] : processName;

    public static bool IsExcluded(string processName) => Excluded.Contains(DisplayName(processName));

    public static bool IsCpuExempt(string processName) => CpuExempt.Contains(DisplayName(processName));
}
