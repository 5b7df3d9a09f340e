/*
 * Finds the process using the most CPU, and the one with the highest page-fault rate, between two
 * successive calls. Each call reads the Windows "Process" counter category once and builds a
 * snapshot keyed by instance name. Each snapshot entry holds the owning pid, a CPU time sample and
 * an optional fault sample. The snapshot replaces _previous, and deltas are taken against the old
 * one, so the first call after Open only primes the baseline and returns null. SampleTopConsumer
 * returns the top CPU consumer and sets LastTopPager as a side result, so LastTopPager describes
 * the most recent call. The exclusion callback filters only the CPU choice and does not affect the
 * pager choice.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.Versioning;
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.Beta.Platform
{
    // One "Process" category read per sample, CounterSample deltas per instance.
    [SupportedOSPlatform("windows5.1.2600")]
    public sealed class RealProcessCpuSampler : IProcessCpuSampler
    {
        private const string CpuCounter = "% Processor Time";
        private const string PidCounter = "ID Process";
        private const string FaultCounter = "Page Faults/sec";

        // instance -> (owning pid, CPU time sample, faults sample; null when unavailable)
        private Dictionary<string, (long Pid, CounterSample Cpu, CounterSample? Faults)>? _previous;

        /// <summary>
        /// Reset at the start of every sample, so it is null after a priming call, a failed read,
        /// or an interval with no positive fault delta.
        /// </summary>
        public TopPager? LastTopPager { get; private set; }

        public void Open()
        {
            _previous = null;
            LastTopPager = null;
        }

        public void Close()
        {
            _previous = null;
            LastTopPager = null;
        }

        public TopProcess? SampleTopConsumer(Func<string, int, bool> isExcluded)
        {
            try
            {
                // Cleared first so that an early return or an exception cannot leave the previous
                // interval's pager visible.
                LastTopPager = null;

                var category = new PerformanceCounterCategory("Process");
                var instanceData = category.ReadCategory();
                if (!instanceData.Contains(CpuCounter) || !instanceData.Contains(PidCounter))
                {
                    return null;
                }

                var cpuCounters = instanceData[CpuCounter];
                var pidCounters = instanceData[PidCounter];
                // The fault counter is optional; without it, entries carry null faults and no
                // pager is reported.
                var faultsCounters = instanceData.Contains(FaultCounter) ? instanceData[FaultCounter] : null;

                var current = new Dictionary<string, (long Pid, CounterSample Cpu, CounterSample? Faults)>(StringComparer.OrdinalIgnoreCase);
                foreach (string instance in cpuCounters.Keys)
                {
                    // An instance needs a pid to detect reuse, so CPU instances without one are
                    // dropped.
                    if (!pidCounters.Contains(instance))
                    {
                        continue;
                    }

                    CounterSample? faults = faultsCounters != null && faultsCounters.Contains(instance)
                        ? faultsCounters[instance].Sample
                        : null;
                    current[instance] = (pidCounters[instance].Sample.RawValue, cpuCounters[instance].Sample, faults);
                }

                var previous = _previous;
                // The baseline is swapped before the priming check, so the next call always has
                // this snapshot to compare against.
                _previous = current;
                if (previous == null)
                {
                    return null;
                }

                // "% Processor Time" is total (all cores) per instance: divide for the 0-100 task-manager scale.
                int cores = Math.Max(1, Environment.ProcessorCount);

                // Top consumer: not excluded, non-PID-reused instances only.
                string? bestName = null;
                // Starting at 0 means only strictly positive CPU deltas qualify, so an interval
                // where every candidate is idle returns null.
                double bestCpu = 0;

                // Pager: the instance with the highest page-fault rate.
                string? pagerName = null;
                double pagerFaults = 0;

                foreach (var (instance, now) in current)
                {
                    if (instance.Equals("_Total", StringComparison.OrdinalIgnoreCase) ||
                        instance.Equals("Idle", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // A pid change under the same instance name means another process took the
                    // slot, so that delta would mix two processes.
                    if (!previous.TryGetValue(instance, out var before) || before.Pid != now.Pid)
                    {
                        continue; // first sighting (no delta) or PID reuse across the interval
                    }

                    // PerformanceCounter instances carry "#N" duplicate suffixes for repeated process names.
                    string procName = instance;
                    // A hash in the first position leaves the name whole, while "chrome#3" becomes
                    // "chrome".
                    int hash = procName.IndexOf('#');
                    if (hash > 0)
                    {
                        procName = procName[..hash];
                    }

                    if (before.Faults is CounterSample faultsBefore && now.Faults is CounterSample faultsNow)
                    {
                        // Keeps the largest positive fault rate; ties go to the instance seen
                        // first.
                        double df = CounterSample.Calculate(faultsBefore, faultsNow);
                        if (df > pagerFaults)
                        {
                            pagerFaults = df;
                            pagerName = procName;
                        }
                    }

                    // The exclusion test runs after the pager check, so an excluded process can
                    // still be reported as the pager.
                    if (isExcluded(procName, (int)now.Pid))
                    {
                        continue;
                    }

                    // Dividing by the core count maps the counter to the task-manager scale, so a
                    // raw 200 on 8 cores becomes 25.
                    double cpuPercent = CounterSample.Calculate(before.Cpu, now.Cpu) / cores;
                    if (cpuPercent > bestCpu)
                    {
                        bestCpu = cpuPercent;
                        bestName = procName;
                    }
                }

                LastTopPager = pagerName != null
                    ? new TopPager(pagerName, pagerFaults)
                    : null;

                // The CPU value is clamped to 100 before it is returned.
                return bestName != null
                    ? new TopProcess(bestName, Math.Min(bestCpu, 100))
                    : null;
            }
            catch
            {
                return null;
            }
        }
    }
}
