using System.Diagnostics;
using System.Runtime.Versioning;
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.Platform;

/// <summary>
/// IPerfCounters over Windows performance counters: Processor Information for CPU use and
/// frequency, GPU Engine (3D engines) for GPU use, Thermal Zone Information for temperature,
/// throttle reasons and passive limit. Rate counters read 0 on their first sample, so the
/// counters are kept between calls. Windows exposes no GPU temperature counter.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RealPerfCounters : IPerfCounters
{
    private const string ProcessorCategory = "Processor Information";
    private const string GpuEngineCategory = "GPU Engine";
    private const string ThermalCategory = "Thermal Zone Information";

    private readonly object _lock = new();
    private PerformanceCounter? _cpuUtility;
    private PerformanceCounter? _cpuFrequency;
    private readonly Dictionary<string, PerformanceCounter> _gpuEngines = new(StringComparer.Ordinal);
    private readonly Dictionary<string, PerformanceCounter> _thermal = new(StringComparer.Ordinal);

    public double GetCpuUtilizationPercent()
    {
        lock (_lock)
        {
            // Processor Utility tops 100 under turbo; Task Manager shows it capped.
            var v = Read(ref _cpuUtility, ProcessorCategory, "% Processor Utility", "_Total");
            return v.HasValue ? Math.Min(100, v.Value) : 0;
        }
    }

    public double GetCpuFrequencyPercent()
    {
        lock (_lock)
        {
            // With no reading the frequency counts as full, so it never suggests throttling.
            return Read(ref _cpuFrequency, ProcessorCategory, "% of Maximum Frequency", "_Total") ?? 100;
        }
    }

    public double? GetGpuUtilizationPercent()
    {
        lock (_lock)
        {
            try
            {
                var names = new PerformanceCounterCategory(GpuEngineCategory).GetInstanceNames()
                    .Where(n => n.EndsWith("engtype_3D", StringComparison.OrdinalIgnoreCase))
                    .ToHashSet(StringComparer.Ordinal);
                // Engine instances come and go with the processes that use them.
                foreach (var gone in _gpuEngines.Keys.Where(k => !names.Contains(k)).ToList())
                {
                    _gpuEngines[gone].Dispose();
                    _gpuEngines.Remove(gone);
                }
                double total = 0;
                foreach (var name in names)
                {
                    if (!_gpuEngines.TryGetValue(name, out var counter))
                        _gpuEngines[name] = counter = new PerformanceCounter(GpuEngineCategory, "Utilization Percentage", name, true);
                    try { total += counter.NextValue(); }
                    catch (InvalidOperationException) { /* the process ended between listing and reading */ }
                }
                return names.Count == 0 ? null : Math.Min(100, total);
            }
            catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
            {
                return null;
            }
        }
    }

    /// <summary>The hottest thermal zone; the counter is in kelvin.</summary>
    public double? GetCpuTemperatureCelsius()
    {
        var kelvin = ReadThermal("Temperature").Where(k => k > 0).DefaultIfEmpty(double.NaN).Max();
        return double.IsNaN(kelvin) ? null : kelvin - 273.15;
    }

    public double? GetGpuTemperatureCelsius() => null;

    public bool HasThermalZoneInstances
    {
        get
        {
            try
            {
                return PerformanceCounterCategory.Exists(ThermalCategory)
                    && new PerformanceCounterCategory(ThermalCategory).GetInstanceNames().Length > 0;
            }
            catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
            {
                return false;
            }
        }
    }

    /// <summary>The reasons of every zone together.</summary>
    public uint? GetThrottleReasons()
    {
        var values = ReadThermal("Throttle Reasons");
        return values.Count == 0 ? null : values.Aggregate(0u, (acc, v) => acc | (uint)v);
    }

    /// <summary>The tightest zone's limit.</summary>
    public double? GetPassiveLimitPercent()
    {
        var values = ReadThermal("% Passive Limit");
        return values.Count == 0 ? null : values.Min();
    }

    private List<double> ReadThermal(string counterName)
    {
        lock (_lock)
        {
            var values = new List<double>();
            try
            {
                foreach (var zone in new PerformanceCounterCategory(ThermalCategory).GetInstanceNames())
                {
                    var key = counterName + "|" + zone;
                    if (!_thermal.TryGetValue(key, out var counter))
                        _thermal[key] = counter = new PerformanceCounter(ThermalCategory, counterName, zone, true);
                    values.Add(counter.NextValue());
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
            {
                // A missing category or counter gives what was read so far.
            }
            return values;
        }
    }

    private static double? Read(ref PerformanceCounter? counter, string category, string name, string instance)
    {
        try
        {
            counter ??= new PerformanceCounter(category, name, instance, true);
            return counter.NextValue();
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            counter?.Dispose();
            counter = null;
            return null;
        }
    }
}
