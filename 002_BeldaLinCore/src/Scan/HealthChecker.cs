/*
 * Builds the health checks in a fixed order. The registry and power-plan checks always run and
 * always add five entries, and the probe checks follow only when a probe was supplied. The
 * registry names and the power-saver GUID are public, and RealSystemHealthProbe reads HAGS and the
 * power-saver GUID through them. Every check is made by one of three factories that set its
 * status, category and whether it carries a fix id. Only Problem can carry a fix id, and only the
 * GameDVR, HAGS, USB and PCIe problems pass one.
 */
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.GameMode;
using BeldaLin.Core.Models;
using BeldaLin.Core.Platform;

namespace BeldaLin.Core.Scan;

/// <summary>
/// The system health checks: Windows settings from the registry and the active power plan and,
/// with a probe, the hardware, storage, security and network readings. Each check is "Good",
/// "Warning" (worth a look) or "Info" (nothing to judge); a probe reading that is missing adds no
/// check.
/// </summary>
public class HealthChecker
{
    public const string GameConfigStoreKey = @"System\GameConfigStore";
    /// <summary>
    /// Read from HKCU; 0 means background recording is off.
    /// </summary>
    public const string GameDvrValue = "GameDVR_Enabled";
    public const string AppCaptureKey = @"Software\Microsoft\Windows\CurrentVersion\GameDVR";
    public const string AppCaptureValue = "AppCaptureEnabled";
    /// <summary>
    /// Read under HKLM, both here and by RealSystemHealthProbe.GetHagsState.
    /// </summary>
    public const string GraphicsDriversKey = @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers";
    /// <summary>HAGS: 2 is on, 1 is off; absent when the driver does not offer it.</summary>
    public const string HagsValue = "HwSchMode";
    /// <summary>
    /// Compared case-insensitively here and by parsed value in RealSystemHealthProbe.
    /// </summary>
    public const string PowerSaverGuid = "a1841308-3541-4fab-bc81-f71556f20b4a";

    private readonly IRegistry _registry;
    private readonly IPowerSettingsQuery _powerSettings;
    /// <summary>
    /// Optional; without it CheckAll returns only the five Windows checks.
    /// </summary>
    private readonly ISystemHealthProbe? _probe;

    public HealthChecker(IRegistry registry, IPowerSettingsQuery powerSettings, ISystemHealthProbe? probe = null)
    {
        _registry = registry;
        _powerSettings = powerSettings;
        _probe = probe;
    }

    /// <summary>
    /// The Windows checks come first and the probe checks after them, so the order of the list is
    /// the same on every call.
    /// </summary>
    public IReadOnlyList<HealthCheck> CheckAll()
    {
        var checks = new List<HealthCheck>();
        CheckWindows(checks);
        if (_probe != null) CheckProbe(_probe, checks);
        return checks;
    }

