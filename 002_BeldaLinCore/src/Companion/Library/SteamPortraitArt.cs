/*
 * Locates a Steam game's 600x900 portrait cover in the local library cache, and builds two remote
 * image URLs from an app ID. FindLocal checks three cache layouts in a fixed order and returns the
 * first existing file path. It returns null when the inputs are invalid, nothing matches or the
 * file system throws, and callers can then fall back to RemoteUrl or HeaderUrl.
 */
using System;
using System.IO;
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.Companion.Library
{
    /// <summary>
    /// Finds a game's official Steam portrait cover ("library capsule", 600x900)
    /// on disk. These sit in <c>&lt;Steam&gt;\appcache\librarycache\</c> in a
    /// couple of known layouts depending on Steam client version.
    /// </summary>
    public static class SteamPortraitArt
    {
        public const string FileName = "library_600x900.jpg";

        public static string RemoteUrl(string appId) =>
            $"https://shared.cloudflare.steamstatic.com/store_item_assets/steam/apps/{appId}/{FileName}";

        public static string HeaderUrl(string appId) =>
            $"https://cdn.cloudflare.steamstatic.com/steam/apps/{appId}/header.jpg";

        public static string FindLocal(string steamPath, string appId, IFileSystem fs)
        {
            // Only ASCII digits pass, so an app ID can't add separators or ".." to the combined
            // cache path. Null, empty and whitespace IDs also return null.
            if (string.IsNullOrWhiteSpace(steamPath) || string.IsNullOrWhiteSpace(appId) || !IsDigits(appId))
                return null;

            try
            {
                var cacheRoot = Path.Combine(steamPath, "appcache", "librarycache");

                // For app ID 440 the lookups are librarycache\440\library_600x900.jpg, then
                // librarycache\440_library_600x900.jpg, then any
                // librarycache\440\<subfolder>\library_600x900.jpg.
                var flat = Path.Combine(cacheRoot, appId, FileName);
                if (fs.FileExists(flat)) return flat;

                var flatPrefixed = Path.Combine(cacheRoot, $"{appId}_{FileName}");
                if (fs.FileExists(flatPrefixed)) return flatPrefixed;

                var subfolder = Path.Combine(cacheRoot, appId);
                if (fs.DirectoryExists(subfolder))
                {
                    // The first subfolder that holds the cover wins, in whatever order
                    // GetDirectories returns them.
                    foreach (var hexDir in fs.GetDirectories(subfolder))
                    {
                        var candidate = Path.Combine(hexDir, FileName);
                        if (fs.FileExists(candidate)) return candidate;
                    }
                }
            }
            catch (Exception) { /* unreadable cache → treat as a miss */ }

            return null;
        }

        private static bool IsDigits(string s)
        {
            foreach (char c in s)
                if (c < '0' || c > '9') return false;
            return true;
        }
    }
}
