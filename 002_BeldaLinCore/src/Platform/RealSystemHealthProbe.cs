/*
 * Gathers the hardware and configuration readings that HealthChecker turns into checks, one method
 * per reading. The readings don't depend on each other and can be called in any order. Both WMI
 * readings go through the private Wmi helper, which blocks on RealWmiQuery within a three-second
 * limit and turns the expected failure kinds into an empty list. Callers treat an empty list as no
 * answer and return null. Besides the injected registry and power query, the only state kept is
 * the WMI query object; display, file-system and game-library helpers are created afresh on each
 * call.
 */
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Checks;
using BeldaLin.Core.Protection;
using BeldaLin.Core.Scan;

namespace BeldaLin.Core.Platform;

/// <summary>
/// ISystemHealthProbe over Windows: memory modules and disk health through WMI, the primary
/// display's modes through user32, HAGS, TRIM, Secure Boot and pending restarts from the
/// registry, the TPM through tbs.dll, the network adapters and the battery through kernel32.
/// Each reading gives null when Windows can't answer it.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RealSystemHealthProbe : ISystemHealthProbe
{
    /// <summary>
    /// The time limit handed to every RealWmiQuery call.
    /// </summary>
    private static readonly TimeSpan WmiBudget = TimeSpan.FromSeconds(3);
    /// <summary>The channel letter in "ChannelA-DIMM0", "P0 CHANNEL B" or "DIMM_A1".</summary>
    private static readonly Regex ChannelRegex = new(@"(?:CHANNEL\s*|DIMM_?)([A-H])", RegexOptions.IgnoreCase);

    private readonly IRegistry _registry;
    private readonly IPowerSettingsQuery _powerSettings;
    /// <summary>
    /// Created once and reused by every Wmi call.
    /// </summary>
    private readonly RealWmiQuery _wmi = new();

    /// <summary>
    /// Filled by Tbsi_GetDeviceInfo; only TpmVersion is read, and it is compared with TpmVersion20.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct TpmDeviceInfo { public uint StructVersion, TpmVersion, TpmInterfaceType, TpmImpRevision; }

    /// <summary>
    /// Mirrors kernel32's SYSTEM_POWER_STATUS field order. GetPowerSource reads only AcLineStatus,
    /// BatteryFlag and BatteryLifePercent.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SystemPowerStatus
    {
        public byte AcLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag;
        public uint BatteryLifeTime, BatteryFullLifeTime;
    }

    /// <summary>
    /// A return of 0 is success. If tbs.dll is absent the call throws DllNotFoundException, which
    /// GetSecurity catches.
    /// </summary>
    [DllImport("tbs.dll")] private static extern uint Tbsi_GetDeviceInfo(uint size, out TpmDeviceInfo info);
    [DllImport("kernel32.dll")] private static extern bool GetSystemPowerStatus(out SystemPowerStatus status);

    private const uint TpmVersion20 = 2;
    /// <summary>
    /// The BatteryFlag bit that is set when the machine has no system battery.
    /// </summary>
    private const byte NoSystemBattery = 128;
    /// <summary>
    /// Used both for an unknown BatteryFlag and for an unknown BatteryLifePercent.
    /// </summary>
    private const byte UnknownStatus = 255;

    public RealSystemHealthProbe(IRegistry registry, IPowerSettingsQuery powerSettings)
    {
        _registry = registry;
        _powerSettings = powerSettings;
    }

    public MemoryProbeResult? GetMemoryInfo()
    {
        // Returns one row per installed module. No rows, whether from no modules or a failed
        // query, gives null.
        var modules = Wmi(@"root\cimv2", "SELECT ConfiguredClockSpeed, Speed, BankLabel, DeviceLocator FROM Win32_PhysicalMemory");
        if (modules.Count == 0) return null;
        // The slowest module sets the pace of all of them.
        uint Slowest(string field) => modules.Select(m => ToUInt(m, field)).Where(v => v > 0).DefaultIfEmpty(0u).Min();
        // Counts distinct channel letters found in the locator and bank label. For example,
        // "ChannelA-DIMM0" and "ChannelB-DIMM0" give A and B, so two channels.
        var channels = modules
            .Select(m => ChannelRegex.Match($"{m.GetValueOrDefault("DeviceLocator")} {m.GetValueOrDefault("BankLabel")}"))
            .Where(match => match.Success)
            .Select(match => char.ToUpperInvariant(match.Groups[1].Value[0]))
            .Distinct().Count();
        // Boards that name no channel: two or more modules are taken to fill two channels.
        var dual = channels > 0 ? channels >= 2 : modules.Count >= 2;
        // Zero or unreadable speeds are dropped before the minimum is taken. For example, modules
        // at 3200 and 2133 give 2133, and 0 means no module reported a speed.
        return new MemoryProbeResult(Slowest("ConfiguredClockSpeed"), Slowest("Speed"), modules.Count, dual);
    }

    public DisplayRefreshProbeResult? GetDisplayRefreshRate()
    {
        // With no primary display, or with a current rate that isn't positive, the reading is
        // null.
        var primary = new RealDisplayControl().ListDisplays().FirstOrDefault(d => d.IsPrimary);
        if (primary == null || primary.CurrentMode.RefreshHz <= 0) return null;
        var current = primary.CurrentMode;
        // The highest rate the display offers at its current resolution.
        var max = primary.AvailableModes
            .Where(m => m.Width == current.Width && m.Height == current.Height)
            .Select(m => m.RefreshHz).DefaultIfEmpty(0).Max();
        // Math.Max keeps the maximum at least the current rate. For example, 144 Hz with no listed
        // mode at that resolution gives max 0, reported as 144, so the check is Good.
        return new DisplayRefreshProbeResult(current.RefreshHz, Math.Max(max, current.RefreshHz));
    }

    /// <summary>
    /// Never returns null: a missing HwSchMode becomes a result holding null rather than a null
    /// result.
    /// </summary>
    public HagsProbeResult? GetHagsState() =>
        new(_registry.GetDword("HKLM", HealthChecker.GraphicsDriversKey, HealthChecker.HagsValue));

    public PowerPlanProbeResult? GetActivePowerPlan()
    {
        var plan = _powerSettings.GetActivePlan();
        // A plan GUID that doesn't parse gives null.
        if (plan == null || !Guid.TryParse(plan.Guid, out var guid)) return null;
        // Both sides are parsed, so the GUIDs compare by value whatever their case or format.
        return new PowerPlanProbeResult(plan.Name, guid, guid == Guid.Parse(HealthChecker.PowerSaverGuid));
    }

    public StorageSpaceAndTrimProbeResult? GetStorageSpaceAndTrim()
    {
        // DisableDeleteNotification 0 (or absent) means Windows sends TRIM.
        var trimOff = _registry.GetDword("HKLM", @"SYSTEM\CurrentControlSet\Control\FileSystem", "DisableDeleteNotification");
        // The system drive root, for example "C:\", which has the same form as DriveInfo.Name and
        // so compares directly.
        var systemRoot = Path.GetPathRoot(Environment.SystemDirectory);
        // Collects the drive roots that hold game library folders. Roots that come back null are
        // dropped by OfType.
        var gameRoots = new GameLibraryLocator(new RealFileSystem(), _registry).FindLibraryFolders()
            .Select(Path.GetPathRoot).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);
        var drives = new List<DriveSpaceProbeItem>();
        // Only fixed drives are listed; removable, network and optical drives are left out.
        foreach (var d in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed))
        {
            // A drive that goes away between the listing and the read is left out.
            try
            {
                drives.Add(new DriveSpaceProbeItem(d.Name, d.TotalSize, d.AvailableFreeSpace,
                    string.Equals(d.Name, systemRoot, StringComparison.OrdinalIgnoreCase), gameRoots.Contains(d.Name)));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        // A missing value counts as 0, so TRIM is reported on unless DisableDeleteNotification is
        // set to a nonzero value.
        return new StorageSpaceAndTrimProbeResult((trimOff ?? 0) == 0, drives);
    }

    /// <summary>
    /// Never returns null. The first marker found wins, so the component-servicing reason takes
    /// precedence when both markers exist.
    /// </summary>
    public PendingRebootProbeResult? GetPendingReboot()
    {
        const string current = @"SOFTWARE\Microsoft\Windows\CurrentVersion";
        if (HasSubKey(current + @"\Component Based Servicing", "RebootPending"))
            return new PendingRebootProbeResult(true, "A Windows component update finishes at the next restart.");
        if (HasSubKey(current + @"\WindowsUpdate\Auto Update", "RebootRequired"))
            return new PendingRebootProbeResult(true, "Windows Update is waiting for a restart.");
        return new PendingRebootProbeResult(false, string.Empty);
    }

    public DiskReliabilityProbeResult? GetDiskReliability()
    {
        // HealthStatus 0 is Healthy; 1 Warning, 2 Unhealthy, 5 Unknown.
        var disks = Wmi(DriveHealthChecker.StorageScope, "SELECT FriendlyName, HealthStatus FROM MSFT_PhysicalDisk");
        if (disks.Count == 0) return null;
        // A missing or unreadable HealthStatus becomes 0 through ToUInt, so that disk counts as
        // healthy. A disk without a name is listed as "Disk".
        var unhealthy = disks.Where(d => ToUInt(d, "HealthStatus") != 0)
            .Select(d => d.GetValueOrDefault("FriendlyName")?.ToString() ?? "Disk").ToList();
        // For example, three healthy disks give "3 healthy"; otherwise the summary is the
        // unhealthy disks' names joined by commas.
        return new DiskReliabilityProbeResult(unhealthy.Count == 0, unhealthy.Count,
            unhealthy.Count == 0 ? $"{disks.Count} healthy" : string.Join(", ", unhealthy));
    }

    public SecurityProbeResult? GetSecurity()
    {
        // Only a stored 1 counts as on; a missing value means off.
        var secureBoot = _registry.GetDword("HKLM", @"SYSTEM\CurrentControlSet\Control\SecureBoot\State", "UEFISecureBootEnabled") == 1;
        bool tpm20;
        // A successful call alone isn't enough: the reported version must also equal TpmVersion20,
        // or the TPM reads as not ready.
        try { tpm20 = Tbsi_GetDeviceInfo((uint)Marshal.SizeOf<TpmDeviceInfo>(), out var info) == 0 && info.TpmVersion == TpmVersion20; }
        catch (DllNotFoundException) { tpm20 = false; }
        return new SecurityProbeResult(secureBoot, tpm20);
    }

    public NetworkProbeResult? GetNetwork()
    {
        // Ordering by a bool puts false first, so non-Wi-Fi adapters come before wireless ones,
        // and among equals the fastest comes first.
        try
        {
            // The adapters with a gateway reach the internet; a wired one is preferred.
            var adapter = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                            && n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                            && n.GetIPProperties().GatewayAddresses.Count > 0)
                .OrderBy(n => n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                .ThenByDescending(n => n.Speed)
                .FirstOrDefault();
            // If no adapter qualifies, an offline result is returned rather than null.
            return adapter == null
                ? new NetworkProbeResult(false, false, 0, string.Empty)
                : new NetworkProbeResult(true, adapter.NetworkInterfaceType == NetworkInterfaceType.Wireless80211,
                    adapter.Speed, adapter.Description);
        }
        catch (NetworkInformationException) { return null; }
    }

    public PowerSourceProbeResult? GetPowerSource()
    {
        // HealthChecker adds no power-source check when this returns null.
        if (!GetSystemPowerStatus(out var s) || s.BatteryFlag == UnknownStatus) return null;
        // AcLineStatus 0 means offline, that is, on battery, so an unknown 255 counts as plugged
        // in. The battery exists when the no-battery bit is clear. An unknown percentage becomes
        // 0.
        return new PowerSourceProbeResult(s.AcLineStatus == 0, (s.BatteryFlag & NoSystemBattery) == 0,
            s.BatteryLifePercent == UnknownStatus ? (byte)0 : s.BatteryLifePercent);
    }

    /// <summary>
    /// The key's presence alone is the marker; subkey names are compared case-insensitively.
    /// </summary>
    private bool HasSubKey(string key, string name) =>
        _registry.GetSubKeyNames("HKLM", key).Contains(name, StringComparer.OrdinalIgnoreCase);

    private IReadOnlyList<IReadOnlyDictionary<string, object?>> Wmi(string scope, string query)
    {
        // Blocks on the async query. The listed exception kinds give an empty list, and any other
        // exception propagates.
        try { return _wmi.QueryAsync(scope, query, WmiBudget).GetAwaiter().GetResult(); }
        catch (Exception ex) when (ex is ManagementException or OperationCanceledException or COMException
                                       or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            return [];
        }
    }

    private static uint ToUInt(IReadOnlyDictionary<string, object?> row, string field)
    {
        // A missing field becomes 0. For example, "3200" converts to 3200, while "abc" or a
        // negative number gives 0.
        try { return Convert.ToUInt32(row.GetValueOrDefault(field) ?? 0u); }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException) { return 0; }
    }
}
