/*
 * Positional records holding the outcome of one pre-game system check. The top-level record
 * carries RAM, video memory, per-drive, temperature and overall verdict fields, and each drive
 * entry holds one checked drive root's space figures and status.
 */
namespace BeldaLin.Core.Checks;

public record PreGameCheckResult(
    ulong RamTotalBytes,
    ulong RamFreeBytes,
    CheckStatus RamStatus,
    string RamSummary,
    string? VramAdapterName,
    ulong VramDedicatedBytes,
    ulong VramBudgetBytes,
    ulong VramUsageBytes,
    ulong VramFreeBytes,
    CheckStatus VramStatus,
    string VramSummary,
    IReadOnlyList<DriveCheckItem> Drives,
    double? CpuTemperatureCelsius,
    string CpuTempSummary,
    double? GpuTemperatureCelsius,
    string GpuTempSummary,
    bool OverallPassed,
    int WarningCount,
    string SummaryText);

/// <summary>
/// One entry per checked drive root; FreePercent runs from 0 to 100, not 0 to 1.
/// </summary>
public record DriveCheckItem(
    string DriveRoot,
    long TotalBytes,
    long FreeBytes,
    double FreePercent,
    CheckStatus Status,
    string Summary);
