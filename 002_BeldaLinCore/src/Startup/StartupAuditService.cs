/*
 * Lists Windows startup entries with a protection flag, an on/off state read from their
 * StartupApproved registry value, and a rough impact estimate, and it switches that state.
 * Disabling first hands the value's prior bytes to the undo store, then writes a disabled marker
 * with the current time. Enabling takes that record back out and restores the prior bytes, or
 * deletes the value if it was absent. When no valid record exists, it writes an enabled marker
 * instead. Both toggles refuse to act while a game or Game Mode is active, and for protected or
 * read-only items.
 */
using System;
using System.Collections.Generic;
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Games;
using BeldaLin.Core.Models;
using BeldaLin.Core.Protection;

namespace BeldaLin.Core.Startup
{
    public class StartupAuditService
    {
        // Known high-cost MVP applications
        private static readonly HashSet<string> KnownHeavyKeywords = new(StringComparer.OrdinalIgnoreCase)
        {
            "Teams", "Discord", "Spotify", "Slack", "OneDrive", "Dropbox", "Creative Cloud", "CoreSync", "iCUE", "Razer", "Epic", "Steam", "Battle.net", "Origin", "EA Desktop", "Overwolf"
        };

        /// <summary>
        /// Enable acts on an undo record only if its subkey is one of these three StartupApproved
        /// paths; the lookup ignores case.
        /// </summary>
        private static readonly HashSet<string> AllowedStartupApprovedSubKeys = new(StringComparer.OrdinalIgnoreCase)
        {
            @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run",
            @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run32",
            @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\StartupFolder"
        };

        private readonly IStartupSource _startupSource;
        private readonly StartupUndoStore _undoStore;
        private readonly IGameActivity _gameActivity;
        private readonly IClock _clock;
        private readonly ILogSink? _log;

        public StartupAuditService(
            IStartupSource startupSource,
            StartupUndoStore undoStore,
            IGameActivity gameActivity,
            IClock clock,
            ILogSink? log = null)
        {
            _startupSource = startupSource ?? throw new ArgumentNullException(nameof(startupSource));
            _undoStore = undoStore ?? throw new ArgumentNullException(nameof(undoStore));
            _gameActivity = gameActivity ?? throw new ArgumentNullException(nameof(gameActivity));
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
            _log = log;
        }

