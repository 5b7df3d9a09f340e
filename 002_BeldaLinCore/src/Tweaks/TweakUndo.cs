/*
 * Resets registry-backed tweaks to Windows defaults while keeping a per-tweak backup, and restores
 * that backup on request. RestoreDefault and PutBack both refuse to run while a game or Game Mode
 * is reported, and both resolve the tweak through the catalogue, whose Kind selects the registry
 * layout. RestoreDefault snapshots the current values into a TweakUndoRecord, saves it, and only
 * then writes the defaults. PutBack reads the record, checks each entry against the definition
 * with IsValidRegistryEntry, rewrites or deletes values, and then removes the record.
 */
using System;
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Games;

namespace BeldaLin.Core.Tweaks
{
    /// <summary>
    /// Core Engine handling Windows defaults restoration and granular Put Back undo for tweaks.
    /// </summary>
    public class TweakUndo
    {
        /// <summary>
        /// PutBack judges stored entries against the definition found here, not against the record
        /// alone.
        /// </summary>
        private readonly TweakCatalogue _catalogue;
        private readonly IRegistry _registry;
        /// <summary>
        /// Holds one record per tweak id; each store call reloads and rewrites its file.
        /// </summary>
        private readonly TweakUndoStore _undoStore;
        private readonly IGameActivity _gameActivity;
        /// <summary>
        /// Optional: every log call is null-conditional, so a missing sink only silences messages.
        /// </summary>
        private readonly ILogSink? _logSink;

        public TweakUndo(
            TweakCatalogue catalogue,
            IRegistry registry,
            TweakUndoStore undoStore,
            IGameActivity gameActivity,
            ILogSink? logSink = null)
        {
            _catalogue = catalogue ?? throw new ArgumentNullException(nameof(catalogue));
            _registry = registry ?? throw new ArgumentNullException(nameof(registry));
            _undoStore = undoStore ?? throw new ArgumentNullException(nameof(undoStore));
            _gameActivity = gameActivity ?? throw new ArgumentNullException(nameof(gameActivity));
            _logSink = logSink;
        }

        /// <summary>
        /// Backs up the current values and resets the tweak to its Windows default.
        /// Throws if any game process or Game Mode is actively running.
        /// </summary>
        public bool RestoreDefault(string tweakId)
        {
            // Checked before any lookup or registry read, so a blocked call throws instead of
            // returning false.
            if (_gameActivity.IsGameOrGameModeActive)
            {
                throw new InvalidOperationException("Modifying tweaks is blocked while a game or Game Mode is active.");
            }

            // Unknown ids return false without touching the store or the registry.
            var def = _catalogue.FindById(tweakId);
            if (def == null)
            {
                return false;
            }

            // Built up front but saved only for the three known kinds; an unsupported Kind returns
            // false with nothing stored.
            var record = new TweakUndoRecord
            {
                TweakId = def.Id,
                TimestampUtc = DateTime.UtcNow,
                Kind = def.Kind
            };

            switch (def.Kind)
            {
                case "InterfacesDword":
                    // The order is backup, then save, then apply, so the originals are persisted
                    // before any value changes and remain available to PutBack if applying the
                    // default throws. SaveRecord replaces any earlier record for this id, so a
                    // second RestoreDefault stores the already-reset values as its backup.
                    BackupInterfacesDword(def, record);
                    _undoStore.SaveRecord(record);
                    ApplyInterfacesDwordDefault(def);
                    break;

                case "RegistryDword":
                    BackupRegistryDword(def, record);
                    _undoStore.SaveRecord(record);
                    ApplyRegistryDwordDefault(def);
                    break;

                case "MmcssTasksGames":
                    BackupMmcssTasksGames(def, record);
                    _undoStore.SaveRecord(record);
                    ApplyMmcssTasksGamesDefault(def);
                    break;

                default:
                    return false;
            }

            _logSink?.Log("Info", $"Restored Windows default for tweak: {def.Title}");
            return true;
        }

