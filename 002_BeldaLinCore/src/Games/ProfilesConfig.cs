using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BeldaLin.Core.Games
{
    /// <summary>Auto Game Mode settings, game profiles and excluded apps, as stored in profiles.json.</summary>
    public class ProfilesConfig
    {
        /// <summary>
        /// This flag is stored on disk with the rest of the config; the store does no checks on it.
        /// </summary>
        public bool AutoGameModeEnabled { get; set; }

        public bool AutoGameModeExplanationShown { get; set; }

        /// <summary>Game profiles keyed by exe name (case-insensitive).</summary>
        /// <remarks>Loading fills this dictionary rather than a new one, so the comparer stays.</remarks>
        [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
        public Dictionary<string, GameProfile> Profiles { get; set; } = new Dictionary<string, GameProfile>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Entries may carry paths or spaces. ProfileStore compares only the trimmed file name,
        /// case-insensitively.
        /// </summary>
        public List<string> ExcludedExeNames { get; set; } = new List<string>();
    }
}
