namespace BeldaLin.Core.Beta;

/// <summary>The fixed, conservative absolutes a reading must reach before it counts as stressed.</summary>
public sealed record ForensicThresholds
{
    /// <summary>
    /// Values are in the units their names give; a reading counts as stressed when it is greater
    /// than or equal to the value.
    /// </summary>
    public double DiskBusyPercent { get; init; } = 85;
    public double DiskQueue { get; init; } = 2;
    public double PagesPerSec { get; init; } = 2500;
    public double PagerFaultsPerSec { get; init; } = 500;
    public double PingSpikeMs { get; init; } = 100;
    public double JitterMs { get; init; } = 30;
    public double CpuCorePercent { get; init; } = 95;
    public double CpuHogPercent { get; init; } = 25;
    public double ContextSwitchesPerSec { get; init; } = 150000;
}
