/*
 * Enables MSI mode for selected PCI devices by writing MSISupported=1 through the registry
 * abstraction, and restores the earlier values on Undo. Static helpers map a device class to a
 * type, detect SATA AHCI and legacy USB controllers, and rank each device with a recommendation.
 * GetDevices uses these helpers to build the list a user picks from, and Apply runs the same
 * checks again on bare instance IDs before writing. Apply persists a JSON backup of each device's
 * prior value before any registry write, and that backup builds up across calls until an Undo
 * restores every entry and deletes the file. Registry read failures fall back to the value on the
 * device record, and logging failures are swallowed.
 */
using System.Text.Json;
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Platform;

namespace BeldaLin.Core.Checks
{
    /// <summary>
    /// Result of Apply and Undo. Success is true only when no device is listed in FailedDevices,
    /// and RestartRequired is true when at least one registry write or restore went through.
    /// StatusMessage is built from the friendly names of the failures.
    /// </summary>
    public record MsiOperationResult(
        bool Success,
        bool RestartRequired,
        IReadOnlyList<string> SucceededDevices,
        IReadOnlyList<MsiDeviceFailure> FailedDevices,
        string StatusMessage
    );

    public class MsiModeService
    {
        /// <summary>
        /// Matched with StartsWith against the lower-cased Service name, so a service such as
        /// "storahci" or any name beginning "iastor" counts as a SATA AHCI driver.
        /// </summary>
        private static readonly string[] SataAhciServicePrefixes = [
            "storahci", "iastor", "amd_sata", "amdsata", "nvstor", "mvsata", "arcsas"
        ];

        /// <summary>
        /// The same key in the app data store is used by HasBackup, LoadBackup, Apply and Undo, so
        /// all of them share one backup file.
        /// </summary>
        public const string BackupFileName = "msi-backup.json";
        public const string SectionTitle = "MSI mode (advanced)";
        public const string ExplanationText = "Lets a device signal the CPU with messages instead of a shared line. Can lower input and frame-time latency on some PCs. Windows needs a restart for changes to apply. If a device stops working, use Undo and restart.";
        /// <summary>
        /// Appended to log lines and to the status message whenever at least one registry change
        /// succeeded.
        /// </summary>
        public const string RestartMessage = "Restart Windows to apply.";
        /// <summary>
        /// Used as both the display reason and the skip reason in EvaluateDevice, and as the
        /// failure reason when Apply refuses a SATA controller.
        /// </summary>
        public const string SataAhciReason = "Known to cause 100% disk usage stalls with MSI on some SATA controllers";

        /// <summary>
        /// Property names are matched case-insensitively on read, so a backup file with differently
        /// cased property names still loads. Indented output keeps the backup readable by hand.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true
        };

        private readonly IDeviceList _deviceList;
        private readonly IMsiRegistry _msiRegistry;
        private readonly IAppDataStore _appDataStore;
        /// <summary>
        /// Optional; every log call goes through SafeLog, which does nothing when this is null.
        /// </summary>
        private readonly ILogSink? _logSink;
        /// <summary>
        /// Used only to stamp CreatedUtc on the backup.
        /// </summary>
        private readonly IClock _clock;

        public MsiModeService(
            IDeviceList deviceList,
            IMsiRegistry msiRegistry,
            IAppDataStore appDataStore,
            ILogSink? logSink = null,
            IClock? clock = null)
        {
            // The three required collaborators are checked here, so later methods can call them
            // without null checks.
            _deviceList = deviceList ?? throw new ArgumentNullException(nameof(deviceList));
            _msiRegistry = msiRegistry ?? throw new ArgumentNullException(nameof(msiRegistry));
            _appDataStore = appDataStore ?? throw new ArgumentNullException(nameof(appDataStore));
            _logSink = logSink;
            _clock = clock ?? new RealClock();
        }

