/*
 * Checks MonitorSession, which samples only while both window and page are visible and no game is
 * running, unless keep-monitoring-during-games is on. Changing a visibility or game flag updates
 * State, starts or stops the sampler and raises StateChanged. Tick samples only in the Sampling
 * state.
 */
using BeldaLin.Core.SystemMonitor;
using BeldaLin.Tests.Fakes;
using Xunit;

namespace BeldaLin.Tests.SystemMonitor;

public class MonitorSessionTests
{
    private static SystemSnapshot Snapshot() => new EmptySampler().Sample() with
    {
        CpuTotalPercent = 40, RamUsedBytes = 4e9, RamTotalBytes = 16e9, GpuPercent = 75,
        DiskBytesPerSecond = 2e6, NetBytesPerSecond = 5e5,
    };

    [Fact]
    public void A_visible_page_samples_each_tick_into_its_histories()
    {
        var sampler = new FakeSystemSampler { Next = Snapshot() };
        using var session = new MonitorSession(sampler);
        // Nothing is visible yet, so Tick returns false.
        Assert.False(session.Tick());

        session.WindowVisible = true;
        session.PageVisible = true;

        Assert.Equal(MonitorState.Sampling, session.State);
        Assert.True(sampler.Running);
        Assert.True(session.Tick());
        Assert.Same(sampler.Next, session.Latest);
        // RAM is kept as a percent: 4e9 of 16e9 bytes gives 25.
        Assert.Equal(new[] { 40.0, 25.0, 75.0, 2e6, 5e5 },
            new[] { session.Cpu, session.Ram, session.Gpu, session.Disk, session.Net }.Select(h => h.ToList().Single()));
    }

    [Fact]
    public void It_pauses_while_hidden_or_during_a_game_unless_told_to_keep_monitoring()
    {
        var sampler = new FakeSystemSampler();
        using var session = new MonitorSession(sampler) { WindowVisible = true, PageVisible = true };
        var changes = 0;
        session.StateChanged += () => changes++;

        session.GameRunning = true;
        Assert.Equal(MonitorState.PausedForGame, session.State);
        Assert.False(sampler.Running);
        Assert.False(session.Tick());

        session.KeepMonitoringDuringGames = true;
        Assert.Equal(MonitorState.Sampling, session.State);

        session.WindowVisible = false;
        Assert.Equal(MonitorState.PausedHidden, session.State);
        Assert.False(session.Tick());
        Assert.Equal(0, sampler.Samples);
        // Three changes are counted: to PausedForGame, back to Sampling, and to PausedHidden. The
        // flags set in the initialiser came before the handler was attached.
        Assert.Equal(3, changes);
    }
}
