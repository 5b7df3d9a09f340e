namespace BeldaLin.Core.Abstractions;

/// <summary>
/// Reads the machine facts the health checks and the system facts rest on; each returns null
/// when the fact can't be read. The result records are in ISystemProbe.cs.
/// </summary>
public interface ISystemHealthProbe
{
    MemoryProbeResult? GetMemoryInfo();
    DisplayRefreshProbeResult? GetDisplayRefreshRate();
    HagsProbeResult? GetHagsState();
    PowerPlanProbeResult? GetActivePowerPlan();
    StorageSpaceAndTrimProbeResult? GetStorageSpaceAndTrim();
    PendingRebootProbeResult? GetPendingReboot();
    DiskReliabilityProbeResult? GetDiskReliability();
    SecurityProbeResult? GetSecurity();
    NetworkProbeResult? GetNetwork();
    PowerSourceProbeResult? GetPowerSource();
}
