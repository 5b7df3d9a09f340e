using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.Startup;

/// <summary>
/// Records the original StartupApproved bytes before disable operations, allowing undo.
/// </summary>
public class StartupUndoRecord
{
    /// <summary>Registry hive (e.g., "HKCU", "HKLM").</summary>
    public string Hive { get; set; } = string.Empty;
    
    /// <summary>Registry subkey path (e.g., "Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run").</summary>
    public string SubKey { get; set; } = string.Empty;
    
    /// <summary>Value name in the registry.</summary>
    public string ValueName { get; set; } = string.Empty;
    
    /// <summary>True if the value did not exist before disable; undo = delete value.</summary>
    public bool WasAbsent { get; set; }
    
    /// <summary>Base64-encoded original bytes; undo = set this value back.</summary>
    public string? OriginalBytesBase64 { get; set; }
    
    /// <summary>Timestamp when this record was created.</summary>
    public DateTime TimestampUtc { get; set; }
}

/// <summary>
/// Persistent data store for startup undo records.
/// </summary>
public class StartupUndoData
{
    /// <summary>Map from item ID (hive\subkey\valuename) to undo record.</summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Dictionary<string, StartupUndoRecord> Records { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Manages persistence of startup undo records using atomic writes.
/// </summary>
public class StartupUndoStore
{
    public const string FileName = "startup-undo.json";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    private readonly IAppDataStore _appDataStore;

    public StartupUndoStore(IAppDataStore appDataStore)
    {
        _appDataStore = appDataStore ?? throw new ArgumentNullException(nameof(appDataStore));
    }

    /// <summary>
    /// Generate a unique key for a registry value:
    /// hive\subkey\valuename
    /// </summary>
    public static string BuildKey(string hive, string subKey, string valueName)
    {
        // Keys are joined with a backslash, so two different triples that contain backslashes in
        // their parts can map to the same key; lookups in Records ignore case.
        return $"{hive}\\{subKey}\\{valueName}";
    }

    /// <summary>
    /// Load all undo records from persistent storage.
    /// Returns empty data if file does not exist or is unreadable.
    /// </summary>
    public StartupUndoData Load()
    {
        // A missing file is the normal first-run case and yields an empty store rather than an
        // error.
        if (!_appDataStore.Exists(FileName))
        {
            return new StartupUndoData();
        }

        try
        {
            var json = _appDataStore.ReadText(FileName);
            if (string.IsNullOrWhiteSpace(json))
            {
                return new StartupUndoData();
            }

            // Deserialize returns null for the literal "null", so the fallback below keeps callers
            // from ever seeing a null store.
            var data = JsonSerializer.Deserialize<StartupUndoData>(json, JsonOptions);
            return data ?? new StartupUndoData();
        }
        catch
        {
            // Corruption or unreadable: treat as empty, don't throw.
            return new StartupUndoData();
        }
    }

    /// <summary>
    /// Save all undo records atomically.
    /// </summary>
    public void Save(StartupUndoData data)
    {
        // Every change rewrites the whole file; WriteTextAtomic keeps a crash mid-write from
        // leaving a half-written file that Load would then treat as empty.
        var json = JsonSerializer.Serialize(data, JsonOptions);
        _appDataStore.WriteTextAtomic(FileName, json);
    }

    /// <summary>
    /// Record the original bytes before a disable operation.
    /// If the value has already been recorded, this is a no-op (preserves the original).
    /// </summary>
    public void RecordBeforeDisable(string hive, string subKey, string valueName, byte[]? existingBytes)
    {
        // Each call reloads from disk, so records written by other calls are seen, but two
        // concurrent callers can still overwrite each other's Save.
        var data = Load();
        var key = BuildKey(hive, subKey, valueName);

        // The first recorded state wins: a second disable of an already disabled value would
        // otherwise replace the true original with the disabled bytes, and undo could not restore
        // it.
        if (data.Records.ContainsKey(key))
        {
            // Already recorded; don't overwrite the original.
            return;
        }

        // A null existingBytes means the value did not exist, so undo must delete it; an empty
        // array is stored as an empty Base64 string and restores an empty value.
        var record = new StartupUndoRecord
        {
            Hive = hive,
            SubKey = subKey,
            ValueName = valueName,
            WasAbsent = existingBytes == null,
            OriginalBytesBase64 = existingBytes != null ? Convert.ToBase64String(existingBytes) : null,
            TimestampUtc = DateTime.UtcNow,
        };

        data.Records[key] = record;
        Save(data);
    }

    /// <summary>
    /// Retrieve and remove an undo record (used on successful undo).
    /// </summary>
    public StartupUndoRecord? Remove(string hive, string subKey, string valueName)
    {
        var data = Load();
        var key = BuildKey(hive, subKey, valueName);

        // Save runs only when something was actually removed, so undoing an unrecorded value
        // leaves the file untouched.
        if (data.Records.Remove(key, out var record))
        {
            Save(data);
            return record;
        }

        return null;
    }

    /// <summary>
    /// Retrieve an undo record without removing it.
    /// </summary>
    public StartupUndoRecord? Get(string hive, string subKey, string valueName)
    {
        var data = Load();
        var key = BuildKey(hive, subKey, valueName);
        return data.Records.TryGetValue(key, out var record) ? record : null;
    }
}
