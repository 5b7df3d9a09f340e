/*
 * Compares two configurations using recorded play sessions. Sessions are matched on game and
 * settings fingerprint, then sorted into three buckets by the two mode flags, and the chosen
 * comparison picks a test bucket and a reference bucket. Calculate averages per-session frame
 * stats for display and requires five minutes and some window medians on each side. It then
 * bootstraps the difference in average fps from the pooled 10-second window medians that
 * ComputeWindowMedians produces. The verdict combines that interval with the low-1% change.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BeldaLin.Core.Performance;

public static class ProofCalculator
{
    /// <summary>
    /// A fixed default seed means repeated calculations over the same sessions return the same
    /// interval and verdict.
    /// </summary>
    public const int DefaultBootstrapSeed = 42;
    public const int BootstrapIterations = 10_000;
    public const double MinRequiredSecondsPerSide = 300; // 5 minutes

    /// <summary>
    /// Splits frame times in ms into consecutive chunks of roughly windowDurationMs of play and
    /// returns each chunk's median. A chunk closes on the frame that reaches the duration, so it
    /// can run slightly over. For example, at a steady 16.7 ms, 599 frames sum to 10,003.3 ms and
    /// close the first window. Null or empty input gives an empty list.
    /// </summary>
    public static List<double> ComputeWindowMedians(
        IReadOnlyList<double> validFrameTimes, double windowDurationMs = 10_000)
    {
        var medians = new List<double>();
        if (validFrameTimes is null || validFrameTimes.Count == 0) return medians;

        var buffer = new List<double>();
        double bufferDurationMs = 0;

        foreach (var ms in validFrameTimes)
        {
            buffer.Add(ms);
            bufferDurationMs += ms;

            if (bufferDurationMs >= windowDurationMs)
            {
                medians.Add(FrameStats.ComputeMedian(buffer));
                buffer.Clear();
                bufferDurationMs = 0;
            }
        }

        // The trailing partial window is kept, so the last median may cover much less than the
        // window duration.
        if (buffer.Count > 0)
            medians.Add(FrameStats.ComputeMedian(buffer));

        return medians;
    }

    private enum Bucket
    {
        Baseline,          // both off
        WindowsGameMode,   // GM off, wgm on or unknown
        AldaBex,           // GM on (wgm either)
    }

    /// <summary>
    /// Game Mode on wins whatever the Windows flag says. Only an explicit false counts as baseline,
    /// so a null Windows flag lands in the Windows Game Mode bucket.
    /// </summary>
    private static Bucket BucketOf(SessionRecord s)
    {
        if (s.IsGameModeOn) return Bucket.AldaBex;
        if (s.IsWindowsGameModeOn == false) return Bucket.Baseline;
        return Bucket.WindowsGameMode;
    }

    private static string BucketName(Bucket b) => b switch
    {
        Bucket.Baseline => "everything off",
        Bucket.WindowsGameMode => "Windows Game Mode on",
        _ => "Game Mode on",
    };

    /// <summary>
    /// Display label for a proof comparison, e.g.
    /// "Game Mode vs Windows Game Mode".
    /// </summary>
    public static string ComparisonLabelFor(ProofComparison comparison) => comparison switch
    {
        ProofComparison.AldaBexVsBaseline => "Game Mode vs everything off",
        ProofComparison.WindowsGameModeVsBaseline => "Windows Game Mode vs everything off",
        _ => "Game Mode vs Windows Game Mode",
    };

    /// <summary>
    /// Map a comparison to its two buckets: (test, reference). The
    /// summary math (avg fps delta, low-1% delta, verdict) is always
    /// expressed in terms of test bucket minus reference bucket.
    /// </summary>
    private static (Bucket test, Bucket reference) BucketsFor(ProofComparison comparison) => comparison switch
    {
        ProofComparison.AldaBexVsBaseline => (Bucket.AldaBex, Bucket.Baseline),
        ProofComparison.WindowsGameModeVsBaseline => (Bucket.WindowsGameMode, Bucket.Baseline),
        _ => (Bucket.AldaBex, Bucket.WindowsGameMode),
    };

    public static ProofResult Calculate(
        string gameExe,
        string settingsFingerprint,
        string settingsSummary,
        IReadOnlyList<SessionRecord> sessions,
        ProofComparison comparison = ProofComparison.AldaBexVsBaseline,
        int seed = DefaultBootstrapSeed)
    {
        var (testBucket, refBucket) = BucketsFor(comparison);
        var comparisonLabel = ComparisonLabelFor(comparison);

        // Filter sessions matching exact profile and settings fingerprint.
        var profileSessions = sessions
            .Where(s => string.Equals(s.GameExe, gameExe, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(s.SettingsFingerprint, settingsFingerprint, StringComparison.OrdinalIgnoreCase))
            .ToList();

        // Each session falls in exactly one bucket, so sessions outside the two compared buckets
        // are dropped here.
        var refSessions = profileSessions.Where(s => BucketOf(s) == refBucket).ToList();
        var testSessions = profileSessions.Where(s => BucketOf(s) == testBucket).ToList();

        // A bare result is returned only when both sides are empty. If just one side is empty, the
        // method continues and reports not enough data below.
        if (refSessions.Count == 0 && testSessions.Count == 0)
        {
            return new ProofResult
            {
                GameExe = gameExe,
                SettingsFingerprint = settingsFingerprint,
                SettingsSummary = settingsSummary,
                Comparison = comparison,
                ComparisonLabel = comparisonLabel,
                Verdict = ProofVerdict.NotMeasuredYet,
                VerdictText = "not measured yet"
            };
        }

        // Durations.
        double refTotalSec = refSessions.Sum(s => s.DurationSeconds);
        double testTotalSec = testSessions.Sum(s => s.DurationSeconds);

        // Aggregate pools for bootstrapping.
        var refPool = refSessions.SelectMany(s => s.WindowMedians10s).ToList();
        var testPool = testSessions.SelectMany(s => s.WindowMedians10s).ToList();

        // Averages for display.
        double refAvgFps = refSessions.Count > 0 ? refSessions.Average(s => s.FrameStats.AvgFps) : 0;
        double testAvgFps = testSessions.Count > 0 ? testSessions.Average(s => s.FrameStats.AvgFps) : 0;

        double refLow1Fps = refSessions.Count > 0 ? refSessions.Average(s => s.FrameStats.Low1PercentFps) : 0;
        double testLow1Fps = testSessions.Count > 0 ? testSessions.Average(s => s.FrameStats.Low1PercentFps) : 0;

        double refStutters = refSessions.Count > 0 ? refSessions.Average(s => s.FrameStats.StuttersPerMinute) : 0;
        double testStutters = testSessions.Count > 0 ? testSessions.Average(s => s.FrameStats.StuttersPerMinute) : 0;

        // Relative change in low-1% fps: a reference of 50 and a test of 53 give 0.06, stored as 6
        // percent. A zero reference yields 0 instead of dividing.
        double low1Delta = refLow1Fps > 0 ? (testLow1Fps - refLow1Fps) / refLow1Fps : 0;

        string sampleSizesText = $"{BucketName(refBucket)}: {refTotalSec/60:F1} min ({refSessions.Count}), " +
                                 $"{BucketName(testBucket)}: {testTotalSec/60:F1} min ({testSessions.Count})";

        // Off fields carry the reference bucket and On fields the test bucket, whatever the
        // comparison.
        var pr = new ProofResult
        {
            GameExe = gameExe,
            SettingsFingerprint = settingsFingerprint,
            SettingsSummary = settingsSummary,
            Comparison = comparison,
            ComparisonLabel = comparisonLabel,
            OffDurationMinutes = refTotalSec / 60,
            OffSessionCount = refSessions.Count,
            OnDurationMinutes = testTotalSec / 60,
            OnSessionCount = testSessions.Count,
            SampleSizesText = sampleSizesText,
            OffAvgFps = refAvgFps,
            OnAvgFps = testAvgFps,
            OffLow1PercentFps = refLow1Fps,
            OnLow1PercentFps = testLow1Fps,
            Low1PercentDeltaPercent = low1Delta * 100,
            OffStuttersPerMin = refStutters,
            OnStuttersPerMin = testStutters
        };

        // --- Sufficiency check (>= 5 minutes per side and at least some window medians) ---
        if (refTotalSec < MinRequiredSecondsPerSide ||
            testTotalSec < MinRequiredSecondsPerSide ||
            refPool.Count == 0 ||
            testPool.Count == 0)
        {
            var needs = new List<string>();
            if (refTotalSec < MinRequiredSecondsPerSide)
                needs.Add($"need {(MinRequiredSecondsPerSide - refTotalSec) / 60:F1} more min with {BucketName(refBucket)}");
            if (testTotalSec < MinRequiredSecondsPerSide)
                needs.Add($"need {(MinRequiredSecondsPerSide - testTotalSec) / 60:F1} more min with {BucketName(testBucket)}");
            // This is reached only when both sides have enough duration but one has no window
            // medians. For the duration branch, 180 s on the reference side gives "need 2.0 more
            // min".
            if (needs.Count == 0)
                needs.Add("no frame data recorded on one side");

            pr.Verdict = ProofVerdict.NotEnoughData;
            pr.VerdictText = string.Join(" and ", needs);
            return pr;
        }

        // --- Bootstrap CI ---
        var rnd = new Random(seed);
        var iterations = new double[BootstrapIterations];
        int refCount = refPool.Count;
        int testCount = testPool.Count;

        // Each iteration resamples each pool with replacement at its own size and converts the
        // mean window median in ms to fps. It records the test fps minus the reference fps. The
        // first inner loop draws from refPool and the second from testPool.
        for (int i = 0; i < BootstrapIterations; i++)
        {
            double testMsSum = 0;
            for (int j = 0; j < refCount; j++)
                testMsSum += refPool[rnd.Next(refCount)];
            double testMsAvg = testMsSum / refCount;
            // A zero mean maps to 0 fps instead of an infinite rate.
            double testFps = testMsAvg > 0 ? 1000.0 / testMsAvg : 0;

            double compMsSum = 0;
            for (int j = 0; j < testCount; j++)
                compMsSum += testPool[rnd.Next(testCount)];
            double compMsAvg = compMsSum / testCount;
            double compFps = compMsAvg > 0 ? 1000.0 / compMsAvg : 0;

            // Difference in avg fps (test bucket - reference bucket).
            iterations[i] = compFps - testFps;
        }

        Array.Sort(iterations);
        // With 10,000 sorted samples, indices 250 and 9750 are the 2.5th and 97.5th percentiles,
        // giving a 95% interval. These indices must change if BootstrapIterations does.
        double lower = iterations[250];
        double upper = iterations[9750];

        // True only when both bounds share a strict sign; a bound of exactly 0 does not exclude
        // zero.
        bool excludesZero = (lower > 0 && upper > 0) || (lower < 0 && upper < 0);
        pr.CiLowerFps = lower;
        pr.CiUpperFps = upper;
        pr.CiExcludesZero = excludesZero;

        // --- Determine Verdict ---
        if (lower > 0 && low1Delta >= 0.05)
        {
            // Better needs an interval entirely above zero and a low-1% gain of at least 5%. For
            // example, a lower bound of 1.2 fps with only a 3% low-1% gain falls to Within noise.
            pr.Verdict = ProofVerdict.Better;
            pr.VerdictText = "Better";
        }
        else if (upper < 0 && low1Delta <= -0.05)
        {
            // Worse mirrors Better: the whole interval must be below zero and low-1% must be down
            // by 5% or more.
            pr.Verdict = ProofVerdict.Worse;
            pr.VerdictText = "Worse";
        }
        else
        {
            pr.Verdict = ProofVerdict.WithinNoise;
            pr.VerdictText = "Within noise";
        }

        return pr;
    }
}
