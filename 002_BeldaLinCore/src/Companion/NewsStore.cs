/*
 * Static helpers over stories and settings: choose which library games get news, merge fetched
 * stories into a snapshot with capped headlines and upcoming releases, track read state, and build
 * a per-game digest of what changed since last play. NewsRefresher calls PickTopGames,
 * BuildSnapshot and BuildDigest. Read state lives in CompanionSettings as a timestamp watermark
 * plus a bounded URL list; MarkAllRead and MarkStorySeen update it, and IsStorySeen and
 * CountUnread check it. Story times are compared as Unix milliseconds.
 */
using BeldaLin.Core.Models;

namespace BeldaLin.Core.Companion;

public static class NewsStore
{
    public const int MaxHeadlines = 40;
    /// <summary>
    /// Digest list caps; PatchCount and ArticleCount still count every story in the window.
    /// </summary>
    public const int MaxDigestPatches = 15;
    public const int MaxDigestArticles = 25;
    /// <summary>
    /// Number of games a pass fetches news for.
    /// </summary>
    public const int MaxTopGames = 25;

    /// <summary>
    /// Sorts by last played, newest first, taking the settings time over the game's own; games with
    /// a time come before games without, and the rest go by title. Example: C played today, A
    /// yesterday, B never gives C, A, B. At most 25 are returned.
    /// </summary>
    public static List<DetectedGame> PickTopGames(IReadOnlyList<DetectedGame>? library, CompanionSettings settings)
    {
        if (library == null || library.Count == 0)
        {
            return new List<DetectedGame>();
        }

        var sorted = library.ToList();
        sorted.Sort((a, b) =>
        {
            var ap = settings.GetLastPlayed(a.Title) ?? a.LastPlayed;
            var bp = settings.GetLastPlayed(b.Title) ?? b.LastPlayed;
            if (ap.HasValue && bp.HasValue)
            {
                return bp.Value.CompareTo(ap.Value);
            }

            if (ap.HasValue)
            {
                return -1;
            }

            if (bp.HasValue)
            {
                return 1;
            }

            return string.Compare(a.Title, b.Title, StringComparison.OrdinalIgnoreCase);
        });
        return sorted.Count > MaxTopGames ? sorted.GetRange(0, MaxTopGames) : sorted;
    }

    public static NewsSnapshot BuildSnapshot(
        IReadOnlyList<DetectedGame>? library,
        IReadOnlyDictionary<string, IReadOnlyList<NewsStory>>? newsByKey,
        IReadOnlyDictionary<string, IReadOnlyList<NewsStory>>? patchesByKey,
        IReadOnlyList<CalendarEntry>? calendarEntries,
        CompanionSettings settings,
        DateTime? now = null)
    {
        var snapshot = new NewsSnapshot();
        var nowUtc = now ?? DateTime.UtcNow;
        // Now in Unix milliseconds minus 7 days (604,800,000 ms); headlines older than that are
        // dropped.
        var cutoff = (long)(nowUtc.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc))
            .TotalMilliseconds - (long)TimeSpan.FromDays(7).TotalMilliseconds;
        foreach (var game in PickTopGames(library, settings))
        {
            var key = SiteKeys.KeyForTitle(game.Title);
            // Keys are deduplicated as in NewsRefresher, so the first title for a key wins.
            if (string.IsNullOrEmpty(key) || snapshot.NewsByKey.ContainsKey(key))
            {
                continue;
            }

            // A game with nothing fetched still gets empty lists under its key.
            if (newsByKey != null && newsByKey.TryGetValue(key, out var news))
            {
                snapshot.NewsByKey[key] = news.ToList();
            }
            else
            {
                snapshot.NewsByKey[key] = new List<NewsStory>();
            }

            if (patchesByKey != null && patchesByKey.TryGetValue(key, out var patches))
            {
                snapshot.PatchesByKey[key] = patches.ToList();
            }
            else
            {
                snapshot.PatchesByKey[key] = new List<NewsStory>();
            }
        }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var flat = new List<NewsStory>();
        // Muted games' stories never reach the headlines.
        foreach (var list in snapshot.NewsByKey.Values)
        {
            foreach (var story in list)
            {
                if (!settings.IsGameMuted(story.GameTitle))
                {
                    flat.Add(story);
                }
            }
        }

        foreach (var list in snapshot.PatchesByKey.Values)
        {
            foreach (var story in list)
            {
                // From patch files, only stories flagged as patch notes become headlines.
                if (story.IsPatchNote && !settings.IsGameMuted(story.GameTitle))
                {
                    flat.Add(story);
                }
            }
        }

        // Newest first, so the first story past the cutoff ends the scan.
        flat.Sort((a, b) => b.Timestamp.CompareTo(a.Timestamp));
        foreach (var story in flat)
        {
            if (story.Timestamp < cutoff)
            {
                break;
            }

            // The same URL from news and patches, or from two games, appears once.
            if (!seen.Add(story.Url))
            {
                continue;
            }

            snapshot.Headlines.Add(story);
            if (snapshot.Headlines.Count >= MaxHeadlines)
            {
                break;
            }
        }

