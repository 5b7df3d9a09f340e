namespace BeldaLin.Core.Abstractions;

/// <summary>
/// System-wide counters for the telemetry ring, read between Open and Close.
/// </summary>
public interface ISystemCounters
{
    void Open();
    void Close();
    SystemCounterReading Read();
}
