namespace BeldaLin.Core.SystemMonitor;

/// <summary>
/// The PresentMon this program ships, in tools/PresentMon beside its exe (where PresentMonLocator
/// looks).
/// </summary>
public static class OwnPresentMon
{
    public static string DefaultFolder() =>
        Path.Combine(AppContext.BaseDirectory, "tools", "PresentMon");

    /// <summary>True when the image path lies in our own PresentMon folder.</summary>
    public static bool IsOurInstall(string? exePath, string ownFolder)
    {
        if (string.IsNullOrWhiteSpace(exePath)) return false;
        var dir = Path.GetDirectoryName(Path.GetFullPath(exePath));
        return string.Equals(dir?.TrimEnd('\\', '/'), Path.GetFullPath(ownFolder).TrimEnd('\\', '/'),
            StringComparison.OrdinalIgnoreCase);
    }
}
