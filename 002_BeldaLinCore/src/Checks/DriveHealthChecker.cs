/*
 * Reports the health of the physical disks that hold game library folders, using WMI classes in
 * the Windows Storage namespace. It refuses to run while a game or Game Mode is active. Otherwise
 * it picks target drive letters and runs three queries: partitions, physical disks and reliability
 * counters. A failed query is swallowed and leaves its data empty. Each physical disk is then
 * joined to its drive letters and counters by the same identifier string, filtered to target
 * drives, and turned into a DriveHealthItem with its status codes mapped to text labels.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Games;
using BeldaLin.Core.Protection;

namespace BeldaLin.Core.Checks;

/// <summary>
/// Represents the health metrics and hardware identity of an individual storage volume.
/// </summary>
public record DriveHealthItem(
    string DriveLetters,
    string DiskNumber,
    string FriendlyName,
    string MediaType,
    string HealthStatus,
    string OperationalStatus,
    double? TemperatureCelsius,
    int? WearPercent,
    ulong? ReadErrorsUncorrected,
    ulong? PowerOnHours,
    bool IsHealthy);

/// <summary>
/// The results of a storage reliability and predictive smart health scan across installation library drives.
/// </summary>
public record DriveHealthCheckResult(
    bool IsBlocked,
    string? BlockedReason,
    IReadOnlyList<DriveHealthItem> Drives)
{
    /// <summary>
    /// Uses an empty drive list rather than null, so callers can read Drives without a null check.
    /// </summary>
    public static DriveHealthCheckResult Blocked(string reason) => new(true, reason, Array.Empty<DriveHealthItem>());
}

/// <summary>
/// Inspects storage drives (HDD, SSD, SCM) in managed WMI storage namespace, mapping device identities to partition drive letters.
/// </summary>
public class DriveHealthChecker
{
    /// <summary>
    /// The same WMI namespace is used for all three queries below.
    /// </summary>
    public const string StorageScope = @"root\Microsoft\Windows\Storage";

    private readonly IWmiQuery _wmiQuery;
    private readonly GameLibraryLocator _libraryLocator;
    private readonly IGameActivity _gameActivity;
    private readonly IFileSystem _fileSystem;

    /// <summary>
    /// Every dependency is required, and a null argument throws at construction rather than later
    /// in the scan.
    /// </summary>
    public DriveHealthChecker(
        IWmiQuery wmiQuery,
        GameLibraryLocator libraryLocator,
        IGameActivity gameActivity,
        IFileSystem fileSystem)
    {
        _wmiQuery = wmiQuery ?? throw new ArgumentNullException(nameof(wmiQuery));
        _libraryLocator = libraryLocator ?? throw new ArgumentNullException(nameof(libraryLocator));
        _gameActivity = gameActivity ?? throw new ArgumentNullException(nameof(gameActivity));
        _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
    }

    /// <summary>
    /// Scans local storage drives hosting game libraries, returning predictive health, temperature, wear, and partition mappings.
    /// </summary>
    public async Task<DriveHealthCheckResult> CheckHealthAsync(CancellationToken cancellationToken = default)
    {
        // Safety: Block disk-spinning queries while the player is gaming or Game Mode is active
        if (_gameActivity.IsGameOrGameModeActive)
        {
            // Returns before any WMI query is issued, so no storage query runs while this flag is
            // set.
            return DriveHealthCheckResult.Blocked("Drive health check is blocked while gaming or Game Mode is active to prevent waking disks.");
        }

        // 1. Identify target library drive letters
        var paths = _libraryLocator.FindLibraryFolders();
        // Holds upper-case letters only, so "d:\Games" and "D:\Steam" both collapse to a single
        // 'D'.
        var targetLetters = new HashSet<char>();
        foreach (var p in paths)
        {
            // Relative paths give an empty root and are skipped. UNC roots start with a backslash
            // and fail the letter test.
            var root = Path.GetPathRoot(p);
            if (!string.IsNullOrWhiteSpace(root) && root.Length >= 1 && char.IsLetter(root[0]))
            {
                targetLetters.Add(char.ToUpperInvariant(root[0]));
            }
        }

        // Default to system/fixed drives if nothing was found
        if (targetLetters.Count == 0)
        {
            // Consulted only when no library folder produced a drive letter.
            foreach (var dr in _fileSystem.GetFixedDrives())
            {
                if (!string.IsNullOrWhiteSpace(dr) && char.IsLetter(dr[0]))
                {
                    targetLetters.Add(char.ToUpperInvariant(dr[0]));
                }
            }
        }

        // Fallback: ensure C: is checked at minimum
        if (targetLetters.Count == 0)
        {
            // Last resort, so targetLetters always holds at least one letter from here on.
            targetLetters.Add('C');
        }

        // 2. Query MSFT_Partition to map DriveLetter -> DiskNumber
        var diskToDrives = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        // If this query throws, diskToDrives stays empty. The later filter is then off and every
        // physical disk is reported.
        try
        {
            const string partitionWql = "SELECT DriveLetter, DiskNumber FROM MSFT_Partition";
            var partitions = await _wmiQuery.QueryAsync(StorageScope, partitionWql, cancellationToken: cancellationToken);
            foreach (var part in partitions)
            {
                if (part.TryGetValue("DriveLetter", out var dl) && dl != null &&
                    part.TryGetValue("DiskNumber", out var dn) && dn != null)
                {
                    var rawDl = dl.ToString()?.Trim() ?? "";
                    if (string.IsNullOrEmpty(rawDl)) continue;

                    // Only the first character is used, and values whose first character is not a
                    // letter are dropped.
                    var c = char.ToUpperInvariant(rawDl[0]);
                    if (char.IsLetter(c))
                    {
                        // Labels take the form "D:". The later match reads only their first
                        // character.
                        var driveLabel = $"{c}:";
                        var diskStr = dn.ToString()?.Trim() ?? "";
                        if (string.IsNullOrEmpty(diskStr)) continue;

                        // A disk with several partitions collects all their labels. For example,
                        // two partitions on disk "1" with letters D and E give "1" → {"D:", "E:"}.
                        if (!diskToDrives.TryGetValue(diskStr, out var drives))
                        {
                            drives = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            diskToDrives[diskStr] = drives;
                        }
                        drives.Add(driveLabel);
                    }
                }
            }
        }
        catch
        {
            // Graceful fallback if partition association fails
        }

        // 3. Query MSFT_PhysicalDisk for device identities and statuses
        var physicalDisks = new List<IReadOnlyDictionary<string, object?>>();
        try
        {
            const string physicalWql = "SELECT DeviceId, FriendlyName, MediaType, HealthStatus, OperationalStatus FROM MSFT_PhysicalDisk";
            var physDisks = await _wmiQuery.QueryAsync(StorageScope, physicalWql, cancellationToken: cancellationToken);
            // If the query throws, this list stays empty and the result has no drives.
            physicalDisks.AddRange(physDisks);
        }
        catch
        {
            // If the storage provider is offline, no disks are reported
        }

        // 4. Query MSFT_StorageReliabilityCounter for SMART variables
        var reliabilityMap = new Dictionary<string, IReadOnlyDictionary<string, object?>>(StringComparer.OrdinalIgnoreCase);
        try
        {
            const string reliabilityWql = "SELECT DeviceId, Temperature, Wear, ReadErrorsUncorrected, PowerOnHours FROM MSFT_StorageReliabilityCounter";
            var counters = await _wmiQuery.QueryAsync(StorageScope, reliabilityWql, cancellationToken: cancellationToken);
            foreach (var count in counters)
            {
                if (count.TryGetValue("DeviceId", out var did) && did != null)
                {
                    var devStr = did.ToString()?.Trim() ?? "";
                    if (!string.IsNullOrEmpty(devStr))
                    {
                        // If two counters share a DeviceId, the later one overwrites the earlier.
                        reliabilityMap[devStr] = count;
                    }
                }
            }
        }
        catch
        {
            // Reliability counters are optional
        }

        var drivesList = new List<DriveHealthItem>();

        foreach (var disk in physicalDisks)
        {
            // This DeviceId string is the join key for both the partition map, which is keyed by
            // DiskNumber text, and the reliability map.
            var didStr = disk.TryGetValue("DeviceId", out var didVal) && didVal != null
                ? didVal.ToString()?.Trim() ?? ""
                : "";

            // Used when the name is missing or null.
            var friendlyName = disk.TryGetValue("FriendlyName", out var fnObj) && fnObj != null
                ? fnObj.ToString()?.Trim() ?? "Unknown Disk"
                : "Unknown Disk";

            // Assemble volume letters mapped to this disk
            var volumeLetters = "";
            var hasGameLibraryMatch = false;
            if (!string.IsNullOrEmpty(didStr) && diskToDrives.TryGetValue(didStr, out var letters))
            {
                // Letters are sorted for stable output. For example, {"E:", "D:"} becomes "D:,
                // E:".
                volumeLetters = string.Join(", ", letters.OrderBy(l => l));
                // Compares only the leading letter of each "X:" label against the upper-case
                // target set.
                hasGameLibraryMatch = letters.Any(l => targetLetters.Contains(l[0]));
            }

            // Filter out system or non-library disks if game libraries are correctly identified
            if (diskToDrives.Count > 0 && !hasGameLibraryMatch && targetLetters.Count > 0)
            {
                // Because targetLetters is never empty here, a disk is skipped whenever the
                // partition map has entries but none of this disk's letters is a target. This
                // includes disks with no DeviceId or no partition entry.
                continue;
            }

            // Media type mapping
            var mediaTypeStr = "Unspecified";
            // Unparsable values and codes outside 3–5 stay "Unspecified".
            if (disk.TryGetValue("MediaType", out var mtObj) && mtObj != null && int.TryParse(mtObj.ToString(), out var mtInt))
            {
                mediaTypeStr = mtInt switch
                {
                    3 => "HDD",
                    4 => "SSD",
                    5 => "SCM",
                    _ => "Unspecified"
                };
            }

            // Health Status mapping
            var healthStatusStr = "Unknown";
            // IsHealthy is true only when HealthStatus parses as 0. A missing or unparsable status
            // counts as not healthy.
            var healthOk = false;
            if (disk.TryGetValue("HealthStatus", out var hsObj) && hsObj != null && int.TryParse(hsObj.ToString(), out var hsInt))
            {
                healthStatusStr = hsInt switch
                {
                    0 => "Healthy",
                    1 => "Warning",
                    2 => "Unhealthy",
                    _ => "Unknown"
                };
                healthOk = (hsInt == 0);
            }

            // Operational Status mapping
            var opStatusStr = "OK";
            // When the property is missing or null, the status defaults to "OK".
            if (disk.TryGetValue("OperationalStatus", out var osObj) && osObj != null)
            {
                // OperationalStatus is an array of int32
                if (osObj is Array opArr && opArr.Length > 0)
                {
                    // Only the first array element is used. An empty array keeps the "OK" default.
                    var firstOp = opArr.GetValue(0);
                    opStatusStr = ParseOperationalStatus(firstOp?.ToString());
                }
                else
                {
                    // Covers a scalar value that is not an array.
                    opStatusStr = ParseOperationalStatus(osObj.ToString());
                }
            }

            double? tempCelsius = null;
            int? wearPercent = null;
            ulong? readErrors = null;
            ulong? powerHours = null;

            // Without a matching counter, all four metrics stay null.
            if (!string.IsNullOrEmpty(didStr) && reliabilityMap.TryGetValue(didStr, out var counter))
            {
                // A reading of 0 or below is treated as no reading and leaves the temperature
                // null.
                if (counter.TryGetValue("Temperature", out var tempObj) && tempObj != null && double.TryParse(tempObj.ToString(), out var tempVal) && tempVal > 0)
                {
                    tempCelsius = tempVal;
                }

                // A value that does not parse as int, or that overflows it, leaves the wear null.
                if (counter.TryGetValue("Wear", out var wearObj) && wearObj != null && int.TryParse(wearObj.ToString(), out var wearVal))
                {
                    wearPercent = wearVal;
                }

                // Parsing as ulong rejects negative text, which leaves the value null.
                if (counter.TryGetValue("ReadErrorsUncorrected", out var readObj) && readObj != null && ulong.TryParse(readObj.ToString(), out var readVal))
                {
                    readErrors = readVal;
                }

                if (counter.TryGetValue("PowerOnHours", out var powerObj) && powerObj != null && ulong.TryParse(powerObj.ToString(), out var powerVal))
                {
                    powerHours = powerVal;
                }
            }

            // "(No volume)" can appear only when the partition map is empty, because otherwise
            // unmatched disks were already skipped.
            drivesList.Add(new DriveHealthItem(
                DriveLetters: string.IsNullOrEmpty(volumeLetters) ? "(No volume)" : volumeLetters,
                DiskNumber: didStr,
                FriendlyName: friendlyName,
                MediaType: mediaTypeStr,
                HealthStatus: healthStatusStr,
                OperationalStatus: opStatusStr,
                TemperatureCelsius: tempCelsius,
                WearPercent: wearPercent,
                ReadErrorsUncorrected: readErrors,
                PowerOnHours: powerHours,
                IsHealthy: healthOk));
        }

        // Not blocked. The list may still be empty if the physical-disk query failed or every disk
        // was filtered out.
        return new DriveHealthCheckResult(false, null, drivesList);
    }

    /// <summary>
    /// Maps numeric codes to labels, for example 5 to "Predictive Failure". Other integers become
    /// "Status N", so 42 gives "Status 42".
    /// </summary>
    private static string ParseOperationalStatus(string? value)
    {
        if (int.TryParse(value, out var intVal))
        {
            return intVal switch
            {
                2 => "OK",
                1 => "Other",
                3 => "Degraded",
                4 => "Stressed",
                5 => "Predictive Failure",
                6 => "Error",
                7 => "Non-Recoverable Error",
                8 => "Starting",
                9 => "Stopping",
                10 => "Stopped",
                11 => "In Service",
                12 => "No Contact",
                13 => "Lost Communication",
                _ => $"Status {intVal}"
            };
        }

        // Non-numeric text is returned unchanged, and null or empty input gives "OK".
        return string.IsNullOrEmpty(value) ? "OK" : value;
    }
}
