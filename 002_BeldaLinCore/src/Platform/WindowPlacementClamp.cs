namespace BeldaLin.Core.Platform;

/// <summary>
/// WindowFrame pure logic, kept in Core so the test suite can own
/// the rule: the decision lives in Core, the UI gathers the inputs.
/// </summary>
public readonly record struct PixelRect(int Left, int Top, int Width, int Height)
{
    /// <summary>
    /// Exclusive edges: Right and Bottom are one past the last pixel.
    /// </summary>
    public int Right => Left + Width;
    public int Bottom => Top + Height;
}

public static class WindowPlacementClamp
{
    /// <summary>
    /// The saved rect with its work area dead — disconnected monitor, another desktop
    /// DPI, machine change (spec literal): a CLAMPED rect inside the work area whose
    /// intersection is largest, keeping at least the minimum size when the work area
    /// allows. Null when there is no work area to judge against (the caller keeps the
    /// default — it must never leave the window unanchored).
    /// </summary>
    public static PixelRect? Clamp(PixelRect saved, IReadOnlyList<PixelRect> workAreas, int minWidth, int minHeight)
    {
        // No work area gives null, so the caller keeps its default.
        if (workAreas == null || workAreas.Count == 0) return null;

        var best = workAreas[0];
        // Starting at -1 makes the first work area win when no area overlaps at all (every overlap
        // 0), so the result is always placed on some screen.
        long bestOverlap = -1;
        foreach (var wa in workAreas)
        {
            // Clean integer rect intersection — the overlap is the whole point of the
            // rule, so no rasterization slop.
            long w = Math.Min(saved.Right, wa.Right) - Math.Max(saved.Left, wa.Left);
            long h = Math.Min(saved.Bottom, wa.Bottom) - Math.Max(saved.Top, wa.Top);
            long overlap = w > 0 && h > 0 ? w * h : 0;
            // A strict greater-than means ties keep the earlier work area.
            if (overlap > bestOverlap) { bestOverlap = overlap; best = wa; }
        }

        // Min size holds where the work area allows (the winning monitor can be small); a
        // window can never be larger than its work area.
        int width = Math.Min(Math.Max(saved.Width, minWidth), best.Width);
        int height = Math.Min(Math.Max(saved.Height, minHeight), best.Height);
        // Example: work area 0..1920 wide, width 800, saved left 1500 gives left 1120. The width
        // was already capped at the area, so the upper bound is never below Left.
        int left = Math.Clamp(saved.Left, best.Left, best.Right - width);
        int top = Math.Clamp(saved.Top, best.Top, best.Bottom - height);

        return new PixelRect(left, top, width, height);
    }
}
