namespace BeldaLin.Core.Abstractions;

/// <summary>
/// The connected monitors and their desktop bounds.
/// </summary>
public interface IMonitorEnumerator
{
    IReadOnlyList<MonitorBounds> GetMonitors();
}
