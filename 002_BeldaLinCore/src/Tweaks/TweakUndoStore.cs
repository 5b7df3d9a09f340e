using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.Tweaks
{
    /// <summary>
    /// Highly granular snapshot representing original state of a single registry entry.
    /// </summary>
    public class RegistryBackupEntry
    {
        public string Hive { get; set; } = string.Empty;
        public string SubKey { get; set; } = string.Empty;
        public string ValueName { get; set; } = string.Empty;
        /// <summary>
        /// When true, Put Back deletes the value instead of writing an original one.
        /// </summary>
        public bool WasAbsent { get; set; }
        /// <summary>
        /// For string values this stays null, and OriginalString holds the saved text.
        /// </summary>
        public int? OriginalDword { get; set; }
        public string? OriginalString { get; set; }
    }

    /// <summary>
    /// Complete catalog list of registries modified by this tweak to perfectly restore it.
    /// </summary>
    public class TweakUndoRecord
    {
        public string TweakId { get; set; } = string.Empty;
        public DateTime TimestampUtc { get; set; }
        public string Kind { get; set; } = string.Empty;
        public List<RegistryBackupEntry> RegistryEntries { get; set; } = new();
    }

    public class TweakUndoData
    {
        /// <summary>
        /// Ids are keyed without regard to case; a deserialised file fills this dictionary rather
        /// than replacing it, so the comparer holds after a reload too.
        /// </summary>
        [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
        public Dictionary<string, TweakUndoRecord> Records { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Manages reading and persisting the JSON metadata database tracking active tweak undo states.
    /// </summary>
    public class TweakUndoStore
    {
        public const string FileName = "tweak-undo.json";
        private readonly IAppDataStore _appDataStore;

        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true
        };

        public TweakUndoStore(IAppDataStore appDataStore)
        {
            _appDataStore = appDataStore ?? throw new ArgumentNullException(nameof(appDataStore));
        }

        public TweakUndoData Load()
        {
            if (!_appDataStore.Exists(FileName))
            {
                return new TweakUndoData();
            }

            var text = _appDataStore.ReadText(FileName);
            if (string.IsNullOrWhiteSpace(text))
            {
                return new TweakUndoData();
            }

            // Property names match without regard to case, and a JSON literal null yields an
            // empty store. A file that cannot be read or parsed throws, so no save replaces it.
            return JsonSerializer.Deserialize<TweakUndoData>(text, JsonOptions) ?? new TweakUndoData();
        }

        public void Save(TweakUndoData data)
        {
            var json = JsonSerializer.Serialize(data, JsonOptions);
            // Written atomically so a crash mid-save cannot leave half a file that Load would then
            // fail to read.
            _appDataStore.WriteTextAtomic(FileName, json);
        }

        public bool HasRecord(string tweakId)
        {
            return Load().Records.ContainsKey(tweakId);
        }

        public TweakUndoRecord? GetRecord(string tweakId)
        {
            var data = Load();
            return data.Records.TryGetValue(tweakId, out var record) ? record : null;
        }

        /// <summary>
        /// Each call loads, changes and saves the whole file; two callers at once can overwrite
        /// each other's record.
        /// </summary>
        public void SaveRecord(TweakUndoRecord record)
        {
            var data = Load();
            data.Records[record.TweakId] = record;
            Save(data);
        }

        public TweakUndoRecord? RemoveRecord(string tweakId)
        {
            var data = Load();
            if (data.Records.Remove(tweakId, out var removed))
            {
                Save(data);
                return removed;
            }
            return null;
        }
    }
}