        /// <summary>
        /// Builds one StartupItem per raw source entry, in source order. For each, it works out
        /// protection, whether it can be toggled, enabled state, file size and estimated impact.
        /// </summary>
        public IReadOnlyList<StartupItem> GetStartupItems()
        {
            var rawItems = _startupSource.GetStartupItems();
            var items = new List<StartupItem>();

            foreach (var raw in rawItems)
            {
                bool isProtected = ProtectionPolicy.IsStartupProtected(raw.Name, raw.Command, out string? reason);

                // An entry without a StartupApproved hive and key has nowhere to store its state,
                // so it is read-only, as is any entry the source marks read-only. Protected
                // entries cannot be toggled either.
                bool isReadOnly = raw.IsReadOnly || string.IsNullOrEmpty(raw.StartupApprovedHive) || string.IsNullOrEmpty(raw.StartupApprovedKey);
                bool canToggle = !isProtected && !isReadOnly;

                bool isEnabled;
                if (!string.IsNullOrEmpty(raw.StartupApprovedHive) && !string.IsNullOrEmpty(raw.StartupApprovedKey))
                {
                    // The value name falls back to the entry's name when the source gives none.
                    // The same fallback is stored on the item and used again by Disable and
                    // Enable.
                    byte[]? rawDisabled = _startupSource.GetStartupApprovedBytes(
                        raw.StartupApprovedHive,
                        raw.StartupApprovedKey,
                        raw.StartupApprovedValueName ?? raw.Name);

                    // A missing or empty value counts as enabled. Otherwise only bit 0 of the
                    // first byte decides: 2, as Enable writes, reads as enabled, and 3, as Disable
                    // writes, reads as disabled.
                    if (rawDisabled == null || rawDisabled.Length == 0)
                    {
                        isEnabled = true; // No value means default (Enabled in Windows)
                    }
                    else
                    {
                        // Odd low byte = disabled, even = enabled
                        isEnabled = (rawDisabled[0] & 1) == 0;
                    }
                }
                else
                {
                    isEnabled = true; // Defaults to Enabled
                }

                // Size stays null when there is no file path, which makes EstimateImpact skip its
                // size tiers.
                long? fileSize = null;
                if (!string.IsNullOrEmpty(raw.FilePath))
                {
                    fileSize = _startupSource.GetFileSize(raw.FilePath);
                }

                var (est, desc) = EstimateImpact(raw.Name, raw.Command, raw.FilePath, fileSize);
                string locationName = FormatLocation(raw.Kind);

                // The id joins kind and name with a colon, e.g. "HkcuRun:Foo", so two entries of
                // the same kind and name get the same id.
                string idPrefix = $"{raw.Kind}:{raw.Name}";

                // The protection reason is passed on only for protected items and is null
                // otherwise.
                items.Add(new StartupItem(
                    idPrefix,
                    raw.Name,
                    raw.Command,
                    raw.FilePath,
                    raw.Kind,
                    locationName,
                    isEnabled,
                    isProtected,
                    isProtected ? reason : null,
                    canToggle,
                    est,
                    desc,
                    raw.StartupApprovedHive,
                    raw.StartupApprovedKey,
                    raw.StartupApprovedValueName ?? raw.Name
                ));
            }

            return items;
        }

        /// <summary>
        /// The guards run in the order game activity, protection, then toggleability. Each throws
        /// InvalidOperationException before anything is read or written.
        /// </summary>
        public void Disable(StartupItem item)
        {
            if (_gameActivity.IsGameOrGameModeActive)
            {
                throw new InvalidOperationException("Modifying startup items is blocked while a game or Game Mode is running.");
            }

            if (item.IsProtected)
            {
                throw new InvalidOperationException($"Cannot disable protected startup item '{item.Name}': {item.ProtectionReason ?? "Protected"}.");
            }

            if (!item.CanToggle || string.IsNullOrEmpty(item.StartupApprovedHive) || string.IsNullOrEmpty(item.StartupApprovedKey))
            {
                throw new InvalidOperationException($"Startup item '{item.Name}' is read-only and cannot be toggled.");
            }

            string hive = item.StartupApprovedHive;
            string subKey = item.StartupApprovedKey;
            string valName = item.StartupApprovedValueName ?? item.Name;

            byte[]? currentRaw = _startupSource.GetStartupApprovedBytes(hive, subKey, valName);

            // The prior bytes, null when the value is absent, go to the undo store before the new
            // value is written, so Enable can later restore or delete the value.
            _undoStore.RecordBeforeDisable(hive, subKey, valName, currentRaw);

            byte[] disabledRaw;
            // A value of 12 or more bytes is copied, and only byte 0 and bytes 4 to 11 are
            // overwritten, so bytes 1 to 3 and anything past byte 11 are kept. A shorter or absent
            // value is replaced by 12 bytes that are zero except for those fields. Bytes 4 to 11
            // get the current UTC time as a FILETIME in the machine's byte order.
            if (currentRaw != null && currentRaw.Length >= 12)
            {
                disabledRaw = (byte[])currentRaw.Clone();
                disabledRaw[0] = 3; // Disabled
                byte[] tsBytes = BitConverter.GetBytes(_clock.UtcNow.ToFileTimeUtc());
                Buffer.BlockCopy(tsBytes, 0, disabledRaw, 4, 8);
            }
            else
            {
                disabledRaw = new byte[12];
                disabledRaw[0] = 3; // Disabled
                byte[] tsBytes = BitConverter.GetBytes(_clock.UtcNow.ToFileTimeUtc());
                Buffer.BlockCopy(tsBytes, 0, disabledRaw, 4, 8);
            }

            _startupSource.SetStartupApprovedBytes(hive, subKey, valName, disabledRaw);

            _log?.Log("Info", $"Disabled startup item: {item.Name} ({item.LocationName})");
        }

