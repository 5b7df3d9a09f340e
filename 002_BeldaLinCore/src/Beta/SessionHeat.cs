namespace BeldaLin.Core.Beta;

/// <summary>
/// The running heat of the current session, from the CPU and GPU power
/// readings.
///
/// One sample may be missing a sensor. That does not end the session and does
/// not throw away the watt-hours already counted.
/// </summary>
public sealed class SessionHeat
{
    /// <summary>BTU per watt-hour.</summary>
    public const double BtuPerWattHour = 3.41214;

    /// <summary>
    /// Time of the previous reading; null until the first reading, so the first reading charges
    /// nothing.
    /// </summary>
    private double? _lastSeconds;

    /// <summary>The latest reading. Null while the sensor reports nothing.</summary>
    public double? CpuWatts    { get; private set; }
    /// <summary>The latest reading. Null while the sensor reports nothing.</summary>
    public double? GpuWatts    { get; private set; }
    /// <summary>Watt-hours counted this session.</summary>
    public double WattHours    { get; private set; }
    /// <summary>The watt-hours counted this session, in BTU.</summary>
    public double Btu          => WattHours * BtuPerWattHour;

    /// <summary>What to draw: the sum of the two sensors that reported.</summary>
    public double? CurrentWatts
    {
        get
        {
            // Null only when both sensors are silent, so a missing sensor counts as zero watts
            // only while the other one reports.
            if (CpuWatts is null && GpuWatts is null) return null;
            return (CpuWatts ?? 0) + (GpuWatts ?? 0);
        }
    }

    bool _cpuMissing;
    bool _gpuMissing;
    bool _hasReading;

    /// <summary>Sensors the latest reading did not have.</summary>
    public IReadOnlyList<string> MissingSensors
    {
        get
        {
            var list = new List<string>();
            // Nothing is listed before the first reading, so a fresh or reset session does not
            // report sensors as missing.
            if (_hasReading && _cpuMissing) list.Add("CPU package power");
            if (_hasReading && _gpuMissing) list.Add("GPU power");
            return list;
        }
    }

    /// <summary>Start again: nothing read, nothing counted.</summary>
    public void Reset()
    {
        CpuWatts = GpuWatts = null;
        _lastSeconds = null;
        _hasReading  = false;
        _cpuMissing = _gpuMissing = false;
        WattHours    = 0;
    }

    /// <summary>
    /// Fold in one reading. The interval since the previous reading is charged
    /// at the current reading's wattage.
    ///
    /// When both sensors report nothing, the interval is not counted.
    /// A negative or non-finite reading is treated as missing, not as zero.
    /// </summary>
    public void Update(double? cpuWatts, double? gpuWatts, double nowSeconds)
    {
        CpuWatts = Sanitize(cpuWatts);
        GpuWatts = Sanitize(gpuWatts);
        _cpuMissing = CpuWatts is null;
        _gpuMissing = GpuWatts is null;
        _hasReading = true;

        // Integration is left-rectangle on the newer reading: 200 W held over a 36-second gap adds
        // 200 × 36 / 3600 = 2 Wh, about 6.8 BTU.
        if (_lastSeconds is double last)
        {
            var gap = nowSeconds - last;
            // A zero or backwards clock step adds nothing but still moves the baseline forward, so
            // a later reading is not charged for the skipped time.
            if (gap > 0 && CurrentWatts is double current)
                WattHours += current * gap / 3600.0;
        }
        // Moved even when the interval was not counted, so a stretch with no sensors is dropped
        // instead of charged at the next wattage.
        _lastSeconds = nowSeconds;
    }

    /// <summary>
    /// A negative, NaN or infinite reading becomes null, and so counts as missing rather than as
    /// zero.
    /// </summary>
    static double? Sanitize(double? w)
        => w is double x && !double.IsNaN(x) && !double.IsInfinity(x) && x >= 0 ? x : null;
}
