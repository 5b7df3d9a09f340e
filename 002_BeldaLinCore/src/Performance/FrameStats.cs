namespace BeldaLin.Core.Performance;

/// <summary>
/// Aggregated frame statistics produced from a list of present-to-present times (milliseconds).
/// </summary>
public class FrameStatsResult
{
    /// <summary>
    /// Indicates whether the recorded session had enough samples to be considered reliable (e.g. >= 1000 frames and >= 90s duration).
    /// </summary>
    public bool HasEnoughData { get; set; }

    /// <summary>
    /// Raw number of frame times passed in for calculation.
    /// </summary>
    public int TotalFramesCount { get; set; }

    /// <summary>
    /// Number of valid frame intervals used for metrics (after filtering non-positive / extremely large times).
    /// </summary>
    public int ValidFramesCount { get; set; }

    /// <summary>
    /// Total duration in seconds (sum of valid frame times / 1000).
    /// </summary>
    public double TotalDurationSeconds { get; set; }

    /// <summary>
    /// Average FPS = 1000 / average(mean) of valid frame times.
    /// </summary>
    public double AvgFps { get; set; }

    /// <summary>
    /// Low 1% lows: 1000 / average of the worst 1% of frame times.
    /// </summary>
    public double Low1PercentFps { get; set; }

    /// <summary>
    /// Low 0.1% lows: 1000 / average of the worst 0.1% of frame times.
    /// </summary>
    public double Low01PercentFps { get; set; }

    /// <summary>
    /// Number of stutter events detected (local median rolling window method).
    /// </summary>
    public int StutterCount { get; set; }

    /// <summary>
    /// Stutters per minute = StutterCount / (TotalDurationSeconds / 60).
    /// </summary>
    public double StuttersPerMinute { get; set; }

    /// <summary>
    /// Human-readable status filled by callers or internally (e.g. "OK", "not enough data").
    /// </summary>
    public string StatusMessage { get; set; } = string.Empty;

    /// <summary>
    /// The valid inter-frame times (ms) used to compute metrics. Exposed for CSV export.
    /// </summary>
    public IReadOnlyList<double> ValidFrameTimes { get; set; } = Array.Empty<double>();
}

/// <summary>
/// Pure calculation engine for frame timing statistics derived from PresentMon data.
/// FPS = 1000 / mean(frame times); low1% = 1000 / avg(worst 1% of times); low0.1% = 1000 / avg(worst 0.1%).
/// </summary>
public static class FrameStats
{
    /// <summary>
    /// Convenience entry point that accepts the raw timestamp list (strictly increasing, milliseconds)
    /// as measured between successive Present() calls, converts it to inter-frame deltas, then delegates
    /// to <see cref="Calculate"/>.
    /// </summary>
    public static FrameStatsResult CalculateFromTimestamps(IReadOnlyList<double> timestamps)
    {
        // Fewer than two timestamps give no interval at all, so the result reports zero valid
        // frames instead of calling Calculate with an empty list.
        if (timestamps == null || timestamps.Count < 2)
        {
            return new FrameStatsResult
            {
                HasEnoughData = false,
                StatusMessage = "frame data unavailable for this game",
                TotalFramesCount = timestamps?.Count ?? 0,
                ValidFramesCount = 0
            };
        }

        var deltas = new List<double>(timestamps.Count - 1);
        for (var i = 1; i < timestamps.Count; i++)
        {
            // Negative deltas from out-of-order timestamps are dropped here; zero deltas pass
            // through and are discarded by Calculate's non-positive filter.
            var d = timestamps[i] - timestamps[i - 1];
            if (d >= 0.0) deltas.Add(d);
        }

        return Calculate(deltas);
    }

