using System.Diagnostics;
using System.Text.Json;
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Performance;
using BeldaLin.Core.SystemMonitor;

namespace BeldaLin.Core.Watch;

/// <summary>The watcher's live figures, as it last wrote them.</summary>
public sealed record WatchLive(DateTime WrittenUtc, double? AvgFps, double? Low1PercentFps,
    double? CpuPercent, double? MemoryMb);

/// <summary>
/// The watcher mode's headless loop: BeldaLin.exe started with <see cref="Argument"/> records the
/// game's session and, every second, writes the live FPS and its own CPU and memory cost to
/// <see cref="LiveFile"/>. It ends once the game has gone, or when no game shows within
/// <see cref="StartGrace"/>.
/// </summary>
public sealed class WatcherLoop
{
    public const string Argument = "--watcher";
    public const string LiveFile = "watcher-live.json";
    /// <summary>"1" while the window's Game Mode is on, written by <see cref="WatcherLauncher"/>.</summary>
    public const string GameModeFile = "watcher-gamemode.txt";
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(1);
    public static readonly TimeSpan StartGrace = TimeSpan.FromSeconds(30);

    private readonly IAppDataStore _store;
    private readonly IClock _clock;
    private readonly Func<bool> _gameRunning;
    private readonly Func<LiveFrameStats?> _pollLive;
    private readonly DateTime _startedUtc;
    private bool _seenGame;
    private TimeSpan? _lastCpuTime;
    private DateTime _lastCpuAt;

    public WatcherLoop(IAppDataStore store, IClock clock, Func<bool> gameRunning, Func<LiveFrameStats?> pollLive)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _gameRunning = gameRunning ?? throw new ArgumentNullException(nameof(gameRunning));
        _pollLive = pollLive ?? throw new ArgumentNullException(nameof(pollLive));
        _startedUtc = clock.UtcNow;
    }

    /// <summary>Whether the window's Game Mode was on when the launcher last looked.</summary>
    public static bool ReadGameModeOn(IAppDataStore store) => store.ReadText(GameModeFile) == "1";

    /// <summary>One round; false once the loop should end.</summary>
    public bool Tick()
    {
        if (!_gameRunning()) return !_seenGame && _clock.UtcNow - _startedUtc < StartGrace;
        _seenGame = true;
        var stats = _pollLive();
        var (cpu, mb) = OwnCost();
        _store.WriteTextAtomic(LiveFile, JsonSerializer.Serialize(
            new WatchLive(_clock.UtcNow, stats?.AvgFps, stats?.Low1PercentFps, cpu, mb)));
        return true;
    }

    public void Run(CancellationToken token = default)
    {
        while (Tick() && !token.WaitHandle.WaitOne(Interval)) { }
    }

    /// <summary>This process's CPU share since the last round, over all cores, and its working set.</summary>
    private (double? CpuPercent, double MemoryMb) OwnCost()
    {
        using var self = Process.GetCurrentProcess();
        var used = self.TotalProcessorTime;
        var now = _clock.UtcNow;
        double? cpu = _lastCpuTime is { } last && now > _lastCpuAt
            ? MonitorFormat.CpuPercent(used - last, now - _lastCpuAt, Environment.ProcessorCount)
            : null;
        _lastCpuTime = used;
        _lastCpuAt = now;
        return (cpu, self.WorkingSet64 / 1048576.0);
    }
}
