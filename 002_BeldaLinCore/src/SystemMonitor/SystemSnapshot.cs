/*
 * Immutable records holding one reading of machine usage, with per-drive and per-process entries;
 * most figures are nullable so a reading can leave them out.
 */
using System.Collections.Generic;

namespace BeldaLin.Core.SystemMonitor;

/// <summary>
/// The label and both rates default to null, so a name and sizes are enough to build one.
/// </summary>
public sealed record DriveUsage(string Name, double UsedBytes, double TotalBytes, string? Label = null,
    double? ReadBytesPerSecond = null, double? WriteBytesPerSecond = null);

public sealed record ProcessUsage(string Name, int Pid, double CpuPercent, long WorkingSetBytes);

/// <summary>
/// Of the four lists, only the per-core list may be null.
/// </summary>
public sealed record SystemSnapshot(
    double? CpuTotalPercent,
    IReadOnlyList<double>? CpuCorePercents,
    double? RamUsedBytes,
    double? RamTotalBytes,
    double? GpuPercent,
    double? VramUsedBytes,
    double? VramTotalBytes,
    double? DiskBytesPerSecond,
    double? DiskUsedBytes,
    double? DiskTotalBytes,
    double? NetBytesPerSecond,
    double? TemperatureCelsius,
    IReadOnlyList<ProcessUsage> TopByCpu,
    IReadOnlyList<ProcessUsage> TopByRam,
    IReadOnlyList<DriveUsage> Drives,
    double? DiskReadBytesPerSecond = null,
    double? DiskWriteBytesPerSecond = null);