        /// <summary>
        /// Restores backed-up values to their pre-modification state. Clears undo metadata record afterwards.
        /// Throws if any game process or Game Mode is actively running.
        /// </summary>
        public bool PutBack(string tweakId)
        {
            // Same guard as RestoreDefault, raised before any record is read.
            if (_gameActivity.IsGameOrGameModeActive)
            {
                throw new InvalidOperationException("Modifying tweaks is blocked while a game or Game Mode is active.");
            }

            // Resolving the definition first lets every stored entry be checked against catalogue
            // data rather than taken as read from the file.
            var def = _catalogue.FindById(tweakId);
            if (def == null)
            {
                _logSink?.Log("Warn", $"Tweak '{tweakId}' does not exist in TweakCatalogue. Skipping untrusted undo record.");
                return false;
            }

            // The store's lookup ignores case, so "Foo" finds a record saved under "foo". A
            // missing record means there is nothing to restore, so the method returns false.
            var record = _undoStore.GetRecord(tweakId);
            if (record == null)
            {
                return false;
            }

            // The dictionary key and the TweakId inside the record can differ if the JSON is
            // changed outside this class. On a mismatch the record stays in place and the method
            // returns false.
            if (!string.Equals(record.TweakId, def.Id, StringComparison.OrdinalIgnoreCase))
            {
                _logSink?.Log("Warn", $"Tweak undo record ID '{record.TweakId}' does not match requested ID '{def.Id}'. Skipping untrusted record.");
                return false;
            }

            // Each entry is validated separately, so an invalid entry is skipped while the rest
            // are still restored in stored order.
            foreach (var entry in record.RegistryEntries)
            {
                if (!IsValidRegistryEntry(def, entry))
                {
                    _logSink?.Log("Warn", $"Skipping untrusted registry entry '{entry.Hive}\\{entry.SubKey}\\{entry.ValueName}' in tweak undo record for '{tweakId}'.");
                    continue;
                }

                // WasAbsent means the value did not exist when the backup was taken, so undoing
                // means deleting it again.
                if (entry.WasAbsent)
                {
                    _registry.DeleteValue(entry.Hive, entry.SubKey, entry.ValueName);
                }
                else
                {
                    // The dword takes precedence over the string; an entry marked present with
                    // neither value set writes nothing.
                    if (entry.OriginalDword.HasValue)
                    {
                        _registry.SetDword(entry.Hive, entry.SubKey, entry.ValueName, entry.OriginalDword.Value);
                    }
                    else if (entry.OriginalString != null)
                    {
                        _registry.SetString(entry.Hive, entry.SubKey, entry.ValueName, entry.OriginalString);
                    }
                }
            }

            // Clear undo record after Put Back
            _undoStore.RemoveRecord(tweakId);
            _logSink?.Log("Info", $"Put back original settings for tweak: {tweakId}");
            // Returns true even if some entries were skipped as invalid. The record is already
            // removed, so a second PutBack returns false.
            return true;
        }

