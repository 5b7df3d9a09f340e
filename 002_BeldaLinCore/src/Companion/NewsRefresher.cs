/*
 * Keeps an in-memory news snapshot for the user's most recently played games and rebuilds it from
 * the site on a timer or on demand. Each pass picks the top games through NewsStore and fetches
 * news and patch files per site key. It may ask the site to track a game that has no news, then
 * fetches the release calendar and hands everything to NewsStore.BuildSnapshot. A finished
 * snapshot replaces Current, is written to news-cache.json and raises Changed; the constructor
 * reloads that cache so Current has content before the first pass. Passes are serialised by an
 * interlocked flag, and network steps are skipped while a game or game mode is active.
 */
using System.Text.Json;
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Games;
using BeldaLin.Core.Models;

namespace BeldaLin.Core.Companion;

public class NewsRefresher : IDisposable
{
    public const string CacheFileName = "news-cache.json";
    /// <summary>
    /// Timer period; Start fires the first pass 2 seconds after it is called, then every 30
    /// minutes.
    /// </summary>
    private static readonly TimeSpan RefreshEvery = TimeSpan.FromMinutes(30);
    /// <summary>
    /// How long a file the site answered with an error is skipped before it is requested again.
    /// </summary>
    private static readonly TimeSpan MissingFileRetry = TimeSpan.FromHours(6);
    /// <summary>
    /// Minimum gap between two track requests for the same site key, measured against
    /// _trackAskedAt.
    /// </summary>
    private static readonly TimeSpan TrackGameThrottle = TimeSpan.FromHours(24);
    /// <summary>
    /// Used both to write the cache (indented) and to read it back, with property names matched
    /// case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    private readonly ISiteApi _siteApi;
    private readonly IAppDataStore _appDataStore;
    private readonly CompanionSettingsStore _settingsStore;
    private readonly IGameActivity _gameActivity;
    /// <summary>
    /// When set, it is asked for the library on every pass and the list given to SetLibrary is not
    /// used.
    /// </summary>
    private readonly Func<IReadOnlyList<DetectedGame>>? _libraryProvider;
    private Timer? _timer;
    /// <summary>
    /// 1 while a pass runs, 0 otherwise; changed only through Interlocked so two passes never
    /// overlap.
    /// </summary>
    private int _running;
    /// <summary>
    /// Set to 1 by RefreshNowAsync to ask a running pass for one more round; cleared at the start
    /// of each round.
    /// </summary>
    private int _pendingRefresh;
    /// <summary>
    /// Guards _library, _missingUntil and _trackAskedAt, which the timer thread and callers both
    /// touch.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// File name to the UTC time before which MayFetchFile refuses it. Held in memory only, so a
    /// new instance requests every file again.
    /// </summary>
    private readonly Dictionary<string, DateTime> _missingUntil = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Site key to the UTC time of the last track request; keys compare case-insensitively.
    /// </summary>
    private readonly Dictionary<string, DateTime> _trackAskedAt = new(StringComparer.OrdinalIgnoreCase);
    private List<DetectedGame> _library = new();
    /// <summary>
    /// Replaced whole by a finished pass; volatile so readers on other threads see the latest
    /// reference.
    /// </summary>
    private volatile NewsSnapshot _snapshot = new();

    public NewsSnapshot Current => _snapshot;
    public event Action? Changed;

    public NewsRefresher(
        ISiteApi siteApi,
        IAppDataStore appDataStore,
        CompanionSettingsStore settingsStore,
        IGameActivity gameActivity,
        Func<IReadOnlyList<DetectedGame>>? libraryProvider = null)
    {
        _siteApi = siteApi ?? throw new ArgumentNullException(nameof(siteApi));
        _appDataStore = appDataStore ?? throw new ArgumentNullException(nameof(appDataStore));
        _settingsStore = settingsStore ?? throw new ArgumentNullException(nameof(settingsStore));
        _gameActivity = gameActivity ?? throw new ArgumentNullException(nameof(gameActivity));
        _libraryProvider = libraryProvider;
        // Failures while loading are swallowed, leaving the empty default snapshot.
        LoadCachedSnapshot();
    }

    public void SetLibrary(IReadOnlyList<DetectedGame> library)
    {
        lock (_lock)
        {
            // Copies the list so later changes to the caller's list don't reach a pass in
            // progress; null becomes an empty library.
            _library = library != null ? new List<DetectedGame>(library) : new List<DetectedGame>();
        }
    }

