/*
 * Collects candidate game library folders from several sources. These are Steam's registry install
 * path and its libraryfolders.vdf, Epic manifest .item files, a set of usual install locations,
 * and SteamLibrary, Games and XboxGames on each fixed drive. Each folder passes through AddFolder,
 * which normalizes it and drops anything at or under WindowsApps. The results are deduplicated
 * case-insensitively. File and registry failures are swallowed per source, so one broken source
 * does not stop the rest. Locate and GetLibraryFolders repeat the full scan on every call.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Platform;

namespace BeldaLin.Core.Protection;

public class GameLibraryLocator
{
    /// <summary>
    /// Captures the value of each "path" "value" pair in Steam's VDF text. Doubled backslashes are
    /// undone after matching.
    /// </summary>
    private static readonly Regex VdfPathRegex = new(
        @"""path""\s+""([^""]+)""",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Fallback for Epic manifests that are not valid JSON. The capture accepts backslash escapes,
    /// so an escaped quote does not end the value.
    /// </summary>
    private static readonly Regex EpicInstallLocationRegex = new(
        @"""InstallLocation""\s*:\s*""((?:\\.|[^""\\])*)""",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Fixed-drive defaults. UsualFolders adds the same subfolders under the special folders the
    /// machine reports.
    /// </summary>
    private static readonly string[] UsualCandidates =
    {
        @"C:\Program Files\Epic Games",
        @"C:\Program Files (x86)\Steam",
        @"C:\XboxGames",
        @"C:\Program Files\EA Games",
        @"C:\Program Files (x86)\Ubisoft\Ubisoft Game Launcher\games",
        @"C:\Riot Games",
        @"C:\Program Files\GOG Galaxy\Games",
        @"C:\GOG Games",
    };

    private readonly IFileSystem _fileSystem;
    private readonly IRegistry _registry;
    private readonly ISpecialFolders _specialFolders;

    public GameLibraryLocator(IFileSystem fileSystem, IRegistry registry, ISpecialFolders? specialFolders = null)
    {
        _fileSystem = fileSystem;
        _registry = registry;
        _specialFolders = specialFolders ?? new RealSpecialFolders();
    }

    public IReadOnlyList<string> FindLibraryFolders()
    {
        var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The per-user SteamPath is tried first, with the machine-wide InstallPath as a fallback.
        var steamPath = _registry.GetString(@"HKCU", @"Software\Valve\Steam", "SteamPath");
        if (string.IsNullOrWhiteSpace(steamPath))
            steamPath = _registry.GetString(@"HKLM", @"SOFTWARE\WOW6432Node\Valve\Steam", "InstallPath");

        if (!string.IsNullOrWhiteSpace(steamPath))
        {
            // The Steam root and its steamapps\common folder are added, then every library the VDF
            // lists.
            AddSteamLibrary(steamPath, folders);
            var vdfPath = Path.Combine(steamPath, "steamapps", "libraryfolders.vdf");
            ProcessVdfFile(vdfPath, folders);
        }
        else
        {
            // With no Steam path in the registry, only the default VDF location is tried.
            var defaultSteamVdf = @"C:\Program Files (x86)\Steam\steamapps\libraryfolders.vdf";
            ProcessVdfFile(defaultSteamVdf, folders);
        }

        foreach (var epicManifestsDir in EpicManifestDirs())
        {
            if (!_fileSystem.DirectoryExists(epicManifestsDir)) continue;
            // The outer catch covers a failed directory listing. The inner one skips a single
            // unreadable or unparsable manifest.
            try
            {
                foreach (var itemFile in _fileSystem.GetFiles(epicManifestsDir, "*.item"))
                {
                    try
                    {
                        var content = _fileSystem.ReadAllText(itemFile);
                        var installLocation = ExtractEpicInstallLocation(content);
                        if (!string.IsNullOrWhiteSpace(installLocation))
                            AddFolder(installLocation, folders);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        foreach (var candidate in UsualFolders())
        {
            if (_fileSystem.DirectoryExists(candidate))
            {
                AddFolder(candidate, folders);
                // Steam-named roots also get steamapps\common added.
                if (candidate.EndsWith("Steam", StringComparison.OrdinalIgnoreCase))
                    AddFolder(Path.Combine(candidate, "steamapps", "common"), folders);
            }
        }

        // A failure while enumerating drives abandons the remaining drive checks, but folders
        // already found are kept.
        try
        {
            foreach (var drive in _fileSystem.GetFixedDrives())
            {
                var steamLib = Path.Combine(drive, "SteamLibrary");
                var games = Path.Combine(drive, "Games");
                var xboxGames = Path.Combine(drive, "XboxGames");
                foreach (var folder in new[] { steamLib, games, xboxGames })
                {
                    if (_fileSystem.DirectoryExists(folder))
                    {
                        AddFolder(folder, folders);
                        if (folder.EndsWith("SteamLibrary", StringComparison.OrdinalIgnoreCase))
                            AddFolder(Path.Combine(folder, "steamapps", "common"), folders);
                    }
                }
            }
        }
        catch
        {
        }

        // The list follows HashSet enumeration order, which is not guaranteed to match insertion
        // order.
        return folders.ToList();
    }

    private IEnumerable<string> EpicManifestDirs()
    {
        // The set collapses the fixed path and the CommonApplicationData-based path when they are
        // the same folder.
        var dirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            @"C:\ProgramData\Epic\EpicGamesLauncher\Data\Manifests",
        };
        var commonAppData = _specialFolders.CommonApplicationData;
        if (!string.IsNullOrWhiteSpace(commonAppData))
        {
            dirs.Add(Path.Combine(commonAppData, "Epic", "EpicGamesLauncher", "Data", "Manifests"));
        }
        return dirs;
    }

    private IEnumerable<string> UsualFolders()
    {
        var folders = new HashSet<string>(UsualCandidates, StringComparer.OrdinalIgnoreCase);

        var programFiles = _specialFolders.ProgramFiles;
        var programFilesX86 = _specialFolders.ProgramFilesX86;
        var systemDriveRoot = _specialFolders.SystemDriveRoot;

        Add(programFiles, @"Epic Games");
        Add(programFiles, @"EA Games");
        Add(programFiles, @"GOG Galaxy\Games");
        Add(programFilesX86, @"Steam");
        Add(programFilesX86, @"Ubisoft\Ubisoft Game Launcher\games");
        Add(systemDriveRoot, @"XboxGames");
        Add(systemDriveRoot, @"Riot Games");
        Add(systemDriveRoot, @"GOG Games");

        return folders;

        // Missing or relative bases are skipped, so no candidate is resolved against the current
        // directory.
        void Add(string? baseDir, string sub)
        {
            if (string.IsNullOrWhiteSpace(baseDir) || !Path.IsPathRooted(baseDir)) return;
            folders.Add(Path.Combine(baseDir, sub));
        }
    }

    public IReadOnlyList<string> Locate()
    {
        return FindLibraryFolders();
    }

    public IReadOnlyList<string> GetLibraryFolders()
    {
        return FindLibraryFolders();
    }

    public static IReadOnlyList<string> ExtractVdfPaths(string vdfContent)
    {
        var results = new List<string>();
        if (string.IsNullOrWhiteSpace(vdfContent)) return results;

        foreach (Match m in VdfPathRegex.Matches(vdfContent))
        {
            // VDF escapes backslashes, so "D:\\SteamLibrary" becomes D:\SteamLibrary before it is
            // normalized.
            var raw = m.Groups[1].Value.Replace("\\\\", "\\");
            var normalized = PathMatcher.Normalize(raw);
            if (!string.IsNullOrEmpty(normalized))
                results.Add(normalized);
        }

        return results;
    }

    public static string? ExtractEpicInstallLocation(string itemJson)
    {
        if (string.IsNullOrWhiteSpace(itemJson)) return null;
        try
        {
            // GetString already unescapes JSON. The regex path runs only when parsing or reading
            // throws, and it undoes doubled backslashes only.
            using var doc = JsonDocument.Parse(itemJson);
            if (doc.RootElement.TryGetProperty("InstallLocation", out var value) &&
                value.ValueKind == JsonValueKind.String)
            {
                var raw = value.GetString();
                // A missing, non-string or blank InstallLocation in valid JSON yields null without
                // trying the regex.
                if (!string.IsNullOrWhiteSpace(raw))
                    return PathMatcher.Normalize(raw);
            }
        }
        catch
        {
            var m = EpicInstallLocationRegex.Match(itemJson);
            if (m.Success)
            {
                var raw = m.Groups[1].Value.Replace("\\\\", "\\");
                return PathMatcher.Normalize(raw);
            }
        }
        return null;
    }

    private void ProcessVdfFile(string vdfPath, HashSet<string> folders)
    {
        // A missing VDF adds nothing. Read failures are swallowed so the other sources still run.
        if (!_fileSystem.FileExists(vdfPath)) return;
        try
        {
            var content = _fileSystem.ReadAllText(vdfPath);
            foreach (var path in ExtractVdfPaths(content))
                AddSteamLibrary(path, folders);
        }
        catch
        {
        }
    }

    private static void AddSteamLibrary(string path, HashSet<string> folders)
    {
        AddFolder(path, folders);
        AddFolder(Path.Combine(path, "steamapps", "common"), folders);
    }

    private static void AddFolder(string path, HashSet<string> folders)
    {
        var normalized = PathMatcher.Normalize(path);
        if (string.IsNullOrEmpty(normalized)) return;

        // WindowsApps itself and everything beneath it are excluded.
        var windowsApps = PathMatcher.Normalize(@"C:\Program Files\WindowsApps");
        if (PathMatcher.SamePath(normalized, windowsApps) ||
            PathMatcher.IsUnder(normalized, windowsApps))
        {
            return;
        }

        folders.Add(normalized);
    }
}
