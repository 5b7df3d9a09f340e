using System.Globalization;
using System.Linq;

namespace BeldaLin.Core.SystemMonitor;

/// <summary>
/// Adapts whatever rows a <see cref="ILibreHardwareMonitorRows"/> implementation returns
/// to our <see cref="SensorReadings"/> vocabulary. LHM's WMI provider exposes sensor rows
/// with the shape SensorType, Identifier (path-like), Name, Value.
/// CPU temperature identifiers start with "/intelcpu/" or "/amdcpu/"; GPU temperature
/// identifiers start with "/gpu-". Fans are recognized by their SensorType. We keep the parse
/// tolerant — anything we don't recognize is dropped, never thrown.
/// </summary>
public sealed class LibreHardwareMonitorSource : IMonitoringSource
{
    private readonly ILibreHardwareMonitorRows _rows;

    public LibreHardwareMonitorSource(ILibreHardwareMonitorRows rows)
    {
        _rows = rows;
    }

    public string Name => "LibreHardwareMonitor";

    public bool TryRead(out SensorReadings readings)
    {
        readings = SensorReadings.Empty;
        // A null or empty row set reports false with Empty readings, so the selector moves on to
        // the next source.
        var rows = _rows.ReadSensors();
        if (rows is null || rows.Count == 0) return false;
        readings = Parse(rows);
        // Rows that parse but match no CPU, GPU or fan pattern also report false, so an unrelated
        // LHM sensor set never counts as a hit.
        return readings.HasAnything;
    }

    /// <summary>
    /// Pure reduction from raw sensor rows to the cleaner <see cref="SensorReadings"/> the UI
    /// wants: CPU package temp, GPU core temp, fan RPMs. Exposed for tests so we can feed
    /// fake WMI rows in a unit test without touching WMI.
    /// </summary>
    public static SensorReadings Parse(IReadOnlyList<IReadOnlyDictionary<string, object>> rows)
    {
        var cpuCandidates = new List<(string Name, double Value)>();
        var gpuCandidates = new List<(string Name, double Value)>();
        var fans = new List<FanReading>();

        foreach (var row in rows)
        {
            string? sensor = Str(row, "SensorType");
            // Lower-cased once so the prefix checks below are effectively case-insensitive.
            string? id = Str(row, "Identifier")?.ToLowerInvariant();
            string? name = Str(row, "Name");
            // A missing, non-numeric or NaN value drops the whole row; it never becomes a zero
            // reading.
            if (!TryNum(row, "Value", out double v) || double.IsNaN(v)) continue;

            if (sensor.Equals("Temperature", StringComparison.OrdinalIgnoreCase))
            {
                if (id is not null && (id.StartsWith("/intelcpu/") || id.StartsWith("/amdcpu/")))
                    cpuCandidates.Add((name ?? "", v));
                else if (id is not null && id.StartsWith("/gpu-"))
                    gpuCandidates.Add((name ?? "", v));
            }
            else if (sensor.Equals("Fan", StringComparison.OrdinalIgnoreCase) && v > 0)
            {
                // A blank name falls back to "Fan", so several unnamed fans share one label.
                fans.Add(new FanReading(string.IsNullOrWhiteSpace(name) ? "Fan" : name!, v));
            }
        }

        double? cpu = PickCpu(cpuCandidates);
        double? gpu = PickGpu(gpuCandidates);
        return new SensorReadings(cpu, gpu, fans, null, "LibreHardwareMonitor");
    }

    // CPU sensors show up as "CPU Package", "Core (Tctl/Tdie)", "Core #0 ... #15", etc.
    // Prefer package/Tctl, fall back to the highest reading.
    private static double? PickCpu(List<(string Name, double Value)> t)
    {
        if (t.Count == 0) return null;
        // Order matters: the first key with any match wins, so "package" beats "tctl" even when
        // both rows exist.
        string[] preferred = { "package", "tctl", "tdie", "cpu total", "average" };
        foreach (var key in preferred)
        {
            var hit = t.FirstOrDefault(x => x.Name.Contains(key, StringComparison.OrdinalIgnoreCase));
            // FirstOrDefault on a value tuple yields a null Name when nothing matched, which is
            // the no-hit test here.
            if (hit.Name is not null) return hit.Value;
        }
        // No preferred name matched, so take the hottest core; e.g. cores at 61, 67 and 64 give
        // 67.
        return t.Max(x => x.Value);
    }

    // GPU "Core" temp; hotspot often runs 10+ °C hotter and would mislead "GPU temp".
    private static double? PickGpu(List<(string Name, double Value)> t)
    {
        if (t.Count == 0) return null;
        // Only the first name containing "core" is used; with no match the hottest GPU reading
        // stands in.
        var core = t.FirstOrDefault(x => x.Name.Contains("core", StringComparison.OrdinalIgnoreCase));
        return core.Name is not null ? core.Value : t.Max(x => x.Value);
    }

    /// <summary>
    /// Never returns null, so callers can call Equals on the result without a null check.
    /// </summary>
    private static string Str(IReadOnlyDictionary<string, object> r, string k) =>
        r.TryGetValue(k, out var v) && v is not null
            ? Convert.ToString(v, CultureInfo.InvariantCulture) ?? ""
            : "";

    private static bool TryNum(IReadOnlyDictionary<string, object> r, string k, out double v)
    {
        v = 0;
        if (!r.TryGetValue(k, out var x) || x is null) return false;
        // Convert throws on strings or types it can't coerce; that is treated as no value rather
        // than an error.
        try { v = Convert.ToDouble(x, CultureInfo.InvariantCulture); return true; }
        catch { return false; }
    }
}
