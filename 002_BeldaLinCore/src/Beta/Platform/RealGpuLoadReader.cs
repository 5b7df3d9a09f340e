/*
 * Reports GPU utilization as a percentage from the Windows "GPU Engine" performance counters by
 * comparing raw samples between successive calls. Each call snapshots one raw sample per counter
 * instance and stores it in _previous as the baseline for the next call. Usage is computed only
 * for instances present in both snapshots and summed per engine type. The largest engine total,
 * capped at 100, is returned. The first call after Open, a missing category or counter, and any
 * exception all return null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.Beta.Platform
{
    public sealed class RealGpuLoadReader : IGpuLoadReader
    {
        /// <summary>
        /// Counter name inside the "GPU Engine" category; if it is absent from the category read,
        /// the call returns null.
        /// </summary>
        private const string Counter = "Utilization Percentage";

        // instance name -> previous raw sample
        private Dictionary<string, CounterSample>? _previous;

        public void Open()
        {
            _previous = null; // the first reading only primes the baseline and returns no value
        }

        public void Close()
        {
            _previous = null;
        }

        public double? ReadPercent()
        {
            try
            {
                if (!PerformanceCounterCategory.Exists("GPU Engine"))
                {
                    return null;
                }

                var category = new PerformanceCounterCategory("GPU Engine");
                var instanceData = category.ReadCategory();
                if (!instanceData.Contains(Counter))
                {
                    return null;
                }

                var counters = instanceData[Counter];
                // Keys are compared case-insensitively, so a previous sample is matched to its
                // instance even when only the case of the name differs.
                var current = new Dictionary<string, CounterSample>(StringComparer.OrdinalIgnoreCase);
                foreach (string instance in counters.Keys)
                {
                    current[instance] = counters[instance].Sample;
                }

                var previous = _previous;
                // The new snapshot replaces the baseline before the null check, so a priming call
                // still sets up the next delta. An exception thrown earlier leaves the old
                // baseline in place.
                _previous = current;
                if (previous == null)
                {
                    return null;
                }

                var byEngine = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                foreach (var (instance, sample) in current)
                {
                    // An instance that appeared since the last read has no delta yet and is
                    // skipped.
                    if (!previous.TryGetValue(instance, out var before))
                    {
                        continue;
                    }

                    var lastType = instance.LastIndexOf("engtype_", StringComparison.OrdinalIgnoreCase);
                    // The 8 skips the length of "engtype_", so a name ending in "engtype_Copy"
                    // groups under "Copy". Names without that marker all pool under "other".
                    var engine = lastType < 0 ? "other" : instance[(lastType + 8)..];
                    var usage = CounterSample.Calculate(before, sample);
                    // Instances of one engine type are added together, so two instances reporting
                    // 30 and 50 give that engine 80.
                    byEngine[engine] = byEngine.GetValueOrDefault(engine) + usage;
                }

                if (byEngine.Count == 0)
                {
                    return null;
                }

                // Busiest engine type, capped at 100.
                double peak = 0;
                foreach (var value in byEngine.Values)
                {
                    peak = Math.Max(peak, value);
                }

                // Summed instances can exceed 100, which is why the peak is clamped.
                return Math.Min(peak, 100);
            }
            catch
            {
                return null;
            }
        }
    }
}
