/*
 * Samples system-wide performance counters. Open builds one counter per processor and
 * physical-disk instance, plus single counters for context switches and paging, then primes them.
 * Each Read then takes one sample of each counter and reduces the per-instance sets to their
 * busiest value. Close disposes everything. Read gives only nulls until Open has run, and
 * reopening closes the old set first.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.Beta.Platform;

/// <summary>
/// ISystemCounters over Windows performance counters: the busiest core, context switches, the
/// busiest physical disk and its queue, and memory paging. A counter that can't be opened reads
/// as null.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RealTelemetryCounters : ISystemCounters
{
    private PerformanceCounter[] _cores = Array.Empty<PerformanceCounter>();
    private PerformanceCounter[] _diskIdle = Array.Empty<PerformanceCounter>();
    private PerformanceCounter[] _diskQueue = Array.Empty<PerformanceCounter>();
    private PerformanceCounter? _contextSwitches;
    private PerformanceCounter? _pages;

    public void Open()
    {
        // Counters from an earlier Open are released before new ones are made.
        Close();
        _cores = OpenInstances("Processor", "% Processor Time");
        _diskIdle = OpenInstances("PhysicalDisk", "% Idle Time");
        _diskQueue = OpenInstances("PhysicalDisk", "Current Disk Queue Length");
        _contextSwitches = OpenSingle("System", "Context Switches/sec");
        _pages = OpenSingle("Memory", "Pages/sec");
        // Rate counters give their first value on the second read; this read primes them.
        Read();
    }

    public void Close()
    {
        foreach (var c in _cores.Concat(_diskIdle).Concat(_diskQueue)) c.Dispose();
        _contextSwitches?.Dispose();
        _pages?.Dispose();
        _cores = _diskIdle = _diskQueue = Array.Empty<PerformanceCounter>();
        _contextSwitches = _pages = null;
    }

    public SystemCounterReading Read()
    {
        // Disk busy time comes from the lowest idle time: e.g. 30% idle on one disk reads as 70%
        // busy. The clamp keeps it within 0 to 100.
        double? idle = Min(_diskIdle);
        return new SystemCounterReading(
            Max(_cores),
            Next(_contextSwitches),
            idle is { } i ? Math.Clamp(100 - i, 0, 100) : null,
            Max(_diskQueue),
            Next(_pages));
    }

    private static PerformanceCounter[] OpenInstances(string category, string counter)
    {
        try
        {
            return new PerformanceCounterCategory(category).GetInstanceNames()
                .Where(n => !n.Equals("_Total", StringComparison.OrdinalIgnoreCase))
                .Select(n => new PerformanceCounter(category, counter, n, readOnly: true))
                .ToArray();
        }
        catch { return Array.Empty<PerformanceCounter>(); }
    }

    private static PerformanceCounter? OpenSingle(string category, string counter)
    {
        try { return new PerformanceCounter(category, counter, readOnly: true); }
        catch { return null; }
    }

    private static double? Next(PerformanceCounter? counter)
    {
        if (counter is null) return null;
        // A failing read becomes null instead of throwing.
        try { return counter.NextValue(); }
        catch { return null; }
    }

    private static double? Max(PerformanceCounter[] counters)
    {
        // Failed counters are dropped, and when all of them fail the result is null.
        var values = counters.Select(Next).Where(v => v.HasValue).ToList();
        return values.Count > 0 ? values.Max() : null;
    }

    private static double? Min(PerformanceCounter[] counters)
    {
        var values = counters.Select(Next).Where(v => v.HasValue).ToList();
        return values.Count > 0 ? values.Min() : null;
    }
}
