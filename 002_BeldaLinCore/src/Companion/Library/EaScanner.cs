/*
 * Collects installed EA games from four Origin and EA Core registry locations under HKLM, then
 * adds folders under Origin's LocalContent. One case-insensitive set of IDs, keyed on the registry
 * subkey name or the LocalContent folder name, is shared by both steps. Whichever source reports
 * an ID first keeps it. Every entry gets a launch URI built from that ID.
 */
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.Companion.Library;

/// <summary>
/// Finds installed EA games.
///   1. Origin registry: <c>HKLM\SOFTWARE\WOW6432Node\Origin Games\{ID}</c> and <c>EA Core\Installed Games\{id}</c>.
///   2. Origin LocalContent folder (<c>C:\ProgramData\Origin\LocalContent</c>) for games the Origin client installed without writing the registry.
/// </summary>
public class EaScanner : ILauncherScanner
{
    private readonly IRegistry _registry;
    private readonly IFileSystem _fileSystem;

    public string LauncherName => "ea";

    public EaScanner(IRegistry registry, IFileSystem fileSystem)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
    }

    public IReadOnlyList<LibraryGame> Scan()
    {
        var games = new List<LibraryGame>();
        // Registry subkey names and LocalContent folder names share this set, so a folder whose
        // name equals an already-seen subkey is skipped.
        var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The paths are tried in this order, so for a duplicate subkey name the earlier path
        // supplies the title and folder.
        var registryPaths = new[]
        {
            @"SOFTWARE\WOW6432Node\Origin Games",
            @"SOFTWARE\Origin Games",
            @"SOFTWARE\WOW6432Node\Electronic Arts\EA Core\Installed Games",
            @"SOFTWARE\Electronic Arts\EA Core\Installed Games"
        };

        foreach (var p in registryPaths)
        {
            // Each path has its own try, so a missing or unreadable key does not stop the
            // remaining paths.
            try
            {
                var subKeys = _registry.GetSubKeyNames("HKLM", p);
                foreach (var subKey in subKeys)
                {
                    if (string.IsNullOrWhiteSpace(subKey)) continue;
                    var fullPath = p + @"\" + subKey;

                    // Both the spaced and unspaced value names are tried. A key with neither value
                    // is skipped entirely.
                    var installDir = _registry.GetString("HKLM", fullPath, "Install Dir")
                                     ?? _registry.GetString("HKLM", fullPath, "InstallDir");
                    if (string.IsNullOrEmpty(installDir)) continue;
                    // The trailing separator is trimmed so GetFileName below returns the last
                    // folder, for example "D:\Games\Foo\" gives "Foo" rather than an empty string.
                    installDir = installDir.TrimEnd('\\', '/');

                    var title = _registry.GetString("HKLM", fullPath, "DisplayName");
                    if (string.IsNullOrEmpty(title))
                        title = Path.GetFileName(installDir);
                    if (string.IsNullOrEmpty(title)) continue;

                    // The ID is claimed only after the install folder and title checks pass, so a
                    // skipped key under one path leaves the ID free for a later path.
                    var appId = subKey;
                    if (seenIds.Contains(appId)) continue;
                    seenIds.Add(appId);

                    games.Add(new LibraryGame
                    {
                        Id = "ea-" + appId,
                        Title = title,
                        Launcher = LauncherName,
                        AppId = appId,
                        InstallFolder = installDir,
                        LaunchUri = LaunchLinks.BuildLaunchUri(LauncherName, appId)
                    });
                }
            }
            catch { /* best-effort */ }
        }

        // Fallback: LocalContent folders, the games the Origin/EA client installs
        // without writing the registry. A folder qualifies when it holds an
        // installed *.mfst manifest; the title prefers the manifest's
        // "title=…" query param over the raw folder name.
        ScanLocalContent(games, seenIds);

        return games;
    }

    /// <summary>
    /// LocalContent entries carry no InstallFolder. One try covers the whole loop, so an exception
    /// ends the pass for all remaining folders.
    /// </summary>
    private void ScanLocalContent(List<LibraryGame> games, HashSet<string> seenIds)
    {
        try
        {
            var localContentPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                @"Origin\LocalContent");
            if (!_fileSystem.DirectoryExists(localContentPath)) return;

            foreach (var dir in _fileSystem.GetDirectories(localContentPath))
            {
                var name = Path.GetFileName(dir);
                // A folder name already seen is skipped, so a registry entry keeps priority.
                if (string.IsNullOrEmpty(name) || seenIds.Contains(name)) continue;
                var manifests = _fileSystem.GetFiles(dir, "*.mfst");
                // Only folders holding at least one .mfst file qualify, and only the first one
                // returned is read.
                if (manifests.Length == 0) continue;

                // Title from the manifest's title= query param when present, else the folder name.
                var content = _fileSystem.ReadAllText(manifests[0]);
                var title = name;
                var ti = content.IndexOf("title=", StringComparison.OrdinalIgnoreCase);
                if (ti >= 0)
                {
                    // The value runs from just after "title=" (6 characters) to the next '&' or to
                    // the end of the text.
                    var end = content.IndexOf('&', ti);
                    if (end < 0) end = content.Length;
                    // For example "title=Some%20Game&x=1" gives "Some Game". UnescapeDataString
                    // does not turn '+' into a space.
                    title = System.Uri.UnescapeDataString(content.Substring(ti + 6, end - (ti + 6)));
                }

                seenIds.Add(name);
                games.Add(new LibraryGame
                {
                    Id = "ea-" + name,
                    Title = title,
                    Launcher = LauncherName,
                    AppId = name,
                    LaunchUri = LaunchLinks.BuildLaunchUri(LauncherName, name)
                });
            }
        }
        catch { /* best-effort */ }
    }
}
