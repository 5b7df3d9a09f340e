/*
 * Outcome of one maintenance run: ran or blocked, cleaning totals, health-check tallies and
 * summary text.
 */
namespace BeldaLin.Core.Startup
{
    public record MaintenanceRunResult(
        bool Success,
        bool WasBlocked,
        long TotalFreedBytes,
        int DeletedFileCount,
        int SkippedFileCount,
        int HealthChecksTotal,
        int HealthChecksGood,
        string Summary);
}
