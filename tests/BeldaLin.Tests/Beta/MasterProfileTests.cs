/*
 * Exercises the master profile service over fakes for mouse, display, audio defaults and power.
 * The service snapshots their state, compares live state against that snapshot and writes saved
 * values back. Each test captures first and then mutates the shared fakes to simulate drift. Check
 * and Enforce return one entry per item, with the mouse item first and the console output item
 * third.
 */
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Beta;
using BeldaLin.Core.Models;
using BeldaLin.Tests.Fakes;
using Xunit;

namespace BeldaLin.Tests.Beta;

public class MasterProfileTests
{
    /// <summary>
    /// A zeroed mouse state is the baseline that gets captured, and Enforce is later expected to
    /// restore it.
    /// </summary>
    private readonly FakeMouseSettings _mouse = new() { State = new MouseState(0, 0, 0) };
    private readonly FakeDisplayControl _display = new();
    private readonly FakeAudioDefaults _audio = new();
    /// <summary>
    /// The power fake wraps a control whose active plan is "plan-a". No test here changes it.
    /// </summary>
    private readonly FakePowerSettings _power = new(new FakePowerControl { Active = "plan-a" });
    private readonly MasterProfileService _master;

    public MasterProfileTests()
    {
        // One primary display whose current mode is also one of its available modes. The second
        // test swaps the current mode for one that is not in this list.
        _display.Displays.Add(new DisplayInfo
        {
            DeviceName = @"\\.\DISPLAY1", IsPrimary = true, CurrentMode = new DisplayMode(2560, 1440, 240),
            AvailableModes = { new DisplayMode(2560, 1440, 240), new DisplayMode(2560, 1440, 60) },
        });
        // Two render endpoints with the headset as console default, so switching the default to
        // the speakers later counts as drift.
        _audio.Endpoints[AudioFlow.Render].Add(new AudioEndpoint("headset", "Headset"));
        _audio.Endpoints[AudioFlow.Render].Add(new AudioEndpoint("speakers", "Speakers"));
        _audio.Defaults[(AudioFlow.Render, AudioRole.Console)] = "headset";
        _master = new MasterProfileService(new FakeAppDataStore(), _mouse, _display, _audio, _power);
    }

    [Fact]
    public void Captures_finds_a_drift_and_enforces_it_back()
    {
        // Capture has to come first. Before it, Check reports every item as Unknown, as the second
        // test shows.
        Assert.True(_master.Capture().Saved);
        _mouse.State = new MouseState(1, 6, 10);
        _audio.Defaults[(AudioFlow.Render, AudioRole.Console)] = "speakers";

        var checks = _master.Check();
        // Only the mouse (index 0) and the console output (index 2) changed, so those two read
        // Drift and the rest read Locked.
        Assert.Equal(new[] { MasterItemStatus.Drift, MasterItemStatus.Locked, MasterItemStatus.Drift, MasterItemStatus.Locked },
            checks.Select(c => c.Status));
        Assert.Equal("Output (console): saved Headset, now Speakers.", checks[2].Description);

        // Enforce mirrors Check: the drifted items come back Fixed and the unchanged ones
        // AlreadyLocked.
        var results = _master.Enforce();
        Assert.Equal(new[] { MasterEnforceOutcome.Fixed, MasterEnforceOutcome.AlreadyLocked, MasterEnforceOutcome.Fixed, MasterEnforceOutcome.AlreadyLocked },
            results.Select(r => r.Outcome));
        Assert.Equal(new MouseState(0, 0, 0), _mouse.State);
        Assert.Equal("headset", _audio.Defaults[(AudioFlow.Render, AudioRole.Console)]);
    }

    [Fact]
    public void Enforcing_one_item_skips_a_rate_the_monitor_lacks_and_nothing_saved_is_unknown()
    {
        // Nothing has been captured yet, so no item has a baseline to compare against.
        Assert.All(_master.Check(), c => Assert.Equal(MasterItemStatus.Unknown, c.Status));

        _master.Capture();
        _display.Displays[0].CurrentMode = new DisplayMode(1920, 1080, 60);
        _mouse.State = new MouseState(1, 6, 10);

        // Enforcing only the display kind yields a single Skipped result. The drifted mouse is
        // left alone, which shows that other kinds are not touched.
        var result = Assert.Single(_master.Enforce(MasterItemKind.Display));
        Assert.Equal(MasterEnforceOutcome.Skipped, result.Outcome);
        Assert.Equal(new MouseState(1, 6, 10), _mouse.State);
    }
}