        public void Enable(StartupItem item)
        {
            if (_gameActivity.IsGameOrGameModeActive)
            {
                throw new InvalidOperationException("Modifying startup items is blocked while a game or Game Mode is running.");
            }

            if (item.IsProtected)
            {
                throw new InvalidOperationException($"Cannot enable protected startup item '{item.Name}': {item.ProtectionReason ?? "Protected"}.");
            }

            if (!item.CanToggle || string.IsNullOrEmpty(item.StartupApprovedHive) || string.IsNullOrEmpty(item.StartupApprovedKey))
            {
                throw new InvalidOperationException($"Startup item '{item.Name}' is read-only and cannot be toggled.");
            }

            string hive = item.StartupApprovedHive;
            string subKey = item.StartupApprovedKey;
            string valName = item.StartupApprovedValueName ?? item.Name;

            // The undo record is taken out of the store whatever happens next, so a record that
            // fails validation is dropped and not kept for a later try.
            var record = _undoStore.Remove(hive, subKey, valName);
            bool restored = false;

            if (record != null)
            {
                // A valid record that marks the value as absent deletes the value, giving back the
                // state before Disable ran. A valid record with bytes writes those 12 bytes back.
                if (IsValidStartupUndo(record, hive, subKey, valName, out byte[]? validOriginalBytes))
                {
                    if (record.WasAbsent)
                    {
                        _startupSource.DeleteStartupApprovedValue(hive, subKey, valName);
                        restored = true;
                    }
                    else if (validOriginalBytes != null)
                    {
                        _startupSource.SetStartupApprovedBytes(hive, subKey, valName, validOriginalBytes);
                        restored = true;
                    }
                }
                else
                {
                    _log?.Log("Warn", $"Untrusted startup undo record for '{hive}\\{subKey}\\{valName}'. Skipped undo record.");
                }
            }

            // Reached when there is no record or it failed validation, e.g. a record whose saved
            // value was 20 bytes long. Byte 0 becomes 2, bytes 4 to 11 take the current time, and
            // the rest stay zero.
            if (!restored)
            {
                // Write 02 (enabled) and FileTime
                var enabledRaw = new byte[12];
                enabledRaw[0] = 2;
                byte[] tsBytes = BitConverter.GetBytes(_clock.UtcNow.ToFileTimeUtc());
                Buffer.BlockCopy(tsBytes, 0, enabledRaw, 4, 8);

                _startupSource.SetStartupApprovedBytes(hive, subKey, valName, enabledRaw);
            }

            _log?.Log("Info", $"Enabled startup item: {item.Name} ({item.LocationName})");
        }