    public void Start()
    {
        // A second call keeps the existing timer.
        if (_timer != null)
        {
            return;
        }

        // The callback is an async lambda whose task no caller observes, so the catch keeps a
        // failed pass from escaping onto the timer thread.
        _timer = new Timer(async _ =>
        {
            try
            {
                await RefreshAsync().ConfigureAwait(false);
            }
            catch
            {
                // ignore
            }
        }, null, TimeSpan.FromSeconds(2), RefreshEvery);
    }

    /// <summary>
    /// Timer path: while a game is active or another pass runs, returns the current snapshot
    /// instead of queueing a round.
    /// </summary>
    public async Task<NewsSnapshot> RefreshAsync(CancellationToken cancellationToken = default)
    {
        if (_gameActivity.IsGameOrGameModeActive)
        {
            return _snapshot;
        }

        if (Volatile.Read(ref _running) != 0)
        {
            return _snapshot;
        }

        return await RunExclusiveAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// On-demand path: marks a pending round first, so if a pass is already running this call
    /// returns the current snapshot at once and that pass runs one more round before it stops.
    /// </summary>
    public async Task<NewsSnapshot> RefreshNowAsync(CancellationToken cancellationToken = default)
    {
        Interlocked.Exchange(ref _pendingRefresh, 1);
        return await RunExclusiveAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs RefreshCoreAsync until no round is pending. The inner loop repeats while
    /// _pendingRefresh was set during a round. The outer loop catches a request that arrives after
    /// the inner check but before _running is released; that request's own CompareExchange failed,
    /// so without the outer loop it would be lost. Cancellation ends both loops after the current
    /// round.
    /// </summary>
    private async Task<NewsSnapshot> RunExclusiveAsync(CancellationToken cancellationToken)
    {
        NewsSnapshot result = _snapshot;
        do
        {
            // Another caller holds the flag and will see any pending request, so this call returns
            // what it has.
            if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
            {
                return result;
            }

            try
            {
                do
                {
                    Interlocked.Exchange(ref _pendingRefresh, 0);
                    result = await RefreshCoreAsync(cancellationToken).ConfigureAwait(false);
                } while (Volatile.Read(ref _pendingRefresh) == 1 && !cancellationToken.IsCancellationRequested);
            }
            finally
            {
                // Released in finally so a throwing round cannot leave later passes locked out.
                Interlocked.Exchange(ref _running, 0);
            }
        } while (Volatile.Read(ref _pendingRefresh) != 0 && !cancellationToken.IsCancellationRequested);

        return result;
    }

    /// <summary>
    /// One pass: per-game fetches, then the calendar, then build and publish. Cancellation or a
    /// game starting stops the per-game loop early; games already done still go into the snapshot.
    /// </summary>
    private async Task<NewsSnapshot> RefreshCoreAsync(CancellationToken cancellationToken)
    {
        if (_gameActivity.IsGameOrGameModeActive)
        {
            return _snapshot;
        }

        // Settings are reloaded each pass so mutes and last-played times are current.
        var settings = _settingsStore.Load();
        var library = GetCurrentLibrary();
        var topGames = NewsStore.PickTopGames(library, settings);
        var newsMap = new Dictionary<string, IReadOnlyList<NewsStory>>(StringComparer.OrdinalIgnoreCase);
        var patchMap = new Dictionary<string, IReadOnlyList<NewsStory>>(StringComparer.OrdinalIgnoreCase);

        foreach (var game in topGames)
        {
            if (cancellationToken.IsCancellationRequested || _gameActivity.IsGameOrGameModeActive)
            {
                break;
            }

            var key = SiteKeys.KeyForTitle(game.Title);
            // Titles with no site key are skipped; two titles that map to one key are fetched once
            // and tagged with the first, most recently played, title.
            if (string.IsNullOrEmpty(key) || newsMap.ContainsKey(key))
            {
                continue;
            }

            var newsFile = "news-" + key + ".json";
            var patchFile = "patch-" + key + ".json";
            IReadOnlyList<NewsStory>? news = null;
            IReadOnlyList<NewsStory>? patches = null;

            // A failed fetch that the site answered puts that file on a 6-hour back-off, so a game
            // with no site file is not requested every 30 minutes.
            if (MayFetchFile(newsFile))
            {
                var result = await _siteApi.GetNewsAsync(key, cancellationToken).ConfigureAwait(false);
                if (result.Ok)
                {
                    news = result.Stories;
                }
                else if (SiteAnswered(result))
                {
                    RecordMissingFile(newsFile);
                }
            }

            if (MayFetchFile(patchFile))
            {
                var result = await _siteApi.GetPatchAsync(key, cancellationToken).ConfigureAwait(false);
                if (result.Ok)
                {
                    patches = result.Stories;
                }
                else if (SiteAnswered(result))
                {
                    RecordMissingFile(patchFile);
                }
            }

            // With no news, a game that the settings record as played may ask the site to start
            // tracking it, at most once per key per 24 hours; stories returned by that call stand
            // in for the news.
            if (news == null || news.Count == 0)
            {
                var lastPlayed = settings.GetLastPlayed(game.Title);
                if (lastPlayed.HasValue && MayAskSiteToTrack(key))
                {
                    var track = await _siteApi.TrackGameAsync(game.Title, cancellationToken).ConfigureAwait(false);
                    if (track.Ok && track.Stories.Count > 0)
                    {
                        news = track.Stories;
                    }
                }
            }

            // Every processed key gets an entry, an empty list when nothing was fetched.
            newsMap[key] = TagWithTitle(news, game.Title);
            patchMap[key] = TagWithTitle(patches, game.Title);

            news = null;
            patches = null;
        }

        IReadOnlyList<CalendarEntry>? calendarEntries = null;
        // A null calendar, whether skipped or failed, is one of the conditions BuildSnapshot uses
        // to flag offline.
        if (!_gameActivity.IsGameOrGameModeActive && !cancellationToken.IsCancellationRequested)
        {
            var calendar = await _siteApi.GetCalendarAsync(cancellationToken).ConfigureAwait(false);
            if (calendar.Ok)
            {
                calendarEntries = calendar.Entries;
            }
        }

        var snapshot = NewsStore.BuildSnapshot(library, newsMap, patchMap, calendarEntries, settings);
        // Offline: the last snapshot stays, flagged, with its own refresh time ("Last cached").
        if (snapshot.Offline)
        {
            _snapshot.Offline = true;
            Changed?.Invoke();
            return _snapshot;
        }

        // The cache is written before Changed fires, so listeners see the saved state; a failed
        // write is swallowed and Current still updates.
        _snapshot = snapshot;
        SaveCachedSnapshot(snapshot);
        Changed?.Invoke();
        return snapshot;
    }

    /// <summary>
    /// Fetches one game's files directly, ignoring the back-off in _missingUntil and leaving
    /// Current and the cache untouched. Unlike a pass, it may ask the site to track the game
    /// without a recorded last-played time and accepts an Ok track answer even with no stories.
    /// With no key or while a game is active, the digest is built from no stories.
    /// </summary>
    public async Task<GameDigest> FetchDigestNowAsync(
        DetectedGame game,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(game);
        var settings = _settingsStore.Load();
        var key = SiteKeys.KeyForTitle(game.Title);

        IReadOnlyList<NewsStory>? news = null;
        IReadOnlyList<NewsStory>? patches = null;

        if (!string.IsNullOrEmpty(key) && !_gameActivity.IsGameOrGameModeActive)
        {
            var newsResult = await _siteApi.GetNewsAsync(key, cancellationToken).ConfigureAwait(false);
            if (newsResult.Ok)
            {
                news = newsResult.Stories;
            }

            var patchResult = await _siteApi.GetPatchAsync(key, cancellationToken).ConfigureAwait(false);
            if (patchResult.Ok)
            {
                patches = patchResult.Stories;
            }

            if (news == null || news.Count == 0)
            {
                if (MayAskSiteToTrack(key))
                {
                    var track = await _siteApi.TrackGameAsync(game.Title, cancellationToken).ConfigureAwait(false);
                    if (track.Ok)
                    {
                        news = track.Stories;
                    }
                }
            }
        }

        return NewsStore.BuildDigest(game, settings.GetLastPlayed(game.Title), TagWithTitle(news, game.Title), TagWithTitle(patches, game.Title));
    }

    /// <summary>
    /// Builds a digest from Current without network access; reading _snapshot once keeps both
    /// lookups on the same snapshot if a pass swaps it meanwhile. A key not in the snapshot gives
    /// null lists.
    /// </summary>
    public GameDigest DigestFromCache(DetectedGame game)
    {
        ArgumentNullException.ThrowIfNull(game);
        var snapshot = _snapshot;
        var key = SiteKeys.KeyForTitle(game.Title);
        List<NewsStory>? news = null;
        List<NewsStory>? patches = null;
        if (!string.IsNullOrEmpty(key))
        {
            snapshot.NewsByKey.TryGetValue(key, out news);
            snapshot.PatchesByKey.TryGetValue(key, out patches);
        }

        return NewsStore.BuildDigest(
            game,
            _settingsStore.Load().GetLastPlayed(game.Title),
            news,
            patches);
    }

    /// <summary>
    /// Counts unmuted, unseen headlines of Current against freshly loaded settings.
    /// </summary>
    public int UnreadCount()
    {
        var settings = _settingsStore.Load();
        return NewsStore.CountUnread(_snapshot.Headlines, settings);
    }

    private IReadOnlyList<DetectedGame> GetCurrentLibrary()
    {
        if (_libraryProvider != null)
        {
            // The provider wins over SetLibrary.
            return _libraryProvider();
        }

        lock (_lock)
        {
            // Returns a copy, so the pass can iterate while SetLibrary replaces _library.
            return new List<DetectedGame>(_library);
        }
    }

    /// <summary>
    /// SiteApi tags a site file's stories with the file's key; mutes and cards go by the library
    /// game's title, so the stories fetched for a game carry its title.
    /// </summary>
    private static IReadOnlyList<NewsStory> TagWithTitle(IReadOnlyList<NewsStory>? stories, string title)
    {
        // Stories are changed in place and the same list is returned; null becomes an empty array.
        stories ??= Array.Empty<NewsStory>();
        foreach (var story in stories)
        {
            story.GameTitle = title;
        }

        return stories;
    }

    /// <summary>
    /// SiteApi codes a failure the site answered "http_&lt;status&gt;" or "token_revoked"; a request
    /// that got no answer (status 0) carries "http_0" or the connection's own message.
    /// </summary>
    private static bool SiteAnswered(NewsApiResult result) =>
        result.Error == "token_revoked"
        || (result.Error is { } error && error.StartsWith("http_", StringComparison.Ordinal) && error != "http_0");

    private bool MayFetchFile(string fileName)
    {
        lock (_lock)
        {
            // An expired entry is left in the dictionary and simply no longer blocks the file.
            if (_missingUntil.TryGetValue(fileName, out var until) && until > DateTime.UtcNow)
            {
                return false;
            }

            return true;
        }
    }

    private void RecordMissingFile(string fileName)
    {
        lock (_lock)
        {
            _missingUntil[fileName] = DateTime.UtcNow.Add(MissingFileRetry);
        }
    }

    private bool MayAskSiteToTrack(string key)
    {
        lock (_lock)
        {
            // Check and stamp happen under one lock: returning true records the time, so for one
            // key at most one caller gets true per 24 hours.
            if (_trackAskedAt.TryGetValue(key, out var last) && DateTime.UtcNow - last < TrackGameThrottle)
            {
                return false;
            }

            _trackAskedAt[key] = DateTime.UtcNow;
            return true;
        }
    }

    /// <summary>
    /// Runs from the constructor; a missing, blank, unreadable or malformed cache, or a JSON null,
    /// leaves the current snapshot as it is.
    /// </summary>
    private void LoadCachedSnapshot()
    {
        try
        {
            if (!_appDataStore.Exists(CacheFileName))
            {
                return;
            }

            var text = _appDataStore.ReadText(CacheFileName);
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            var cached = JsonSerializer.Deserialize<NewsSnapshot>(text, JsonOptions);
            if (cached != null)
            {
                _snapshot = cached;
            }
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Any error is swallowed, since Current already holds the new snapshot.
    /// </summary>
    private void SaveCachedSnapshot(NewsSnapshot snapshot)
    {
        try
        {
            var json = JsonSerializer.Serialize(snapshot, JsonOptions);
            _appDataStore.WriteTextAtomic(CacheFileName, json);
        }
        catch
        {
            // ignore
        }
    }

    public void Dispose()
    {
        _timer?.Dispose();
        // Clearing the field lets Start create a new timer afterwards.
        _timer = null;
    }
}
