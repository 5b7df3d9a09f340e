using System.Diagnostics;
using System.Text.RegularExpressions;
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.Companion.Library;

/// <summary>
/// Scans user-added folders for games. Each sub-directory containing a non-helper .exe is
/// returned as a LibraryGame. Launch goes straight to the exe (two-tier Launch fallback)
/// since there is no launcher URI.
/// </summary>
public class CustomFolderScanner : ILauncherScanner
{
    // ── Scan caps — how many directories one folder may burn before the scan
    // stops. A user picking the WRONG folder (a drive root, "Program Files",
    // "C:\") would otherwise recurse the whole machine with the library scan
    // slice held locked. Real games sit 2–3 levels deep, so 4 serves them; the
    // directory budget stops a flat C:\\Games-style parent containing hundreds of
    // folders from walking without end. Exhaustion stops the WALK,
    // never the process.
    public const int MaxDepth = 4;
    public const int MaxDirectoriesPerFolder = 5000;

    // Hard bound on every string derived from disk entry names or untrusted EXE
    // version resources. Regex 'TimeSpan' prevents catastrophic backtracking, but
    // would be too late after an unbounded title was already allocated into UI/state.
    private const int MaxTextLength = 200;

    private readonly IFileSystem _fileSystem;
    private readonly CompanionSettingsStore _settingsStore;
    private readonly Func<string, bool> _isReparsePoint;

    /// <summary>
    /// One Budget is shared across a whole top-level folder, including the parent fallback. Each
    /// directory visited by FindExes costs 1, and at 5000 every loop stops.
    /// </summary>
    private sealed class Budget
    {
        public int Directories;
        public bool Exhausted => Directories >= MaxDirectoriesPerFolder;
    }
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(250);