    private void CheckWindows(List<HealthCheck> checks)
    {
        // GameDVR_Enabled decides; without it the capture switch does, and with neither Windows
        // records in the background by default.
        var dvr = _registry.GetDword("HKCU", GameConfigStoreKey, GameDvrValue)
                  ?? _registry.GetDword("HKCU", AppCaptureKey, AppCaptureValue) ?? 1;
        // For example, GameDVR_Enabled absent and AppCaptureEnabled 0 gives 0, which is Good. Both
        // absent gives 1, a Problem with fix id GameDVR.
        checks.Add(dvr == 0
            ? Good("GameDVR", "Off", "Windows is not recording gameplay in the background.")
            : Problem("GameDVR", "On", "Background recording costs frame rate while you play.", "GameDVR"));

        var hags = _registry.GetDword("HKLM", GraphicsDriversKey, HagsValue);
        // Any value other than 2, such as 1 or 0, counts as off and is fixable; only an absent
        // value gives Info.
        checks.Add(hags switch
        {
            2 => Good("HAGS", "On", "The GPU schedules its own memory."),
            null => Info("HAGS", "Not offered", "The graphics driver does not offer hardware-accelerated GPU scheduling."),
            _ => Problem("HAGS", "Off", "Hardware-accelerated GPU scheduling lowers latency on recent GPUs.", "HAGS"),
        });

        var plan = _powerSettings.GetActivePlan();
        // Any plan other than power saver counts as Good, including a custom plan. The power-saver
        // Problem carries no fix id.
        checks.Add(plan == null
            ? Info("Power plan", "Unknown", "Windows reports no active power plan.")
            : string.Equals(plan.Guid, PowerSaverGuid, StringComparison.OrdinalIgnoreCase)
                ? Problem("Power plan", plan.Name, "Power saver holds the CPU back in games.")
                : Good("Power plan", plan.Name, "The plan lets the CPU run at full speed."));

        // Only the AC (mains) value is read, so the battery-side setting never affects this check.
        var usb = _powerSettings.ReadValue(PowerStep.UsbSubgroup, PowerStep.UsbSelectiveSuspend, ac: true);
        // null means the active plan lacks the setting; any nonzero value counts as on.
        checks.Add(usb switch
        {
            null => Info("USB selective suspend", "Not in this plan", "The active plan has no USB suspend setting."),
            0 => Good("USB selective suspend", "Off", "USB devices stay awake on mains power."),
            _ => Problem("USB selective suspend", "On", "A sleeping USB mouse or headset can stutter or drop out.", "UsbSelectiveSuspend"),
        });

        var pcie = _powerSettings.ReadValue(PowerStep.PcieSubgroup, PowerStep.PcieLinkState, ac: true);
        // 1 is shown as moderate, and any other nonzero value, such as 2, as maximum savings; both
        // are fixable.
        checks.Add(pcie switch
        {
            null => Info("PCIe link state power management", "Not in this plan", "The active plan has no PCIe power setting."),
            0 => Good("PCIe link state power management", "Off", "The graphics card's link stays at full power."),
            1 => Problem("PCIe link state power management", "Moderate savings", "Link power saving adds latency when the GPU wakes.", "PcieLinkState"),
            _ => Problem("PCIe link state power management", "Maximum savings", "Link power saving adds latency when the GPU wakes.", "PcieLinkState"),
        });
    }

