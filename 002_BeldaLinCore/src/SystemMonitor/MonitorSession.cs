namespace BeldaLin.Core.SystemMonitor;

/// <summary>
/// The live System Monitor's state: the page and window visibility and the game flags decide,
/// through <see cref="MonitorPausePolicy"/>, whether it samples; each Tick while sampling takes
/// one snapshot and feeds the sparkline histories. The sampler runs only while sampling.
/// </summary>
public sealed class MonitorSession : IDisposable
{
    private readonly ISystemSampler _sampler;
    private bool _pageVisible, _windowVisible, _gameRunning, _keepMonitoringDuringGames;

    public MonitorSession(ISystemSampler sampler)
    {
        _sampler = sampler ?? throw new ArgumentNullException(nameof(sampler));
        State = Evaluate();
    }

    /// <summary>Raised after <see cref="State"/> changes.</summary>
    public event Action? StateChanged;

    public MonitorState State { get; private set; }
    public SystemSnapshot? Latest { get; private set; }

    public SparkHistory Cpu { get; } = new();
    public SparkHistory Ram { get; } = new();
    public SparkHistory Gpu { get; } = new();
    public SparkHistory Disk { get; } = new();
    public SparkHistory Net { get; } = new();

    public bool PageVisible { get => _pageVisible; set { _pageVisible = value; Update(); } }
    public bool WindowVisible { get => _windowVisible; set { _windowVisible = value; Update(); } }
    public bool GameRunning { get => _gameRunning; set { _gameRunning = value; Update(); } }
    public bool KeepMonitoringDuringGames
    {
        get => _keepMonitoringDuringGames;
        set { _keepMonitoringDuringGames = value; Update(); }
    }

    /// <summary>Takes one sample while sampling; false (nothing new) while paused.</summary>
    public bool Tick()
    {
        if (State != MonitorState.Sampling) return false;
        var s = _sampler.Sample();
        Latest = s;
        Cpu.Add(s.CpuTotalPercent ?? 0);
        Ram.Add(MonitorFormat.UsedPercent(s.RamUsedBytes, s.RamTotalBytes) ?? 0);
        Gpu.Add(s.GpuPercent ?? 0);
        Disk.Add(s.DiskBytesPerSecond ?? 0);
        Net.Add(s.NetBytesPerSecond ?? 0);
        return true;
    }

    public void SetLatestForPreview(SystemSnapshot snapshot) => Latest = snapshot;

    private MonitorState Evaluate() =>
        MonitorPausePolicy.Evaluate(_pageVisible, _windowVisible, _gameRunning, _keepMonitoringDuringGames);

    private void Update()
    {
        var next = Evaluate();
        if (next == State) return;
        State = next;
        if (next == MonitorState.Sampling) _sampler.Start();
        else _sampler.Stop();
        StateChanged?.Invoke();
    }

    public void Dispose()
    {
        _sampler.Stop();
        _sampler.Dispose();
    }
}
