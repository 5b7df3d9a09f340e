/*
 * Contracts for named sensor sources, a startable, stoppable and disposable sampler that returns
 * snapshots, and raw sensor rows.
 */
namespace BeldaLin.Core.SystemMonitor;

public interface IMonitoringSource
{
    string Name { get; }
    bool TryRead(out SensorReadings readings);
}

public interface ISystemSampler : IDisposable
{
    void Start();
    void Stop();
    SystemSnapshot Sample();
}

public interface ILibreHardwareMonitorRows
{
    /// <summary>
    /// Each row is a string-keyed dictionary whose values may be null.
    /// </summary>
    IReadOnlyList<IReadOnlyDictionary<string, object?>> ReadSensors();
}

public enum MonitorState { Sampling, PausedHidden, PausedForGame }
