using BeldaLin.Core.Platform;

namespace BeldaLin.Core.SystemMonitor;

/// <summary>
/// The assembled runtime monitoring services: chooses + caches readings
/// (<see cref="MonitoringSourceSelector"/>: LibreHardwareMonitor → RTSS → empty) and
/// answers the PresentMon gate's two queries — other PresentMon tool running? and mode —
/// with short caches so gating, which ticks every second, never scans twice.
///
/// The mode reader defaults to the real persisted store; tests inject a fake function.
/// Lives in Core; UI code consumes it but never constructs it (composition happens once).
/// </summary>
public sealed class MonitoringHub
{
    public MonitoringSourceSelector Sources { get; }

    private readonly BeldaLin.Core.Abstractions.IProcessSnapshot? _processes;
    private readonly int _ownPid;
    private readonly Func<FpsSourceMode> _mode;
    private DateTime _toolCheckedAt = DateTime.MinValue;
    private bool _otherTool;
    private readonly Func<int, string?> _exePathOf;
    private readonly string _ownPresentMonFolder;

    private readonly object _lock = new();
    private DateTime _cachedAt = DateTime.MinValue;
    private FpsSourceMode _cachedMode;

    public MonitoringHub(
        MonitoringSourceSelector sources,
        BeldaLin.Core.Abstractions.IProcessSnapshot? processes,
        Func<FpsSourceMode> mode, int? ownPid = null,
        Func<int, string?>? exePathOf = null,
        string? ownPresentMonFolder = null)
    {
        // The defaults are resolved here, so tests can replace image-path lookup and the install
        // folder.
        _exePathOf = exePathOf ?? ProcessImagePath.TryGet;
        _ownPresentMonFolder = ownPresentMonFolder ?? OwnPresentMon.DefaultFolder();
        Sources = sources;
        _processes = processes;
        _mode = mode;
        _ownPid = ownPid ?? Environment.ProcessId;
    }

    /// <summary>Production selector: LHM WMI first, RTSS shared-memory fallback.</summary>
    public static MonitoringSourceSelector CreateDefaultSelector(Func<IReadOnlyCollection<int>>? gamePids = null) =>
        new(new IMonitoringSource[]
        {
            new LibreHardwareMonitorSource(new RealLibreHardwareMonitorRows()),
            new RtssFpsSource(new RealRtssMemory(), gamePids),
        });

    /// <summary>
    /// Composition root wiring: the hub that the app (App.axaml.cs) owns and shares via
    /// IMonitoringSourceHost — both the System Monitor page and the in-game Stats overlay
    /// consume the SAME instance so their FPS/sensor reads always agree.
    /// Gates may OBSERVE presence and write state, but never act on or delete another tool's
    /// stop/state control files (PresentMonGate.OtherToolRunning); ForStore additionally
    /// re-reads the mode store at most every 2 s so the runtime toggle applies immediately.
    /// </summary>
    public static MonitoringHub ForStore(BeldaLin.Core.Abstractions.IAppDataStore store,
                                         BeldaLin.Core.Abstractions.IProcessSnapshot? processes,
                                         Func<IReadOnlyCollection<int>>? gamePids = null)
    {
        MonitoringHub? hub = null;
        // The lambda reads hub only when it is invoked; the constructor must not call mode(), or
        // hub would still be null.
        hub = new MonitoringHub(CreateDefaultSelector(gamePids), processes,
            mode: () => hub!.CachedMode(store));
        return hub;
    }

    /// <summary>Re-reads the mode store at most every 2 s (the overlay's own ttl idea).</summary>
    private FpsSourceMode CachedMode(BeldaLin.Core.Abstractions.IAppDataStore store)
    {
        lock (_lock)
        {
            // Starts at MinValue, so the first call and the call after ModeChanged always read the
            // store.
            if (DateTime.UtcNow - _cachedAt > TimeSpan.FromSeconds(2))
            {
                _cachedMode = FpsSourceSetting.Read(store);
                _cachedAt = DateTime.UtcNow;
            }
            return _cachedMode;
        }
    }

    /// <summary>Notify after the user changes the mode so the next gate read re-reads it.</summary>
    public void ModeChanged() { lock (_lock) _cachedAt = DateTime.MinValue; }

    /// <summary>
    /// Not cached here; any caching is up to the injected function (ForStore supplies one).
    /// </summary>
    public FpsSourceMode Mode => _mode();

    /// <summary>
    /// Any PresentMon process we do NOT own (its parent isn't the app, and — so an update restart
    /// never counts the outgoing test run, or the tray launcher, as a user tool — its image isn't
    /// our install). Checked at most every 3s; treated as "no" if the process scan fails.
    /// </summary>
    public bool OtherPresentMonToolRunning()
    {
        lock (_lock)
        {
            // Within 3 s the previous answer is returned, even when the last scan failed.
            if (DateTime.UtcNow - _toolCheckedAt < TimeSpan.FromSeconds(3)) return _otherTool;
            // The timestamp is set before scanning, so a failing scan is not retried until the
            // window passes.
            _toolCheckedAt = DateTime.UtcNow;
            try
            {
                var own = new HashSet<int>();
                var snaps = _processes?.Snapshot() ?? Array.Empty<BeldaLin.Core.Abstractions.ProcSnap>();
                // Only direct children count as ours; a grandchild process launched by one of them
                // is not matched.
                foreach (var p in snaps) if (p.ParentPid == _ownPid) own.Add(p.Pid);
                _otherTool = snaps.Any(p => PresentMonGate.IsOtherPresentMonTool(p.ExeName, p.Pid, own)
                                            && !OwnPresentMon.IsOurInstall(_exePathOf(p.Pid), _ownPresentMonFolder));
            }
            catch { _otherTool = false; }
            return _otherTool;
        }
    }

    /// <summary>Wire this hub into <see cref="PresentMonGateInputs"/> for the FPS service.</summary>
    public PresentMonGateInputs GateInputs(Func<bool> gameRunning, Func<bool> fpsWanted) => new()
    {
        Mode = _mode, GameRunning = gameRunning, FpsWanted = fpsWanted,
        UserToolProvidesFps = () => Sources.Read().Fps is not null,
        OtherPresentMonToolRunning = OtherPresentMonToolRunning,
    };
}
