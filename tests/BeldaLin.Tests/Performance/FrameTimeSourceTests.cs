/*
 * Tests the frame-time chain. FallbackFrameTimeSource tries a primary source and moves to a
 * fallback when the primary cannot start. A gate built from MonitoringHub can stop the capture
 * before any source starts. The gate answers the FPS mode first, then whether a game runs, then
 * whether FPS is wanted, and only after these the checks for outside tools.
 */
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Performance;
using BeldaLin.Core.SystemMonitor;
using BeldaLin.Tests.Fakes;
using Xunit;

namespace BeldaLin.Tests.Performance;

public class FrameTimeSourceTests
{
    /// <summary>
    /// Both pids belong to the game, and the shared-memory entry in the gate test names 901.
    /// </summary>
    private static readonly HashSet<int> GamePids = new() { 900, 901 };

    /// <summary>Built as AppServices builds it: PresentMon first, ETW as the fallback, behind the hub's gate.</summary>
    private static (FallbackFrameTimeSource Source, FakeFrameTimeSource Etw, FakeProcessLauncher Launcher) Build(
        MonitoringHub hub, FakeFrameTimeSource? etw = null)
    {
        var launcher = new FakeProcessLauncher();
        // The locator points at a temp folder with no install, so the primary cannot start and the
        // fallback takes over.
        var presentMon = new PresentMonFrameTimeSource(launcher, new FakeAppDataStore(),
            new PresentMonLocator(Path.Combine(Path.GetTempPath(), "no-presentmon-here")), null, "BeldaLin");
        etw ??= new FakeFrameTimeSource();
        // The gate's game-running and FPS-wanted inputs are fixed to true, so the hub's own inputs
        // decide: the mode, FPS from a user tool, and other capture tools.
        var source = new FallbackFrameTimeSource(presentMon, etw) { Gate = hub.GateInputs(() => true, () => true).Evaluate };
        return (source, etw, launcher);
    }

    /// <summary>
    /// The mode is Auto and our own pid is 1. Pid 60 reports an exe inside our tools folder, and
    /// every other pid reports an outside path.
    /// </summary>
    private static MonitoringHub Hub(FakeProcessSnapshot? processes = null, FakeRtssMemory? rtss = null) =>
        new(new MonitoringSourceSelector(new IMonitoringSource[] { new RtssFpsSource(rtss ?? new FakeRtssMemory(), () => GamePids) }),
            processes ?? new FakeProcessSnapshot(), () => FpsSourceMode.Auto, ownPid: 1,
            exePathOf: pid => pid == 60 ? "/opt/BeldaLin/tools/PresentMon/PresentMon-2.6.0-x64.exe" : "/other/PresentMon.exe",
            ownPresentMonFolder: "/opt/BeldaLin/tools/PresentMon");

    [Fact]
    public void Without_PresentMon_the_game_is_captured_through_ETW()
    {
        var (source, etw, launcher) = Build(Hub());

        source.Start(GamePids);
        // Presents added after Start still reach Drain, in the order they were added.
        etw.Presents.AddRange(new[] { 0.0, 16.7, 33.4 });

        Assert.Same(etw, source.ActiveSource);
        Assert.Same(GamePids, etw.StartedWith);
        Assert.Equal(new[] { 0.0, 16.7, 33.4 }, source.Drain());
        // Nothing is launched, since the primary found no executable.
        Assert.Empty(launcher.Launched);
        Assert.True(source.IsAvailable);
        source.Stop();
        Assert.False(etw.Running);
    }

    [Fact]
    public void A_primary_whose_session_fails_hands_the_same_pids_to_the_fallback()
    {
        var primary = new FakeFrameTimeSource { FailOnStart = true };
        var fallback = new FakeFrameTimeSource();
        // No gate is set here, so nothing blocks the start.
        var source = new FallbackFrameTimeSource(primary, fallback);

        source.Start(GamePids);

        Assert.False(primary.Running);
        Assert.Same(fallback, source.ActiveSource);
        // The fallback receives the same set instance, not a copy.
        Assert.Same(GamePids, fallback.StartedWith);
    }

    [Fact]
    public void The_gate_keeps_the_capture_off_while_the_users_RTSS_shows_the_games_fps()
    {
        // RTSS header ('RTSS', v2.0, entry size 284, entries at 32, 1 entry) and the game's entry:
        // 120 frames between ticks 10000 and 11000.
        var mem = new byte[32 + 284];
        // Each value is written as 32 bits in machine byte order. The entry's fields sit at 268,
        // 272 and 276 from the entry's start at 32.
        foreach (var (at, value) in new[] { (0, 0x52545353u), (4, 0x00020000u), (8, 284u), (12, 32u), (16, 1u),
                     (32, 901u), (32 + 268, 10000u), (32 + 272, 11000u), (32 + 276, 120u) })
            BitConverter.GetBytes(value).CopyTo(mem, at);
        var hub = Hub(rtss: new FakeRtssMemory { Bytes = mem });
        var (source, etw, _) = Build(hub);

        source.Start(GamePids);

        // 120 frames across the 1000 ticks between the two stamps read back as 120 FPS.
        Assert.Equal(120, hub.Sources.Read().Fps);
        // The gate denies before the fallback is ever started, and the source reports the gate's
        // reason text as its error.
        Assert.Null(etw.StartedWith);
        Assert.False(source.IsAvailable);
        Assert.Equal(PresentMonGate.Reason(GateDecision.DenyUserToolHasFps), source.ErrorMessage);
        Assert.Empty(source.Drain());
    }

    [Fact]
    public void Only_a_PresentMon_that_is_neither_ours_nor_our_child_closes_the_gate()
    {
        var ours = new FakeProcessSnapshot();
        // Pid 50's parent is 1, our own pid, so it counts as our child. Pid 60 has another parent,
        // but its path lies in our tools folder.
        ours.Processes.Add(new ProcSnap(50, 1, "PresentMon-2.6.0-x64.exe"));   // our child
        ours.Processes.Add(new ProcSnap(60, 7, "PresentMon-2.6.0-x64.exe"));   // our install folder
        var other = new FakeProcessSnapshot();
        other.Processes.Add(new ProcSnap(70, 7, "PresentMonService.exe"));

        Assert.Equal(GateDecision.Allow, Hub(ours).GateInputs(() => true, () => true).Evaluate());
        // Pid 70 has neither our parent nor a path in our folder, so the gate denies.
        Assert.Equal(GateDecision.DenyOtherToolRunning, Hub(other).GateInputs(() => true, () => true).Evaluate());
    }

    [Theory]
    [InlineData(FpsSourceMode.Off, true, true, GateDecision.DenyOff)]
    [InlineData(FpsSourceMode.MyToolsOnly, true, true, GateDecision.DenyMyToolsOnly)]
    [InlineData(FpsSourceMode.Auto, false, true, GateDecision.DenyNoGame)]
    [InlineData(FpsSourceMode.Auto, true, false, GateDecision.DenyNotWanted)]
    public void The_gate_answers_the_mode_first_then_the_game_then_the_wish_for_fps(
        FpsSourceMode mode, bool game, bool wanted, GateDecision expected)
    {
        // The inputs that are checked later would all deny, so each case shows that the earlier
        // check's answer wins.
        var inputs = new PresentMonGateInputs
        {
            Mode = () => mode, GameRunning = () => game, FpsWanted = () => wanted,
            UserToolProvidesFps = () => true, OtherPresentMonToolRunning = () => true,
        };
        Assert.Equal(expected, inputs.Evaluate());
    }
}
