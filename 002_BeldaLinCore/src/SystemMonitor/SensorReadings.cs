namespace BeldaLin.Core.SystemMonitor;

/// <summary>
/// A single point-in-time reading from a monitoring source. Any field may be absent
/// — e.g. on a machine without LibreHardwareMonitor running, <c>CpuTempC</c> is null
/// and the UI shows "n/a" rather than a fabricated value.
/// </summary>
public sealed record SensorReadings(
    double? CpuTempC = null,
    double? GpuTempC = null,
    IReadOnlyList<FanReading>? Fans = null,
    double? Fps = null,
    string? Source = null)
{
    /// <summary>
    /// Callers can always enumerate fans without a null check.
    /// </summary>
    public IReadOnlyList<FanReading> FanList => Fans ?? Array.Empty<FanReading>();
    public bool HasTemps => CpuTempC.HasValue || GpuTempC.HasValue;
    public bool HasFans => FanList.Count > 0;
    /// <summary>
    /// Source is ignored, so readings carrying only a source name still count as empty.
    /// </summary>
    public bool HasAnything => HasTemps || HasFans || Fps.HasValue;

    public static readonly SensorReadings Empty = new();
}

/// <summary>One fan channel reported by LibreHardwareMonitor.</summary>
public sealed record FanReading(string Name, double Rpm);

/// <summary>
/// Priority-ordered monitoring source chain. The first non-empty source wins; if
/// every source fails or returns empty, the caller still gets a valid (empty)
/// <see cref="SensorReadings"/> rather than an exception — "show n/a, never crash".
/// </summary>
public sealed class MonitoringSourceSelector
{
    // Tight enough that a gate flip/unpause shows fresh values within ~1.5 s,
    // loose enough that the per-second gate tick never re-reads within one cycle.
    public static readonly TimeSpan CacheFor = TimeSpan.FromMilliseconds(1500);

    private readonly IReadOnlyList<IMonitoringSource> _sources;
    private readonly Func<DateTime> _now;
    private readonly object _lock = new();
    private SensorReadings _last = SensorReadings.Empty;
    private DateTime _lastAt = DateTime.MinValue;

    public MonitoringSourceSelector(IEnumerable<IMonitoringSource> sources, Func<DateTime>? now = null)
    {
        // Copied once, so later changes to the caller's sequence don't affect the order or the set
        // of sources.
        _sources = sources.ToList();
        _now = now ?? (() => DateTime.UtcNow);
    }

    /// <summary>
    /// Reads all sources in order and merges them field-by-field: LibreHardwareMonitor
    /// provides temps + fans, the RTSS shared-memory reader provides FPS, so a single
    /// source rarely covers everything. Null/missing fields fall through to the next
    /// source rather than being overwritten by another source's absence.
    ///
    /// Caches the merged result for <see cref="CacheFor"/> so the UI and the per-second
    /// PresentMon gate can poll without hammering WMI/shared memory.
    /// </summary>
    public SensorReadings Read()
    {
        lock (_lock)
        {
            var now = _now();
            // The MinValue check forces the first read even if the injected clock is near
            // MinValue.
            if (now - _lastAt < CacheFor && _lastAt != DateTime.MinValue) return _last;
            // Merge runs under the lock, so concurrent callers wait for one read instead of
            // querying WMI in parallel.
            _last = Merge(_sources);
            _lastAt = now;
            return _last;
        }
    }

    /// <summary>The last merged result, without forcing a fresh read.</summary>
    public SensorReadings Latest { get { lock (_lock) return _last; } }

    public static SensorReadings Merge(IReadOnlyList<IMonitoringSource> sources)
    {
        // Track which source provided each filled field so attribution is accurate and a
        // source is only credited for fields it actually filled.
        double? cpu = null;
        double? gpu = null;
        double? fps = null;
        IReadOnlyList<FanReading>? fans = null;

        var filledFrom = new List<string>();

        foreach (var s in sources)
        {
            SensorReadings r;
            try { if (!s.TryRead(out r) || !r.HasAnything) continue; }
            catch { continue; } // a broken source must not block the rest

            bool fillsSomething = false;
            // The first source to supply a field keeps it; later sources can only fill gaps, never
            // override.
            if (cpu is null && r.CpuTempC is double ct) { cpu = ct; fillsSomething = true; }
            if (gpu is null && r.GpuTempC is double gt) { gpu = gt; fillsSomething = true; }
            // Fans are taken as one list from a single source and never combined across sources.
            if (fans is null && r.HasFans) { fans = r.FanList; fillsSomething = true; }
            if (fps is null && r.Fps is double f) { fps = f; fillsSomething = true; }

            // Attribute once per source, in the order sources are consulted. "A + B" when
            // both contributed.
            if (fillsSomething) filledFrom.Add(s.Name);
        }

        // Source stays null when nothing contributed, matching Empty.
        return new SensorReadings(cpu, gpu, fans, fps,
            filledFrom.Count == 0 ? null : string.Join(" + ", filledFrom));
    }
}
