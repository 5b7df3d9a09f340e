/*
 * Checks that ScanRunGate runs one scan at a time and runs the startup scan only once. The local
 * scan counts its calls and returns a task that the test completes by hand.
 */
using BeldaLin.Core.Scan;
using Xunit;

namespace BeldaLin.Tests.Scan;

public class ScanRunGateTests
{
    [Fact]
    public async Task A_second_scan_is_refused_while_one_runs_and_the_startup_scan_runs_once()
    {
        var gate = new ScanRunGate();
        var release = new TaskCompletionSource();
        var runs = 0;
        Task Scan() { runs++; return release.Task; }

        var first = gate.TryRunAsync(Scan);
        Assert.True(gate.IsRunning);
        Assert.False(await gate.TryRunAsync(Scan));
        release.SetResult();
        Assert.True(await first);

        await gate.RunStartupOnceAsync(Scan);
        await gate.RunStartupOnceAsync(Scan);
        // Two calls are counted: the first TryRunAsync and the first startup run. The refused call
        // and the repeated startup call add none.
        Assert.Equal(2, runs);
        Assert.False(gate.IsRunning);
    }
}
