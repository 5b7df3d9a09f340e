namespace BeldaLin.Core.Abstractions;

/// <summary>
/// One sample of top-line CPU/disk/memory pressure. A null member means
/// that counter could not be read; callers must degrade gracefully.
/// </summary>
public readonly record struct SystemCounterReading(
    double? MaxCoreCpuPercent,
    double? ContextSwitchesPerSec,
    double? DiskBusyPercent,
    double? DiskQueueLength,
    double? PagesPerSec);
