/*
 * Builds the list of installed Steam games from three sources, combined in a fixed order. Scan
 * first resolves the Steam install path from the registry, reads every library folder listed in
 * libraryfolders.vdf and turns each appmanifest_*.acf into a LibraryGame. It then adds
 * Uninstall-hive entries that the manifests didn't produce, and finally copies LastPlayed times
 * from SteamLocalConfig onto the collected games. The first two passes share one case-insensitive
 * appId set, so the first source to produce an ID keeps it. Reads are wrapped in try blocks at
 * manifest, library-folder and hive level, so a failure skips only that unit rather than ending
 * the scan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.Companion.Library
{
    public class SteamScanner : ILauncherScanner
    {
        private readonly IRegistry _registry;
        private readonly IFileSystem _fileSystem;

        public string LauncherName => "steam";

        public SteamScanner(IRegistry registry, IFileSystem fileSystem)
        {
            _registry = registry ?? throw new ArgumentNullException(nameof(registry));
            _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        }

        public IReadOnlyList<LibraryGame> Scan()
        {
            var games = new List<LibraryGame>();
            // This set is shared with ScanRegistryUninstall. Because the main install is listed
            // first and manifests are read before the registry, a game found in two places keeps
            // the entry from the earliest library folder, with its checked install folder and
            // size.
            var seenAppIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var steamPath = GetSteamPath();
            // Without a usable Steam path the manifest pass is skipped, but the Uninstall-hive
            // pass below still runs.
            if (!string.IsNullOrEmpty(steamPath) && _fileSystem.DirectoryExists(steamPath))
            {
                var libFolders = GetLibraryFolders(steamPath);
                foreach (var libPath in libFolders)
                {
                    try
                    {
                        var steamApps = System.IO.Path.Combine(libPath, "steamapps");
                        if (!_fileSystem.DirectoryExists(steamApps)) continue;

                        var acfFiles = _fileSystem.GetFiles(steamApps, "appmanifest_*.acf");
                        foreach (var acf in acfFiles)
                        {
                            try
                            {
                                var game = ParseManifest(acf, libPath);
                                // A null from ParseManifest is not recorded as seen, so a later
                                // manifest or the registry pass can still supply that ID. Ignored
                                // IDs are skipped in both passes.
                                if (game != null && !seenAppIds.Contains(game.AppId) && !IgnoredAppIds.Contains(game.AppId))
                                {
                                    seenAppIds.Add(game.AppId);
                                    games.Add(game);
                                }
                            }
                            catch { /* skip individual unreadable manifests */ }
                        }
                    }
                    catch { /* skip unreachable library folders */ }
                }
            }

            // This pass runs after the manifests, so it only fills gaps. It also runs when no
            // Steam path was found.
            ScanRegistryUninstall(games, seenAppIds);

            // localconfig.vdf LastPlayed, keyed by appid — joins against
            // `games` after the manifest + registry passes.
            if (!string.IsNullOrEmpty(steamPath) && games.Count > 0)
            {
                // ReadAll returns, per appid, the latest LastPlayed across all local accounts.
                // Games with no entry keep their LastPlayed untouched.
                var lastPlayed = SteamLocalConfig.ReadAll(steamPath, _fileSystem);
                foreach (var game in games)
                {
                    if (game.AppId != null && lastPlayed.TryGetValue(game.AppId, out var lp))
                        game.LastPlayed = lp;
                }
            }

            return games;
        }

        /// <summary>
        /// Returns the first existing directory among HKCU SteamPath, then HKLM InstallPath in the
        /// native and WOW6432Node views, or null when none resolves. A registry read that throws
        /// moves on to the next source.
        /// </summary>
        public string GetSteamPath()
        {
            try
            {
                var currentUser = _registry.GetString("HKCU", @"Software\Valve\Steam", "SteamPath");
                if (!string.IsNullOrEmpty(currentUser))
                {
                    // The stored value may use forward slashes, so "C:/Games/Steam" becomes
                    // "C:\Games\Steam" before the existence check.
                    var path = currentUser.Replace('/', '\\');
                    if (_fileSystem.DirectoryExists(path)) return path;
                }
            }
            catch { /* registry unavailable on this host; fall through to other hives */ }

            foreach (var key in new[] { @"SOFTWARE\Valve\Steam", @"SOFTWARE\WOW6432Node\Valve\Steam" })
            {
                try
                {
                    var localMachine = _registry.GetString("HKLM", key, "InstallPath");
                    if (!string.IsNullOrEmpty(localMachine))
                    {
                        var path = localMachine.Replace('/', '\\');
                        if (_fileSystem.DirectoryExists(path)) return path;
                    }
                }
                catch { }
            }

            return null;
        }

        /// <summary>
        /// Returns the main Steam path first, followed by each existing directory named in
        /// steamapps\libraryfolders.vdf, de-duplicated case-insensitively. A missing or unreadable
        /// file leaves just the main path.
        /// </summary>
        public List<string> GetLibraryFolders(string mainSteamPath)
        {
            var libPaths = new List<string> { mainSteamPath };
            var vdfPath = System.IO.Path.Combine(mainSteamPath, @"steamapps", "libraryfolders.vdf");

            if (!_fileSystem.FileExists(vdfPath)) return libPaths;

            try
            {
                var content = _fileSystem.ReadAllText(vdfPath);

                // Matches a "path" key and its quoted value. For example, the text "path"
                // "D:\\SteamLibrary" yields D:\\SteamLibrary, which the next step turns into
                // D:\SteamLibrary.
                var matchesNew = Regex.Matches(content, "\"path\"\\s+\"([^\"]+)\"", RegexOptions.IgnoreCase, RegexTimeout);
                foreach (Match match in matchesNew)
                {
                    if (match.Groups.Count > 1)
                    {
                        // VDF stores each backslash doubled, so the pairs are collapsed before the
                        // path is checked on disk.
                        var path = match.Groups[1].Value.Replace("\\\\", "\\");
                        if (_fileSystem.DirectoryExists(path) && !libPaths.Contains(path, StringComparer.OrdinalIgnoreCase))
                            libPaths.Add(path);
                    }
                }

                // Legacy format: "0" "C:\Steam"
                var matchesOld = Regex.Matches(content, "\"\\d+\"[ \\t]+\"([^\"]+)\"", RegexOptions.IgnoreCase, RegexTimeout);
                // Both patterns run over the same text, so a file in either layout works. The [
                // \t]+ keeps key and value on one line, and any match whose value isn't an
                // existing directory is dropped by the check below.
                foreach (Match match in matchesOld)
                {
                    if (match.Groups.Count > 1)
                    {
                        var path = match.Groups[1].Value.Replace("\\\\", "\\");
                        if (_fileSystem.DirectoryExists(path) && !libPaths.Contains(path, StringComparer.OrdinalIgnoreCase))
                            libPaths.Add(path);
                    }
                }
            }
            catch { /* unreadable libraryfolders.vdf → just the main install */ }

            // A regex timeout or read error thrown mid-loop lands in the catch above, and whatever
            // paths were already added are kept.
            return libPaths;
        }

        /// <summary>
        /// Reads one .acf manifest and returns a LibraryGame. It returns null when appid or name is
        /// missing, or when the name starts with one of the filtered prefixes.
        /// </summary>
        private LibraryGame ParseManifest(string manifestPath, string libraryRoot)
        {
            var content = _fileSystem.ReadAllText(manifestPath);
            // ExtractKey returns the first occurrence of each key in the text, whatever block it
            // sits in.
            var appId = ExtractKey(content, "appid");
            var name = ExtractKey(content, "name");
            var installDir = ExtractKey(content, "installdir");

            if (string.IsNullOrEmpty(appId) || string.IsNullOrEmpty(name)) return null;
            if (name.StartsWith("Steamworks", StringComparison.OrdinalIgnoreCase) ||
                name.StartsWith("Proton", StringComparison.OrdinalIgnoreCase) ||
                name.StartsWith("Steam Linux", StringComparison.OrdinalIgnoreCase)) return null;

            string installFolder = null;
            if (!string.IsNullOrEmpty(installDir))
            {
                var candidate = System.IO.Path.Combine(libraryRoot, "steamapps", "common", installDir);
                // InstallFolder stays null when installdir is absent or
                // steamapps\common\<installdir> doesn't exist under this library.
                if (_fileSystem.DirectoryExists(candidate)) installFolder = candidate;
            }

            // Id prefixes the app ID, so app 440 gives "steam-440", the same form the registry
            // pass builds.
            return new LibraryGame
            {
                Id = $"steam-{appId}",
                Title = name,
                Launcher = "steam",
                AppId = appId,
                InstallFolder = installFolder,
                LaunchUri = LaunchLinks.BuildLaunchUri("steam", appId),
                SizeBytes = long.TryParse(ExtractKey(content, "SizeOnDisk"), out var sizeOnDisk) && sizeOnDisk > 0
                    ? sizeOnDisk
                    : null
            };
        }

        /// <summary>
        /// Picks up Steam games registered in the Uninstall hive as
        /// "Steam App &lt;id&gt;" that weren't found through a library manifest.
        /// </summary>
        private void ScanRegistryUninstall(List<LibraryGame> games, HashSet<string> seenAppIds)
        {
            // Both the native and WOW6432Node Uninstall views are read, and seenAppIds stops a
            // game listed in both from being added twice.
            var keys = new[]
            {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
            };

            foreach (var key in keys)
            {
                try
                {
                    var subKeys = _registry.GetSubKeyNames("HKLM", key);
                    foreach (var subKey in subKeys)
                    {
                        if (!subKey.StartsWith("Steam App ", StringComparison.OrdinalIgnoreCase)) continue;
                        // For the key "Steam App 440" the app ID is "440".
                        var appId = subKey.Substring("Steam App ".Length).Trim();
                        if (seenAppIds.Contains(appId) || IgnoredAppIds.Contains(appId)) continue;

                        var path = key + "\\" + subKey;
                        var displayName = _registry.GetString("HKLM", path, "DisplayName");
                        // Keys without a DisplayName are skipped before being marked seen, so the
                        // other hive can still add that ID.
                        if (string.IsNullOrEmpty(displayName)) continue;

                        // InstallLocation is taken as it is, possibly null and not checked on
                        // disk, and no size is recorded for these entries.
                        var installLocation = _registry.GetString("HKLM", path, "InstallLocation");

                        seenAppIds.Add(appId);
                        games.Add(new LibraryGame
                        {
                            Id = $"steam-{appId}",
                            Title = displayName,
                            Launcher = "steam",
                            AppId = appId,
                            InstallFolder = installLocation,
                            LaunchUri = LaunchLinks.BuildLaunchUri("steam", appId)
                        });
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Caps each regex match in this class at 250 ms, so a pathological file produces a caught
        /// timeout instead of a long stall.
        /// </summary>
        private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(250);
        /// <summary>
        /// Returns the first quoted value that follows the quoted key, matched case-insensitively,
        /// or null on no match or timeout. keyName goes into the pattern unescaped, so it must be a
        /// plain word.
        /// </summary>
        private static string ExtractKey(string content, string keyName)
        {
            try
            {
                var match = Regex.Match(content, $"\"{keyName}\"\\s+\"([^\"]+)\"", RegexOptions.IgnoreCase, RegexTimeout);
                if (match.Success && match.Groups.Count > 1)
                    return match.Groups[1].Value;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// App IDs that are skipped by both the manifest and the Uninstall-hive
        /// passes, so they never land on the launchpad.
        /// </summary>
        private static readonly HashSet<string> IgnoredAppIds = new(StringComparer.OrdinalIgnoreCase)
        {
            "228980",
            "250820",
            "1070560",
            "1391110",
            "1628350",
            "894760",
            "1493710",
            "2180100"
        };
    }
}
