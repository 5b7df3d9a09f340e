using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Beta;
using BeldaLin.Tests.Fakes;
using Xunit;

namespace BeldaLin.Tests.Beta;

public class BlackoutTests
{
    [Fact]
    public void Covers_the_other_monitors_and_uncovers_them_on_alt_tab()
    {
        var monitors = new FakeMonitorEnumerator();
        monitors.Monitors.Add(new MonitorBounds(@"\\.\DISPLAY1", 0, 0, 2560, 1440, true));
        monitors.Monitors.Add(new MonitorBounds(@"\\.\DISPLAY2", 2560, 0, 1920, 1080, false));
        var host = new FakeBlackoutOverlayHost();
        var blackout = new BlackoutController(monitors, host);

        Assert.Equal(1, blackout.Enable(0.75, autoRestore: true));
        Assert.Equal(new CoverBounds(1, @"\\.\DISPLAY2", 2560, 0, 1920, 1080), Assert.Single(host.Covered));
        blackout.OnForegroundChanged(isGame: false);
        Assert.False(host.Visible);
        blackout.OnForegroundChanged(isGame: true);
        Assert.True(host.Visible);

        blackout.Disable();
        Assert.Empty(host.Covered);
    }

    [Fact]
    public void Covers_nothing_on_a_single_monitor()
    {
        var monitors = new FakeMonitorEnumerator();
        monitors.Monitors.Add(new MonitorBounds(@"\\.\DISPLAY1", 0, 0, 2560, 1440, true));
        var host = new FakeBlackoutOverlayHost();

        Assert.Equal(0, new BlackoutController(monitors, host).Enable(1.0, autoRestore: true));
        Assert.Empty(host.Covered);
    }
}
