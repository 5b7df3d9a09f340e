namespace BeldaLin.Core.Performance;

/// <summary>
/// Rolling FPS metrics over a window of recent presents: FPS = 1000 / mean(frame times);
/// 1 % low = the frame time that only the slowest 1 % of frames exceed, expressed in FPS.
/// </summary>
public sealed record LiveFrameStats(double AvgFps, double Low1PercentFps)
{
    /// <summary>
    /// Minimum number of present timestamps needed before a stable average
    /// can be shown.
    /// </summary>
    public const int MinFrames = 20;

    /// <summary>
    /// Extra "stability" measure in [0..1]: the 1 % low relative to the average FPS.
    /// </summary>
    public double Stability => AvgFps > 0 ? Math.Clamp(Low1PercentFps / AvgFps, 0.0, 1.0) : 0.0;

    /// <summary>
    /// Compute rolling stats from a list of raw per-present timestamps in
    /// milliseconds. Only samples within the last <paramref name="windowMs"/>
    /// of the most recent timestamp are used.
    /// Returns null if there aren't enough frames yet for a stable average.
    /// </summary>
    public static LiveFrameStats? Compute(IReadOnlyList<double> timestampsMs, double windowMs = 5000)
    {
        if (timestampsMs == null || timestampsMs.Count < MinFrames) return null;

        // Find the most recent timestamp in a single pass.
        double tNow = double.MinValue;
        // Timestamps are not assumed sorted, so the latest one is found by scanning the whole
        // list.
        for (int i = 0; i < timestampsMs.Count; i++)
            if (timestampsMs[i] > tNow) tNow = timestampsMs[i];

        double minT = tNow - windowMs;

        // Walk backwards from the tail, collecting only the samples
        // that fall inside the rolling window.
        var inWindow = new List<double>();
        for (int i = timestampsMs.Count - 1; i >= 0; i--)
        {
            double t = timestampsMs[i];
            // Order is irrelevant here because the list is sorted right after.
            if (t >= minT) inWindow.Add(t);
        }
        if (inWindow.Count < MinFrames) return null;

        // Sort ascending so we can compute frame deltas.
        inWindow.Sort();

        // Frame deltas = intervals between consecutive timestamps.
        // Ignore negative / zero / absurdly long gaps (>= 3 s) which are artifacts.
        var deltas = new List<double>(inWindow.Count);
        for (int i = 1; i < inWindow.Count; i++)
        {
            double d = inWindow[i] - inWindow[i - 1];
            if (d <= 0 || d >= 3000) continue;
            deltas.Add(d);
        }
        // Needs at least 19 deltas, i.e. what 20 distinct in-window timestamps produce; duplicates
        // or long gaps can bring it below.
        if (deltas.Count < 19) return null;

        // Mean frame time.
        double sum = 0;
        foreach (var d in deltas) sum += d;
        // Deltas are all positive, so the mean is non-zero and the division is defined.
        double avgFps = 1000.0 / (sum / deltas.Count);

        deltas.Sort();
        int n = deltas.Count;
        // Nearest-rank 99th percentile of frame time: n = 100 gives index 98, n = 19 gives index
        // 18, the slowest delta.
        int p99Index = Math.Clamp((int)Math.Ceiling(n * 0.99) - 1, 0, n - 1);
        double low1Fps = 1000.0 / deltas[p99Index];

        // Capped at the average so Stability never exceeds 1 even with rounding or odd
        // distributions.
        return new LiveFrameStats(avgFps, Math.Min(low1Fps, avgFps));
    }
}
