/*
 * Each Get method returns its matching property as it stands at call time, with no caching or call
 * counting. A test sets only the readings it needs and leaves the rest null.
 */
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Tests.Fakes;

/// <summary>Each reading is whatever the test sets; null (the default) is a reading Windows can't give.</summary>
public sealed class FakeSystemHealthProbe : ISystemHealthProbe
{
    /// <summary>
    /// There is one settable result per probe method, matched by type to the getters below; all
    /// start null.
    /// </summary>
    public MemoryProbeResult? Memory { get; set; }
    public DisplayRefreshProbeResult? Display { get; set; }
    public HagsProbeResult? Hags { get; set; }
    public PowerPlanProbeResult? PowerPlan { get; set; }
    public StorageSpaceAndTrimProbeResult? Storage { get; set; }
    public PendingRebootProbeResult? PendingReboot { get; set; }
    public DiskReliabilityProbeResult? Disks { get; set; }
    public SecurityProbeResult? Security { get; set; }
    public NetworkProbeResult? Network { get; set; }
    public PowerSourceProbeResult? PowerSource { get; set; }

    /// <summary>
    /// Changing a property between calls changes what the next call returns.
    /// </summary>
    public MemoryProbeResult? GetMemoryInfo() => Memory;
    public DisplayRefreshProbeResult? GetDisplayRefreshRate() => Display;
    public HagsProbeResult? GetHagsState() => Hags;
    public PowerPlanProbeResult? GetActivePowerPlan() => PowerPlan;
    public StorageSpaceAndTrimProbeResult? GetStorageSpaceAndTrim() => Storage;
    public PendingRebootProbeResult? GetPendingReboot() => PendingReboot;
    public DiskReliabilityProbeResult? GetDiskReliability() => Disks;
    public SecurityProbeResult? GetSecurity() => Security;
    public NetworkProbeResult? GetNetwork() => Network;
    public PowerSourceProbeResult? GetPowerSource() => PowerSource;
}