    /// <summary>
    /// Each reading that comes back null adds nothing. A machine without a battery also gets no
    /// power-source check.
    /// </summary>
    private static void CheckProbe(ISystemHealthProbe probe, List<HealthCheck> checks)
    {
        // The probe's Reason becomes the explanation shown. No fix id is passed, so this check
        // can't be fixed from here.
        if (probe.GetPendingReboot() is { } reboot)
            checks.Add(reboot.IsRebootPending
                ? Problem("Pending restart", "Restart needed", reboot.Reason)
                : Good("Pending restart", "None", "No update is waiting for a restart."));

        if (probe.GetMemoryInfo() is { } memory)
        {
            // A tri-state result: true and false each add a check, and null adds no memory-speed
            // check.
            var xmpOff = SystemFactsCollector.IsXmpLikelyOff(memory.ConfiguredSpeed, memory.RatedSpeed);
            if (xmpOff == true)
                checks.Add(Problem("Memory speed", $"{memory.ConfiguredSpeed} of {memory.RatedSpeed} MHz",
                    "The memory runs below its rated speed; XMP or EXPO is likely off in the BIOS.", category: "Hardware"));
            else if (xmpOff == false)
                checks.Add(Good("Memory speed", $"{memory.ConfiguredSpeed} MHz", "The memory runs at its rated speed.", "Hardware"));
            // Always added once memory was read, even when the channel count came from the probe's
            // module-count fallback.
            checks.Add(memory.IsDualChannel
                ? Good("Memory channels", $"Dual channel ({memory.DimmCount} modules)", "Both memory channels are in use.", "Hardware")
                : Problem("Memory channels", $"Single channel ({memory.DimmCount} modules)",
                    "One channel halves memory bandwidth; games lean on it.", category: "Hardware"));
        }

        // For example, 60 of 144 Hz is a Problem and 144 of 144 Hz is Good.
        if (probe.GetDisplayRefreshRate() is { } display)
            checks.Add(display.CurrentHz < display.MaxHz
                ? Problem("Display refresh rate", $"{display.CurrentHz} of {display.MaxHz} Hz",
                    "The main display runs below its highest refresh rate.", category: "Hardware")
                : Good("Display refresh rate", $"{display.CurrentHz} Hz", "The main display runs at its highest refresh rate.", "Hardware"));

        if (probe.GetPowerSource() is { HasBattery: true } power)
            checks.Add(power.IsOnBattery
                ? Problem("Power source", $"On battery ({power.BatteryPercent}%)", "On battery, Windows holds the CPU and GPU back.", category: "Hardware")
                : Good("Power source", "Plugged in", "Mains power lets the CPU and GPU run at full speed.", "Hardware"));

        if (probe.GetStorageSpaceAndTrim() is { } storage)
        {
            // Problem calls here name category explicitly because Problem's fourth parameter is
            // the fix id. A positional "Storage" would become a fix id and mark the check fixable.
            checks.Add(storage.TrimEnabled
                ? Good("TRIM", "On", "SSDs are told which blocks are free.", "Storage")
                : Problem("TRIM", "Off", "Without TRIM an SSD slows down as it fills.", category: "Storage"));
            // Under a tenth free, Windows and game updates start to run short of room.
            var low = storage.Drives.Where(d => d.TotalBytes > 0 && d.FreeBytes < d.TotalBytes / 10).ToList();
            // Drives reporting a total of 0 are skipped. For example, a 1,000,000,000,000-byte
            // drive with 80,000,000,000 free is under a tenth and shows as "D: 80 GB free", in
            // decimal gigabytes.
            checks.Add(low.Count == 0
                ? Good("Free space", "Every drive has room", "Each drive has at least a tenth free.", "Storage")
                : Problem("Free space", string.Join(", ", low.Select(d => $"{d.DriveLetter.TrimEnd('\\')} {d.FreeBytes / 1_000_000_000.0:0.#} GB free")),
                    "A nearly full drive slows updates, the page file and shader caches.", category: "Storage"));
        }

        // The summary comes from the probe, for example "2 healthy" or the failing disks' names.
        if (probe.GetDiskReliability() is { } disks)
            checks.Add(disks.AllDisksHealthy
                ? Good("Disk health", disks.Summary, "Every disk reports itself healthy.", "Storage")
                : Problem("Disk health", disks.Summary, $"{disks.UnhealthyCount} disk(s) report a problem; back up what matters.", category: "Storage"));

        // The one category shared by the Secure Boot and TPM checks.
        const string security = "Security & anti-cheat readiness";
        if (probe.GetSecurity() is { } sec)
        {
            checks.Add(sec.SecureBootEnabled
                ? Good("Secure Boot", "On", "Anti-cheats that ask for Secure Boot will start.", security)
                : Problem("Secure Boot", "Off", "Some anti-cheats refuse to start without Secure Boot.", category: security));
            checks.Add(sec.Tpm20Ready
                ? Good("TPM 2.0", "Ready", "Anti-cheats that ask for TPM 2.0 will start.", security)
                : Problem("TPM 2.0", "Not ready", "Some anti-cheats need TPM 2.0 turned on in the BIOS.", category: security));
        }

        // Offline is tested first, so a disconnected machine never reports Wi-Fi. Speed is shown
        // in whole Mbps, so 866,700,000 bps shows as 866.
        if (probe.GetNetwork() is { } net)
            checks.Add(!net.IsConnected
                ? Problem("Connection", "Offline", "No network adapter has a way to the internet.", category: "Network")
                : net.IsWireless
                    ? Problem("Connection", $"Wi-Fi, {net.LinkSpeedBps / 1_000_000} Mbps", "A cable gives steadier ping than Wi-Fi.", category: "Network")
                    : Good("Connection", $"Wired, {net.LinkSpeedBps / 1_000_000} Mbps", $"Connected through {net.AdapterName}.", "Network"));
    }

    /// <summary>
    /// Good defaults to the Windows category and never carries a fix id.
    /// </summary>
    private static HealthCheck Good(string name, string value, string why, string category = "Windows") =>
        new(name, "Good", value, why, false, null, category);

    /// <summary>
    /// Info is always in the Windows category and never fixable.
    /// </summary>
    private static HealthCheck Info(string name, string value, string why) =>
        new(name, "Info", value, why, false, null, "Windows");

    /// <summary>A check worth a look; with a fix id it can be fixed and undone.</summary>
    private static HealthCheck Problem(string name, string value, string why, string? fixId = null, string category = "Windows") =>
        new(name, "Warning", value, why, fixId != null, fixId, category);
}
