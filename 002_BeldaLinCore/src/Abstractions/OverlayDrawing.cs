namespace BeldaLin.Core.Abstractions;

/// <summary>
/// Per-monitor cover bounds the blackout model decides should be covered.
/// </summary>
public readonly record struct CoverBounds(
    int DisplayIndex,
    string DeviceName,
    int Left,
    int Top,
    int Width,
    int Height
);

/// <summary>
/// Seam over the blackout overlay windows.
/// </summary>
public interface IBlackoutOverlayHost
{
    /// <summary>
    /// Cover the given Off-state monitors with overlay windows at the
    /// given opacity.
    /// </summary>
    void Cover(IReadOnlyList<CoverBounds> monitors, double opacity);

    /// <summary>Force opacity on already-covered overlays.</summary>
    void SetOpacity(double opacity);

    /// <summary>Show or hide all covered overlays without destroying them.</summary>
    void SetVisible(bool visible);

    /// <summary>Destroy all overlay windows. Safe when none present.</summary>
    void CloseAll();
}
