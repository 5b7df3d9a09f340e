/*
 * Checks WatcherLauncher, which starts a separate watcher process for a running game and reads
 * back the figures it writes. It also checks WatcherLoop, the watcher's own tick loop. The two
 * sides meet through the shared app-data store. The launcher keeps the watcher's pid through
 * WatchPidFile, and the loop writes live stats that the launcher treats as gone once they are
 * older than StaleAfter.
 */
using BeldaLin.Core.Performance;
using BeldaLin.Core.Watch;
using BeldaLin.Tests.Fakes;
using Xunit;

namespace BeldaLin.Tests.Watch;

public class WatcherLauncherTests
{
    private readonly FakeAppDataStore _store = new();
    private readonly FakeClock _clock = new();
    private readonly FakeProcessStartTimeQuery _running = new();
    private readonly FakeWatcherSpawner _spawner = new();
    /// <summary>
    /// These flags are read through the launcher's callbacks, so a test can flip them between
    /// calls.
    /// </summary>
    private bool _game = true, _gameMode;
    private int _ownRecordingStops;

    /// <summary>Built as AppServices builds it.</summary>
    private WatcherLauncher Launcher() => new(new WatchPidFile(_store, _running), _spawner, _store, _clock,
        () => _gameMode, () => _game, new FakeLogSink(), onBeforeOwnWatcherStart: () => _ownRecordingStops++)
        { KeepWatching = true };

    [Fact]
    public void A_watcher_starts_once_for_a_running_game_and_its_live_figures_are_read_back()
    {
        var launcher = Launcher();
        _gameMode = true;

        // The first call spawns the watcher and counts one own-recording stop. The second call
        // finds the pid running and does not spawn again.
        Assert.True(launcher.EnsureWatcher());
        _running.Running[4242] = _clock.UtcNow;   // the watcher process is up
        Assert.True(launcher.EnsureWatcher());
        Assert.Equal((1, 1), (_spawner.Starts, _ownRecordingStops));

        // The watcher's side: it reads the Game Mode state and writes its figures.
        Assert.True(WatcherLoop.ReadGameModeOn(_store));
        // 120 present times spaced 10 ms apart give an average of 100 fps.
        var presents = Enumerable.Range(0, 120).Select(i => i * 10.0).ToList();
        var loop = new WatcherLoop(_store, _clock, () => true, () => LiveFrameStats.Compute(presents));
        Assert.True(loop.Tick());
        _clock.Advance(TimeSpan.FromSeconds(1));
        Assert.True(loop.Tick());

        Assert.Equal(100, launcher.ReadLive()!.AvgFps, 3);
        Assert.True(launcher.ReadWatcherCost() is ({ } cpu, { } mb) && cpu >= 0 && mb > 0);
        // A watcher that stopped writing reads as gone.
        _clock.Advance(WatcherLauncher.StaleAfter + TimeSpan.FromSeconds(1));
        Assert.Null(launcher.ReadLive());
        Assert.Equal((null, null), launcher.ReadWatcherCost());
    }

    [Fact]
    public void No_watcher_without_a_game_with_a_known_pid_or_with_keep_watching_off()
    {
        var launcher = Launcher();
        _game = false;
        Assert.False(launcher.EnsureWatcher());
        _game = true;
        launcher.KeepWatching = false;
        Assert.False(launcher.EnsureWatcher());
        Assert.Equal(0, _spawner.Starts);
    }

    [Fact]
    public void A_failed_start_waits_before_trying_again()
    {
        var launcher = Launcher();
        _spawner.NextPid = null;

        // The failed start counts as one attempt. The next call within RetryAfter makes no
        // attempt, and the call after RetryAfter makes one more.
        Assert.False(launcher.EnsureWatcher());
        Assert.False(launcher.EnsureWatcher());
        _clock.Advance(WatcherLauncher.RetryAfter);
        Assert.False(launcher.EnsureWatcher());
        Assert.Equal(2, _spawner.Starts);
    }

    [Fact]
    public void A_recycled_pid_is_not_taken_for_the_watcher()
    {
        var launcher = Launcher();
        _running.Running[4242] = _clock.UtcNow;
        launcher.EnsureWatcher();
        // The watcher exits; a later watcher-image process gets its PID.
        _running.Running[4242] = _clock.UtcNow.AddMinutes(5);

        Assert.True(launcher.EnsureWatcher());
        Assert.Equal(2, _spawner.Starts);
    }

    [Fact]
    public void The_watcher_loop_ends_when_the_game_goes_or_never_shows()
    {
        var game = true;
        var loop = new WatcherLoop(_store, _clock, () => game, () => null);
        Assert.True(loop.Tick());
        game = false;
        Assert.False(loop.Tick());

        var idle = new WatcherLoop(_store, _clock, () => false, () => null);
        Assert.True(idle.Tick());
        // A loop whose game never appears ends once StartGrace has passed.
        _clock.Advance(WatcherLoop.StartGrace);
        Assert.False(idle.Tick());
    }
}
