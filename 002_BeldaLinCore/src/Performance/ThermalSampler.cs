/*
 * Collects CPU and GPU load, frequency and temperature readings at a fixed interval and decides
 * whether the machine throttled during the run. Start clears all accumulated data and arms a timer
 * that calls Sample every interval, two seconds by default; Sample may also be called directly.
 * GetSummary turns whatever has been collected into a ThermalSummary at any time. Stop and Dispose
 * halt the timer without clearing data, so a summary read afterwards still covers the last run.
 * All shared lists and flags are guarded by one lock because the timer callback runs on a
 * thread-pool thread.
 */
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.Performance;

public class ThermalSampler : IDisposable
{
    private readonly IPerfCounters _counters;
    private readonly IClock _clock;
    /// <summary>
    /// Sampling period. It is also the number of seconds each qualifying sample adds to the
    /// consecutive counters, so the 30-second rules count sample time, not wall-clock time.
    /// </summary>
    private readonly TimeSpan _interval;
    private readonly object _lock = new();
    private Timer? _timer;
    private bool _isRunning;
    public bool IsRunning => _isRunning;

    /// <summary>
    /// Goes from false to true during a run and is cleared only by ResetInternal.
    /// </summary>
    private bool _throttled;
    /// <summary>
    /// A set, so identical reason text added on every sample appears once; reasons carrying
    /// different values stay separate.
    /// </summary>
    private readonly HashSet<string> _reasons = new();
    private readonly List<double> _temps = new();
    private readonly List<double> _cpuUtils = new();
    private readonly List<double> _cpuFreqs = new();
    private readonly List<double> _gpuUtils = new();
    /// <summary>
    /// Highest GPU temperature seen so far, not a list; null until the first reading.
    /// </summary>
    private double? _gpuTemp;

    /// <summary>
    /// Seconds of back-to-back qualifying samples, reset to zero by any sample that fails the rule.
    /// The thermal counter is used when thermal zones exist, the frequency counter otherwise.
    /// </summary>
    private double _consecutiveThermalThrottlingSeconds;
    private double _consecutiveFreqThrottlingSeconds;

    public ThermalSampler(IPerfCounters counters, IClock clock, TimeSpan? interval = null)
    {
        _counters = counters ?? throw new ArgumentNullException(nameof(counters));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _interval = interval ?? TimeSpan.FromSeconds(2);
    }

    public void Start()
    {
        lock (_lock)
        {
            // Reset and timer creation happen under the lock, so the first callback never sees
            // data from a previous run. Disposing an existing timer keeps a second Start from
            // leaving two timers firing.
            ResetInternal();
            _isRunning = true;
            _timer?.Dispose();
            // The first tick comes one interval after Start, not immediately; with the default
            // interval, the first sample lands at 2 s.
            _timer = new Timer(_ => Sample(), null, _interval, _interval);
        }
    }

    public void Stop()
    {
        lock (_lock)
        {
            // Only the timer is removed and the data is kept. Disposing the timer does not wait,
            // so a callback already queued may still run one Sample after Stop returns.
            _isRunning = false;
            _timer?.Dispose();
            _timer = null;
        }
    }

    public void Sample()
    {
        lock (_lock)
        {
            var intervalSeconds = _interval.TotalSeconds;

            // Utilization and frequency are recorded on every sample, so their counts equal
            // SampleCount; GPU values are recorded only when the counter returns one.
            var util = _counters.GetCpuUtilizationPercent();
            var freq = _counters.GetCpuFrequencyPercent();
            _cpuUtils.Add(util);
            _cpuFreqs.Add(freq);

            var gpuUtil = _counters.GetGpuUtilizationPercent();
            if (gpuUtil.HasValue) _gpuUtils.Add(gpuUtil.Value);

            var gpuTemp = _counters.GetGpuTemperatureCelsius();
            // The first reading seeds the running maximum; readings of 70, 75 and 72 leave 75.
            if (gpuTemp.HasValue) _gpuTemp = Math.Max(_gpuTemp ?? gpuTemp.Value, gpuTemp.Value);

            // With thermal zones, throttling is judged from throttle reasons, the passive limit
            // and CPU temperature; without them, only from frequency under load.
            if (_counters.HasThermalZoneInstances)
            {
                var reasons = _counters.GetThrottleReasons();
                if (reasons.HasValue && reasons.Value != 0)
                {
                    _throttled = true;
                    _reasons.Add($"Throttle reasons: {reasons.Value}");
                }

                var passive = _counters.GetPassiveLimitPercent();
                // The pattern is false for null, so a missing passive limit is ignored; a value of
                // 80 adds "Passive limit: 80%".
                if (passive is < 100)
                {
                    _throttled = true;
                    _reasons.Add($"Passive limit: {passive:F0}%");
                }

                var cpuTemp = _counters.GetCpuTemperatureCelsius();
                if (cpuTemp.HasValue)
                {
                    _temps.Add(cpuTemp.Value);
                    // All three conditions must hold in one sample. At 2 s per sample, 15
                    // consecutive hot, slowed and busy samples reach 30 s. A sample without a
                    // temperature reading neither adds to nor resets the count.
                    if (cpuTemp.Value >= 90 && freq < 85 && util >= 50)
                    {
                        _consecutiveThermalThrottlingSeconds += intervalSeconds;
                        if (_consecutiveThermalThrottlingSeconds >= 30)
                        {
                            _throttled = true;
                            _reasons.Add("CPU temp >= 90 °C with frequency < 85% for >= 30 s while busy");
                        }
                    }
                    else
                    {
                        _consecutiveThermalThrottlingSeconds = 0;
                    }
                }
            }
            else
            {
                // Same 30 s rule without temperature. For example, 14 qualifying samples followed
                // by one at 90% frequency reset the count to 0.
                if (freq < 85 && util >= 50)
                {
                    _consecutiveFreqThrottlingSeconds += intervalSeconds;
                    if (_consecutiveFreqThrottlingSeconds >= 30)
                    {
                        _throttled = true;
                        _reasons.Add("CPU frequency < 85% for >= 30 s while busy (>= 50%)");
                    }
                }
                else
                {
                    _consecutiveFreqThrottlingSeconds = 0;
                }
            }
        }
    }

