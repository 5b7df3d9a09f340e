/*
 * Gathers installed Battle.net games from two sources and merges them into one list. Scan runs the
 * product.db text search first and the machine-wide uninstall registry second. Both passes share
 * one case-insensitive set of titles, so a title found in product.db is not added again from the
 * registry. Either source can fail or be missing without stopping the other.
 */
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.Companion.Library;

/// <summary>
/// Finds installed Blizzard / Battle.net games.
///   1. <c>C:\ProgramData\Battle.net\Agent\product.db</c> — lists every installed product code.
///   2. The uninstall registry as a fallback.
/// </summary>
public class BattleNetScanner : ILauncherScanner
{
    private readonly IFileSystem _fileSystem;
    private readonly IRegistry _registry;

    // Common Battle.net product codes → titles.
    private static readonly Dictionary<string, string> ProductTitles = new(StringComparer.OrdinalIgnoreCase)
    {
        ["zeus"] = "Call of Duty: Warzone",
        ["odin"] = "Call of Duty: Modern Warfare",
        ["viper"] = "Call of Duty: Black Ops 4",
        ["lazarus"] = "Call of Duty: Modern Warfare 2 Campaign Remastered",
        ["fen"] = "Diablo IV",
        ["osi"] = "Diablo II: Resurrected",
        ["d3"] = "Diablo III",
        ["pro"] = "Overwatch 2",
        ["wow"] = "World of Warcraft",
        ["wow_classic"] = "World of Warcraft Classic",
        ["w3"] = "Warcraft III: Reforged",
        ["s1"] = "StarCraft Remastered",
        ["s2"] = "StarCraft II",
        ["hero"] = "Heroes of the Storm",
        ["wtcg"] = "Hearthstone"
    };

    /// <summary>
    /// The same literal "battlenet" is written into every game's Launcher field and passed to
    /// LaunchLinks.BuildLaunchUri.
    /// </summary>
    public string LauncherName => "battlenet";

    public BattleNetScanner(IFileSystem fileSystem, IRegistry registry)
    {
        _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
    }

    public IReadOnlyList<LibraryGame> Scan()
    {
        var games = new List<LibraryGame>();
        // The set is shared by both passes, and the order of the two calls below decides which
        // source wins a duplicate title.
        var seenTitles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // When product.db is missing or unreadable, this adds nothing and the registry pass still
        // runs.
        ScanProductDb(games, seenTitles);
        ScanUninstallRegistry(games, seenTitles);

        return games;
    }

    private void ScanProductDb(List<LibraryGame> games, HashSet<string> seenTitles)
    {
        try
        {
            // The path is built from the common application data folder, not a fixed drive letter.
            var productDbPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                @"Battle.net\Agent\product.db");
            if (!_fileSystem.FileExists(productDbPath)) return;

            // The whole file is read as plain text and searched for each known code as a
            // substring. It is not parsed as a database.
            var content = _fileSystem.ReadAllText(productDbPath);
            foreach (var (code, title) in ProductTitles)
            {
                if (seenTitles.Contains(title)) continue;
                // A match produces an entry with the fixed title from the table, for example code
                // "wow" gives Id "bnet-wow".
                if (!ContainsCode(content, code)) continue;
                seenTitles.Add(title);
                games.Add(new LibraryGame
                {
                    Id = "bnet-" + code,
                    Title = title,
                    Launcher = "battlenet",
                    AppId = code,
                    LaunchUri = LaunchLinks.BuildLaunchUri("battlenet", code)
                });
            }
        }
        catch { /* best-effort */ }
    }

    /// <summary>
    /// Before searching, the content copy has every longer table key removed that contains the code
    /// being tested. Only the local copy is changed, so the caller's text is untouched.
    /// </summary>
    private static bool ContainsCode(string content, string code)
    {
        foreach (var other in ProductTitles.Keys)
        {
            // For example, when testing "wow", every "wow_classic" is stripped first, so a
            // Classic-only install does not also report retail World of Warcraft.
            if (other.Length > code.Length && other.Contains(code, StringComparison.OrdinalIgnoreCase))
                content = content.Replace(other, string.Empty, StringComparison.OrdinalIgnoreCase);
        }
        return content.Contains(code, StringComparison.OrdinalIgnoreCase);
    }

    private void ScanUninstallRegistry(List<LibraryGame> games, HashSet<string> seenTitles)
    {
        // Both the native and the WOW6432Node uninstall views are read, so installers that write
        // to either view are found.
        var uninstallPaths = new[]
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
        };

        foreach (var uninstallPath in uninstallPaths)
        {
            // The try is per view, so a failing view does not stop the other. An exception inside
            // one view ends the rest of that view's subkeys.
            try
            {
                foreach (var subKey in _registry.GetSubKeyNames("HKLM", uninstallPath))
                {
                    var fullPath = uninstallPath + @"\" + subKey;
                    var displayName = _registry.GetString("HKLM", fullPath, "DisplayName");
                    if (string.IsNullOrWhiteSpace(displayName)) continue;

                    var publisher = _registry.GetString("HKLM", fullPath, "Publisher") ?? string.Empty;
                    var installLocation = _registry.GetString("HKLM", fullPath, "InstallLocation") ?? string.Empty;

                    // An entry counts as Battle.net when the publisher names Blizzard or
                    // Activision, or the install folder path contains "Battle.net".
                    var isBnet = publisher.Contains("Blizzard", StringComparison.OrdinalIgnoreCase) ||
                                 publisher.Contains("Activision", StringComparison.OrdinalIgnoreCase) ||
                                 installLocation.Contains("Battle.net", StringComparison.OrdinalIgnoreCase);
                    if (!isBnet) continue;

                    // The Battle.net launcher itself is not a game.
                    if (displayName.Contains("Battle.net", StringComparison.OrdinalIgnoreCase)) continue;
                    // This also skips registry entries whose DisplayName equals a title already
                    // taken from product.db.
                    if (seenTitles.Contains(displayName)) continue;
                    seenTitles.Add(displayName);

                    // "unknown" is a sentinel for "no table title found in the display name". It
                    // makes AppId and LaunchUri null below.
                    var productCode = "unknown";
                    var matchedLength = 0;
                    // The longest title contained in the display name wins. Length decides
                    // between overlapping titles, such as "World of Warcraft" and "World of
                    // Warcraft Classic".
                    foreach (var (code, title) in ProductTitles)
                    {
                        // The strict greater-than keeps the first match found when two titles have
                        // equal length.
                        if (title.Length > matchedLength && displayName.Contains(title, StringComparison.OrdinalIgnoreCase))
                        {
                            productCode = code;
                            matchedLength = title.Length;
                        }
                    }

                    // Without a product code, the Id comes from the display name lowercased with
                    // spaces turned into hyphens, for example "Example Game" gives
                    // "bnet-example-game".
                    var appId = "bnet-" + (productCode != "unknown" ? productCode : displayName.ToLowerInvariant().Replace(" ", "-"));
                    games.Add(new LibraryGame
                    {
                        Id = appId,
                        Title = displayName,
                        Launcher = "battlenet",
                        AppId = productCode != "unknown" ? productCode : null,
                        InstallFolder = string.IsNullOrEmpty(installLocation) ? null : installLocation,
                        LaunchUri = productCode != "unknown" ? LaunchLinks.BuildLaunchUri("battlenet", productCode) : null
                    });
                }
            }
            catch { /* best-effort */ }
        }
    }
}
