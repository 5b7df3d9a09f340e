using System.Text.Json;
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Performance;

namespace BeldaLin.Core.Watch;

/// <summary>
/// "Keep watching": while it is on and a game with a known PID runs, a background watcher process
/// records the session, so it goes on when the window closes. EnsureWatcher starts one when none
/// runs (the window's own recording stops first) and says whether a watcher owns the frames;
/// ReadLive and ReadWatcherCost read back what the watcher writes.
/// </summary>
public sealed class WatcherLauncher
{
    /// <summary>Live figures older than this are from a watcher that has gone.</summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromSeconds(5);
    /// <summary>Wait after a failed start before trying again.</summary>
    public static readonly TimeSpan RetryAfter = TimeSpan.FromSeconds(30);

    private readonly WatchPidFile _pidFile;
    private readonly IWatcherSpawner _spawner;
    private readonly IAppDataStore _store;
    private readonly IClock _clock;
    private readonly Func<bool> _engineActive;
    private readonly Func<bool> _gameRunning;
    private readonly ILogSink _log;
    private readonly Action? _onBeforeOwnWatcherStart;
    private DateTime _retryAt = DateTime.MinValue;
    private bool? _gameModeWritten;
    private int _starting;

    public WatcherLauncher(WatchPidFile pidFile, IWatcherSpawner spawner, IAppDataStore store, IClock clock,
        Func<bool> engineActive, Func<bool> gameRunning, ILogSink log, Action? onBeforeOwnWatcherStart = null)
    {
        _pidFile = pidFile ?? throw new ArgumentNullException(nameof(pidFile));
        _spawner = spawner ?? throw new ArgumentNullException(nameof(spawner));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _engineActive = engineActive ?? throw new ArgumentNullException(nameof(engineActive));
        _gameRunning = gameRunning ?? throw new ArgumentNullException(nameof(gameRunning));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _onBeforeOwnWatcherStart = onBeforeOwnWatcherStart;
    }

    public bool KeepWatching { get; set; }

    /// <summary>True when a watcher runs (or was just started) and so owns the game's frames.</summary>
    public bool EnsureWatcher()
    {
        if (!KeepWatching || !_gameRunning()) return false;
        // The watcher stamps its session segments with the window's Game Mode state.
        bool gameModeOn = _engineActive();
        if (_gameModeWritten != gameModeOn)
        {
            _store.WriteTextAtomic(WatcherLoop.GameModeFile, gameModeOn ? "1" : "0");
            _gameModeWritten = gameModeOn;
        }
        if (_pidFile.ReadLivePid() is not null) return true;
        if (_clock.UtcNow < _retryAt || Interlocked.Exchange(ref _starting, 1) == 1) return false;
        try
        {
            // Not under a lock: this stops the window's recorder, which may be calling in.
            _onBeforeOwnWatcherStart?.Invoke();
            var pid = _spawner.Start();
            if (pid is null)
            {
                _retryAt = _clock.UtcNow + RetryAfter;
                _log.Log("Warn", "[Watcher] The background watcher could not be started.");
                return false;
            }
            _pidFile.Write(pid.Value);
            _log.Log("Info", $"[Watcher] Background watcher started (PID {pid}).");
            return true;
        }
        finally { Interlocked.Exchange(ref _starting, 0); }
    }

    /// <summary>The watcher's live FPS, or null when it has none or has gone.</summary>
    public LiveFrameStats? ReadLive() =>
        ReadLiveFile() is { AvgFps: { } avg, Low1PercentFps: { } low } ? new LiveFrameStats(avg, low) : null;

    /// <summary>The watcher's own CPU share and memory in MB; nulls when it isn't running.</summary>
    public (double? CpuPercent, double? MemoryMb) ReadWatcherCost() =>
        ReadLiveFile() is { } live ? (live.CpuPercent, live.MemoryMb) : (null, null);

    private WatchLive? ReadLiveFile()
    {
        try
        {
            var live = JsonSerializer.Deserialize<WatchLive>(_store.ReadText(WatcherLoop.LiveFile) ?? "null");
            return live is not null && _clock.UtcNow - live.WrittenUtc <= StaleAfter ? live : null;
        }
        catch { return null; }
    }
}
