namespace BeldaLin.Core.Sleep;

/// <summary>A load reading. null means "unknown".</summary>
public readonly record struct LoadSample(double? GpuPercent, double? CpuPercent);

/// <summary>Reads the GPU and CPU load of a process and releases the counters it holds.</summary>
public interface ILoadProbe
{
    /// <summary>
    /// processName is matched against "Process" category instance names after
    /// SleepExclusions.DisplayName; null fields in the result mean unknown, not zero.
    /// </summary>
    LoadSample Read(int pid, string processName);
    /// <summary>
    /// Release frees all counters, and the next Read builds them again.
    /// </summary>
    void Release();
}

public readonly record struct KnownGameState(bool Running, string Name);
