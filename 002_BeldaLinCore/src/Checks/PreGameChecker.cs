/*
 * Runs a one-shot readiness check before a game starts. It reads memory, video memory, drive space
 * for each game library's drive, and CPU and GPU temperatures from injected query services, and
 * compares each against fixed thresholds. Each failed comparison adds one to a shared warning
 * counter. All figures, summaries and the counter are packed into a single PreGameCheckResult,
 * which passes only when the counter is zero.
 */
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Protection;

namespace BeldaLin.Core.Checks;

public class PreGameChecker
{
    private readonly IMemoryQuery _memoryQuery;
    private readonly IVideoMemoryQuery _videoMemoryQuery;
    private readonly IDriveSpaceQuery _driveSpaceQuery;
    private readonly GameLibraryLocator _libraryLocator;
    private readonly IPerfCounters _perfCounters;

    /// <summary>
    /// Rejects any null dependency up front, so RunCheck can call every service without null checks
    /// of its own.
    /// </summary>
    public PreGameChecker(
        IMemoryQuery memoryQuery,
        IVideoMemoryQuery videoMemoryQuery,
        IDriveSpaceQuery driveSpaceQuery,
        GameLibraryLocator libraryLocator,
        IPerfCounters perfCounters)
    {
        _memoryQuery = memoryQuery ?? throw new ArgumentNullException(nameof(memoryQuery));
        _videoMemoryQuery = videoMemoryQuery ?? throw new ArgumentNullException(nameof(videoMemoryQuery));
        _driveSpaceQuery = driveSpaceQuery ?? throw new ArgumentNullException(nameof(driveSpaceQuery));
        _libraryLocator = libraryLocator ?? throw new ArgumentNullException(nameof(libraryLocator));
        _perfCounters = perfCounters ?? throw new ArgumentNullException(nameof(perfCounters));
    }

    // Thresholds
    public const ulong RamWarnThresholdBytes = 2147483648UL; // 2 GB
    public const ulong VramWarnThresholdBytes = 1073741824UL; // 1 GB
    /// <summary>
    /// Disk space warns when either limit trips. The percent limit is stored as a fraction and
    /// scaled by 100 where it is compared.
    /// </summary>
    public const long DiskWarnThresholdBytes = 21474836480L; // 20 GB
    public const double DiskWarnThresholdPercent = 0.10; // 10%
    public const double CpuTempWarnCelsius = 90.0;

    /// <summary>
    /// Queries each source once, in a fixed order. A missing reading from any source still yields a
    /// summary string but adds no warning.
    /// </summary>
    public PreGameCheckResult RunCheck()
    {
        var warningCount = 0;

        // 1. RAM
        var memStatus = _memoryQuery.GetMemoryStatus();
        var ramTotalGb = memStatus.TotalBytes / (double)(1024UL * 1024UL * 1024UL);
        var ramFreeGb = memStatus.AvailableBytes / (double)(1024UL * 1024UL * 1024UL);
        // Strictly below 2 GiB warns, so exactly 2147483648 available bytes passes.
        var ramStatus = memStatus.AvailableBytes < RamWarnThresholdBytes ? CheckStatus.Warning : CheckStatus.Pass;
        if (ramStatus == CheckStatus.Warning) warningCount++;

        var ramSummary = ramStatus == CheckStatus.Pass
            ? $"{ramFreeGb:F1} GB free of {ramTotalGb:F1} GB"
            : $"{ramFreeGb:F1} GB free of {ramTotalGb:F1} GB (Warning: < 2 GB free)";

        // 2. VRAM
        var vramStatus0 = _videoMemoryQuery.GetPrimaryGamingAdapter();
        string? vramAdapterName = null;
        ulong vramDedicated = 0, vramBudget = 0, vramUsage = 0, vramFree = 0;
        var vramStatus = CheckStatus.Pass;
        string vramSummary;

        // With no adapter, every VRAM byte field stays 0 and the status stays Pass, so missing GPU
        // info never counts as a warning.
        if (vramStatus0 != null)
        {
            vramAdapterName = vramStatus0.AdapterName;
            vramDedicated = vramStatus0.DedicatedVideoMemoryBytes;
            vramBudget = vramStatus0.BudgetBytes;
            vramUsage = vramStatus0.CurrentUsageBytes;
            vramFree = vramStatus0.AvailableBytes;

            var vramFreeGb = vramFree / (double)(1024UL * 1024UL * 1024UL);
            // The total shown is the budget when it is non-zero, otherwise the dedicated memory.
            // For example, a budget of 0 with 8 GiB dedicated displays "of 8.0 GB".
            var vramTotalGb = (vramBudget > 0 ? vramBudget : vramDedicated) / (double)(1024UL * 1024UL * 1024UL);

            // The comparison uses the adapter's available bytes, not the budget or dedicated size.
            if (vramFree < VramWarnThresholdBytes)
            {
                vramStatus = CheckStatus.Warning;
                warningCount++;
                vramSummary = $"{vramStatus0.AdapterName}: {vramFreeGb:F1} GB free of {vramTotalGb:F1} GB (Warning: < 1 GB free)";
            }
            else
            {
                vramSummary = $"{vramStatus0.AdapterName}: {vramFreeGb:F1} GB free of {vramTotalGb:F1} GB";
            }
        }
        else
        {
            vramSummary = "GPU video memory info not available";
        }

        // 3. Disk
        var foundDrives = _libraryLocator.FindLibraryFolders();
        // The case-insensitive set means several libraries on the same drive, such as "c:\" and
        // "C:\", are checked only once.
        var drives = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var folder in foundDrives)
        {
            var root = Path.GetPathRoot(folder);
            // Path.GetPathRoot returns an empty string for relative paths, so those folders
            // contribute no drive.
            if (!string.IsNullOrWhiteSpace(root)) drives.Add(root);
        }

