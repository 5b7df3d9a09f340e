using BeldaLin.Core.Abstractions;
using BeldaLin.Core.GameMode;
using BeldaLin.Core.Games;
using BeldaLin.Core.Performance;
using BeldaLin.Core.Protection;
using BeldaLin.Tests.Fakes;
using Xunit;

namespace BeldaLin.Tests.Performance;

public class SessionRecorderTests
{
    [Fact]
    public void A_game_played_from_start_to_stop_is_saved_with_its_frame_and_thermal_figures()
    {
        var store = new FakeAppDataStore { Folder = Directory.CreateTempSubdirectory().FullName };
        var fs = new FakeFileSystem();
        var clock = new FakeClock();
        var snapshot = new FakeProcessSnapshot();
        var frames = new FakeFrameTimeSource();
        var index = new GameExeIndex(fs, new GameLibraryLocator(fs, new FakeRegistry()), store);
        index.AddUserGame(@"C:\Games\Hero\hero.exe");
        var watcher = new GameWatcher(snapshot, index, clock);
        var thermal = new ThermalSampler(new FakePerfCounters { CpuTemperature = 71 }, clock);
        // Built as AppServices builds it, with Game Mode on.
        using var recorder = new SessionRecorder(store, frames, thermal, watcher, clock, () => new GameModeConfig(),
            () => true, isWindowsGameModeOnProvider: () => true) { IsSessionReportEnabled = true };

        snapshot.Processes.Add(new ProcSnap(50, 1, "hero.exe"));
        watcher.Poll();
        watcher.Poll();
        frames.Presents.AddRange(Enumerable.Range(0, 601).Select(i => i * 1000.0 / 60));   // 10 s at 60 FPS
        thermal.Sample();
        snapshot.Processes.Clear();
        clock.Advance(TimeSpan.FromSeconds(90));
        watcher.Poll();

        var session = Assert.Single(recorder.LoadAllSessions());
        Directory.Delete(store.Folder, recursive: true);
        Assert.Equal(("hero.exe", 90.0, true), (session.GameExe, session.DurationSeconds, session.IsGameModeOn));
        Assert.Equal(new HashSet<int> { 50 }, frames.StartedWith);
        Assert.False(frames.Running);
        Assert.Equal(600, session.FrameStats.ValidFramesCount);
        Assert.Equal(60.0, session.FrameStats.AvgFps, 3);
        Assert.Equal(71.0, session.ThermalSummary.MaxCpuTempCelsius);
    }
}
