/*
 * Tests that SessionRecorder follows GameWatcher as a game starts and stops, captures frame times
 * and thermal samples, and saves a session when the game ends. Play adds a process, polls,
 * advances the clock, removes the process and waits out the watcher's grace.
 */
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.GameMode;
using BeldaLin.Core.Games;
using BeldaLin.Core.Performance;
using BeldaLin.Core.Protection;
using BeldaLin.Tests.Fakes;
using Xunit;

namespace BeldaLin.Tests.Performance;

public class SessionRecorderTests : IDisposable
{
    /// <summary>
    /// Uses a real temp folder because sessions are written to disk and read back. Dispose deletes
    /// it.
    /// </summary>
    private readonly FakeAppDataStore _store = new() { Folder = Directory.CreateTempSubdirectory().FullName };
    private readonly FakeClock _clock = new();
    private readonly FakeProcessSnapshot _snapshot = new();
    private readonly FakeFrameTimeSource _frames = new();
    private readonly GameWatcher _watcher;
    private readonly ThermalSampler _thermal;
    private readonly SessionRecorder _recorder;

    public SessionRecorderTests()
    {
        var fs = new FakeFileSystem();
        var index = new GameExeIndex(fs, new GameLibraryLocator(fs, new FakeRegistry()), _store);
        // Registering hero.exe as a user game lets the watcher recognise the process without a
        // library scan.
        index.AddUserGame(@"C:\Games\Hero\hero.exe");
        _watcher = new GameWatcher(_snapshot, index, _clock);
        _thermal = new ThermalSampler(new FakePerfCounters { CpuTemperature = 71 }, _clock);
        // Built as AppServices builds it, with Game Mode on.
        _recorder = new SessionRecorder(_store, _frames, _thermal, _watcher, _clock, () => new GameModeConfig(),
            () => true, isWindowsGameModeOnProvider: () => true) { IsSessionReportEnabled = true };
    }

    public void Dispose()
    {
        _recorder.Dispose();
        Directory.Delete(_store.Folder, recursive: true);
    }

    /// <summary>The game runs for the given time, then is gone until the watcher's 60 s grace has passed.</summary>
    private void Play(TimeSpan length, Action? whilePlaying = null)
    {
        _snapshot.Processes.Add(new ProcSnap(50, 1, "hero.exe"));
        _watcher.Poll();
        _watcher.Poll();
        whilePlaying?.Invoke();
        _clock.Advance(length);
        _watcher.Poll();
        _snapshot.Processes.Clear();
        _clock.Advance(TimeSpan.FromSeconds(60));
        _watcher.Poll();
    }

    [Fact]
    public void A_game_played_from_start_to_stop_is_saved_with_its_frame_and_thermal_figures()
    {
        Play(TimeSpan.FromSeconds(90), () =>
        {
            // 601 timestamps 1000/60 ms apart give 600 intervals over 10 s. That yields 600 valid
            // frames at 60 FPS.
            _frames.Presents.AddRange(Enumerable.Range(0, 601).Select(i => i * 1000.0 / 60));   // 10 s at 60 FPS
            _thermal.Sample();
        });

        // The session ends when the game was last seen, not when the watcher's grace ran out.
        var session = Assert.Single(_recorder.LoadAllSessions());
        // The duration is 90 s, not 150, because the 60 s grace is left out.
        Assert.Equal(("hero.exe", 90.0, true), (session.GameExe, session.DurationSeconds, session.IsGameModeOn));
        // The capture started with the game's pid alone.
        Assert.Equal(new HashSet<int> { 50 }, _frames.StartedWith);
        Assert.False(_frames.Running);
        Assert.Equal(600, session.FrameStats.ValidFramesCount);
        Assert.Equal(60.0, session.FrameStats.AvgFps, 3);
        Assert.Equal(71.0, session.ThermalSummary.MaxCpuTempCelsius);
    }

    [Fact]
    public void A_launcher_blip_shorter_than_30_seconds_is_no_session()
    {
        // A 4 s run is below the 30 s minimum, so nothing is saved and the status is TooShort.
        Play(TimeSpan.FromSeconds(4));

        Assert.Empty(_recorder.LoadAllSessions());
        Assert.Equal(CaptureStatus.TooShort, _recorder.Status);
    }
}
