/*
 * Builds the list of installed Xbox app games from two passes that share one case-insensitive set
 * of titles. The first walks an XboxGames folder on each fixed drive and accepts subfolders that
 * look like installs. The second reads the current user's AppModel package repository for packages
 * whose key name contains a listed publisher. Titles, not IDs, are de-duplicated, and because the
 * drive pass runs first, its entry wins when a package's DisplayName equals an install folder's
 * name. Failures are caught per drive, and once for the whole registry pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.Companion.Library
{
    /// <summary>
    /// Detects installed games from the Xbox app / Xbox Game Pass. Xbox titles
    /// install under any fixed drive's <c>XboxGames</c> folder (the Xbox app's
    /// default layout). A second pass picks up packages from known game
    /// publishers in the AppModel package repository in the registry.
    /// </summary>
    public class XboxScanner : ILauncherScanner
    {
        private readonly IRegistry _registry;
        private readonly IFileSystem _fileSystem;

        public string LauncherName => "xbox";

        public XboxScanner(IRegistry registry, IFileSystem fileSystem)
        {
            _registry = registry ?? throw new ArgumentNullException(nameof(registry));
            _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        }

        public IReadOnlyList<LibraryGame> Scan()
        {
            var games = new List<LibraryGame>();
            // Keyed by title, so the same game found by both passes appears once.
            var seenTitles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            ScanXboxGamesDrives(games, seenTitles);
            ScanAppModelRegistry(games, seenTitles);

            return games;
        }

        private void ScanXboxGamesDrives(List<LibraryGame> games, HashSet<string> seenTitles)
        {
            string[] drives;
            try
            {
                // If the fixed drives can't be listed, the drive pass adds nothing; the registry
                // pass still runs.
                drives = _fileSystem.GetFixedDrives();
            }
            catch { return; }

            foreach (var drive in drives)
            {
                try
                {
                    var xboxGamesDir = Path.Combine(drive, "XboxGames");
                    if (!_fileSystem.DirectoryExists(xboxGamesDir)) continue;

                    var gameSubDirs = _fileSystem.GetDirectories(xboxGamesDir);
                    foreach (var gameDir in gameSubDirs)
                    {
                        // Trailing separators are trimmed so GetFileName yields the game folder's
                        // name, which becomes the title.
                        var title = Path.GetFileName(gameDir.TrimEnd('\\', '/'));
                        if (string.IsNullOrWhiteSpace(title) || seenTitles.Contains(title)) continue;

                        // A folder counts as a game if any of three signals holds: a Content
                        // subfolder, a MicrosoftGame.config or appxmanifest.xml file, or an .exe
                        // file matched in the folder. The .exe check has its own try, so a failure
                        // there clears only that one signal.
                        var hasContent = _fileSystem.DirectoryExists(Path.Combine(gameDir, "Content"));
                        var hasManifest = _fileSystem.FileExists(Path.Combine(gameDir, "MicrosoftGame.config"))
                                       || _fileSystem.FileExists(Path.Combine(gameDir, "appxmanifest.xml"));
                        var hasExe = false;
                        try { hasExe = _fileSystem.GetFiles(gameDir, "*.exe").Length > 0; } catch { }

                        if (!hasContent && !hasManifest && !hasExe) continue;

                        // A title is marked seen only once its folder is accepted, so a rejected
                        // folder doesn't block the same title from a later drive or from the
                        // registry pass.
                        seenTitles.Add(title);
                        // Only spaces are replaced, so "Some Game 2" gives the ID "some-game-2"
                        // and other characters are kept as they are.
                        var appcId = title.ToLowerInvariant().Replace(" ", "-");

                        games.Add(new LibraryGame
                        {
                            Id = $"xbox-{appcId}",
                            Title = title,
                            Launcher = LauncherName,
                            AppId = appcId,
                            InstallFolder = gameDir,
                            LaunchUri = LaunchLinks.BuildLaunchUri(LauncherName, appcId),
                        });
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Lists package key names under the per-user AppModel repository and adds each one that
        /// passes the filters as a game without an install folder.
        /// </summary>
        private void ScanAppModelRegistry(List<LibraryGame> games, HashSet<string> seenTitles)
        {
            try
            {
                var subKeys = _registry.GetSubKeyNames(
                    "HKCU",
                    @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages"
                );

                foreach (var subKey in subKeys)
                {
                    if (string.IsNullOrWhiteSpace(subKey)) continue;
                    // Xbox app and gaming-services packages are skipped even if they also match a
                    // publisher name.
                    if (subKey.Contains("Microsoft.Xbox", StringComparison.OrdinalIgnoreCase)) continue;
                    if (subKey.Contains("Microsoft.GamingServices", StringComparison.OrdinalIgnoreCase)) continue;

                    var isLikelyGame = false;
                    // Publisher names are matched as case-insensitive substrings of the package
                    // key name, and the first hit is enough.
                    foreach (var publisher in KnownGamePublishers)
                    {
                        if (subKey.Contains(publisher, StringComparison.OrdinalIgnoreCase))
                        {
                            isLikelyGame = true;
                            break;
                        }
                    }

                    if (!isLikelyGame) continue;

                    var displayName = _registry.GetString(
                        "HKCU",
                        @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages\" + subKey,
                        "DisplayName"
                    );

                    // DisplayName values beginning with "@{" are skipped, so only literal names
                    // become titles. A name already taken by a drive folder is skipped too.
                    if (string.IsNullOrWhiteSpace(displayName) || displayName.StartsWith("@{")) continue;
                    if (seenTitles.Contains(displayName)) continue;

                    seenTitles.Add(displayName);
                    // Id is built from the display name, but AppId and the launch URI use the full
                    // package key name.
                    var appcId = displayName.ToLowerInvariant().Replace(" ", "-");

                    games.Add(new LibraryGame
                    {
                        Id = $"xbox-{appcId}",
                        Title = displayName,
                        Launcher = LauncherName,
                        AppId = subKey,
                        LaunchUri = LaunchLinks.BuildLaunchUri(LauncherName, subKey)
                    });
                }
            }
            catch { }
        }

        /// <summary>
        /// Adding a name here widens the registry pass to every package key that contains it.
        /// </summary>
        private static readonly string[] KnownGamePublishers = { "XboxGameStudios", "Bethesda", "PlaygroundGames", "Mojang", "Obsidian" };
    }
}
