/*
 * Reads GPU board power and CPU package power in watts, opening each source lazily on its first
 * read and reusing it afterwards. GPU power comes from an NvmlSession. CPU power is the sum of the
 * "Energy Meter" counters whose instance names mark a RAPL package. The _nvmlTried and _cpuTried
 * flags make each source attempt to open once only, even when that attempt fails. Dispose releases
 * both sources and clears the flags, so the next read tries to open them again. Any failure during
 * a read returns null.
 */
using System;
using System.Diagnostics;
using System.Runtime.Versioning;
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Beta.Interop;

namespace BeldaLin.Core.Beta.Platform
{
    [SupportedOSPlatform("windows5.1.2600")]
    public sealed class RealPowerSensor : IPowerSensor, IDisposable
    {
        /// <summary>
        /// Stays null when TryOpen found no session; because _nvmlTried is set, it is not retried
        /// until Dispose.
        /// </summary>
        private NvmlSession? _nvml;
        private bool _nvmlTried;
        private PerformanceCounter[]? _cpuCounters;
        private bool _cpuTried;

        public double? ReadGpuWatts()
        {
            try
            {
                if (!_nvmlTried)
                {
                    _nvmlTried = true;
                    _nvml = NvmlSession.TryOpen();
                }

                // Returns null whenever no session could be opened.
                return _nvml?.ReadWatts();
            }
            catch
            {
                return null;
            }
        }

        // Sum of the RAPL package (PKG) instances of the Energy Meter "Power" counter, read in
        // milliwatts and converted to watts.
        public double? ReadCpuPackageWatts()
        {
            try
            {
                if (!_cpuTried)
                {
                    _cpuTried = true;
                    // A null or empty result is remembered, and later calls return null without
                    // retrying the open.
                    _cpuCounters = OpenEnergyMeter();
                }

                if (_cpuCounters == null || _cpuCounters.Length == 0)
                {
                    return null;
                }

                double sum = 0;
                foreach (var counter in _cpuCounters)
                {
                    // The counters report milliwatts, so a reading of 45000 adds 45 W.
                    sum += counter.NextValue() / 1000.0;
                }

                // A total outside the open range (0, 1000) W is reported as no reading, so a sum
                // of exactly 0 also gives null.
                return sum > 0 && sum < 1000 ? sum : null;
            }
            catch
            {
                return null;
            }
        }

        private static PerformanceCounter[]? OpenEnergyMeter()
        {
            try
            {
                if (!PerformanceCounterCategory.Exists("Energy Meter"))
                {
                    return null;
                }

                var category = new PerformanceCounterCategory("Energy Meter");
                var instances = category.GetInstanceNames();
                var counters = new System.Collections.Generic.List<PerformanceCounter>();
                foreach (var instance in instances)
                {
                    // An instance is used only when its name contains both "PKG" and "RAPL",
                    // ignoring case.
                    if (instance.Contains("PKG", StringComparison.OrdinalIgnoreCase)
                        && instance.Contains("RAPL", StringComparison.OrdinalIgnoreCase))
                    {
                        counters.Add(new PerformanceCounter("Energy Meter", "Power", instance, readOnly: true));
                    }
                }

                return counters.ToArray();
            }
            catch
            {
                // Any failure while enumerating counters is treated as having no CPU power source.
                return null;
            }
        }

        public void Dispose()
        {
            try
            {
                _nvml?.Dispose();
            }
            catch
            {
                // Best-effort teardown during host shutdown.
            }

            _nvml = null;
            // Clearing the flag lets a later ReadGpuWatts call open a fresh session.
            _nvmlTried = false;

            if (_cpuCounters != null)
            {
                foreach (var counter in _cpuCounters)
                {
                    try
                    {
                        // Each counter is disposed separately, so one failure does not stop the
                        // rest from being released.
                        counter.Dispose();
                    }
                    catch
                    {
                        // Best-effort teardown during host shutdown.
                    }
                }
            }

            _cpuCounters = null;
            // Clearing the flag makes the next ReadCpuPackageWatts call enumerate the Energy Meter
            // counters again.
            _cpuTried = false;
        }
    }
}
