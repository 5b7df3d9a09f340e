using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.Games
{
    /// <summary>
    /// Persists auto-game-mode settings and game profiles to profiles.json in the app data store.
    /// </summary>
    public class ProfileStore
    {
        public const string FileName = "profiles.json";
        /// <summary>
        /// PropertyNameCaseInsensitive lets a hand-edited file that uses different casing still
        /// load.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true
        };

        private readonly IAppDataStore _store;
        /// <summary>
        /// Once loaded, this cache is the only source for reads. Later changes to the file on disk
        /// are not seen until Load runs again.
        /// </summary>
        private ProfilesConfig _cached;

        public ProfileStore(IAppDataStore store)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
        }

        /// <summary>
        /// Loads the profiles config from disk. A missing, empty or unreadable file gives a default config.
        /// </summary>
        public ProfilesConfig Load()
        {
            if (!_store.Exists(FileName))
            {
                _cached = new ProfilesConfig();
                return _cached;
            }

            var json = _store.ReadText(FileName);
            if (string.IsNullOrWhiteSpace(json))
            {
                _cached = new ProfilesConfig();
                return _cached;
            }

            try
            {
                // JSON "null" deserializes to null and is replaced with the defaults. Corrupt JSON
                // is handled by the catch below.
                _cached = JsonSerializer.Deserialize<ProfilesConfig>(json, JsonOptions) ?? new ProfilesConfig();
            }
            catch
            {
                // A bad file is not overwritten here. It is replaced only on the next Save.
                _cached = new ProfilesConfig();
            }

            return _cached;
        }

        /// <summary>Atomically writes the profiles config to disk.</summary>
        public void Save(ProfilesConfig config)
        {
            // The caller's object becomes the cache, so later edits the caller makes to it show up
            // in reads before any save.
            _cached = config ?? throw new ArgumentNullException(nameof(config));
            var json = JsonSerializer.Serialize(_cached, JsonOptions);
            _store.WriteTextAtomic(FileName, json);
        }

        /// <summary>
        /// Looks up an optimization profile by game exe name (case-insensitive).
        /// Strips any path prefix to use the file name only.
        /// </summary>
        public GameProfile GetProfile(string exeName)
        {
            if (string.IsNullOrWhiteSpace(exeName)) return null;

            var config = _cached ?? Load();
            // Example: "C:\Games\foo.exe " becomes "foo.exe". The dictionary's case-insensitive
            // comparer then matches "FOO.EXE" too.
            var cleanName = Path.GetFileName(exeName.Trim());
            config.Profiles.TryGetValue(cleanName, out var profile);
            return profile;
        }

        /// <summary>
        /// Saves or updates a game's optimization profile. Loads, adds/updates, saves atomically.
        /// No-op if profile is null or exe name is empty.
        /// </summary>
        public void SetProfile(GameProfile profile)
        {
            if (profile == null || string.IsNullOrWhiteSpace(profile.ExeName)) return;

            var config = _cached ?? Load();
            var cleanName = Path.GetFileName(profile.ExeName.Trim());
            // The profile's stored name is rewritten to the cleaned key, so the key and ExeName
            // always agree.
            profile.ExeName = cleanName;
            config.Profiles[cleanName] = profile;
            Save(config);
        }

        /// <summary>
        /// Removes a game's optimization profile. Loads, removes, saves atomically.
        /// </summary>
        /// <returns>True if the profile existed and was removed; false if not found or invalid name.</returns>
        public bool RemoveProfile(string exeName)
        {
            if (string.IsNullOrWhiteSpace(exeName)) return false;

            var config = _cached ?? Load();
            var cleanName = Path.GetFileName(exeName.Trim());
            var removed = config.Profiles.Remove(cleanName);

            if (removed)
            {
                // When nothing was removed, the file is left as it is.
                Save(config);
            }

            return removed;
        }

        /// <summary>Whether a non-game app is excluded from Auto Game Mode (case-insensitive).</summary>
        public bool IsExcluded(string exeName)
        {
            if (string.IsNullOrWhiteSpace(exeName)) return false;
            var config = _cached ?? Load();
            var clean = Path.GetFileName(exeName.Trim());
            return config.ExcludedExeNames.Any(e =>
                string.Equals(Path.GetFileName(e.Trim()), clean, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Adds (or removes) an app from the Auto Game Mode exclusion list. Loads, edits, saves atomically.</summary>
        public void SetExcluded(string exeName, bool excluded)
        {
            if (string.IsNullOrWhiteSpace(exeName)) return;
            var config = _cached ?? Load();
            var clean = Path.GetFileName(exeName.Trim());
            // Every matching entry is removed before one clean entry is added, so duplicates and
            // path variants collapse into one.
            config.ExcludedExeNames.RemoveAll(e =>
                string.Equals(Path.GetFileName(e.Trim()), clean, StringComparison.OrdinalIgnoreCase));
            if (excluded) config.ExcludedExeNames.Add(clean);
            Save(config);
        }

        /// <summary>The current excluded app exe names (from the cached config).</summary>
        public IReadOnlyList<string> GetExcludedExeNames() => (_cached ?? Load()).ExcludedExeNames;

    }
}
