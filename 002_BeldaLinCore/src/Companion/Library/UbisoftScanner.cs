/*
 * Builds the list of installed Ubisoft Connect games from two registry passes that share one
 * case-insensitive ID set. Scan first enumerates the launcher's Installs key, using each subkey
 * name as the ID and the last folder of its InstallDir as the title. ScanUninstallRegistry then
 * adds "Uplay Install <id>" entries from both Uninstall views that the first pass didn't produce.
 * Entries from the first pass therefore win. If the Installs key can't be read, only the second
 * pass contributes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.Companion.Library
{
    /// <summary>
    /// Detects installed games from the Ubisoft Connect launcher. The most
    /// reliable signal is the launcher's own per-game registry key
    /// (<c>HKLM\SOFTWARE\WOW6432Node\Ubisoft\Launcher\Installs\&lt;gameid&gt;</c>),
    /// which carries an <c>InstallDir</c>. We then fall back to the standard
    /// Uninstall hive for any "Uplay Install &lt;id&gt;" entries the first pass missed.
    /// </summary>
    public class UbisoftScanner : ILauncherScanner
    {
        private readonly IRegistry _registry;
        private readonly IFileSystem _fileSystem;

        public string LauncherName => "ubisoft";

        public UbisoftScanner(IRegistry registry, IFileSystem fileSystem)
        {
            _registry = registry ?? throw new ArgumentNullException(nameof(registry));
            _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        }

        public IReadOnlyList<LibraryGame> Scan()
        {
            var games = new List<LibraryGame>();
            // This set is shared with ScanUninstallRegistry, so an ID found under Installs isn't
            // added again from the Uninstall hive.
            var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Primary: the launcher's Installs registry — gives InstallDir directly.
            try
            {
                var installSubKeys = _registry.GetSubKeyNames(
                    "HKLM", @"SOFTWARE\WOW6432Node\Ubisoft\Launcher\Installs");

                foreach (var subKey in installSubKeys)
                {
                    if (string.IsNullOrWhiteSpace(subKey)) continue;

                    var installDir = _registry.GetString(
                        "HKLM", @"SOFTWARE\WOW6432Node\Ubisoft\Launcher\Installs\" + subKey, "InstallDir");
                    if (string.IsNullOrEmpty(installDir)) continue;

                    // Trailing separators are trimmed so GetFileName returns the last folder; for
                    // example, "D:\Games\Some Game\" gives the title "Some Game".
                    installDir = installDir.TrimEnd('\\', '/');
                    var title = System.IO.Path.GetFileName(installDir);
                    // A value with no final folder name gives an empty title and is skipped
                    // without being marked seen.
                    if (string.IsNullOrEmpty(title)) continue;

                    seenIds.Add(subKey);
                    games.Add(new LibraryGame
                    {
                        Id = $"ubi-{subKey}",
                        Title = title,
                        Launcher = LauncherName,
                        AppId = subKey,
                        InstallFolder = installDir,
                        LaunchUri = LaunchLinks.BuildLaunchUri(LauncherName, subKey),
                    });
                }
            }
            catch { /* Ubisoft Connect not installed — nothing to scan */ }

            // Secondary: the standard Uninstall hive, for "Uplay Install <id>" entries.
            ScanUninstallRegistry(games, seenIds);

            return games;
        }

        /// <summary>
        /// Scans the native and WOW6432Node Uninstall views. For the key "Uplay Install 635" the ID
        /// is "635". Entries with an empty ID, an ID already seen or no DisplayName are skipped.
        /// </summary>
        private void ScanUninstallRegistry(List<LibraryGame> games, HashSet<string> seenIds)
        {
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
                        if (!subKey.StartsWith("Uplay Install ", StringComparison.OrdinalIgnoreCase)) continue;

                        var id = subKey.Substring("Uplay Install ".Length).Trim();
                        if (string.IsNullOrEmpty(id) || seenIds.Contains(id)) continue;

                        var path = key + "\\" + subKey;
                        var displayName = _registry.GetString("HKLM", path, "DisplayName");
                        if (string.IsNullOrEmpty(displayName)) continue;

                        // A missing InstallLocation becomes an empty string, not null, and the
                        // title comes from DisplayName rather than from a folder name.
                        var installDir = _registry.GetString("HKLM", path, "InstallLocation") ?? string.Empty;

                        seenIds.Add(id);
                        games.Add(new LibraryGame
                        {
                            Id = $"ubi-{id}",
                            Title = displayName,
                            Launcher = LauncherName,
                            AppId = id,
                            InstallFolder = installDir,
                            LaunchUri = LaunchLinks.BuildLaunchUri(LauncherName, id),
                        });
                    }
                }
                catch { }
            }
        }
    }
}
