/*
 * Drives GamingSleepService with a foreground-window probe, a per-process load probe and a
 * settable clock, ticking it at chosen seconds to check when the hub rests and wakes. Changed
 * events go through the registry built by SleepWiring to the targets. There the tuning object
 * records whether the hub is resting and how many trims ran.
 */
using BeldaLin.Core.Sleep;
using BeldaLin.Tests.Fakes;
using Xunit;

namespace BeldaLin.Tests.Sleep;

public class SleepTests
{
    private const int HubPid = 1;
    private static readonly ScreenRect Screen = new(0, 0, 1920, 1080);

    private readonly FakeForegroundProbe _foreground = new();
    private readonly FakeLoadProbe _load = new();
    private readonly FakeMonotonicClock _clock = new();
    private readonly GamingSleepService _sleep;

    /// <summary>
    /// The known-game callback reports no known game every time. Sleep decisions therefore come
    /// only from the foreground window and its load.
    /// </summary>
    public SleepTests() =>
        _sleep = new GamingSleepService(_foreground, _load, _clock, () => new KnownGameState(false, ""), hubPid: HubPid);

    private static ForegroundWindowInfo Window(int pid, string name, ScreenRect rect, bool caption = false) =>
        new(pid, name, rect, Screen, caption);

    private void TickAt(double seconds) { _clock.Seconds = seconds; _sleep.Tick(); }

    [Fact]
    public void The_hub_rests_while_a_fullscreen_game_holds_the_foreground_and_wakes_after_it_leaves()
    {
        var tuning = new FakeHubProcessTuning();
        var rested = new List<bool>();
        var registry = SleepWiring.Build(new SleepTargets(s => rested.Add(s.Asleep), _ => { }, _ => { }, _ => { },
            _ => { }, _ => { }, _ => { }, tuning));
        _sleep.Changed += registry.Apply;

        _foreground.Current = Window(42, "game.exe", Screen);
        _load.Loads[42] = new LoadSample(95, 60);
        // A window covering the whole screen rect puts the hub to sleep on the first tick. The
        // reason is Fullscreen, one trim runs, and the game name drops its .exe.
        TickAt(0);
        Assert.True(_sleep.IsAsleep);
        Assert.Equal(SleepReason.Fullscreen, _sleep.Reason);
        Assert.Equal("game", _sleep.GameName);
        Assert.True(tuning.Resting);
        Assert.Equal(1, tuning.Trims);

        // The game exits: the desktop takes the foreground; the hub waits out the exit delay.
        _foreground.Current = Window(7, "explorer.exe", Screen);
        TickAt(5);
        Assert.True(_sleep.IsAsleep);
        // Five seconds after the desktop takes focus the hub is still asleep. It wakes only once
        // ExitDelaySeconds have passed after that tick.
        TickAt(5 + GamingSleepService.ExitDelaySeconds);
        Assert.False(_sleep.IsAsleep);
        Assert.False(tuning.Resting);
        Assert.Equal([true, false], rested);
    }

    [Fact]
    public void A_windowed_app_rests_the_hub_only_after_sustained_load_and_a_browsers_cpu_never_does()
    {
        var windowed = new ScreenRect(100, 100, 1100, 800);
        _foreground.Current = Window(42, "game.exe", windowed, caption: true);
        _load.Loads[42] = new LoadSample(80, null);
        // A captioned window at load 80 leaves the hub awake at ticks 0 and 5. By tick 10 the hub
        // rests with reason Load.
        TickAt(0);
        TickAt(5);
        Assert.False(_sleep.IsAsleep);
        TickAt(10);
        Assert.Equal(SleepReason.Load, _sleep.Reason);

        var other = new GamingSleepService(_foreground, _load, _clock, () => new KnownGameState(false, ""), HubPid);
        _foreground.Current = Window(43, "chrome.exe", windowed, caption: true);
        _load.Loads[43] = new LoadSample(0, 300);
        // With the sample (0, 300), the second service stays awake at every tick from 20 to 60
        // seconds.
        for (var t = 20; t <= 60; t += 5) { _clock.Seconds = t; other.Tick(); }
        Assert.False(other.IsAsleep);
    }
}
