/*
 * Immutable records that carry the results of system checks, including power plan, pending reboot,
 * drive space and TRIM, disk health, security, network link and power source, so callers can
 * compare results by value.
 */
namespace BeldaLin.Core.Abstractions;

public record PowerPlanProbeResult(string PlanName, Guid PlanGuid, bool IsPowerSaver);

public record PendingRebootProbeResult(bool IsRebootPending, string Reason);

public record DriveSpaceProbeItem(string DriveLetter, long TotalBytes, long FreeBytes, bool IsSystemDrive, bool IsGameDrive);

/// <summary>
/// Drives holds one item per drive, and each item marks whether it is the system drive or a game
/// drive.
/// </summary>
public record StorageSpaceAndTrimProbeResult(bool TrimEnabled, IReadOnlyList<DriveSpaceProbeItem> Drives);

public record DiskReliabilityProbeResult(bool AllDisksHealthy, int UnhealthyCount, string Summary);

public record SecurityProbeResult(bool SecureBootEnabled, bool Tpm20Ready);

public record NetworkProbeResult(bool IsConnected, bool IsWireless, long LinkSpeedBps, string AdapterName);

/// <summary>
/// BatteryPercent is a byte, so it can never be negative.
/// </summary>
public record PowerSourceProbeResult(bool IsOnBattery, bool HasBattery, byte BatteryPercent);
