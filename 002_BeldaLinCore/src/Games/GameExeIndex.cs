using System.Text.Json;
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Protection;

namespace BeldaLin.Core.Games;

/// <summary>
/// The game executables found in the launchers' library folders, plus those the player added,
/// cached in app data (<c>game-index.json</c>). Names the player excluded stay listed in
/// <see cref="AllDetectedExeNames"/> but are left out of <see cref="ExeNames"/>.
/// </summary>
public class GameExeIndex
{
    public const string FileName = "game-index.json";

    /// <summary>2 is the deep scan, which looks into the folders below each game's folder.</summary>
    public const int CurrentScanVersion = 2;

    private const int MaxDepth = 4;

    /// <summary>Fragments of installer, uninstaller, crash-reporter and redistributable names, which are no games.</summary>
    private static readonly string[] NotGameFragments = { "unins", "setup", "install", "redist", "crash", "report", "dxwebsetup", "dotnet" };

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    private readonly IFileSystem _fileSystem;
    private readonly GameLibraryLocator _locator;
    private readonly IAppDataStore _store;
    private readonly object _lock = new();
    private HashSet<string> _detected = NewSet();
    private HashSet<string> _userGames = NewSet();
    private HashSet<string> _excluded = NewSet();
    private IReadOnlySet<string> _exeNames = NewSet();
    private int _scanVersion;

    public GameExeIndex(IFileSystem fileSystem, GameLibraryLocator locator, IAppDataStore store)
    {
        _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        _locator = locator ?? throw new ArgumentNullException(nameof(locator));
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    /// <summary>The game exe names, without the excluded ones.</summary>
    public IReadOnlyCollection<string> ExeNames => _exeNames;

    /// <summary>Every game found or added, excluded ones included.</summary>
    public IReadOnlyCollection<string> AllDetectedExeNames
    {
        get { lock (_lock) return _detected.Union(_userGames, StringComparer.OrdinalIgnoreCase).ToList(); }
    }

    /// <summary>Whether an exe name (or a path to one) is a game; case-insensitive.</summary>
    public bool Contains(string? exeName)
        => !string.IsNullOrWhiteSpace(exeName) && _exeNames.Contains(Leaf(exeName));

    public void SetExcludedExeNames(IEnumerable<string>? names)
    {
        lock (_lock)
        {
            _excluded = NewSet();
            foreach (var n in names ?? []) if (!string.IsNullOrWhiteSpace(n)) _excluded.Add(Leaf(n));
            Publish();
        }
    }

    public void Exclude(string exeName)
    {
        if (string.IsNullOrWhiteSpace(exeName)) return;
        lock (_lock) { _excluded.Add(Leaf(exeName)); Publish(); }
    }

    public void Unexclude(string exeName)
    {
        if (string.IsNullOrWhiteSpace(exeName)) return;
        lock (_lock) { _excluded.Remove(Leaf(exeName)); Publish(); }
    }

    /// <summary>Loads the cached index, or scans the library folders when there is none or it can't be read.</summary>
    public void LoadOrRebuild()
    {
        IndexFile? file = null;
        try
        {
            var text = _store.ReadText(FileName);
            if (!string.IsNullOrWhiteSpace(text)) file = JsonSerializer.Deserialize<IndexFile>(text, JsonOptions);
        }
        catch (JsonException)
        {
        }
        if (file is null)
        {
            Rebuild();
            return;
        }
        lock (_lock)
        {
            _detected = NewSet(file.Detected);
            _userGames = NewSet(file.UserGames);
            _scanVersion = file.ScanVersion;
            Publish();
        }
    }

    /// <summary>Scans again once when the cached index comes from an older scan.</summary>
    public void EnsureCurrentScanVersion()
    {
        if (_scanVersion < CurrentScanVersion) Rebuild();
    }

    /// <summary>Scans the library folders again; the games the player added are kept.</summary>
    public void Rebuild()
    {
        var found = Scan();
        lock (_lock)
        {
            _detected = found;
            _scanVersion = CurrentScanVersion;
            Publish();
            Save();
        }
    }

    /// <summary>Adds a game by the path of its executable.</summary>
    public void AddUserGame(string exePath)
    {
        if (string.IsNullOrWhiteSpace(exePath)) return;
        lock (_lock)
        {
            _userGames.Add(Leaf(exePath));
            Publish();
            Save();
        }
    }

    private HashSet<string> Scan()
    {
        var found = NewSet();
        var roots = _locator.FindLibraryFolders();
        // A folder that holds another library folder (Steam's own folder above steamapps\common)
        // is not scanned itself: its programs are the launcher's.
        foreach (var root in roots.Where(r => !roots.Any(o => PathMatcher.IsUnder(o, r))))
        {
            if (!_fileSystem.DirectoryExists(root)) continue;
            foreach (var gameDir in Safe(() => _fileSystem.GetDirectories(root)))
                Collect(gameDir, 0, found);
        }
        return found;
    }

    private void Collect(string dir, int depth, HashSet<string> found)
    {
        foreach (var file in Safe(() => _fileSystem.GetFiles(dir, "*.exe")))
        {
            var name = Leaf(file);
            if (!NotGameFragments.Any(f => name.Contains(f, StringComparison.OrdinalIgnoreCase)) && !ProtectionPolicy.IsNameProtected(name))
                found.Add(name);
        }
        if (depth >= MaxDepth) return;
        foreach (var sub in Safe(() => _fileSystem.GetDirectories(dir)))
            Collect(sub, depth + 1, found);
    }

    private static string[] Safe(Func<string[]> list)
    {
        try { return list(); }
        catch (Exception) { return Array.Empty<string>(); }
    }

    private void Publish()
    {
        var names = NewSet(_detected.Concat(_userGames));
        names.ExceptWith(_excluded);
        _exeNames = names;
    }

    private void Save()
    {
        var file = new IndexFile { ScanVersion = _scanVersion, Detected = _detected.Order().ToList(), UserGames = _userGames.Order().ToList() };
        _store.WriteTextAtomic(FileName, JsonSerializer.Serialize(file, JsonOptions));
    }

    /// <summary>The file name of a path, splitting on both separators.</summary>
    private static string Leaf(string path)
    {
        var trimmed = path.Trim();
        return trimmed[(trimmed.LastIndexOfAny(new[] { '\\', '/' }) + 1)..];
    }

    private static HashSet<string> NewSet(IEnumerable<string>? names = null)
        => new((names ?? []).Where(n => !string.IsNullOrWhiteSpace(n)), StringComparer.OrdinalIgnoreCase);

    private sealed class IndexFile
    {
        public int ScanVersion { get; set; }
        public List<string> Detected { get; set; } = new();
        public List<string> UserGames { get; set; } = new();
    }
}
