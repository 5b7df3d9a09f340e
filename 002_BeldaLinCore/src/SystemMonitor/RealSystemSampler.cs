/*
 * Samples whole-system load for the live monitor page, one snapshot per Sample call. Counter rates
 * come from Rates, which keeps each raw counter sample until the next call and derives a rate from
 * the pair. Per-process CPU shares work the same way through the CPU times kept by TopProcesses.
 * Start clears both stores and opens the GPU reader, and Stop closes it, so Start must come before
 * sampling. A part that fails to read leaves its fields null or its lists shorter instead of
 * failing the whole snapshot.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using BeldaLin.Core.Beta.Platform;
using BeldaLin.Core.Platform;

namespace BeldaLin.Core.SystemMonitor;

/// <summary>
/// ISystemSampler for the live page over Windows performance counters: Processor Information
/// (total and per core), PhysicalDisk read and write bytes, Network Interface bytes and the GPU
/// Engine load; memory from GlobalMemoryStatusEx, VRAM from DXGI, space from the fixed drives,
/// and the top processes from their CPU time and working set. Rates need two samples, so the
/// first sample after Start has none.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RealSystemSampler : ISystemSampler
{
    /// <summary>
    /// Length of each top-process list, one by CPU and one by working set.
    /// </summary>
    private const int TopCount = 5;

    private readonly RealMemoryQuery _memory = new();
    private readonly RealVideoMemoryQuery _video = new();
    private readonly RealGpuLoadReader _gpu = new();
    /// <summary>
    /// Last raw sample per "category|counter|instance" key, so the next read of the same instance
    /// can be turned into a rate.
    /// </summary>
    private readonly Dictionary<string, CounterSample> _previous = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// CPU time per PID from the previous TopProcesses call, and the UTC time it was taken.
    /// </summary>
    private Dictionary<int, TimeSpan> _cpuTimes = new();
    private DateTime _cpuTimesAt;

    /// <summary>
    /// Clearing both stores means the first Sample after Start yields no rates, so no rate is
    /// computed across the time the sampler was stopped.
    /// </summary>
    public void Start()
    {
        _previous.Clear();
        _cpuTimes = new();
        _gpu.Open();
    }

    public void Stop() => _gpu.Close();

    public void Dispose() => Stop();

    public SystemSnapshot Sample()
    {
        // Only one counter is asked for, so index 0 is its per-instance map; the total is capped
        // at 100.
        var cpu = Rates("Processor Information", "% Processor Utility")[0];
        double? cpuTotal = cpu.TryGetValue("_Total", out var total) ? Math.Min(100, total) : null;
        // Core instances are "group,index"; "_Total" and "group,_Total" rows, which Windows returns lowercased, are sums.
        var cores = cpu.Where(kv => !kv.Key.Contains("_Total", StringComparison.OrdinalIgnoreCase))
            .OrderBy(kv => kv.Key.Split(',') is [var g, var i] && int.TryParse(g, out var gi) && int.TryParse(i, out var ii) ? gi * 1000 + ii : 0)
            .Select(kv => Math.Min(100, kv.Value)).ToList();

        // RAM stays null when the memory query throws.
        double? ramUsed = null, ramTotal = null;
        try
        {
            var mem = _memory.GetMemoryStatus();
            ramTotal = mem.TotalBytes;
            ramUsed = mem.TotalBytes - mem.AvailableBytes;
        }
        catch { }
        var vram = _video.GetPrimaryGamingAdapter();

        // One category read serves both counters: index 0 holds reads and index 1 holds writes, by
        // instance.
        var disk = Rates("PhysicalDisk", "Disk Read Bytes/sec", "Disk Write Bytes/sec");
        var (reads, writes) = (disk[0], disk[1]);
        double? read = reads.TryGetValue("_Total", out var r) ? r : null;
        double? write = writes.TryGetValue("_Total", out var w) ? w : null;
        var drives = Drives(reads, writes);
        // "C:\Windows\system32" gives "C:\" and then "C:", the same form Drives gives each letter,
        // so the system drive can be matched by name.
        var systemRoot = Path.GetPathRoot(Environment.SystemDirectory)?.TrimEnd('\\');
        var system = drives.FirstOrDefault(d => string.Equals(d.Name, systemRoot, StringComparison.OrdinalIgnoreCase));

        var net = Rates("Network Interface", "Bytes Total/sec")[0];
        var (byCpu, byRam) = TopProcesses();

        // Disk throughput is null only when both totals are missing; a missing one counts as 0, so
        // reads of 10 and no writes total 10.
        return new SystemSnapshot(cpuTotal, cores, ramUsed, ramTotal, _gpu.ReadPercent(),
            vram?.CurrentUsageBytes, vram?.DedicatedVideoMemoryBytes,
            read is null && write is null ? null : (read ?? 0) + (write ?? 0),
            system?.UsedBytes, system?.TotalBytes,
            MonitorFormat.SumOrNull(net.Values),
            null, byCpu, byRam, drives, read, write);
    }

    /// <summary>Each counter's per-instance values since the previous call (none on the first), from one read of the category.</summary>
    private Dictionary<string, double>[] Rates(string category, params string[] counters)
    {
        var results = counters.Select(_ => new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)).ToArray();
        // When the category can't be read, the maps filled so far are returned, which may leave
        // them empty.
        try
        {
            var data = new PerformanceCounterCategory(category).ReadCategory();
            for (int c = 0; c < counters.Length; c++)
            {
                if (!data.Contains(counters[c])) continue;
                var samples = data[counters[c]];
                foreach (string instance in samples.Keys)
                {
                    var sample = samples[instance].Sample;
                    var key = $"{category}|{counters[c]}|{instance}";
                    // An instance seen for the first time is only stored, so it has no rate until
                    // the next call.
                    if (_previous.TryGetValue(key, out var before)) results[c][instance] = CounterSample.Calculate(before, sample);
                    _previous[key] = sample;
                }
            }
        }
        catch { }
        return results;
    }

    private static List<DriveUsage> Drives(Dictionary<string, double> reads, Dictionary<string, double> writes)
    {
        var list = new List<DriveUsage>();
        foreach (var d in DriveInfo.GetDrives())
        {
            try
            {
                // Only fixed, ready drives are listed, and a drive that throws is skipped on its
                // own.
                if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
                var letter = d.Name.TrimEnd('\\');
                list.Add(new DriveUsage(letter, d.TotalSize - d.TotalFreeSpace, d.TotalSize, d.VolumeLabel,
                    MonitorFormat.RateForLetter(letter, reads), MonitorFormat.RateForLetter(letter, writes)));
            }
            catch { }
        }
        return list;
    }

    /// <summary>CPU share since the previous sample, over all cores, and working set.</summary>
    private (IReadOnlyList<ProcessUsage> ByCpu, IReadOnlyList<ProcessUsage> ByRam) TopProcesses()
    {
        var now = DateTime.UtcNow;
        var times = new Dictionary<int, TimeSpan>();
        var rows = new List<ProcessUsage>();
        foreach (var p in Process.GetProcesses())
        {
            using (p)
            {
                // PID 0 is skipped.
                if (p.Id == 0) continue;
                try
                {
                    double cpu = 0;
                    try
                    {
                        var used = p.TotalProcessorTime;
                        times[p.Id] = used;
                        // A PID not seen in the previous call gets 0% CPU this time.
                        if (_cpuTimes.TryGetValue(p.Id, out var before))
                            cpu = MonitorFormat.CpuPercent(used - before, now - _cpuTimesAt, Environment.ProcessorCount);
                    }
                    catch { } // protected processes hide their CPU time
                    rows.Add(new ProcessUsage(p.ProcessName, p.Id, cpu, p.WorkingSet64));
                }
                catch { }
            }
        }
        // The map is replaced rather than merged, so processes that have exited drop out of it.
        _cpuTimes = times;
        _cpuTimesAt = now;
        return (MonitorFormat.TopN(rows, x => x.CpuPercent, x => x.Name, TopCount),
                MonitorFormat.TopN(rows, x => x.WorkingSetBytes, x => x.Name, TopCount));
    }
}
