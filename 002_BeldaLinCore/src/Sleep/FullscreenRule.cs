namespace BeldaLin.Core.Sleep;

/// <summary>
/// Whether a foreground window fills its monitor, as borderless and exclusive fullscreen games
/// do. A maximised window keeps its caption, so it never counts.
/// </summary>
public static class FullscreenRule
{
    /// <summary>No caption, and each edge within <paramref name="tolerancePx"/> of the monitor's.</summary>
    public static bool IsFullscreen(ForegroundWindowInfo fg, int tolerancePx)
    {
        var w = fg.Window;
        var m = fg.Monitor;
        return !fg.HasCaption
               && Math.Abs(w.Left - m.Left) <= tolerancePx && Math.Abs(w.Top - m.Top) <= tolerancePx
               && Math.Abs(w.Right - m.Right) <= tolerancePx && Math.Abs(w.Bottom - m.Bottom) <= tolerancePx;
    }

    /// <summary>The share of the monitor's area the window covers, 0 to 1.</summary>
    public static double CoverageRatio(ForegroundWindowInfo fg)
    {
        var w = fg.Window;
        var m = fg.Monitor;
        double monitorArea = (double)(m.Right - m.Left) * (m.Bottom - m.Top);
        if (monitorArea <= 0) return 0;
        double width = Math.Max(0, Math.Min(w.Right, m.Right) - Math.Max(w.Left, m.Left));
        double height = Math.Max(0, Math.Min(w.Bottom, m.Bottom) - Math.Max(w.Top, m.Top));
        return width * height / monitorArea;
    }
}