    /// <summary>
    /// Reads without clearing anything, so it can be called mid-run or more than once.
    /// </summary>
    public ThermalSummary GetSummary()
    {
        lock (_lock)
        {
            string cpuTempMessage;
            double? maxTemp = null;
            double? avgTemp = null;

            // Thermal-zone availability is queried again here rather than remembered from
            // sampling.
            if (!_counters.HasThermalZoneInstances)
            {
                cpuTempMessage = "temperature not exposed by this PC";
            }
            else if (_temps.Count > 0)
            {
                maxTemp = _temps.Max();
                avgTemp = _temps.Average();
                cpuTempMessage = $"Max {maxTemp.Value:F0} °C, Avg {avgTemp.Value:F0} °C";
            }
            else
            {
                cpuTempMessage = "No readings";
            }

            var gpuTempMessage = _gpuTemp.HasValue
                ? $"Max {_gpuTemp.Value:F0} °C"
                : "GPU temperature not available without vendor software";

            // Joins every distinct reason with "; ".
            var throttleDetails = _throttled && _reasons.Count > 0
                ? string.Join("; ", _reasons)
                : _throttled ? "Throttling detected" : "No throttling detected";

            // With no samples, average utilization falls back to 0, average frequency to 100, and
            // GPU utilization to null.
            return new ThermalSummary
            {
                Throttled = _throttled,
                ThrottleDetails = throttleDetails,
                CpuTempMessage = cpuTempMessage,
                MaxCpuTempCelsius = maxTemp,
                AvgCpuTempCelsius = avgTemp,
                AvgCpuUtilizationPercent = _cpuUtils.Count > 0 ? _cpuUtils.Average() : 0,
                AvgCpuFrequencyPercent = _cpuFreqs.Count > 0 ? _cpuFreqs.Average() : 100,
                AvgGpuUtilizationPercent = _gpuUtils.Count > 0 ? _gpuUtils.Average() : null,
                GpuTempMessage = gpuTempMessage,
                SampleCount = _cpuUtils.Count
            };
        }
    }

    /// <summary>
    /// Must run under _lock; Start is its only caller.
    /// </summary>
    private void ResetInternal()
    {
        _throttled = false;
        _reasons.Clear();
        _temps.Clear();
        _cpuUtils.Clear();
        _cpuFreqs.Clear();
        _gpuUtils.Clear();
        _gpuTemp = null;
        _consecutiveThermalThrottlingSeconds = 0;
        _consecutiveFreqThrottlingSeconds = 0;
    }

    /// <summary>
    /// Only stops the timer; collected data stays readable through GetSummary.
    /// </summary>
    public void Dispose() => Stop();
}

/// <summary>
/// Result container filled by GetSummary, which sets every property, so the defaults here apply
/// only to instances built elsewhere.
/// </summary>
public class ThermalSummary
{
    public bool Throttled { get; set; }
    public string ThrottleDetails { get; set; } = "None";
    public string CpuTempMessage { get; set; } = string.Empty;
    public double? MaxCpuTempCelsius { get; set; }
    public double? AvgCpuTempCelsius { get; set; }
    public double AvgCpuUtilizationPercent { get; set; }
    public double AvgCpuFrequencyPercent { get; set; }
    public double? AvgGpuUtilizationPercent { get; set; }
    public string GpuTempMessage { get; set; } = "GPU temperature not available without vendor software";
    public int SampleCount { get; set; }
}