    private static readonly Regex HelperExe = new(
        @"unins|setup|install|redist|vc_?redist|dxweb|directx|dotnet|crash|report|helper|updater|update|patcher|config|settings|benchmark|editor|server|dedicated|anticheat|easyanticheat|battleye|be_service|eac|cefprocess|webhelper|ue4prereq|prereq|touchup|quicksfv|7z|winrar",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, RegexTimeout);
    /// <summary>Product names that are a runtime / launcher / middleware, not a real
    /// game title (Unreal Engine projects report these as ProductName). A title
    /// equal to one of these is untrustworthy → fall back to the position heuristic.</summary>
    private static readonly Regex GenericProduct = new(
        @"^(unreal engine.*|ue4|ue5|unity( player)?|unityplayer|bootstrap.*|game|launcher|application|microsoft.*|windows.*|steam.*|godot.*|nw\.js|electron|cryengine|source engine)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, RegexTimeout);
    private static readonly Regex NonSlug = new("[^a-z0-9]+",
        RegexOptions.CultureInvariant, RegexTimeout);

    public string LauncherName => "custom";

    public CustomFolderScanner(IFileSystem fileSystem, CompanionSettingsStore settingsStore,
        Func<string, bool>? isReparsePoint = null)
    {
        _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        _settingsStore = settingsStore ?? throw new ArgumentNullException(nameof(settingsStore));
        _isReparsePoint = isReparsePoint ?? DefaultIsReparsePoint;
    }

    private static bool DefaultIsReparsePoint(string path)
    {
        try
        {
            // On any failure other than not-found, the path is treated as a junction and skipped.
            return (System.IO.File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
        }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
        catch { return true; } // unreadable attributes → don't follow it
    }

    /// <summary>
    /// A path may be scanned only when it is a LOCAL, absolute, fully-qualified
    /// path on a fixed drive — a reconfigured settings file can point
    /// CustomScanFolders at a network share, a drive root, or a relative path
    /// otherwise, recursing the disk for exes and reading version resources of
    /// binaries we never identified.
    /// </summary>
    public bool IsAllowedFolder(string path)
    {
        // Empty or over-long paths are rejected outright.
        if (string.IsNullOrWhiteSpace(path) || path.Length > 260)
            return false;
        var trimmed = path.Trim();
        if (trimmed.StartsWith(@"\\", StringComparison.Ordinal)
            || trimmed.StartsWith("//", StringComparison.Ordinal))
            return false; // UNC network share
        // This is checked before the Path APIs run.
        if (trimmed.IndexOf('\0') >= 0) return false; // embedded NUL — NTFS truncates at it, so the path checked ≠ the path opened (r4 D2)

        try
        {
        // Path calls can throw on malformed input; the catch below turns that into a rejection.
        if (!Path.IsPathFullyQualified(trimmed))
            return false; // relative / drive-relative persistence must fail closed

        var root = Path.GetPathRoot(trimmed);
        // root[1] must be ':', so only "X:\" style roots pass. "\\?\" and other device forms are
        // rejected.
        if (string.IsNullOrEmpty(root) || root.Length < 3 || root[1] != ':')
            return false; // extended-prefix roots are verbatim syntax, not a normal local drive path
        foreach (var segment in trimmed.Split(new[] { '\\', '/' }))
            if (segment == "..")
                return false; // traversal
        // The check succeeds only if the drive letter belongs to a fixed drive that the file
        // system reports.
        foreach (var drive in _fileSystem.GetFixedDrives())
            if (!string.IsNullOrEmpty(drive) && drive.Length >= 2
                && char.ToUpperInvariant(drive[0]) == char.ToUpperInvariant(root[0]) && drive[1] == ':')
                return true; // directly on a fixed local drive → provably not UNC/abs-resolved.
        }
        catch { }
        return false;
    }

    public IReadOnlyList<LibraryGame> Scan()
    {
        var settings = _settingsStore.Load();
        return ScanFolders(settings.CustomScanFolders);
    }

    /// <summary>Scan only the given folders — exported so its behavior across REAL
    /// on-disk Unity/UE folder layouts can be integration-tested (62.4) without
    /// hijacking CompanionSettingsPath; Scan() delegates here.</summary>
    public IReadOnlyList<LibraryGame> ScanFolders(IEnumerable<string>? folderPaths)
    {
        var games = new List<LibraryGame>();
        if (folderPaths == null) return games;
        foreach (var folder in folderPaths)
        {
            // These checks are ordered cheapest and strictest first. The folder is validated
            // before any disk access.
            if (!IsAllowedFolder(folder)) continue; // never recurse a UNC/network/relative/drive-root pick
            if (!_fileSystem.DirectoryExists(folder)) continue;
            if (_isReparsePoint(folder)) continue; // never recurse a junction
            try
            {
                var budget = new Budget();
                var countBefore = games.Count;
                foreach (var subDir in _fileSystem.GetDirectories(folder))
                {
                    // Each direct subfolder is a candidate game, and at most one game comes out of
                    // each.
                    if (budget.Exhausted) break;
                    if (_isReparsePoint(subDir)) continue; // never recurse a junction
                    var game = ScanDirectoryForGame(subDir, budget);
                    if (game != null) games.Add(game);
                }

                // Fallback: if this folder's sub-folders yielded nothing (the game
                // exe sits directly in the parent), scan the parent itself.
                if (games.Count == countBefore && !budget.Exhausted)
                {
                    var game = ScanDirectoryForGame(folder, budget);
                    if (game != null) games.Add(game);
                }
            }
            catch { /* skip an inaccessible folder, carry on */ }
        }
        return games;
    }

    /// <summary>Regex match that treats a timeout as no match.</summary>
    private static bool SafeIsMatch(Regex r, string s)
    {
        try
        {
            return r.IsMatch(s);
        }
        catch (RegexMatchTimeoutException)
        {
            return false;
        }
    }

    private LibraryGame? ScanDirectoryForGame(string dir, Budget budget)
    {
        try
        {
            var folderName = Path.GetFileName(dir.TrimEnd('\\', '/'));
            if (string.IsNullOrEmpty(folderName)) return null;

            // Gather every candidate .exe up to 3 levels deep, INCLUDING inside
            // vendor sub-dirs (Unity *_Data, UE Binaries) the old walk skipped.
            var exes = FindExes(dir, depth: 3, budget);
            if (exes.Count == 0) return null;

            // Score each candidate and pick the most game-like; strong Unreal
            // Shipping bonus so the real binary wins the tie.
            string? best = null;
            // Scores are weighted so that the bits act as separate ranks. Shipping (2^32)
            // outweighs launcher (-2^30), which outweighs sitting shallow (2^20). "GameShipping"
            // nested deep still beats "Game.exe" at top level. On a tie, the first exe found is
            // kept.
            long bestScore = long.MinValue;
            foreach (var p in exes)
            {
                var stem = Path.GetFileNameWithoutExtension(p);
                if (stem.Length > MaxTextLength) continue;
                bool isHelper;
                try { isHelper = HelperExe.IsMatch(stem); }
                catch (RegexMatchTimeoutException) { isHelper = true; } // undecidable → treat as helper
                if (isHelper) continue;
                long s = 0;
                if (stem.IndexOf("Shipping", StringComparison.OrdinalIgnoreCase) >= 0) s += 1L << 32;
                if (stem.IndexOf("launcher", StringComparison.OrdinalIgnoreCase) >= 0) s -= 1L << 30;
                if (string.Equals(Path.GetDirectoryName(p), dir, StringComparison.OrdinalIgnoreCase)) s += 1L << 20; // shallow
                if (s > bestScore) { bestScore = s; best = p; }
            }
            if (best == null) return null;

            var title = TitleFromExe(best, dir, folderName);
            if (string.IsNullOrWhiteSpace(title)) return null;
            // The title is capped before the slug and the id are built. "Hades II" gives the slug
            // "hades-ii" and the id "custom-hades-ii".
            if (title.Length > MaxTextLength) title = title[..MaxTextLength];
            var slug = NonSlug.Replace(title.ToLowerInvariant(), "-").Trim('-');
            // A title made only of symbols slugs to an empty string and yields no game, rather
            // than an id of "custom-".
            if (slug.Length == 0) return null;
            var exeName = Path.GetFileName(best);
            return new LibraryGame
            {
                Id = "custom-" + slug,
                Title = title,
                Launcher = LauncherName,
                AppId = slug,
                InstallFolder = dir,
                ExecutablePath = best,
                ProcessNames = new List<string> { exeName },
                LaunchUri = null // no launcher URI → Launch direct-execs the exe
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Collect candidate .exe paths in <paramref name="dir"/> and
    /// recursively within game-like sub-dirs up to <paramref name="depth"/> levels
    /// (bounded; skips engine/vendor noise). Unity+UE layouts bury the real binary
    /// in a Binaries/ subdir the old single-level walk never saw.</summary>
    private List<string> FindExes(string dir, int depth, Budget budget)
    {
        var found = new List<string>();
        if (budget.Exhausted) return found;
        // The budget is charged before this directory is read, so even unreadable directories
        // count toward the cap.
        budget.Directories++;
        try
        {
            // Every .exe in this dir is a candidate — HelperExe is the exclude path.
            found.AddRange(_fileSystem.GetFiles(dir, "*.exe"));
        }
        catch { }

        if (depth <= 0) return found;
        try
        {
            foreach (var sub in _fileSystem.GetDirectories(dir))
            {
                if (budget.Exhausted) break;
                var sname = Path.GetFileName(sub).ToLowerInvariant();
                if (sname.StartsWith('_') || sname == "redist" || sname == "redistributables"
                    || sname == "directx" || sname == "support") continue;
                // An "engine" folder is only descended into at the top level, where depth is 3.
                // Deeper ones are skipped.
                if (sname == "engine" && depth < 3) continue; // skip engine frameworks
                if (_isReparsePoint(sub)) continue; // never recurse a junction (50.4 / B-2)
                found.AddRange(FindExes(sub, depth - 1, budget));
                // Once past 60 exes, no further sibling subfolders are walked. The check runs
                // after each subtree, so the total can overshoot 60.
                if (found.Count > 60) break; // bound work on pathological trees
            }
        }
        catch { }
        return found;
    }

    /// <summary>TIER-1 title chain: FileVersionInfo ProductName / FileDescription,
    /// then the chosen exe's file name, then the game folder. Never invent "Unreal"
    /// / "Unity" — a missing value falls through; the folder name is the last resort.</summary>
    public static string TitleFromExe(string exePath, string gameDir, string folderName)
    {
        // Only the chosen exe is probed for version info at present. The list and loop allow more
        // candidates to be added.
        var candidates = new List<string> { exePath };

        foreach (var path in candidates)
        {
            try
            {
                if (!File.Exists(path)) continue;
                var info = FileVersionInfo.GetVersionInfo(path);

                // ProductName = the marketing title. But Unreal/Unity/middleware
                // projects publish a GENERIC ProductName ("Unreal Engine",
                // "Unity Player", "Bootstrap Package"), so a generic/too-short one
                // falls through to the exe/folder name.
                var product = CleanTitle(info.ProductName);
                if (IsUsefulTitle(product)) return product;

                var desc = CleanTitle(info.FileDescription);
                if (IsUsefulTitle(desc)) return desc;
            }
            catch { }
        }

        // Prefer an exe name that carries a real product (multi-word/spaced —
        // "MORTAL KOMBAT 1") over a concatenated folder token (3703204120).
        var fromExe = TitleFromFileName(Path.GetFileNameWithoutExtension(exePath));
        // The title fallbacks run in a fixed order. A name with spaces from the exe comes first,
        // then a name with spaces from the folder, then any useful exe name, then the cleaned
        // folder name, and finally the capped raw folder name.
        var fromDir = CleanTitle(Cap(folderName).Replace("_", " ").Replace(".", " "));
        if (IsUsefulTitle(fromExe) && fromExe!.Contains(' ')) return fromExe!;
        if (IsUsefulTitle(fromDir) && fromDir!.Contains(' ')) return fromDir!;
        if (IsUsefulTitle(fromExe)) return fromExe!;
        return fromDir ?? Cap(folderName);
    }

    private static string Cap(string s)
    {
        if (string.IsNullOrEmpty(s)) return string.Empty;
        return s.Length > MaxTextLength ? s[..MaxTextLength] : s;
    }

    /// <summary>Strip launcher/platform tails and decamelize an exe name:
    /// "MortalKombat1Shipping" → "Mortal Kombat 1", "Hades_x64" → "Hades".</summary>
    public static string? TitleFromFileName(string? name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        try
        {
            // The Shipping suffix is stripped first so that "Win64-Shipping" goes away as one
            // unit. ArchSuffix then removes one remaining tail, such as "_x64".
            var s = ShippingSuffix.Replace(Cap(name), "");      // strip "Shipping" first…
            s = ArchSuffix.Replace(s, "");                      // …then the arch/launcher tail
            s = s.Replace("_", " ").Replace("-", " ").Replace(".", " ");
            // The camel split also breaks before runs of two or more digits: "Game2077" gives
            // "Game 2077". A single digit stays attached, as in "Kombat1".
            s = CamelSplit.Replace(s, " ");                     // MortalKombat→Mortal Kombat, 1Shipping→1 Shipping
            return CleanTitle(s);
        }
        catch (RegexMatchTimeoutException) { return null; }
    }

    private static readonly Regex ShippingSuffix = new(@"[-_ ]?(Win64|Win32|WinGDK|x64|x86|64bit|32bit|DX11|DX12|Vulkan)?[-_ ]?Shipping$",
        RegexOptions.IgnoreCase, RegexTimeout);
    private static readonly Regex ArchSuffix = new(@"[-_ ]?(Win64|Win32|x64|x86|DX11|DX12|64|launcher)$",
        RegexOptions.IgnoreCase, RegexTimeout);
    private static readonly Regex CamelSplit = new(@"(?<=[a-z])(?=[A-Z])|(?<=[A-Za-z])(?=\d{2,})|(?<=[A-Z])(?=[A-Z][a-z])",
        RegexOptions.None, RegexTimeout);
    private static readonly Regex TitleTail = new(@"\s+(launcher|game|client|executable|application)$",
        RegexOptions.IgnoreCase, RegexTimeout);
    private static readonly Regex Spaces = new(@"\s+", RegexOptions.None, RegexTimeout);

    /// <summary>Strip ™ ® ©, a word-launcher tail, and collapse whitespace
    /// ("Tekken 8 Launcher" → "Tekken 8").</summary>
    public static string? CleanTitle(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        try
        {
        s = Cap(s).Replace("™", "").Replace("®", "").Replace("©", "");
        // "Launcher"/"Game" may be a clean DROP only when something of the title
        // remains ("Tekken 8 Launcher" → "Tekken 8") — alone in the tree
        // that names no game, so the folder name takes over.
        s = TitleTail.Replace(s, "");
        s = Spaces.Replace(s, " ").Trim();
        return s.Length == 0 ? null : s;
        }
        catch (RegexMatchTimeoutException) { return null; } // never throw — Scan() must not die on one folder
    }

    private static readonly Regex HasLetter = new(@"[A-Za-z]",
        RegexOptions.None, RegexTimeout);

    /// <summary>A title worth using: long enough, NOT a generic product/runtime
    /// name, and not a purely-numeric build hash.</summary>
    public static bool IsUsefulTitle(string? t)
    {
        // Titles from 2 to 80 characters are allowed. Anything longer is rejected rather than
        // trimmed.
        if (string.IsNullOrEmpty(t) || t.Length < 2 || t.Length > 80) return false;
        try
        {
        if (GenericProduct.IsMatch(t)) return false;
        if (!HasLetter.IsMatch(t)) return false; // purely numeric/punct → hash
        return true;
        }
        catch (RegexMatchTimeoutException) { return false; } // never throw — never mislabel a folder
    }
}
