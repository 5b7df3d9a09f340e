/*
 * Finds installed games for the "epic" launcher by reading its *.item JSON manifests and turning
 * each one into a LibraryGame. Scan first asks GetManifestsDirectory for a folder, trying the
 * ProgramData default and then an AppDataPath registry value; with no folder it returns an empty
 * list. Each manifest needs a non-blank DisplayName, and titles that look like engine components,
 * prerequisites or plugins are dropped. The id and launch URI prefer the manifest's AppName and
 * fall back to a slug of the title or to the bare launcher scheme. A manifest that throws while
 * being read or parsed is skipped, and the rest are still read.
 */
using System.Collections.Generic;
using System.Text.Json;
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.Companion.Library
{
    public class EpicScanner : ILauncherScanner
    {
        private readonly IRegistry _registry;
        private readonly IFileSystem _fileSystem;

        /// <summary>
        /// Key that LibraryService passes to the launcher-enabled setting before it calls Scan.
        /// </summary>
        public string LauncherName => "epic";

        public EpicScanner(IRegistry registry, IFileSystem fileSystem)
        {
            _registry = registry ?? throw new System.ArgumentNullException(nameof(registry));
            _fileSystem = fileSystem ?? throw new System.ArgumentNullException(nameof(fileSystem));
        }

        public IReadOnlyList<LibraryGame> Scan()
        {
            var games = new List<LibraryGame>();
            var manifestsDir = GetManifestsDirectory();
            
            // No manifest folder means there is nothing installed to report, so an empty list is
            // returned rather than an error.
            if (string.IsNullOrEmpty(manifestsDir) || !_fileSystem.DirectoryExists(manifestsDir))
            {
                return games;
            }

            // The outer try covers listing the folder; the inner try covers one file, so one bad
            // manifest is skipped while the others are still read.
            try
            {
                var files = _fileSystem.GetFiles(manifestsDir, "*.item");
                foreach (var file in files)
                {
                    try
                    {
                        string json = _fileSystem.ReadAllText(file);
                        using var doc = JsonDocument.Parse(json);
                        var root = doc.RootElement;
                        
                        // Manifests without a DisplayName are never turned into games.
                        if (!root.TryGetProperty("DisplayName", out var elName))
                        {
                            continue;
                        }

                        var name = elName.GetString();
                        if (string.IsNullOrWhiteSpace(name)) continue;

                        string appName = string.Empty;
                        if (root.TryGetProperty("AppName", out var elAppName))
                        {
                            appName = elAppName.GetString() ?? string.Empty;
                        }

                        string installLoc = string.Empty;
                        if (root.TryGetProperty("InstallLocation", out var elLoc))
                        {
                            installLoc = elLoc.GetString() ?? string.Empty;
                        }

                        // Exclude Unreal Engine platform components and Prerequisites
                        if (name.StartsWith("Unreal Engine", System.StringComparison.OrdinalIgnoreCase) ||
                            name.Contains("Prerequisites", System.StringComparison.OrdinalIgnoreCase) ||
                            name.Contains("Plugin", System.StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        // The slug is used only when AppName is empty: "Foo: Bar Baz" is
                        // lower-cased to "foo: bar baz", spaces become "foo:-bar-baz", and
                        // removing colons gives "foo-bar-baz".
                        var sanitizedName = name.ToLowerInvariant().Replace(" ", "-").Replace(":", "");
                        // With AppName "Abc" the id is "epic-Abc"; case is kept here, and
                        // LibraryService compares ids ignoring case.
                        var id = "epic-" + (!string.IsNullOrEmpty(appName) ? appName : sanitizedName);
                        
                        // Without an AppName there is no app to target, so the launch URI falls
                        // back to the launcher scheme alone.
                        string launchUri = !string.IsNullOrEmpty(appName) 
                            ? LaunchLinks.BuildLaunchUri("epic", appName) 
                            : "com.epicgames.launcher://";

                        // Read the on-disk size from the manifest (.item InstallSize is in bytes)
                        long? sizeBytes = null;
                        // The size is kept only when InstallSize is a JSON number that fits in a
                        // long and is positive; strings, zero or negative values leave SizeBytes
                        // null.
                        if (root.TryGetProperty("InstallSize", out var elSize)
                            && elSize.ValueKind == JsonValueKind.Number
                            && elSize.TryGetInt64(out var sizeValue)
                            && sizeValue > 0)
                        {
                            sizeBytes = sizeValue;
                        }

                        // An empty AppName or InstallLocation is stored as null rather than as an
                        // empty string.
                        games.Add(new LibraryGame
                        {
                            SizeBytes = sizeBytes,
                            Id = id,
                            Title = name,
                            Launcher = "epic",
                            AppId = string.IsNullOrEmpty(appName) ? null : appName,
                            InstallFolder = string.IsNullOrEmpty(installLoc) ? null : installLoc,
                            LaunchUri = launchUri
                        });
                    }
                    catch
                    {
                        // Skip malformed JSON
                    }
                }
            }
            catch
            {
                // Handle exceptions gracefully
            }

            return games;
        }

        /// <summary>
        /// Returns the first manifests folder that exists: the default under the common application
        /// data folder, else the 32-bit registry AppDataPath joined with "Manifests". Returns null
        /// when neither exists or when the registry read throws.
        /// </summary>
        private string? GetManifestsDirectory()
        {
            // Default ProgramData path
            var defaultPath = System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
                @"Epic\EpicGamesLauncher\Data\Manifests");
            if (_fileSystem.DirectoryExists(defaultPath))
            {
                return defaultPath;
            }

            // Try 32-bit Registry key if custom AppDataPath
            try
            {
                var appDataPath = _registry.GetString("HKLM", @"SOFTWARE\WOW6432Node\Epic Games\EpicGamesLauncher", "AppDataPath");
                if (!string.IsNullOrEmpty(appDataPath))
                {
                    var manifestsDir = System.IO.Path.Combine(appDataPath, "Manifests");
                    if (_fileSystem.DirectoryExists(manifestsDir))
                    {
                        return manifestsDir;
                    }
                }
            }
            catch
            {
                // Ignore registry exceptions
            }

            return null;
        }
    }
}
