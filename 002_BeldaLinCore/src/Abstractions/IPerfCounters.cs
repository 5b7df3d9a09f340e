namespace BeldaLin.Core.Abstractions;

/// <summary>
/// CPU and GPU load, heat and throttling; a reading that isn't available is null.
/// </summary>
public interface IPerfCounters
{
    double GetCpuUtilizationPercent();
    /// <summary>Current CPU frequency as a percentage of its maximum.</summary>
    double GetCpuFrequencyPercent();
    double? GetGpuUtilizationPercent();
    double? GetCpuTemperatureCelsius();
    double? GetGpuTemperatureCelsius();
    /// <summary>Whether the thermal zone readings below exist on this PC.</summary>
    bool HasThermalZoneInstances { get; }
    /// <summary>The thermal zone's throttle reasons; 0 means none.</summary>
    uint? GetThrottleReasons();
    /// <summary>The thermal zone's passive limit; below 100 means it is holding the CPU back.</summary>
    double? GetPassiveLimitPercent();
}
