/*
 * Holds one comparison's outcome as ProofCalculator fills it. Off properties describe the
 * reference bucket and On properties the test bucket, so for Game Mode vs Windows Game Mode the
 * Off side is Windows Game Mode. The label and verdict defaults match the default comparison and
 * the not-measured-yet state.
 */
using System;

namespace BeldaLin.Core.Performance;

public class ProofResult
{
    public string GameExe { get; set; } = string.Empty;
    public string SettingsFingerprint { get; set; } = string.Empty;
    public string SettingsSummary { get; set; } = string.Empty;

    public ProofComparison Comparison { get; set; }
    public string ComparisonLabel { get; set; } = "Game Mode vs everything off";

    public ProofVerdict Verdict { get; set; }
    public string VerdictText { get; set; } = "not measured yet";

    public double OffDurationMinutes { get; set; }
    public int OffSessionCount { get; set; }
    public double OnDurationMinutes { get; set; }
    public int OnSessionCount { get; set; }
    public string SampleSizesText { get; set; } = string.Empty;

    public double OffAvgFps { get; set; }
    public double OnAvgFps { get; set; }
    /// <summary>
    /// Computed on each read as test minus reference average fps, separate from the bootstrap
    /// interval.
    /// </summary>
    public double AvgFpsDelta => OnAvgFps - OffAvgFps;

    public double OffLow1PercentFps { get; set; }
    public double OnLow1PercentFps { get; set; }
    /// <summary>
    /// Already scaled by 100, so 6 means a 6% change.
    /// </summary>
    public double Low1PercentDeltaPercent { get; set; }

    public double OffStuttersPerMin { get; set; }
    public double OnStuttersPerMin { get; set; }

    public double CiLowerFps { get; set; }
    public double CiUpperFps { get; set; }
    public bool CiExcludesZero { get; set; }
}