        /// <summary>
        /// Checks each entry against a list of allowed locations for its Kind. An entry passes only
        /// if its hive, subkey and value name could have come from the backup method for this
        /// definition. A null entry or an unknown Kind always fails.
        /// </summary>
        private static bool IsValidRegistryEntry(TweakDefinition def, RegistryBackupEntry entry)
        {
            if (entry == null)
            {
                return false;
            }

            switch (def.Kind)
            {
                case "InterfacesDword":
                    // Interfaces backups are always taken under HKLM, whatever def.Hive says.
                    if (!string.Equals(entry.Hive, "HKLM", StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                    if (!string.Equals(entry.ValueName, def.ValueName, StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                    // The subkey must be the Tcpip Interfaces path plus one child name; everything
                    // after the prefix becomes guidPart.
                    if (!entry.SubKey.StartsWith(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\", StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                    var guidPart = entry.SubKey.Substring(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\".Length);
                    // The child name must be a braced GUID and nothing else. A name without braces
                    // or with an extra path segment fails here, so its entry is skipped even
                    // though BackupInterfacesDword records every subkey holding the value.
                    if (!guidPart.StartsWith("{") || !guidPart.EndsWith("}") || !Guid.TryParse(guidPart, out var parsedGuid))
                    {
                        return false;
                    }
                    // Verify GUID is normalized (not spaces/different case)
                    if (!string.Equals(guidPart, parsedGuid.ToString("B"), StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                    return true;

                case "RegistryDword":
                    // Uses the same fallbacks as BackupRegistryDword (HKLM, empty subkey, empty
                    // value name), so a record written by that method matches its own definition.
                    var hive = def.Hive ?? "HKLM";
                    var subKey = def.SubKey ?? string.Empty;
                    var valueName = def.ValueName ?? string.Empty;
                    return string.Equals(entry.Hive, hive, StringComparison.OrdinalIgnoreCase) &&
                           string.Equals(entry.SubKey, subKey, StringComparison.OrdinalIgnoreCase) &&
                           string.Equals(entry.ValueName, valueName, StringComparison.OrdinalIgnoreCase);

                case "MmcssTasksGames":
                    var mmcssHive = def.Hive ?? "HKLM";
                    // Same default path as BackupMmcssTasksGames, and only the three values that
                    // method records are accepted.
                    var mmcssSubKey = def.SubKey ?? @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games";
                    if (!string.Equals(entry.Hive, mmcssHive, StringComparison.OrdinalIgnoreCase) ||
                        !string.Equals(entry.SubKey, mmcssSubKey, StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                    return string.Equals(entry.ValueName, "GPU Priority", StringComparison.OrdinalIgnoreCase) ||
                           string.Equals(entry.ValueName, "Priority", StringComparison.OrdinalIgnoreCase) ||
                           string.Equals(entry.ValueName, "Scheduling Category", StringComparison.OrdinalIgnoreCase);

                default:
                    return false;
            }
        }

        /// <summary>
        /// Records the value only for interfaces where it exists. Interfaces without it get no
        /// entry, so after the default deletes it everywhere, PutBack leaves them without it.
        /// </summary>
        private void BackupInterfacesDword(TweakDefinition def, TweakUndoRecord record)
        {
            const string ifacesPath = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces";
            var subKeys = _registry.GetSubKeyNames("HKLM", ifacesPath);

            foreach (var sub in subKeys)
            {
                var subKeyPath = $@"{ifacesPath}\{sub}";
                var val = _registry.GetDword("HKLM", subKeyPath, def.ValueName!);

                if (val.HasValue)
                {
                    record.RegistryEntries.Add(new RegistryBackupEntry
                    {
                        Hive = "HKLM",
                        SubKey = subKeyPath,
                        ValueName = def.ValueName!,
                        WasAbsent = false,
                        OriginalDword = val.Value
                    });
                }
            }
        }

        /// <summary>
        /// The default here is the absence of the value, so it is deleted under every interface
        /// subkey, which are enumerated again rather than reused from the backup.
        /// </summary>
        private void ApplyInterfacesDwordDefault(TweakDefinition def)
        {
            const string ifacesPath = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces";
            var subKeys = _registry.GetSubKeyNames("HKLM", ifacesPath);

            foreach (var sub in subKeys)
            {
                var subKeyPath = $@"{ifacesPath}\{sub}";
                _registry.DeleteValue("HKLM", subKeyPath, def.ValueName!);
            }
        }

        private void BackupRegistryDword(TweakDefinition def, TweakUndoRecord record)
        {
            // A null read is stored with WasAbsent set, so PutBack deletes the value instead of
            // writing a number.
            var val = _registry.GetDword(def.Hive ?? "HKLM", def.SubKey ?? string.Empty, def.ValueName!);
            record.RegistryEntries.Add(new RegistryBackupEntry
            {
                Hive = def.Hive ?? "HKLM",
                SubKey = def.SubKey ?? string.Empty,
                ValueName = def.ValueName ?? string.Empty,
                WasAbsent = !val.HasValue,
                OriginalDword = val
            });
        }

        private void ApplyRegistryDwordDefault(TweakDefinition def)
        {
            if (!def.ExpectedDefaultDword.HasValue)
            {
                // Without an explicit default value, the Windows default is the absence of the value.
                _registry.DeleteValue(def.Hive ?? "HKLM", def.SubKey ?? string.Empty, def.ValueName!);
            }
            else
            {
                // With an explicit default, the value is written rather than deleted; an entry
                // that was absent before is deleted again by PutBack.
                _registry.SetDword(def.Hive ?? "HKLM", def.SubKey ?? string.Empty, def.ValueName!, def.ExpectedDefaultDword.Value);
            }
        }

        /// <summary>
        /// Records all three values every time, each with its own absence flag. Scheduling Category
        /// is read as a string and the two priorities as dwords, matching how the default writer
        /// stores them.
        /// </summary>
        private void BackupMmcssTasksGames(TweakDefinition def, TweakUndoRecord record)
        {
            var subKey = def.SubKey ?? @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games";

            var originalGpu = _registry.GetDword(def.Hive ?? "HKLM", subKey, "GPU Priority");
            var originalPriority = _registry.GetDword(def.Hive ?? "HKLM", subKey, "Priority");
            var originalSchedCat = _registry.GetString(def.Hive ?? "HKLM", subKey, "Scheduling Category");

            record.RegistryEntries.Add(new RegistryBackupEntry { Hive = def.Hive ?? "HKLM", SubKey = subKey, ValueName = "GPU Priority", WasAbsent = !originalGpu.HasValue, OriginalDword = originalGpu });
            record.RegistryEntries.Add(new RegistryBackupEntry { Hive = def.Hive ?? "HKLM", SubKey = subKey, ValueName = "Priority", WasAbsent = !originalPriority.HasValue, OriginalDword = originalPriority });
            record.RegistryEntries.Add(new RegistryBackupEntry { Hive = def.Hive ?? "HKLM", SubKey = subKey, ValueName = "Scheduling Category", WasAbsent = originalSchedCat == null, OriginalString = originalSchedCat });
        }

        private void ApplyMmcssTasksGamesDefault(TweakDefinition def)
        {
            // Writes fixed values for all three and never deletes, so any of them that was absent
            // before is removed again by PutBack through WasAbsent.
            var subKey = def.SubKey ?? @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games";
            _registry.SetDword(def.Hive ?? "HKLM", subKey, "GPU Priority", 8);
            _registry.SetDword(def.Hive ?? "HKLM", subKey, "Priority", 2);
            _registry.SetString(def.Hive ?? "HKLM", subKey, "Scheduling Category", "Medium");
        }
    }
}