    /// <summary>
    /// Calculate statistics from a list of per-frame present-to-present times in milliseconds.
    /// </summary>
    public static FrameStatsResult Calculate(IReadOnlyList<double> frameTimes)
    {
        // A null or empty input returns the same "unavailable" shape as the all-invalid case, with
        // TotalFramesCount 0.
        if (frameTimes == null || frameTimes.Count == 0)
        {
            return new FrameStatsResult
            {
                HasEnoughData = false,
                StatusMessage = "frame data unavailable for this game",
                TotalFramesCount = 0,
                ValidFramesCount = 0
            };
        }

        // --- Step 1: filter invalid frames (non-positive or extremely large, e.g. > 2000 ms) ---
        var cleanFrames = new List<double>(frameTimes.Count);
        // Capacity 31 matches the trim below: the window holds at most 31 prior frames when the
        // current one is compared.
        var recentFrames = new List<double>(31); // rolling window (~30) for local median stutter detection
        var stutterCount = 0;
        double totalDurationSeconds = 0;

        foreach (var frameTime in frameTimes)
        {
            // Non-positive times are skipped without touching the rolling window, unlike gaps over
            // 2000 ms, which reset it.
            if (frameTime <= 0) continue;
            if (frameTime > 2000)
            {
                // A huge gap breaks continuity: restart the rolling window.
                recentFrames.Clear();
                // The gap is not added to cleanFrames or the duration, so a pause does not lower
                // AvgFps or dilute stutters per minute.
                continue;
            }

            // --- Stutter detection on a rolling window of recent valid frames (~30) before adding current ---
            if (recentFrames.Count > 0)
            {
                // The median of the previous frames only, so a spike is not compared against
                // itself; the first valid frame after a reset is never counted as a stutter.
                var localMedian = ComputeMedian(recentFrames);
                // The 25 ms floor keeps high-FPS jitter from counting: at a 5 ms median the
                // threshold is 25 ms, not 10 ms; at a 16 ms median it is 32 ms.
                var threshold = Math.Max(2.0 * localMedian, 25.0);
                if (frameTime > threshold) stutterCount++;
            }

            recentFrames.Add(frameTime);
            // Dropping the oldest entry keeps the window at 31 and the median cost bounded per
            // frame.
            if (recentFrames.Count > 31) recentFrames.RemoveAt(0);

            cleanFrames.Add(frameTime);
            totalDurationSeconds += frameTime;
        }

        // Reached when every input was non-positive or over 2000 ms; returning here keeps
        // Average() below from throwing on an empty list.
        if (cleanFrames.Count == 0)
        {
            return new FrameStatsResult
            {
                HasEnoughData = false,
                StatusMessage = "frame data unavailable for this game",
                TotalFramesCount = frameTimes.Count,
                ValidFramesCount = 0
            };
        }

        totalDurationSeconds /= 1000.0; // ms -> seconds

        // --- has_enough_data = total_duration_s >= 90.0 AND len(clean_frames) >= 1000 ---
        var hasEnoughData = totalDurationSeconds >= 90.0 && cleanFrames.Count >= 1000;
        // Metrics are still computed when data is short; only the flag and message change.
        var statusMessage = hasEnoughData ? "OK" : "not enough data";

        // --- FPS mean-based ---
        var avgFrameTime = cleanFrames.Average();
        var avgFps = avgFrameTime > 0 ? 1000.0 / avgFrameTime : 0;

        // Sorted slowest first so Take(n) yields the worst frames for both lows.
        var sortedDescending = cleanFrames.OrderByDescending(x => x).ToList();

        // low 1% = mean FPS of the Top 1% slowest frames
        var len1pct = Math.Max(1, (int)Math.Ceiling(cleanFrames.Count * 0.01));
        // Ceiling plus the floor of 1 keeps the slice non-empty: 150 frames gives 2 frames, 1000
        // gives 10, 10 gives 1.
        var avg1 = sortedDescending.Take(len1pct).Average();
        var low1PercentFps = avg1 > 0 ? 1000.0 / avg1 : 0;

        // low 0.1% = mean FPS of the Top 0.1% slowest frames
        var len01pct = Math.Max(1, (int)Math.Ceiling(cleanFrames.Count * 0.001));
        var avg01 = sortedDescending.Take(len01pct).Average();
        var low01PercentFps = avg01 > 0 ? 1000.0 / avg01 : 0;

        // Scaled to a per-minute rate: 3 stutters over 30 s gives 6 per minute.
        var stuttersPerMinute = totalDurationSeconds > 0 ? (stutterCount / totalDurationSeconds) * 60.0 : 0;

        return new FrameStatsResult
        {
            HasEnoughData = hasEnoughData,
            StatusMessage = statusMessage,
            TotalFramesCount = frameTimes.Count,
            ValidFramesCount = cleanFrames.Count,
            TotalDurationSeconds = totalDurationSeconds,
            AvgFps = avgFps,
            Low1PercentFps = low1PercentFps,
            Low01PercentFps = low01PercentFps,
            StutterCount = stutterCount,
            StuttersPerMinute = stuttersPerMinute,
            ValidFrameTimes = cleanFrames
        };
    }

    /// <summary>
    /// Compute the median of a sequence of doubles.
    /// </summary>
    public static double ComputeMedian(IReadOnlyList<double> values)
    {
        if (values == null || values.Count == 0) return 0;
        // A single value is returned directly; two or more are sorted and an even count averages
        // the two middle values, e.g. {10, 20} gives 15.
        if (values.Count == 1) return values[0];

        var sorted = values.OrderBy(x => x).ToList();
        var mid = sorted.Count / 2;
        return sorted.Count % 2 == 0
            ? (sorted[mid - 1] + sorted[mid]) / 2.0
            : sorted[mid];
    }
}