        /// <summary>
        /// Defines the allowed classes. The class is trimmed and upper-cased first, so " net "
        /// becomes "NET" and maps to "Network". SCSIADAPTER and HDC both map to "Storage". Null,
        /// blank or any other class returns false with an empty type.
        /// </summary>
        public static bool TryGetDeviceType(string? deviceClass, out string deviceType)
        {
            if (string.IsNullOrWhiteSpace(deviceClass))
            {
                deviceType = string.Empty;
                return false;
            }

            switch (deviceClass.Trim().ToUpperInvariant())
            {
                case "DISPLAY":
                    deviceType = "Graphics";
                    return true;
                case "NET":
                    deviceType = "Network";
                    return true;
                case "SCSIADAPTER":
                case "HDC":
                    deviceType = "Storage";
                    return true;
                case "USB":
                    deviceType = "USB";
                    return true;
                default:
                    deviceType = string.Empty;
                    return false;
            }
        }

        /// <summary>
        /// Apply uses this as its first hard check, so any class that TryGetDeviceType rejects can
        /// never be written, even in advanced mode.
        /// </summary>
        public static bool IsAllowedClass(string? deviceClass)
        {
            return TryGetDeviceType(deviceClass, out _);
        }

        /// <summary>
        /// A device counts as SATA AHCI if either test matches. The first test looks for a service
        /// name with a listed prefix. The second looks at the friendly name for "sata ahci",
        /// "storahci", or both "sata" and "controller" anywhere in it, so a name like "SATA RAID
        /// Controller" also matches. A null device returns false.
        /// </summary>
        public static bool IsSataAhci(PciDeviceInfo? dev)
        {
            if (dev == null) return false;

            if (!string.IsNullOrWhiteSpace(dev.Service))
            {
                var service = dev.Service.Trim().ToLowerInvariant();
                foreach (var prefix in SataAhciServicePrefixes)
                {
                    if (service.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }

            // Reached only when the service is blank or matches no prefix.
            if (!string.IsNullOrWhiteSpace(dev.FriendlyName))
            {
                var name = dev.FriendlyName.ToLowerInvariant();
                if (name.Contains("sata ahci") ||
                    name.Contains("storahci") ||
                    (name.Contains("sata") && name.Contains("controller")))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns true when the service is exactly USBXHCI, ignoring case and surrounding spaces.
        /// A blank friendly name returns false. Otherwise any controller whose name and service
        /// together do not mention ehci, ohci or uhci counts as xHCI.
        /// </summary>
        public static bool IsUsbXhci(string? friendlyName, string? service)
        {
            if (!string.IsNullOrWhiteSpace(service) &&
                service.Trim().Equals("USBXHCI", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (string.IsNullOrWhiteSpace(friendlyName))
            {
                return false;
            }

            // Windows names its EHCI controller "Standard Enhanced PCI to USB Host Controller": its
            // service (usbehci, usbohci, usbuhci) says what it is.
            var name = (friendlyName + " " + service).ToLowerInvariant();
            if (name.Contains("ehci") || name.Contains("ohci") || name.Contains("uhci"))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The checks run in a fixed order and the first match wins. A SATA controller is
        /// NotRecommended even if MSI is already on, and an explicit lack of support beats
        /// AlreadyOn. Reason is display text. SkipReason is null for Recommended and AlreadyOn, and
        /// Apply uses it as the refusal text.
        /// </summary>
        public static (MsiRecommendation Recommendation, string Reason, string? SkipReason) EvaluateDevice(
            PciDeviceInfo dev, int? currentMsiState)
        {
            if (IsSataAhci(dev))
            {
                return (MsiRecommendation.NotRecommended, SataAhciReason, SataAhciReason);
            }

            // A null SupportsMsi means unknown and does not block the device.
            if (dev.SupportsMsi.HasValue && dev.SupportsMsi.Value == false)
            {
                return (MsiRecommendation.NotSupported, "Device hardware or driver does not support Message Signaled Interrupts.", "Device does not support MSI mode");
            }

            // State 0 or null falls through to the class checks; any nonzero value such as 1
            // reports AlreadyOn.
            if (currentMsiState.HasValue && currentMsiState.Value != 0)
            {
                return (MsiRecommendation.AlreadyOn, "MSI mode is already active and handling interrupts cleanly.", null);
            }

            // Normalized the same way as in TryGetDeviceType, so both methods agree on which class
            // a device has.
            var deviceClass = dev.Class?.Trim().ToUpperInvariant() ?? string.Empty;

            if (deviceClass == "DISPLAY")
            {
                return (MsiRecommendation.Recommended, "Eliminates shared interrupt line contention, reducing GPU frame render latency.", null);
            }

            if (deviceClass == "NET")
            {
                return (MsiRecommendation.Recommended, "Distributes packet interrupts across CPU cores to prevent stalling game threads.", null);
            }

            // xHCI controllers are recommended; EHCI, OHCI or UHCI controllers, and USB devices
            // with no friendly name, get the legacy reason.
            if (deviceClass == "USB")
            {
                if (IsUsbXhci(dev.FriendlyName, dev.Service))
                {
                    return (MsiRecommendation.Recommended, "Prevents high polling-rate mouse interrupts from causing CPU core micro-stutters.", null);
                }
                return (MsiRecommendation.NotRecommended, "Legacy USB host controllers do not benefit from MSI mode.", "Legacy USB host controller");
            }

            if (deviceClass == "SCSIADAPTER" || deviceClass == "HDC")
            {
                return (MsiRecommendation.Recommended, "Routes storage completion interrupts directly to CPU vectors without line sharing.", null);
            }

            // GetDevices filters classes through TryGetDeviceType first, so only direct callers
            // passing another class reach this line.
            return (MsiRecommendation.NotRecommended, "MSI mode provides no measurable latency benefit for this device class.", "Unsupported device class");
        }

        /// <summary>
        /// True only when the file exists, parses to a non-null object, and holds at least one
        /// entry. Any exception reads as no backup.
        /// </summary>
        public bool HasBackup
        {
            get
            {
                try
                {
                    if (!_appDataStore.Exists(BackupFileName))
                    {
                        return false;
                    }

                    var data = LoadBackup();
                    return data != null && data.Entries.Count > 0;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns null for a missing file, blank text, a JSON null, or any read or parse error;
        /// errors are logged as warnings. Apply treats null as "start a new backup", so a file that
        /// fails to parse is replaced on the next Apply.
        /// </summary>
        public MsiBackupData? LoadBackup()
        {
            try
            {
                if (!_appDataStore.Exists(BackupFileName))
                {
                    return null;
                }

                var text = _appDataStore.ReadText(BackupFileName);
                if (string.IsNullOrWhiteSpace(text))
                {
                    return null;
                }

                return JsonSerializer.Deserialize<MsiBackupData>(text, JsonOptions);
            }
            catch (Exception ex)
            {
                SafeLog("Warn", "Failed to read MSI backup file: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Lists devices of the allowed classes with their current MSI state and recommendation.
        /// Devices with no instance ID are skipped. By default only Recommended devices are
        /// returned, so AlreadyOn devices are left out. Setting includeAll returns every allowed
        /// device with its verdict. Any exception is logged and yields an empty list.
        /// </summary>
        public IReadOnlyList<MsiDeviceItem> GetDevices(bool includeAll = false)
        {
            try
            {
                var rawDevices = _deviceList.ListDevices();
                var items = new List<MsiDeviceItem>();

                foreach (var d in rawDevices)
                {
                    if (d == null || string.IsNullOrWhiteSpace(d.InstanceId))
                    {
                        continue;
                    }

                    if (!TryGetDeviceType(d.Class, out var deviceType))
                    {
                        continue;
                    }

                    // The registry value is read first, and the device record is the fallback, as
                    // in ReadCurrentMsiState.
                    var currentMsiState = ReadCurrentMsiState(d, d.InstanceId);
                    // The instance ID stands in when no friendly name is set, so the list never
                    // shows a blank name.
                    var friendlyName = string.IsNullOrWhiteSpace(d.FriendlyName) ? d.InstanceId : d.FriendlyName;
                    var (recommendation, reason, skipReason) = EvaluateDevice(d, currentMsiState);

                    if (!includeAll && recommendation != MsiRecommendation.Recommended)
                    {
                        continue;
                    }

                    items.Add(new MsiDeviceItem(
                        d.InstanceId,
                        friendlyName,
                        d.Class,
                        deviceType,
                        currentMsiState,
                        recommendation,
                        reason,
                        skipReason
                    ));
                }

                return items;
            }
            catch (Exception ex)
            {
                SafeLog("Warn", "Failed to list PCI devices for MSI mode: " + ex.Message);
                return Array.Empty<MsiDeviceItem>();
            }
        }

        public IReadOnlyList<MsiDeviceItem> ListDevices(bool includeAll = false)
        {
            return GetDevices(includeAll);
        }

        /// <summary>
        /// Only InstanceId is taken from each item. Class, state and recommendation are looked up
        /// again, so values carried on the items do not decide anything. Null items are dropped. A
        /// null sequence becomes an empty one, which ends as a successful "No devices selected."
        /// </summary>
        public MsiOperationResult Apply(IEnumerable<MsiDeviceItem>? selectedDevices, bool advanced = false)
        {
            if (selectedDevices == null)
            {
                return Apply(Array.Empty<string>(), advanced);
            }

            return Apply(
                selectedDevices
                    .Where(d => d != null)
                    .Select(d => d.InstanceId),
                advanced);
        }

        /// <summary>
        /// Runs in this order: resolve IDs against a fresh device list, validate each device, merge
        /// the prior values into the backup and save it, then write MSISupported=1 for every
        /// validated device. A failure on one device does not stop the others.
        /// </summary>
        public MsiOperationResult Apply(IEnumerable<string>? selectedInstanceIds, bool advanced = false)
        {
            try
            {
                // A null selection is a no-op and counts as success.
                if (selectedInstanceIds == null)
                {
                    return new MsiOperationResult(
                        true,
                        false,
                        Array.Empty<string>(),
                        Array.Empty<MsiDeviceFailure>(),
                        "No devices selected.");
                }

                // Read current device list once to resynthesize PciDeviceInfo for each selected InstanceId.
                IReadOnlyList<PciDeviceInfo> allPciDevices;
                // If the list cannot be read, the lookup stays empty, so every selected ID is
                // logged as unknown and skipped. The call then ends as a successful "No devices
                // selected."
                try
                {
                    allPciDevices = _deviceList.ListDevices();
                }
                catch (Exception ex)
                {
                    SafeLog("Warn", "Failed to read device list during MSI apply: " + ex.Message);
                    allPciDevices = Array.Empty<PciDeviceInfo>();
                }

                // Keyed on the trimmed ID and case-insensitive. If the device list repeats an ID,
                // the later record replaces the earlier one.
                var deviceLookup = new Dictionary<string, PciDeviceInfo>(StringComparer.OrdinalIgnoreCase);
                foreach (var d in allPciDevices)
                {
                    if (d != null && !string.IsNullOrWhiteSpace(d.InstanceId))
                    {
                        deviceLookup[d.InstanceId.Trim()] = d;
                    }
                }

                var validatedDevices = new List<PciDeviceInfo>();
                // IDs "ABC" and " abc " trim and compare equal, so only the first is processed.
                var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var failed = new List<MsiDeviceFailure>();

                foreach (var idRaw in selectedInstanceIds)
                {
                    if (string.IsNullOrWhiteSpace(idRaw))
                    {
                        continue;
                    }

                    var trimmedId = idRaw.Trim();
                    if (!seenIds.Add(trimmedId))
                    {
                        continue; // Skip duplicates case-insensitively.
                    }

                    // Unknown IDs are only logged. They are not added to the failures, so they do
                    // not appear in the result.
                    if (!deviceLookup.TryGetValue(trimmedId, out var pciDev))
                    {
                        SafeLog("Warn", "Skipping unknown PCI device '" + trimmedId + "'.");
                        continue;
                    }

                    // 1. Hard safety check: Allowed Classes.
                    if (!IsAllowedClass(pciDev.Class))
                    {
                        SafeLog("Warn", $"Refusing to touch disallowed device class '{pciDev.Class}' ({pciDev.FriendlyName}).");
                        failed.Add(new MsiDeviceFailure(pciDev.InstanceId, pciDev.FriendlyName, $"Disallowed device class '{pciDev.Class}'."));
                        continue;
                    }

                    // 2. Hard safety check: SATA AHCI blacklist (applies to basic mode too).
                    if (IsSataAhci(pciDev))
                    {
                        SafeLog("Warn", $"Refusing to apply MSI to SATA AHCI controller '{pciDev.FriendlyName}' ({pciDev.InstanceId}).");
                        failed.Add(new MsiDeviceFailure(pciDev.InstanceId, pciDev.FriendlyName, SataAhciReason));
                        continue;
                    }

                    // 3. Get current MSI state and evaluate recommendation.
                    var currentMsiState = ReadCurrentMsiState(pciDev, pciDev.InstanceId);
                    // Evaluated again here because the device may have changed since it was
                    // listed. Recommended and AlreadyOn pass without advanced mode, so an
                    // AlreadyOn device is written with 1 again.
                    var (recommendation, _, skipReason) = EvaluateDevice(pciDev, currentMsiState);

                    // 4. Advanced mode gate.
                    if (recommendation == MsiRecommendation.NotSupported)
                    {
                        // Advanced mode lets NotSupported and NotRecommended devices through. SATA
                        // controllers were already refused above, so advanced mode cannot override
                        // that check.
                        if (!advanced)
                        {
                            SafeLog("Warn", "Refusing to apply MSI to unsupported device '" + pciDev.FriendlyName + "' without advanced mode.");
                            failed.Add(new MsiDeviceFailure(pciDev.InstanceId, pciDev.FriendlyName, "Device does not support MSI mode."));
                            continue;
                        }
                    }
                    else if (recommendation == MsiRecommendation.NotRecommended)
                    {
                        if (!advanced)
                        {
                            // Falls back to generic text when EvaluateDevice gave no skip reason.
                            var reason = string.IsNullOrWhiteSpace(skipReason) 
                                ? "Not recommended for MSI mode." 
                                : skipReason;
                            SafeLog("Warn", "Refusing to apply MSI to not-recommended device '" + pciDev.FriendlyName + "' without advanced mode: " + reason);
                            failed.Add(new MsiDeviceFailure(pciDev.InstanceId, pciDev.FriendlyName, reason));
                            continue;
                        }
                    }

                    validatedDevices.Add(pciDev);
                }

                // Nothing was validated, so no backup is written and no registry value is touched.
                // Success is true only if nothing was refused.
                if (validatedDevices.Count == 0)
                {
                    var anyFailed = failed.Count > 0;
                    return new MsiOperationResult(
                        !anyFailed,
                        false,
                        Array.Empty<string>(),
                        failed,
                        anyFailed
                            ? "Failed on: " + string.Join(", ", failed.Select(f => f.FriendlyName)) + "."
                            : "No devices selected.");
                }

                // The new entries are merged into any existing backup, so several Apply calls
                // share one file until Undo clears it.
                var backup = LoadBackup();
                if (backup == null)
                {
                    backup = new MsiBackupData { CreatedUtc = _clock.UtcNow };
                }
                // Fills in a timestamp when a loaded file had none, which deserializes as the
                // default value.
                if (backup.CreatedUtc == default)
                {
                    backup.CreatedUtc = _clock.UtcNow;
                }

                foreach (var dev in validatedDevices)
                {
                    // Keeps the first recorded value. If the first Apply recorded no value and a
                    // second Apply re-read the device, it would see 1. Skipping the device keeps
                    // "absent", so Undo deletes the value instead of leaving 1.
                    var alreadyTracked = backup.Entries.Any(e =>
                        string.Equals(e.InstanceId, dev.InstanceId, StringComparison.OrdinalIgnoreCase));
                    if (alreadyTracked)
                    {
                        continue;
                    }

                    // ValuePresent is false only when both the registry and the device record give
                    // null; Undo then deletes the value.
                    var currentState = ReadCurrentMsiState(dev, dev.InstanceId);

                    backup.Entries.Add(new MsiBackupEntry
                    {
                        InstanceId = dev.InstanceId,
                        FriendlyName = string.IsNullOrWhiteSpace(dev.FriendlyName) ? dev.InstanceId : dev.FriendlyName,
                        ValuePresent = currentState.HasValue,
                        OriginalValue = currentState
                    });
                }

                // The backup is written atomically before any registry change. If saving fails, no
                // device is touched and every validated device is reported as failed. The
                // validation refusals are not carried into this result.
                try
                {
                    var json = JsonSerializer.Serialize(backup, JsonOptions);
                    _appDataStore.WriteTextAtomic(BackupFileName, json);
                }
                catch (Exception ex)
                {
                    SafeLog("Error", "Could not write MSI backup before applying changes: " + ex.Message);
                    var backupFailures = validatedDevices
                        .Select(d => new MsiDeviceFailure(d.InstanceId, d.FriendlyName, "Backup failed: " + ex.Message))
                        .ToList();
                    return new MsiOperationResult(
                        false,
                        false,
                        Array.Empty<string>(),
                        backupFailures,
                        "Could not write backup file: " + ex.Message);
                }

                var succeeded = new List<string>();
                // Starts with the validation refusals, so the final status names both refused
                // devices and failed writes.
                var failuresList = new List<MsiDeviceFailure>(failed); // Merge validation failures.

                foreach (var dev in validatedDevices)
                {
                    var friendlyName = string.IsNullOrWhiteSpace(dev.FriendlyName) ? dev.InstanceId : dev.FriendlyName;
                    try
                    {
                        // A false return and an exception both become a failure for this device,
                        // and the loop moves on to the next one.
                        var ok = _msiRegistry.SetMsiSupported(dev.InstanceId, 1);
                        if (ok)
                        {
                            succeeded.Add(dev.InstanceId);
                            SafeLog("Info", $"MSI mode enabled (MSISupported=1) for {friendlyName} ({dev.InstanceId}). {RestartMessage}");
                        }
                        else
                        {
                            failuresList.Add(new MsiDeviceFailure(dev.InstanceId, friendlyName, "Registry write failed or access denied."));
                            SafeLog("Warn", $"Failed to enable MSI mode for {friendlyName} ({dev.InstanceId}): registry write returned false.");
                        }
                    }
                    catch (Exception regEx)
                    {
                        failuresList.Add(new MsiDeviceFailure(dev.InstanceId, friendlyName, regEx.Message));
                        SafeLog("Warn", $"Failed to enable MSI mode for {friendlyName} ({dev.InstanceId}): {regEx.Message}");
                    }
                }

                // With two validated devices where one write fails, Success is false,
                // RestartRequired is true, and the status reads "Failed on: <name>. Restart
                // Windows to apply."
                var allOk = failuresList.Count == 0;
                var anySuccess = succeeded.Count > 0;

                string statusMessage;
                if (allOk)
                {
                    statusMessage = RestartMessage;
                }
                else if (anySuccess)
                {
                    statusMessage = "Failed on: " + string.Join(", ", failuresList.Select(f => f.FriendlyName)) + ". " + RestartMessage;
                }
                else
                {
                    statusMessage = "Failed on: " + string.Join(", ", failuresList.Select(f => f.FriendlyName)) + ".";
                }

                return new MsiOperationResult(
                    allOk,
                    anySuccess,
                    succeeded,
                    failuresList,
                    statusMessage);
            }
            catch (Exception ex)
            {
                // Catches anything the inner handlers did not. It returns a failure with empty
                // lists and RestartRequired false.
                SafeLog("Error", "MSI apply failed unexpectedly: " + ex.Message);
                return new MsiOperationResult(
                    false,
                    false,
                    Array.Empty<string>(),
                    Array.Empty<MsiDeviceFailure>(),
                    "MSI apply failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Restores each backed-up device. A saved value is written back, with a null OriginalValue
        /// treated as 0. When no value was saved, MSISupported is deleted. A missing or empty
        /// backup is a failure here, unlike an empty Apply.
        /// </summary>
        public MsiOperationResult Undo()
        {
            try
            {
                var backup = LoadBackup();
                if (backup == null || backup.Entries.Count == 0)
                {
                    return new MsiOperationResult(false, false, Array.Empty<string>(), Array.Empty<MsiDeviceFailure>(), "No MSI backup found.");
                }

                var succeeded = new List<string>();
                var failed = new List<MsiDeviceFailure>();

                foreach (var entry in backup.Entries)
                {
                    // Null or blank entries are skipped and not counted as failures.
                    if (entry == null || string.IsNullOrWhiteSpace(entry.InstanceId))
                    {
                        continue;
                    }

                    var friendlyName = string.IsNullOrWhiteSpace(entry.FriendlyName) ? entry.InstanceId : entry.FriendlyName;
                    try
                    {
                        bool ok;
                        if (entry.ValuePresent)
                        {
                            var origVal = entry.OriginalValue ?? 0;
                            ok = _msiRegistry.SetMsiSupported(entry.InstanceId, origVal);
                        }
                        else
                        {
                            ok = _msiRegistry.DeleteMsiSupported(entry.InstanceId);
                        }

                        if (ok)
                        {
                            succeeded.Add(entry.InstanceId);
                            SafeLog("Info", $"Restored MSI state for {friendlyName} ({entry.InstanceId}). {RestartMessage}");
                        }
                        else
                        {
                            failed.Add(new MsiDeviceFailure(entry.InstanceId, friendlyName, "Registry restore failed or access denied."));
                            SafeLog("Warn", $"Failed to restore MSI state for {friendlyName} ({entry.InstanceId}): registry call returned false.");
                        }
                    }
                    catch (Exception restoreEx)
                    {
                        failed.Add(new MsiDeviceFailure(entry.InstanceId, friendlyName, restoreEx.Message));
                        SafeLog("Warn", $"Failed to restore MSI state for {friendlyName} ({entry.InstanceId}): {restoreEx.Message}");
                    }
                }

                var allOk = failed.Count == 0;
                // The file is deleted only when every entry was restored, so failed entries stay
                // for another Undo. Restored entries also stay and are written again on that
                // retry.
                if (allOk)
                {
                    try
                    {
                        _appDataStore.Delete(BackupFileName);
                    }
                    catch (Exception deleteEx)
                    {
                        // A failed delete is only logged. The result still reports success, and
                        // HasBackup stays true while the file remains.
                        SafeLog("Warn", "Restored MSI values, but could not delete backup file: " + deleteEx.Message);
                    }
                }

                var anySuccess = succeeded.Count > 0;
                string statusMessage;
                if (allOk)
                {
                    statusMessage = RestartMessage;
                }
                else if (anySuccess)
                {
                    statusMessage = "Failed on: " + string.Join(", ", failed.Select(f => f.FriendlyName)) + ". " + RestartMessage;
                }
                else
                {
                    statusMessage = "Failed on: " + string.Join(", ", failed.Select(f => f.FriendlyName)) + ".";
                }

                // RestartRequired follows whether any restore succeeded, as in Apply.
                return new MsiOperationResult(
                    allOk,
                    anySuccess,
                    succeeded,
                    failed,
                    statusMessage);
            }
            catch (Exception ex)
            {
                // An unexpected exception gives a failure with empty lists and no restart flag.
                SafeLog("Error", "MSI undo failed unexpectedly: " + ex.Message);
                return new MsiOperationResult(false, false, Array.Empty<string>(), Array.Empty<MsiDeviceFailure>(), "MSI undo failed: " + ex.Message);
            }
        }

        /// <summary>
        /// The registry value wins. If the registry returns null or throws, the value on the device
        /// record is used, and a null device gives null. For example, a null registry read with a
        /// device record of 1 returns 1.
        /// </summary>
        private int? ReadCurrentMsiState(PciDeviceInfo? dev, string instanceId)
        {
            try
            {
                var regValue = _msiRegistry.GetMsiSupported(instanceId);
                if (regValue.HasValue)
                {
                    return regValue.Value;
                }
            }
            catch
            {
                // Fall back to dev.MsiSupported if registry read fails.
            }

            return dev?.MsiSupported;
        }

        /// <summary>
        /// Swallows sink exceptions so a logging failure can never abort Apply or Undo or change
        /// their results.
        /// </summary>
        private void SafeLog(string level, string message)
        {
            try
            {
                _logSink?.Log(level, message);
            }
            catch
            {
                // Swallow exceptions from log sink.
            }
        }
    }
}
