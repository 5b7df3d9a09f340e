using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.Beta;

/// <summary>
/// Blackout: covers every monitor but the primary (the game's) with a dark overlay. With
/// auto-restore on, the overlays hide while the game is not in front (Alt+Tab) and come back
/// with it.
/// </summary>
public sealed class BlackoutController
{
    private readonly IMonitorEnumerator _monitors;
    private readonly IBlackoutOverlayHost _host;
    private bool _enabled;

    public BlackoutController(IMonitorEnumerator monitors, IBlackoutOverlayHost host)
    {
        _monitors = monitors;
        _host = host;
    }

    public bool AutoRestoreOnAltTab { get; set; } = true;

    /// <summary>Covers the secondary monitors; returns how many, 0 when there are none.</summary>
    public int Enable(double opacity, bool autoRestore)
    {
        Disable();
        AutoRestoreOnAltTab = autoRestore;
        var covers = _monitors.GetMonitors()
            .Select((m, i) => (Monitor: m, Index: i))
            .Where(x => !x.Monitor.IsPrimary)
            .Select(x => new CoverBounds(x.Index, x.Monitor.Id, x.Monitor.X, x.Monitor.Y, x.Monitor.Width, x.Monitor.Height))
            .ToList();
        if (covers.Count == 0) return 0;
        _host.Cover(covers, opacity);
        _enabled = true;
        return covers.Count;
    }

    /// <summary>Takes every overlay down; safe when none is shown.</summary>
    public void Disable()
    {
        _enabled = false;
        _host.CloseAll();
    }

    public void SetOpacity(double opacity)
    {
        if (_enabled) _host.SetOpacity(opacity);
    }

    public void OnForegroundChanged(bool isGame)
    {
        if (_enabled && AutoRestoreOnAltTab) _host.SetVisible(isGame);
    }
}