        if (calendarEntries != null)
        {
            // Tray COMING UP: only games in the user's library, next 45 days — not site headlines or other titles.
            if (settings.ComingUpLibraryOnly && library != null && library.Count > 0)
            {
                // Library matches only, 0 to 45 days ahead, at most 20 entries.
                snapshot.Releases = ReleaseFilter.FilterComingUpForLibrary(calendarEntries, library, 45, 20, 0);
            }
            else
            {
                // Otherwise every entry 0 to 45 days ahead, soonest first, with no count cap.
                snapshot.Releases = calendarEntries
                    .Where(e => e.DaysRemaining >= 0 && e.DaysRemaining <= 45)
                    .OrderBy(e => e.DaysRemaining)
                    .ToList();
            }
        }

        snapshot.RefreshedAt = nowUtc;
        snapshot.Refreshing = false;
        // Offline when the calendar failed, at least one key exists, and no unmuted story was
        // gathered at all, counting old ones too.
        snapshot.Offline = calendarEntries == null && snapshot.NewsByKey.Count > 0 && flat.Count == 0;
        return snapshot;
    }

    /// <summary>
    /// A null story counts as seen so it is never counted unread.
    /// </summary>
    public static bool IsStorySeen(NewsStory? story, CompanionSettings settings)
    {
        if (story == null)
        {
            return true;
        }

        // Watermark set by MarkAllRead; a story with no positive TimestampMs can only be seen by
        // URL.
        if (story.TimestampMs > 0 && story.TimestampMs <= settings.HeadlinesSeenUpTo)
        {
            return true;
        }

        return !string.IsNullOrEmpty(story.Url) &&
               settings.SeenStoryUrls.Contains(story.Url, StringComparer.OrdinalIgnoreCase);
    }

    public static int CountUnread(IEnumerable<NewsStory>? stories, CompanionSettings settings)
    {
        if (stories == null)
        {
            return 0;
        }

        var count = 0;
        foreach (var story in stories)
        {
            if (!settings.IsGameMuted(story.GameTitle) && !IsStorySeen(story, settings))
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Keeps at most 600 URLs, dropping the oldest added; at 601 entries the one at index 0 is
    /// removed.
    /// </summary>
    public static void MarkStorySeen(string? url, CompanionSettings settings)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        if (!settings.SeenStoryUrls.Contains(url, StringComparer.OrdinalIgnoreCase))
        {
            settings.SeenStoryUrls.Add(url);
            if (settings.SeenStoryUrls.Count > 600)
            {
                settings.SeenStoryUrls.RemoveRange(0, settings.SeenStoryUrls.Count - 600);
            }
        }
    }

    public static void MarkAllRead(long upToTimestampMs, CompanionSettings settings)
    {
        // The watermark only moves forward; an older value is ignored.
        if (upToTimestampMs > settings.HeadlinesSeenUpTo)
        {
            settings.HeadlinesSeenUpTo = upToTimestampMs;
        }
    }

    /// <summary>
    /// HasSiteFile is true when either list is non-empty before any time filter.
    /// </summary>
    public static GameDigest BuildDigest(
        DetectedGame game,
        DateTime? lastPlayed,
        IReadOnlyList<NewsStory>? news,
        IReadOnlyList<NewsStory>? patches,
        DateTime? now = null)
    {
        var digest = new GameDigest
        {
            GameTitle = game.Title,
            GameId = game.Id,
            SiteKey = SiteKeys.KeyForTitle(game.Title),
            LastPlayed = lastPlayed,
            HasSiteFile = (news is { Count: > 0 }) || (patches is { Count: > 0 })
        };

        var anchor = now ?? DateTime.Now;
        // Window starts at the last play time, or 14 days before now when the game has none.
        var sinceLocal = lastPlayed ?? anchor.AddDays(-14);
        var sinceMs = (long)(sinceLocal.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var combined = new List<NewsStory>();
        if (patches != null)
        {
            combined.AddRange(patches);
        }

        if (news != null)
        {
            combined.AddRange(news);
        }

        combined.Sort((a, b) => b.Timestamp.CompareTo(a.Timestamp));
        foreach (var story in combined)
        {
            // Skips stories older than the window start and repeated URLs.
            if (story.Timestamp < sinceMs || !seen.Add(story.Url))
            {
                continue;
            }

            // Classified by the story's flag, so a patch-flagged story from the news list counts
            // as a patch.
            if (story.IsPatchNote)
            {
                digest.PatchCount++;
                if (digest.RecentPatches.Count < MaxDigestPatches)
                {
                    digest.RecentPatches.Add(story);
                }
            }
            else
            {
                digest.ArticleCount++;
                if (digest.RecentArticles.Count < MaxDigestArticles)
                {
                    digest.RecentArticles.Add(story);
                }
            }
        }

        return digest;
    }
}
