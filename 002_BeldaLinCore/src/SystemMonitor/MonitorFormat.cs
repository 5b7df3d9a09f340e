using System.Globalization;

namespace BeldaLin.Core.SystemMonitor;

/// <summary>
/// One shared vocabulary for formatting metric values in the System Monitor (page, rows,
/// header cards, tooltips, dashboard). Pure functions only — no UI, no Avalonia, no PInvoke.
///
/// Missing values are rendered ONLY as <see cref="NotAvailable"/>; callers must never
/// synthesize a plausible-looking number just to avoid the n/a string.
/// </summary>
public static class MonitorFormat
{
    /// <summary>Exact, settled wording for an unavailable metric.</summary>
    public const string NotAvailable = "n/a";

    /// <summary>
    /// CPU/GPU/RAM utilization percent. Rounds to an integer, clamps to [0, 100] so an odd
    /// driver value can't render as "104%".
    /// </summary>
    public static string Percent(double? value)
    {
        if (value is not double v || double.IsNaN(v)) return NotAvailable;
        // Clamped before rounding, so 104.6 shows as "100%" and -3 as "0%".
        double clamped = Math.Clamp(v, 0, 100);
        return clamped.ToString("0", CultureInfo.InvariantCulture) + "%";
    }

    /// <summary>
    /// Binary byte size (1 KB = 1024 B). Picks the largest unit ≥ 1 and shows at most one
    /// decimal; drops the decimal once the value is three digits so we don't render
    /// "1024.0 MB" (it's exactly 1 GB). Negative or undefined inputs render as n/a.
    /// </summary>
    public static string Bytes(double? bytes)
    {
        if (bytes is not double v || double.IsNaN(v) || v < 0) return NotAvailable;
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        double val = v;
        int i = 0;
        // Stops at TB, so larger values stay in TB with bigger numbers, e.g. 2048 TB shows "2048
        // TB".
        while (val >= 1024 && i < units.Length - 1) { val /= 1024; i++; }
        // Bytes are exact by definition — never show "512.0 B".
        string num = i == 0
            ? val.ToString("0", CultureInfo.InvariantCulture)
            : val.ToString(val >= 100 ? "0" : "0.0", CultureInfo.InvariantCulture);
        return num + " " + units[i];
    }

    /// <summary>Same as <see cref="Bytes"/> with a "/s" suffix on success; n/a otherwise.</summary>
    public static string Rate(double? bytesPerSecond) =>
        bytesPerSecond is double v ? Bytes(v) + "/s" : NotAvailable;

    /// <summary>
    /// Combined read+write speed for compact contexts (header cards, System Top tiles).
    /// "Read 1.2 MB/s · Write 412 MB/s". Returns "speed n/a" when both are unavailable.
    /// </summary>
    public static string ReadWriteText(double? read, double? write, bool compact = false)
    {
        // With only one side missing, that side renders as "n/a" inside the combined text.
        if (read is null && write is null) return "speed n/a";
        return compact
            ? $"R {Rate(read)} · W {Rate(write)}"
            : $"Read {Rate(read)} · Write {Rate(write)}";
    }

    /// <summary>
    /// "{used} / {total}" using <see cref="Bytes"/>; n/a unless both values are present and
    /// the total is not zero or negative.
    /// </summary>
    public static string UsedOfTotal(double? used, double? total) =>
        used is double u && total is double t && !(t <= 0)
            ? $"{Bytes(u)} / {Bytes(t)}"
            : NotAvailable;

    /// <summary>
    /// Parses a friendly "\Device\HarddiskVolume4 C:" instance string into its drive-letter
    /// tokens, e.g. "C:", "F:". Volumes can mount on several letters at once, and the same
    /// letter may show on several instances, so a caller should union across all of them.
    /// </summary>
    public static IReadOnlyList<string> DriveLettersFromInstance(string instance)
    {
        var letters = new List<string>();
        foreach (string tok in instance.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // Only bare two-character "X:" tokens count; "\Device\HarddiskVolume4" and "C:\" are
            // ignored.
            if (tok.Length == 2 && tok[1] == ':' && char.IsLetter(tok[0]))
                letters.Add($"{char.ToUpperInvariant(tok[0])}:");
        }
        return letters;
    }

