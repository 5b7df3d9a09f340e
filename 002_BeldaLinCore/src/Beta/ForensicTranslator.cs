using System.Globalization;

namespace BeldaLin.Core.Beta;

/// <summary>
/// Freeze Forensic's brain: read a window of telemetry and a hitch time, and say plainly what it
/// looks like resources were doing then. The verdict comes from the <b>worst readings within
/// the window</b> against fixed, conservative absolutes.
///
/// <para>Only resources are named: disk, memory paging, network, CPU, context switching.</para>
/// </summary>
public static class ForensicTranslator
{
    public static ForensicReport Translate(
        IReadOnlyList<TelemetrySample> window, DateTime hitchLocalTime,
        double? hitchFrameMs = null, ForensicThresholds? thresholds = null)
    {
        ForensicThresholds t = thresholds ?? new ForensicThresholds();
        var causes = new List<ForensicCause>();

        // --- gather the window's worst readings + background-top suspects ---
        string? topProcess = null; double topProcessCpu = 0;
        string? topPager = null; double topPagerFaults = 0, maxPages = 0;
        double maxDisk = 0, maxQueue = 0, maxCore = 0, maxCtx = 0;
        double maxPing = 0, maxJitter = 0;
        bool pingLost = false;
        var pings = new List<double>();

        foreach (TelemetrySample s in window)
        {
            // An empty window leaves every maximum at zero, so no cause fires and the "no clear
            // cause" summary is given.
            maxCore = Math.Max(maxCore, s.MaxCoreCpu);
            maxDisk = Math.Max(maxDisk, s.DiskBusyPercent);
            maxQueue = Math.Max(maxQueue, s.DiskQueue);
            // Strictly greater, so on ties the first sample with the top paging rate names the
            // pager.
            if (s.PagesPerSec > maxPages)
            {
                maxPages = s.PagesPerSec;
                topPager = s.TopPager;
                topPagerFaults = s.TopPagerFaultsPerSec;   // taken from the worst paging sample
            }
            maxCtx = Math.Max(maxCtx, s.ContextSwitchesPerSec);
            maxJitter = Math.Max(maxJitter, s.JitterMs);
            if (s.PingLost) pingLost = true;
            // A negative ping means no reading; it is kept out of both the maximum and the
            // average.
            if (s.PingMs >= 0) { pings.Add(s.PingMs); maxPing = Math.Max(maxPing, s.PingMs); }

            if (s.TopProcess is not null && s.TopProcessCpu > topProcessCpu)
            {
                topProcessCpu = s.TopProcessCpu;
                topProcess = s.TopProcess;
            }
        }

        // --- decide: each cause is independent, so several can stand together ---
        if (maxDisk >= t.DiskBusyPercent || maxQueue >= t.DiskQueue)
        {
            string name = topProcess is not null ? $"background disk activity ({topProcess})" : "heavy disk activity";
            causes.Add(new ForensicCause(ForensicCauseKind.Disk, name));
        }
        if (maxPages >= t.PagesPerSec)
        {
            // The pager is named only when its own faults reach PagerFaultsPerSec, not just
            // because paging overall was heavy.
            string pager = topPager is not null && topPagerFaults >= t.PagerFaultsPerSec
                ? $"; most page faults came from {topPager}" : string.Empty;
            causes.Add(new ForensicCause(ForensicCauseKind.Memory,
                $"heavy memory paging to or from disk across the whole PC " +
                $"({Math.Round(maxPages).ToString("0", CultureInfo.InvariantCulture)} pages per second{pager})"));
        }

        bool networkStressed = pingLost || maxPing >= t.PingSpikeMs || maxJitter >= t.JitterMs;
        if (networkStressed)
        {
            // Only the gravest network symptom is worded: loss first, then latency spike, then
            // jitter.
            string what = pingLost ? "lost network packets"
                : maxPing >= t.PingSpikeMs ? $"a network latency spike (up to {Math.Round(maxPing).ToString("0", CultureInfo.InvariantCulture)} ms)"
                : $"unstable network timing ({Math.Round(maxJitter).ToString("0", CultureInfo.InvariantCulture)} ms jitter)";
            causes.Add(new ForensicCause(ForensicCauseKind.Network, what));
        }

        // A named background hog takes precedence; the single-core wording is used only when no
        // process reached CpuHogPercent.
        if (topProcess is not null && topProcessCpu >= t.CpuHogPercent)
            causes.Add(new ForensicCause(ForensicCauseKind.CpuBackground,
                $"heavy CPU use by {topProcess} ({Math.Round(topProcessCpu).ToString("0", CultureInfo.InvariantCulture)}%)"));
        else if (maxCore >= t.CpuCorePercent)
            causes.Add(new ForensicCause(ForensicCauseKind.CpuCore,
                "one CPU core running flat out (possibly a single-thread limit in the game itself)"));

        if (maxCtx >= t.ContextSwitchesPerSec)
            causes.Add(new ForensicCause(ForensicCauseKind.ContextSwitches, "a burst of CPU context switching"));

        // --- phrase it for the User Experience ---
        string when = hitchLocalTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        string summary;
        if (causes.Count == 0)
        {
            summary = $"Stutter at {when} — no clear background cause found (disk, memory, CPU and network looked normal). " +
                      "It may come from the game itself or the GPU.";
        }
        else
        {
            string joined = JoinNatural(causes.Select(c => c.Text).ToList());
            summary = $"Stutter at {when} — likely {joined}.";
        }

        // A quiet network is still useful to say when we did see pings and they were steady:
        if (!networkStressed && pings.Count > 0)
        {
            double avg = pings.Average();
            summary += $" Network was stable at {Math.Round(avg).ToString("0", CultureInfo.InvariantCulture)} ms.";
        }

        return new ForensicReport(hitchLocalTime, causes, summary, hitchFrameMs);
    }

    /// <summary>"A", "A and B", "A, B and C" — the only thing this sentence has to get right.</summary>
    private static string JoinNatural(IReadOnlyList<string> parts)
        => parts.Count == 1 ? parts[0] : $"{string.Join(", ", parts.Take(parts.Count - 1))} and {parts[^1]}";
}
