/*
 * Returns the monitor list the test fills.
 */
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Tests.Fakes;

public sealed class FakeMonitorEnumerator : IMonitorEnumerator
{
    public List<MonitorBounds> Monitors { get; } = new();
    public IReadOnlyList<MonitorBounds> GetMonitors() => Monitors;
}
