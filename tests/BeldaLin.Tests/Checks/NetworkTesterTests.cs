/*
 * Tests how the network tester grades added latency while a fake download load runs. Pings taken
 * under load are compared with idle ones, and a large rise grades F with a bufferbloat diagnosis.
 * The run is blocked and graded F when a game is running, when the load ends before any loaded
 * ping, or when the download fails.
 */
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Checks;
using BeldaLin.Tests.Fakes;
using Xunit;

namespace BeldaLin.Tests.Checks;

public class NetworkTesterTests
{
    private readonly FakePinger _pinger = new();
    private readonly FakeHttpLoad _load = new();
    private readonly FakeGameActivity _activity = new();

    // As AppServices builds it, with no waits between pings.
    private NetworkTester Tester() => new(_pinger, _load, new FakeGatewayFinder(), _activity, 0, 0);

    [Fact]
    public async Task Grades_a_calm_link_apart_from_a_bloated_one()
    {
        // Long enough for the ping loop to start on a busy thread pool.
        _load.Duration = TimeSpan.FromMilliseconds(500);
        // With the default ping replies the link grades A.
        var calm = await Tester().RunTestAsync();

        // Replies read the load's Running flag at ping time: 10 ms idle and 90 ms under load, an
        // 80 ms rise that is above 60.
        _pinger.Reply = _ => new PingResult(true, _load.Running ? 90 : 10);
        var bloated = await Tester().RunTestAsync();

        Assert.Equal(NetworkGrade.A, calm.Grade);
        Assert.Equal(NetworkGrade.F, bloated.Grade);
        Assert.True(bloated.AddedLatencyMs > 60);
        Assert.Contains("bufferbloat", bloated.Diagnosis);
        // The gateway from the fake finder, router.test, is among the hosts pinged.
        Assert.Contains("router.test", _pinger.Hosts);
    }

    [Fact]
    public async Task Refuses_to_run_during_a_game()
    {
        _activity.IsGameRunning = true;

        var result = await Tester().RunTestAsync();

        Assert.True(result.IsBlocked);
        Assert.Equal(NetworkGrade.F, result.Grade);
        // No ping at all is sent while a game runs.
        Assert.Empty(_pinger.Hosts);
    }

    [Fact]
    public async Task A_download_over_before_any_loaded_ping_is_not_graded()
    {
        // A zero duration ends the download before any loaded ping can be taken.
        _load.Duration = TimeSpan.Zero;

        var result = await Tester().RunTestAsync();

        Assert.True(result.IsBlocked);
        Assert.Equal(NetworkGrade.F, result.Grade);
    }

    [Fact]
    public async Task A_failed_download_ends_the_test_as_failed_not_graded()
    {
        // The download error text must surface in BlockedReason.
        _load.Error = "Connection refused";

        var result = await Tester().RunTestAsync();

        Assert.True(result.IsBlocked);
        Assert.Equal(NetworkGrade.F, result.Grade);
        Assert.Contains("Connection refused", result.BlockedReason);
    }
}
