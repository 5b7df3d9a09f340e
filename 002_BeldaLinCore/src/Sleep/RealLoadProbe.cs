using System.Diagnostics;

namespace BeldaLin.Core.Sleep;

/// <summary>The real load probe. GPU load is the sum over the process's 3D engine instances of the "GPU Engine" category. CPU load is read from the process's own instance of the "Process" category, which is matched by its "ID Process" value.</summary>
public sealed class RealLoadProbe : ILoadProbe
{
    /// <summary>
    /// Every 12th read re-lists the GPU engine instances, so engines the process opens later are
    /// picked up without listing PDH instances on every read.
    /// </summary>
    private const int RefreshEveryReads = 12;

    private int _pid;
    private PerformanceCounter? _cpu;
    private PerformanceCounter? _cpuId;
    private List<PerformanceCounter> _gpu = [];
    private int _reads;

    /// <summary>GPU utilization summed over the 3D engines and capped at 100, plus the process's CPU percentage. null means "unknown".</summary>
    public LoadSample Read(int pid, string processName)
    {
        try
        {
            if (pid != _pid)
            {
                Release(); // a different process starts from fresh counters
            }

            // Release leaves _pid at 0, so the first read after a PID change always rebuilds;
            // after that a rebuild happens on reads 12, 24 and so on.
            if (_pid == 0 || _reads % RefreshEveryReads == 0)
            {
                RebuildGpu(pid);
            }

            _pid = pid;
            // Counted after the refresh check, so read 0 rebuilds and the next rebuild comes when
            // _reads is 12.
            _reads++;

            double? gpu = null;
            if (_gpu.Count > 0)
            {
                double sum = 0;
                foreach (PerformanceCounter counter in _gpu)
                {
                    try { sum += counter.NextValue(); } catch { /* an engine instance vanishing mid-sample is skipped */ }
                }

                // Several 3D engines can each report high utilization, so the sum can pass 100;
                // two engines at 70 and 60 give 100, not 130.
                gpu = Math.Min(100, sum);
            }

            double? cpu = null;
            if (!VerifiedCpu(pid))
            {
                // When the process has no matching "Process" instance, this rebuild runs on every
                // read and CPU stays null.
                RebuildCpu(pid, processName); // build on the first read and after a PID change or a counter that stopped reporting
            }

            if (_cpu is not null)
            {
                // The first NextValue on a fresh "% Processor Time" counter has no earlier sample
                // to compare with, so that first value is 0.
                try { cpu = _cpu.NextValue(); }
                catch { DisposeCpu(); /* rebuilt on the next read */ }
            }

            return new LoadSample(gpu, cpu);
        }
        catch
        {
            // Any unexpected failure reports both loads as unknown instead of throwing to the
            // caller.
            return new LoadSample(null, null);
        }
    }

    public void Release()
    {
        foreach (PerformanceCounter counter in _gpu)
        {
            counter.Dispose();
        }

        _gpu = [];
        DisposeCpu();
        _pid = 0;
        _reads = 0;
    }

    private void DisposeCpu()
    {
        _cpu?.Dispose();
        _cpu = null;
        _cpuId?.Dispose();
        _cpuId = null;
    }

    /// <summary>Checks the cached CPU counter against the live identity counter, so an instance name that now belongs to another process is rebuilt.</summary>
    private bool VerifiedCpu(int pid)
    {
        // Both counters are set together in RebuildCpu and cleared together in DisposeCpu.
        if (_cpu is null || _cpuId is null)
        {
            return false;
        }

        try
        {
            // Instance names like "game#1" are renumbered when processes of the same name exit, so
            // the name alone can drift to another PID.
            return (int)_cpuId.RawValue == pid;
        }
        catch
        {
            return false;
        }
    }

    // Only the 3D engine instances of the process are summed; the counters are kept when the set of instances is unchanged.
    private void RebuildGpu(int pid)
    {
        var wanted = new List<string>();
        try
        {
            if (PerformanceCounterCategory.Exists("GPU Engine"))
            {
                string tag = $"pid_{pid}_";
                wanted = new PerformanceCounterCategory("GPU Engine").GetInstanceNames()
                    .Where(n => n.StartsWith(tag, StringComparison.Ordinal)
                                && n.Contains("engtype_3D", StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }
        }
        catch { wanted.Clear(); /* PDH failure: treat as no GPU data */ }

        // Reusing the same counters keeps their previous samples, so NextValue goes on returning
        // real deltas instead of starting over at 0.
        if (new HashSet<string>(_gpu.Select(c => c.InstanceName)).SetEquals(wanted))
        {
            return;
        }

        foreach (PerformanceCounter counter in _gpu)
        {
            counter.Dispose();
        }

        _gpu = [];
        foreach (string name in wanted)
        {
            try { _gpu.Add(new PerformanceCounter("GPU Engine", "Utilization Percentage", name, readOnly: true)); }
            catch { /* an instance can vanish between listing and opening */ }
        }
    }

    // Process instances share the base name with a "#n" suffix; the one whose "ID Process" matches the PID is used.
    private void RebuildCpu(int pid, string processName)
    {
        // Any old pair is freed first, so a failed search leaves both fields null.
        DisposeCpu();
        try
        {
            string baseName = SleepExclusions.DisplayName(processName);
            foreach (string name in new PerformanceCounterCategory("Process").GetInstanceNames()
                         .Where(n => n == baseName || n.StartsWith(baseName + "#", StringComparison.Ordinal))
                         .ToList())
            {
                var id = new PerformanceCounter("Process", "ID Process", name, readOnly: true);
                // Only the matching identity counter is kept; every other one is disposed before
                // the next name is tried.
                if ((int)id.RawValue == pid)
                {
                    _cpuId = id;
                    _cpu = new PerformanceCounter("Process", "% Processor Time", name, readOnly: true);
                    return;
                }

                id.Dispose();
            }
        }
        catch
        {
            DisposeCpu(); /* CPU stays unknown until the next rebuild attempt */
        }
    }
}
