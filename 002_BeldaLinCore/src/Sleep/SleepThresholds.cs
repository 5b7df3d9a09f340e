namespace BeldaLin.Core.Sleep;

/// <summary>Sensitivity profiles: a higher sensitivity triggers on lower load and a shorter dwell.</summary>
public readonly record struct SleepThresholds(
    double Gpu3D,
    double GpuFullscreenish,
    double CpuCore,
    double SustainSeconds)
{
    /// <summary>The sensitivity a new install starts from.</summary>
    public const string Default = nameof(SleepSensitivity.Normal);

    /// <summary>
    /// Low (70, 40, 120, 15) needs more load held longer than High (40, 20, 70, 6); CpuCore can
    /// pass 100 because process CPU is counted across cores.
    /// </summary>
    public static SleepThresholds For(SleepSensitivity s) => s switch
    {
        SleepSensitivity.Low => new SleepThresholds(70, 40, 120, 15),
        SleepSensitivity.High => new SleepThresholds(40, 20, 70, 6),
        _ => new SleepThresholds(50, 25, 80, 10)                          // Normal and anything unrecognized
    };

    /// <summary>Parses a sensitivity name, ignoring case; anything unrecognized is Normal.</summary>
    public static SleepSensitivity Parse(string text) =>
        Enum.TryParse<SleepSensitivity>(text, ignoreCase: true, out var s) ? s : SleepSensitivity.Normal;
}