    /// <summary>
    /// Maps a per-physical-disk speed total down to one drive letter ("F:") by summing the
    /// totals of every instance that mounts on that letter (<see cref="DriveLettersFromInstance"/>).
    /// Null when the letter maps to no sampled instance, so a caller can render n/a instead of 0.
    /// </summary>
    public static double? RateForLetter(string letter, IReadOnlyDictionary<string, double> perInstance)
    {
        if (perInstance is null) return null;
        // "f:\" normalizes to "F:" to match the tokens DriveLettersFromInstance produces.
        string letterNorm = letter.TrimEnd('\\').ToUpperInvariant();
        double sum = 0;
        bool found = false;
        foreach (var kv in perInstance)
        {
            if (!DriveLettersFromInstance(kv.Key).Contains(letterNorm)) continue;
            // Negative per-instance values add nothing, but they still mark the letter as found.
            sum += Math.Max(0, kv.Value);
            found = true;
        }
        return found ? sum : null;
    }

    /// <summary>Integer Celsius; rounding dodges chip noise (a 52.4 °C sensor stops flapping).</summary>
    public static string Temperature(double? celsius) =>
        celsius is double v && !double.IsNaN(v)
            ? v.ToString("0", CultureInfo.InvariantCulture) + " °C"
            : NotAvailable;

    /// <summary>
    /// Percent of a total, clamped to [0, 100]; null unless both values are present and the
    /// total is not zero or negative.
    /// </summary>
    public static double? UsedPercent(double? used, double? total) =>
        used is double u && total is double t && !(t <= 0)
            ? Math.Clamp(u / t * 100, 0, 100)
            : null;

    /// <summary>
    /// Sums only the non-NaN inputs. Returns null when every input was
    /// unusable — a caller can then render n/a instead of "0" for a sensor that
    /// never answered.
    /// </summary>
    public static double? SumOrNull(IEnumerable<double> values)
    {
        double sum = 0;
        bool any = false;
        foreach (var v in values)
        {
            // Infinity is not filtered, so it still propagates into the sum.
            if (double.IsNaN(v)) continue;
            sum += v; any = true;
        }
        return any ? sum : null;
    }

    /// <summary>
    /// Returns the top <paramref name="n"/> rows by <paramref name="key"/>, ties
    /// broken by <paramref name="name"/> (case-insensitive). Used by both the
    /// monitor page list and on the dashboard's top-3 stat card so the two stay in
    /// agreement about ordering — no second copy of the rule to drift.
    /// </summary>
    public static IReadOnlyList<T> TopN<T>(
        IEnumerable<T> items,
        Func<T, double> key,
        Func<T, string> name,
        int n) =>
        items.OrderByDescending(key).ThenBy(name, StringComparer.OrdinalIgnoreCase).Take(n).ToList();

    /// <summary>
    /// Per-process CPU %, normalized to the whole machine. Windows reports
    /// <c>TotalProcessorTime</c> as 100% per core, so we divide cpuDelta by
    /// (cores × wallDelta). Clamped to [0, 100] to absorb a sampling artifact
    /// where wallDelta lands microseconds short of the delta's true wall.
    /// </summary>
    public static double CpuPercent(TimeSpan cpuTimeDelta, TimeSpan wallDelta, int coreCount)
    {
        // A zero or negative wall delta, no cores, or negative CPU time all yield 0 rather than
        // dividing or going negative.
        if (wallDelta <= TimeSpan.Zero || coreCount <= 0 || cpuTimeDelta < TimeSpan.Zero) return 0;
        // Example: 2 s of CPU over 1 s of wall on 8 cores gives 2 / (1 × 8) × 100 = 25%.
        double raw = cpuTimeDelta.TotalSeconds / (wallDelta.TotalSeconds * coreCount) * 100.0;
        return Math.Clamp(raw, 0, 100);
    }
}
