/*
 * Holds the figures of an A/B frame-rate comparison: each side's frame count, duration, average
 * and 1% low FPS, plus an optional B minus A interval, which Summary joins into one line.
 */
using System.Runtime.InteropServices;

namespace BeldaLin.Core.Lab;

public static class AbSettings
{
    /// <summary>
    /// Any value without its own arm, including undefined enum values, falls to the discard arm and
    /// reads as CPU full speed.
    /// </summary>
    public static string Label(AbSetting s) => s switch
    {
        AbSetting.TimerResolution    => "Timer resolution",
        AbSetting.WindowsGameModeOff => "Windows Game Mode off",
        AbSetting.KeepCoresAwake     => "Keep cores awake",
        _                            => "CPU full speed",
    };
}

/// <summary>Measured result of one A or B side.</summary>
public class AbSideStats
{
    public int    Frames          { get; set; }
    public double Seconds         { get; set; }
    public double AvgFps          { get; set; }
    public double Low1PercentFps  { get; set; }
}

/// <summary>The whole A/B verdict.</summary>
public class AbResult
{
    public AbSideStats A { get; set; } = new();
    public AbSideStats B { get; set; } = new();
    public double CiLowerFps { get; set; }   // B-A, FPS
    public double CiUpperFps { get; set; }
    public bool   HasCi      { get; set; }

    /// <summary>
    /// With HasCi false the bounds are skipped and a fixed note is shown; the signed format prints
    /// 2.5 as +2.5 and -1.24 as -1.2.
    /// </summary>
    public string Summary =>
        $"A: {A.AvgFps:0.0} avg / {A.Low1PercentFps:0.0} 1% low FPS ({A.Seconds:0} s)   " +
        $"B: {B.AvgFps:0.0} avg / {B.Low1PercentFps:0.0} 1% low FPS ({B.Seconds:0} s)" +
        (HasCi ? $"   B-A 95% CI {CiLowerFps:+0.0;-0.0} to {CiUpperFps:+0.0;-0.0} FPS"
               : "   not enough data for a CI");
}