        // Fallback: always check C:\ if no libraries found
        if (drives.Count == 0) drives.Add("C:\\");

        var driveChecks = new List<DriveCheckItem>();
        // Sorting gives a stable drive order in the result list.
        foreach (var root in drives.OrderBy(r => r))
        {
            var driveStatus = _driveSpaceQuery.GetDriveSpace(root);
            // A drive with no data or a zero size is dropped without a warning. This also keeps
            // the percent division below from dividing by zero.
            if (driveStatus == null || driveStatus.TotalBytes <= 0) continue;

            var freeGb = driveStatus.FreeBytes / (double)(1024UL * 1024UL * 1024UL);
            var totalGb = driveStatus.TotalBytes / (double)(1024UL * 1024UL * 1024UL);
            var freePercent = (double)driveStatus.FreeBytes / driveStatus.TotalBytes * 100.0;

            // For example, 50 GiB free of 1000 GiB is 5% and warns despite exceeding 20 GiB.
            // Likewise, 15 GiB free of 100 GiB is 15% but still warns for being under 20 GiB.
            var isLow = driveStatus.FreeBytes < DiskWarnThresholdBytes || freePercent < (DiskWarnThresholdPercent * 100.0);
            var driveStatusVal = isLow ? CheckStatus.Warning : CheckStatus.Pass;
            // Each low drive adds its own warning, so two low drives count as two.
            if (isLow) warningCount++;

            var summary = driveStatusVal == CheckStatus.Pass
                ? $"{root} {freeGb:F1} GB free of {totalGb:F1} GB ({freePercent:F0}% free)"
                : $"{root} {freeGb:F1} GB free of {totalGb:F1} GB ({freePercent:F0}% free) — Warning: low disk space (< 20 GB or < 10%)";

            driveChecks.Add(new DriveCheckItem(
                root,
                driveStatus.TotalBytes,
                driveStatus.FreeBytes,
                freePercent,
                driveStatusVal,
                summary));
        }

        // 4. CPU Temperature
        var cpuTemp = _perfCounters.GetCpuTemperatureCelsius();
        string cpuTempSummary;

        if (cpuTemp == null)
        {
            cpuTempSummary = "Temperature not exposed by this PC";
        }
        else
        {
            cpuTempSummary = $"{cpuTemp.Value:F0} °C";
            // The limit is inclusive: a reading of exactly 90 °C warns.
            if (cpuTemp.Value >= CpuTempWarnCelsius)
            {
                warningCount++;
                cpuTempSummary += $" (Warning: ≥ {CpuTempWarnCelsius:F0} °C)";
            }
        }

        // 5. GPU Temperature
        var gpuTemp = _perfCounters.GetGpuTemperatureCelsius();
        string gpuTempSummary;

        if (gpuTemp == null)
        {
            gpuTempSummary = "GPU temperature not available without vendor software";
        }
        else
        {
            // The GPU temperature is reported only; no threshold applies, so it never adds a
            // warning.
            gpuTempSummary = $"{gpuTemp.Value:F0} °C";
        }

        // 6. Overall Verdict
        var overallPassed = warningCount == 0;
        // For example, a count of 1 gives "1 check warning found." and a count of 3 gives "3 check
        // warnings found."
        var summaryText = overallPassed
            ? "All checks passed. System ready to game."
            : $"{warningCount} check warning{(warningCount == 1 ? "" : "s")} found.";

        return new PreGameCheckResult(
            memStatus.TotalBytes,
            memStatus.AvailableBytes,
            ramStatus,
            ramSummary,
            vramAdapterName,
            vramDedicated,
            vramBudget,
            vramUsage,
            vramFree,
            vramStatus,
            vramSummary,
            driveChecks,
            cpuTemp,
            cpuTempSummary,
            gpuTemp,
            gpuTempSummary,
            overallPassed,
            warningCount,
            summaryText);
    }
}
