using System.Text.Json;
using System.Text.RegularExpressions;
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.Companion.PatchNotes;

/// <summary>
/// Looks up the newest Steam news item for a game and caches the result per AppId. A single
/// instance is meant to be shared across callers, with _sync guarding the cache.
/// </summary>
public class PatchNotesService
{
    public static readonly TimeSpan CacheTtl = TimeSpan.FromHours(1);

    // AppIds are always a short run of digits; the guard costs nothing on the
    // legitimate path and closes the path/URL-injection door (s2 audit B-1).
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// \z is used rather than $ because $ also matches before a trailing newline, so "123\n" would
    /// pass. The {1,10} bound keeps the id short enough to be pasted into a URL or path.
    /// </summary>
    private static readonly Regex AppIdRegex = new(@"^\d{1,10}\z", RegexOptions.CultureInvariant, RegexTimeout);

    private readonly IImageFetcher _fetcher;
    private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// Keys compare case-insensitively. The regex only lets digits through, so in practice this
    /// does not change which entries match.
    /// </summary>
    private readonly Dictionary<string, (DateTimeOffset At, PatchNotesResult Result)> _cache =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly object _sync = new();

    public PatchNotesService(IImageFetcher fetcher, Func<DateTimeOffset>? clock = null)
    {
        _fetcher = fetcher ?? throw new ArgumentNullException(nameof(fetcher));
        // The clock can be injected so tests can step past CacheTtl without waiting. The default
        // is UTC, so the age check cannot jump when local time changes for daylight saving.
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    public static string BuildNewsUrl(string appId) =>
        "https://api.steampowered.com/ISteamNews/GetNewsForApp/v2/?appid=" + appId +
        "&count=20&maxlength=1200&format=json";

    /// <summary>Per-launcher news pages (can.1.2). Steam keeps the per-game,
    /// cleanest target we can deep-link. Epic/GOG/Battle.net use their known
    /// news pages; Riot, Ubisoft, EA, and Xbox (can.3) use stable launcher or
    /// publisher news pages. Launchers we do not recognise get no fallback.</summary>
    public static string? FallbackUrl(string launcher, string? appId)
    {
        // A null launcher is treated as an empty string, which falls through to no fallback rather
        // than throwing.
        var key = (launcher ?? string.Empty).ToLowerInvariant();
        // The per-game Steam page is only built once the AppId has passed the same digit check
        // GetAsync applies. A missing or odd AppId on Steam returns null from the switch, since
        // "steam" has no entry there.
        if (key == "steam" && appId is not null && AppIdRegex.IsMatch(appId))
            return $"https://store.steampowered.com/news/app/{appId}";
        return key switch
        {
            "epic" => "https://store.epicgames.com/en-US/news",
            "gog" => "https://www.gog.com/en/news",
            "battlenet" => "https://news.blizzard.com/en-us",
            "riot" => "https://www.riotgames.com/en/news",
            "ubisoft" => "https://www.ubisoft.com/en-us/game/news-updates",
            "ea" => "https://www.ea.com/news",
            "xbox" => "https://news.xbox.com/en-us/",
            _ => null
        };
    }

    /// <summary>
    /// Look up the latest Steam patch note for a game. Network failure, a
    /// non-200 or a malformed payload all come back as Offline/NoneFound with
    /// the launcher fallback; only cancellation propagates. Results are cached
    /// per-AppId for an hour.
    /// </summary>
    public async Task<PatchNotesResult> GetAsync(string launcher, string? appId, CancellationToken ct = default)
    {
        // Anything other than a well-formed Steam AppId never reaches the network or the cache,
        // and gets only the launcher fallback.
        if (!string.Equals(launcher, "steam", StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrEmpty(appId) || !AppIdRegex.IsMatch(appId))
            return new PatchNotesResult(PatchNotesStatus.NotSteam, null, FallbackUrl(launcher, appId));

        // The time is read once, before the fetch. That same value is used both for the freshness
        // check and as the stored timestamp.
        var now = _clock();
        // The lock is held only around dictionary access and never across the await. Two callers
        // that both miss will therefore both fetch, and the last writer wins.
        lock (_sync)
        {
            if (_cache.TryGetValue(appId, out var cached) && now - cached.At < CacheTtl)
                return cached.Result;
        }

        string? json;
        try
        {
            json = await _fetcher.FetchTextAsync(BuildNewsUrl(appId), ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the caller sees it. Every other fetch failure collapses
            // to Offline.
            throw;
        }
        catch
        {
            json = null;
        }

        var fallback = FallbackUrl(launcher, appId);
        // Offline results are not cached, so the next call retries at once instead of waiting out
        // the TTL.
        if (json is null)
            return new PatchNotesResult(PatchNotesStatus.Offline, null, fallback);

        var best = SteamNewsParser.PickBest(json);
        var result = best is null
            ? new PatchNotesResult(PatchNotesStatus.NoneFound, null, fallback)
            : new PatchNotesResult(PatchNotesStatus.Found, best, fallback);

        // Found and NoneFound are both cached for CacheTtl. A game with no notes is not re-queried
        // for an hour.
        lock (_sync)
            _cache[appId] = (now, result);

        return result;
    }
}
