/*
 * Counter readings the test sets: each getter returns its property, GPU values start as null and
 * the CPU values start with fixed readings.
 */
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Tests.Fakes;

public sealed class FakePerfCounters : IPerfCounters
{
    public double CpuUtilization { get; set; } = 20;
    public double CpuFrequency { get; set; } = 100;
    public double? GpuUtilization { get; set; }
    public double? CpuTemperature { get; set; } = 60;
    public double? GpuTemperature { get; set; }
    public bool HasThermalZoneInstances { get; set; } = true;
    public uint? ThrottleReasons { get; set; } = 0;
    public double? PassiveLimit { get; set; } = 100;

    public double GetCpuUtilizationPercent() => CpuUtilization;
    public double GetCpuFrequencyPercent() => CpuFrequency;
    public double? GetGpuUtilizationPercent() => GpuUtilization;
    public double? GetCpuTemperatureCelsius() => CpuTemperature;
    public double? GetGpuTemperatureCelsius() => GpuTemperature;
    public uint? GetThrottleReasons() => ThrottleReasons;
    public double? GetPassiveLimitPercent() => PassiveLimit;
}
