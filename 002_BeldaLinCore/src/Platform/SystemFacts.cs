using System;
using System.Collections.Generic;

namespace BeldaLin.Core.Platform;

/// <summary>
/// One drive: capacity, and how much is free right now.
/// </summary>
public sealed class DriveFact
{
    public string Drive { get; set; } = string.Empty;
    /// <summary>
    /// Both sizes are in bytes; free space is a snapshot taken at capture time.
    /// </summary>
    public long TotalBytes { get; set; }
    public long FreeBytes { get; set; }
    public bool IsSystemDrive { get; set; }

    /// <summary>Installed games recorded as living on this drive.</summary>
    public int GameCount { get; set; }

    /// <summary>Bytes those games take up, summed.</summary>
    public long GameBytes { get; set; }
}

/// <summary>
/// One attached monitor.
/// </summary>
public sealed class MonitorFact
{
    /// <summary>The monitor's device name.</summary>
    public string Id { get; set; } = string.Empty;
    public int Width { get; set; }
    public int Height { get; set; }

    /// <summary>Windows primary monitor.</summary>
    public bool IsPrimary { get; set; }

    /// <summary>The refresh rate the monitor is running, in Hz, where Windows reports one.</summary>
    public int? RefreshHz { get; set; }

    /// <summary>The highest rate the monitor's current resolution is allowed to run at.</summary>
    public int? MaxRefreshHz { get; set; }

    /// <summary>True when the monitor runs below its highest rate. Both rates must be known.</summary>
    public bool RunningBelowMax => RefreshHz != null && MaxRefreshHz != null && RefreshHz < MaxRefreshHz;
}

/// <summary>
/// Facts about this machine, gathered once and kept as plain data.
/// </summary>
/// <remarks>
/// <para>
/// Every field except <see cref="CapturedUtc"/> is nullable on purpose: absence means
/// "could not be determined", never "off". A boolean that could default to false would
/// let the guide confidently tell someone a setting is disabled when nothing was read.
/// </para>
/// </remarks>
public sealed class SystemFacts
{
    /// <summary>
    /// The only required field; it dates the snapshot so stale facts can be told apart.
    /// </summary>
    public DateTime CapturedUtc { get; set; }

    // GPU.
    public string? GpuName { get; set; }
    public string? GpuDriverVersion { get; set; }
    public DateTime? GpuDriverDate { get; set; }

    // OS build.
    public string? WindowsBuild { get; set; }

    // Motherboard + BIOS.
    public string? Motherboard { get; set; }
    public string? BiosVersion { get; set; }

    // Windows Game Mode.
    public bool? GameModeOn { get; set; }

    // Hardware-accelerated GPU scheduling.
    public bool? HagsOn { get; set; }

    // Power plan.
    public string? PowerPlan { get; set; }

    // Memory.
    public int? RamConfiguredMhz { get; set; }
    /// <summary>
    /// Compared with the configured speed, a gap between the two is what a guess about XMP can rest
    /// on.
    /// </summary>
    public int? RamRatedMhz { get; set; }
    public int? RamModules { get; set; }
    /// <summary>
    /// Null means the channel layout was not determined, not that it is single-channel.
    /// </summary>
    public bool? RamDualChannel { get; set; }

    // XMP is inferred and must always read as a guess.
    public bool? XmpLooksOff { get; set; }

    // Attached monitors.
    public List<MonitorFact> Monitors { get; set; } = new();

    // Game storage.
    public List<DriveFact> Drives { get; set; } = new();

    /// <summary>Names of queries that timed out this run.</summary>
    public List<string> TimedOut { get; set; } = new();
}