        /// <summary>
        /// Accepts a record only if its hive is HKCU or HKLM and its subkey is on the allowed list,
        /// and if its hive, subkey and value name all match the item, ignoring case. A record for
        /// an absent value must carry no bytes. Otherwise the Base64 text must decode to exactly 12
        /// bytes, which are passed out through validBytes. Malformed Base64 throws inside the try
        /// and gives false.
        /// </summary>
        private static bool IsValidStartupUndo(StartupUndoRecord record, string expectedHive, string expectedSubKey, string expectedValName, out byte[]? validBytes)
        {
            validBytes = null;
            if (record == null) return false;

            if (!string.Equals(record.Hive, "HKCU", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(record.Hive, "HKLM", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (!string.Equals(record.Hive, expectedHive, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (!AllowedStartupApprovedSubKeys.Contains(record.SubKey))
            {
                return false;
            }

            if (!string.Equals(record.SubKey, expectedSubKey, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (!string.Equals(record.ValueName, expectedValName, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (record.WasAbsent)
            {
                return string.IsNullOrEmpty(record.OriginalBytesBase64);
            }

            if (string.IsNullOrEmpty(record.OriginalBytesBase64))
            {
                return false;
            }

            try
            {
                byte[] bytes = Convert.FromBase64String(record.OriginalBytesBase64);
                if (bytes.Length != 12) return false;
                validBytes = bytes;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Tests its rules in a fixed order and returns at the first match: a known keyword
        /// anywhere in the name or command, then file size, then background hints, then whether a
        /// path exists. Because any known size returns a result, the background hints apply only
        /// when the size is null.
        /// </summary>
        public static (StartupImpact estimatedImpact, string impactDescription) EstimateImpact(string name, string command, string? filePath, long? fileSizeBytes)
        {
            // Check known keywords
            foreach (var kw in KnownHeavyKeywords)
            {
                if (name.Contains(kw, StringComparison.OrdinalIgnoreCase) ||
                    command.Contains(kw, StringComparison.OrdinalIgnoreCase))
                {
                    return (StartupImpact.High, "Estimated: known heavy application");
                }
            }

            // Check binary file size estimate
            if (fileSizeBytes.HasValue)
            {
                // Integer division rounds down to whole MB. 52,428,800 bytes is 50 MB and rated
                // High; 15,728,639 bytes is 14 MB and rated Low, one byte short of Medium.
                long sizeMb = fileSizeBytes.Value / (1024 * 1024);
                if (sizeMb >= 50)
                {
                    return (StartupImpact.High, $"Estimated: large binary ({sizeMb} MB)");
                }
                else if (sizeMb >= 15)
                {
                    return (StartupImpact.Medium, $"Estimated: moderate binary ({sizeMb} MB)");
                }
                else
                {
                    return (StartupImpact.Low, $"Estimated: small binary ({sizeMb} MB)");
                }
            }

            // Heuristics based on command line options (e.g. minimised, tray)
            if (command.Contains("--autostart", StringComparison.OrdinalIgnoreCase) ||
                command.Contains("--background", StringComparison.OrdinalIgnoreCase) ||
                command.Contains("-tray", StringComparison.OrdinalIgnoreCase) ||
                command.Contains("/min", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("Service", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("Agent", StringComparison.OrdinalIgnoreCase))
            {
                // Matching is by substring ignoring case, so a command containing "/minimized" or
                // a name such as "UpdateAgent" also qualifies.
                return (StartupImpact.Medium, "Estimated: background agent or service");
            }

            // An entry with a path but no size, as when the size lookup returned null, is rated
            // Low; an entry with no path at all is Unknown.
            if (!string.IsNullOrWhiteSpace(filePath))
            {
                return (StartupImpact.Low, "Estimated: standard application");
            }

            return (StartupImpact.Unknown, "Estimated: executable path not resolved");
        }

        /// <summary>
        /// Any kind not listed here maps to "Unknown Location".
        /// </summary>
        public static string FormatLocation(StartupSourceKind kind)
        {
            return kind switch
            {
                StartupSourceKind.HkcuRun => "Registry (HKCU Run)",
                StartupSourceKind.HkcuRunOnce => "Registry (HKCU RunOnce)",
                StartupSourceKind.HklmRun => "Registry (HKLM Run)",
                StartupSourceKind.HklmRunOnce => "Registry (HKLM RunOnce)",
                StartupSourceKind.HklmRun32 => "Registry (HKLM Run32 / WOW64)",
                StartupSourceKind.HklmRunOnce32 => "Registry (HKLM RunOnce32 / WOW64)",
                StartupSourceKind.UserStartupFolder => "Startup Folder (User)",
                StartupSourceKind.CommonStartupFolder => "Startup Folder (Common)",
                StartupSourceKind.ScheduledTaskLogon => "Task Scheduler (Logon)",
                _ => "Unknown Location"
            };
        }
    }
}
