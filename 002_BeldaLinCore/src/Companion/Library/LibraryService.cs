/*
 * Keeps the merged game library: it runs the registered launcher scanners, merges their results
 * with the cached list, filters and sorts by user settings, and saves the full list to
 * library.json. Three lists are held under _lock. _allGames is the full merged set, and _games and
 * _ignoredGames are derived from it by ApplyFiltersAndSortLocked, which has to run again whenever
 * _allGames or the pin, ignore or launcher settings change. ScanAsync shares one running scan
 * among callers, skips the work while a game runs or within a six-hour cooldown, and discards the
 * results if a game starts mid-scan. Pin, ignore and last-played updates write settings first,
 * then rebuild the lists and raise Changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Games;
using BeldaLin.Core.Models;

namespace BeldaLin.Core.Companion.Library
{
    public class LibraryService
    {
        public const string StorageFileName = "library.json";

        private readonly IAppDataStore _appDataStore;
        private readonly CompanionSettingsStore _settingsStore;
        private readonly IGameActivity _gameActivity;
        private readonly IReadOnlyList<ILauncherScanner> _scanners;
        private readonly ILogSink? _log;
        
        /// <summary>
        /// _lock guards the three game lists and writes to the cache file; _scanGate guards only
        /// the choice of which scan task to hand out.
        /// </summary>
        private readonly object _lock = new object();
        
        /// <summary>
        /// Everything merged from scans or the cache, including games from disabled launchers; the
        /// public views are built from it.
        /// </summary>
        private List<LibraryGame> _allGames = new List<LibraryGame>();
        /// <summary>
        /// Visible games: enabled launchers only, ignored titles removed, sorted pinned first, then
        /// most recent LastPlayed, then title.
        /// </summary>
        private List<LibraryGame> _games = new List<LibraryGame>();
        private List<LibraryGame> _ignoredGames = new List<LibraryGame>();
        /// <summary>
        /// The scan that is running or last finished; it is replaced only after it has completed.
        /// </summary>
        private Task<IReadOnlyList<LibraryGame>>? _scanTask;
        private readonly object _scanGate = new object();
        
        /// <summary>
        /// Minimum gap between unforced scans, measured from LastScanAt in UTC.
        /// </summary>
        private static readonly TimeSpan ScanCooldown = TimeSpan.FromHours(6);
        /// <summary>
        /// Caps each regex match; the callers catch the timeout and fall back instead of throwing.
        /// </summary>
        private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(250);
        
        /// <summary>
        /// Matches whole normalised titles that name folders rather than games, such as "Saved
        /// Games", "game save", "Backups" or "shadercache". The anchors mean a title like "Cache
        /// Quest" does not match.
        /// </summary>
        private static readonly Regex BlacklistTitleRegex = new Regex(
            @"^(game ?)?saves?$|^saved? ?games?$|^(wgs|pgs|backup|backups|temp|tools|screenshots|cache|shadercache|redist|crashdumps?|dumps?|engine|support|staging|bin|binaries|config|settings|common|windows|program files)$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, RegexTimeout);

        /// <summary>
        /// Indented output for the cache file, and case-insensitive property names when it is read
        /// back.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// Changed fires after any change to the lists; Scanned fires only after a full scan
        /// completes.
        /// </summary>
        public event Action? Changed;
        public event Action? Scanned;

        /// <summary>
        /// UTC time of the last full scan, restored from settings at startup; the cooldown is
        /// measured from it.
        /// </summary>
        public DateTime? LastScanAt { get; private set; }

        /// <summary>
        /// Each getter returns a new list taken under the lock, so callers can enumerate it while
        /// scans or updates replace the fields.
        /// </summary>
        public IReadOnlyList<LibraryGame> Games
        {
            get
            {
                lock (_lock)
                {
                    return _games.ToList();
                }
            }
        }

        public IReadOnlyList<LibraryGame> IgnoredGames
        {
            get
            {
                lock (_lock)
                {
                    return _ignoredGames.ToList();
                }
            }
        }

        public IReadOnlyList<LibraryGame> AllGames
        {
            get
            {
                lock (_lock)
                {
                    return _allGames.ToList();
                }
            }
        }

        public LibraryService(
            IAppDataStore appDataStore,
            CompanionSettingsStore settingsStore,
            IGameActivity gameActivity,
            IEnumerable<ILauncherScanner>? scanners = null,
            ILogSink? log = null)
        {
            _appDataStore = appDataStore ?? throw new System.ArgumentNullException(nameof(appDataStore));
            _settingsStore = settingsStore ?? throw new System.ArgumentNullException(nameof(settingsStore));
            _gameActivity = gameActivity ?? throw new System.ArgumentNullException(nameof(gameActivity));
            // Materialised once; the set of scanners stays fixed for this instance.
            _scanners = (scanners ?? System.Array.Empty<ILauncherScanner>()).ToList();
            _log = log;

            // Fills the lists from the cache before any scan runs, so the library can be shown at
            // once.
            LoadCached();
        }

        /// <summary>
        /// Reads library.json into _allGames and builds the views, but only adopts the cached list
        /// when it holds at least one game. LastScanAt is restored only when the file exists. Any
        /// read or parse error is logged as a warning and is not rethrown.
        /// </summary>
        private void LoadCached()
        {
            try
            {
                if (_appDataStore.Exists(StorageFileName))
                {
                    var json = _appDataStore.ReadText(StorageFileName);
                    if (!string.IsNullOrWhiteSpace(json))
                    {
                        var games = JsonSerializer.Deserialize<List<LibraryGame>>(json, JsonOptions);
                        if (games != null && games.Count > 0)
                        {
                            lock (_lock)
                            {
                                _allGames = games;
                                ApplyFiltersAndSortLocked(_settingsStore.Load());
                            }
                        }
                    }
                    
                    var settings = _settingsStore.Load();
                    if (settings.LastLibraryScanAt.HasValue)
                    {
                        // A stored value that is not marked UTC goes through ToUniversalTime,
                        // which treats it as local time, so the cooldown check against
                        // DateTime.UtcNow compares like with like.
                        LastScanAt = settings.LastLibraryScanAt.Value.Kind == DateTimeKind.Utc
                            ? settings.LastLibraryScanAt.Value
                            : settings.LastLibraryScanAt.Value.ToUniversalTime();
                    }
                }
            }
            catch (Exception ex)
            {
                _log?.Log("WARN", $"Could not read library.json: {ex.Message}");
            }
        }

        /// <summary>
        /// True when the latest scan stopped because a game started; callers can check it and retry
        /// after the game closes.
        /// </summary>
        public bool LastScanPartial { get; private set; }

        /// <summary>
        /// Concurrent callers share one task. A new scan starts only if none exists or the previous
        /// one has completed, so a second caller's force and ct have no effect while a scan runs.
        /// </summary>
        public Task<IReadOnlyList<LibraryGame>> ScanAsync(bool force = false, CancellationToken ct = default)
        {
            lock (_scanGate)
            {
                if (_scanTask == null || _scanTask.IsCompleted)
                {
                    _scanTask = ScanCoreAsync(force, ct);
                }
                return _scanTask;
            }
        }

        private async Task<IReadOnlyList<LibraryGame>> ScanCoreAsync(bool force, CancellationToken ct)
        {
            // A running game blocks the scan even when force is set; only the cooldown check below
            // honours force.
            if (_gameActivity.IsGameRunning)
            {
                _log?.Log("INFO", "LibraryService: Game running; skipping scan.");
                return Games;
            }

            // Example: the last scan was at 10:00 UTC and an unforced call comes at 14:00; 4 hours
            // is under 6, so the current list is returned without scanning.
            if (!force && LastScanAt.HasValue && DateTime.UtcNow - LastScanAt.Value < ScanCooldown)
            {
                return Games;
            }

            // One settings snapshot serves the launcher checks, the merge and the filtering for
            // this scan.
            var settings = _settingsStore.Load();
            var scannedList = new List<LibraryGame>();
            var stoppedForGame = false;
            LastScanPartial = false;
            
            // Scanners run one after another on a thread-pool thread. The token and the game state
            // are checked before each scanner, not while one is running.
            await Task.Run(() =>
            {
                foreach (var scanner in _scanners)
                {
                    if (ct.IsCancellationRequested)
                    {
                        return;
                    }
                    
                    if (_gameActivity.IsGameRunning)
                    {
                        stoppedForGame = true;
                        return;
                    }

                    if (settings.IsLauncherEnabled(scanner.LauncherName))
                    {
                        try
                        {
                            // A scanner that throws is logged and skipped; the remaining scanners
                            // still run.
                            var results = scanner.Scan();
                            if (results != null)
                            {
                                scannedList.AddRange(results);
                            }
                        }
                        catch (Exception ex)
                        {
                            _log?.Log("WARN", $"Scanner '{scanner.LauncherName}' threw exception: {ex.Message}");
                        }
                    }
                }
            }, ct);

            // A cancelled scan leaves the cache, LastScanAt and the events untouched.
            if (ct.IsCancellationRequested)
            {
                return Games;
            }
            
            // If a game launched mid-scan the work was incomplete - discard the
            // partial results (they could be stale or missing half the games). Keep the
            // previous cache, leave LastScanAt untouched so the cooldown does not start, and
            // the caller may retry after the game closes.
            if (stoppedForGame || _gameActivity.IsGameRunning)
            {
                LastScanPartial = true;
                _log?.Log("INFO", "LibraryService: Game started during the scan; stopped early.");
                return Games;
            }

            // The merge runs outside _lock and takes the lock itself only to read the old list.
            var deduped = MergeAndDedupe(scannedList, settings);

            // Replacing the full list, rebuilding the views, stamping the time and writing the
            // file all happen under one lock, so list readers see either the old state or the new
            // one.
            lock (_lock)
            {
                _allGames = deduped;
                ApplyFiltersAndSortLocked(settings);
                LastScanAt = DateTime.UtcNow;
                
                PersistLocked();
            }

            // The scan time is also saved in settings so the cooldown survives restarts. A failure
            // here is logged and does not undo the scan.
            try
            {
                var scannedAt = LastScanAt;
                _settingsStore.Update(latest =>
                {
                    latest.LastLibraryScanAt = scannedAt;
                });
            }
            catch (Exception ex)
            {
                _log?.Log("WARN", $"Could not save the last scan time: {ex.Message}");
            }

            Changed?.Invoke();
            Scanned?.Invoke();

            return Games;
        }

        /// <summary>
        /// Builds the new full list from scan results only. Games that are no longer reported are
        /// dropped, and old entries contribute nothing but their LastPlayed. Each kept game gets a
        /// normalised title, an id, a rebuilt launch URI, and the latest of three LastPlayed
        /// values. The first game with a given id or normalised title wins, so when two launchers
        /// report the same title, only the entry from the scanner that ran first is kept.
        /// </summary>
        private List<LibraryGame> MergeAndDedupe(List<LibraryGame> scanned, CompanionSettings settings)
        {
            var mergedById = new Dictionary<string, LibraryGame>(StringComparer.OrdinalIgnoreCase);
            
            lock (_lock)
            {
                foreach (var game in _allGames)
                {
                    if (!string.IsNullOrEmpty(game.Id))
                    {
                        mergedById[game.Id] = game;
                    }
                }
            }

            var resultList = new List<LibraryGame>();
            var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var seenTitles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var newGame in scanned)
            {
                if (newGame == null || string.IsNullOrWhiteSpace(newGame.Title)) continue;
                var normalizedTitle = NormalizeTitle(newGame.Title);
                
                if (IsBlacklistedTitle(normalizedTitle)) continue;

                // Example: launcher "GOG" with title "Foo Bar" and no id gives "gog-foo bar"; the
                // space is kept.
                var id = !string.IsNullOrWhiteSpace(newGame.Id)
                    ? newGame.Id
                    : $"{newGame.Launcher.ToLowerInvariant()}-{normalizedTitle.ToLowerInvariant()}";

                // Because of short-circuiting, a new id is recorded even when its title turns out
                // to be a duplicate.
                if (!seenIds.Add(id) || !seenTitles.Add(normalizedTitle))
                {
                    continue;
                }

                newGame.Id = id;
                newGame.Title = normalizedTitle;
                // Replaces any URI the scanner supplied with one built from the launcher and
                // AppId.
                newGame.LaunchUri = LaunchLinks.BuildLaunchUri(newGame.Launcher, newGame.AppId);
                
                DateTime? currentLastPlayed = newGame.LastPlayed;
                
                // Example: the scanner gives no value, settings hold day 5 and the old cache entry
                // holds day 7, so LastPlayed ends as day 7; the latest of the three always wins.
                var persistentLastPlayed = settings.GetLastPlayed(normalizedTitle);
                if (persistentLastPlayed.HasValue && (!currentLastPlayed.HasValue || persistentLastPlayed.Value > currentLastPlayed.Value))
                {
                    currentLastPlayed = persistentLastPlayed.Value;
                }
                
                if (mergedById.TryGetValue(id, out var oldGame) && oldGame.LastPlayed.HasValue)
                {
                    if (!currentLastPlayed.HasValue || oldGame.LastPlayed.Value > currentLastPlayed.Value)
                    {
                        currentLastPlayed = oldGame.LastPlayed.Value;
                    }
                }
                
                newGame.LastPlayed = currentLastPlayed;
                resultList.Add(newGame);
            }

            return resultList;
        }

        /// <summary>
        /// Caller must hold _lock. Games from disabled launchers go into neither list but stay in
        /// _allGames, so turning a launcher back on only needs this method to run again. Ignored
        /// titles go to _ignoredGames, sorted by title.
        /// </summary>
        private void ApplyFiltersAndSortLocked(CompanionSettings settings)
        {
            var filteredGames = new List<LibraryGame>();
            var ignoredGames = new List<LibraryGame>();

            foreach (var game in _allGames)
            {
                if (!settings.IsLauncherEnabled(game.Launcher))
                {
                    continue;
                }

                if (settings.IsGameIgnored(game.Title))
                {
                    ignoredGames.Add(game);
                }
                else
                {
                    filteredGames.Add(game);
                }
            }

            // Pinned games come first because true sorts above false when descending, then newest
            // LastPlayed with null treated as oldest, then title ignoring case.
            _games = filteredGames
                .OrderByDescending(g => settings.IsGamePinned(g.Title))
                .ThenByDescending(g => g.LastPlayed ?? DateTime.MinValue)
                .ThenBy(g => g.Title, StringComparer.OrdinalIgnoreCase)
                .ToList();

            _ignoredGames = ignoredGames
                .OrderBy(g => g.Title, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Caller must hold _lock. Writes the full list, not only the visible games; a failed write
        /// is logged and the in-memory lists are kept.
        /// </summary>
        private void PersistLocked()
        {
            try
            {
                var json = JsonSerializer.Serialize(_allGames, JsonOptions);
                _appDataStore.WriteTextAtomic(StorageFileName, json);
            }
            catch (Exception ex)
            {
                _log?.Log("WARN", $"Could not save library.json: {ex.Message}");
            }
        }

        /// <summary>
        /// Pin state is keyed by title in settings. Only the views are re-sorted; the cache file is
        /// not rewritten, and a blank title does nothing.
        /// </summary>
        public Task PinGameAsync(string title, bool pinned)
        {
            if (string.IsNullOrWhiteSpace(title)) return Task.CompletedTask;

            var settings = _settingsStore.Update(x => x.SetGamePinned(title, pinned));

            lock (_lock)
            {
                ApplyFiltersAndSortLocked(settings);
            }

            Changed?.Invoke();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Moves a title between the visible and ignored lists through settings; a blank title does
        /// nothing.
        /// </summary>
        public Task IgnoreGameAsync(string title, bool ignored)
        {
            if (string.IsNullOrWhiteSpace(title)) return Task.CompletedTask;

            var settings = _settingsStore.Update(x => x.SetGameIgnored(title, ignored));

            lock (_lock)
            {
                ApplyFiltersAndSortLocked(settings);
            }

            Changed?.Invoke();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Forces a fresh scan after the change. If a scan is already running, that task is awaited
        /// instead, and it uses the settings it loaded when it started.
        /// </summary>
        public async Task SetLauncherEnabledAsync(string launcher, bool enabled)
        {
            if (string.IsNullOrWhiteSpace(launcher)) return;
            
            _settingsStore.Update(x => x.SetLauncherEnabled(launcher, enabled));
            await ScanAsync(force: true);
        }

        /// <summary>
        /// Writes the time to settings and to every cached game whose title matches ignoring case,
        /// then re-sorts and saves the cache. The settings value also feeds the next merge.
        /// </summary>
        public Task SetLastPlayedAsync(string title, DateTime dt)
        {
            if (string.IsNullOrWhiteSpace(title)) return Task.CompletedTask;

            var settings = _settingsStore.Update(x => x.SetLastPlayed(title, dt));

            lock (_lock)
            {
                foreach (var game in _allGames)
                {
                    if (string.Equals(game.Title, title, StringComparison.OrdinalIgnoreCase))
                    {
                        game.LastPlayed = dt;
                    }
                }
                ApplyFiltersAndSortLocked(settings);
                PersistLocked();
            }

            Changed?.Invoke();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Converts only the visible list; ignored games and games from disabled launchers are left
        /// out.
        /// </summary>
        public IReadOnlyList<DetectedGame> GetDetectedGames()
        {
            lock (_lock)
            {
                return _games.Select(g => g.ToDetectedGame()).ToList();
            }
        }

        /// <summary>
        /// Blank titles, and titles shorter than two characters after normalising, count as
        /// blacklisted; for example "A" returns true. If the regex times out, the exact-name list
        /// below still catches the common folder names.
        /// </summary>
        public static bool IsBlacklistedTitle(string title)
        {
            if (string.IsNullOrWhiteSpace(title)) return true;

            var normalized = NormalizeTitle(title);
            if (normalized.Length < 2) return true;

            try
            {
                if (BlacklistTitleRegex.IsMatch(normalized))
                {
                    return true;
                }
            }
            catch (RegexMatchTimeoutException)
            {
                // Ignore timeout
            }

            var lowerTitle = normalized.ToLowerInvariant();
            return lowerTitle switch
            {
                "gamesave" or "savegame" or "game save" or "gamesaves" or "savegames" or "game saves" or
                "savedgames" or "saved game" or "crashdumps" or "save" or "saves" or "cache" or
                "saved games" or "screenshots" or "shadercache" or "wgs" or "pgs" or "backup" or
                "redist" or "backups" or "staging" => true,
                _ => false
            };
        }

        public static string NormalizeTitle(string title)
        {
            if (string.IsNullOrEmpty(title)) return string.Empty;

            var normalized = title.Replace("™", "").Replace("®", "").Replace("©", "");
            
            try
            {
                normalized = Regex.Replace(normalized, @"\s+", " ", RegexOptions.None, RegexTimeout).Trim();
            }
            catch (RegexMatchTimeoutException)
            {
                normalized = normalized.Trim();
            }
            
            return normalized;
        }
    }
}
