using System;
using System.Collections.Generic;
using System.Linq;
using BeldaLin.Core.Companion.Library;

namespace BeldaLin.App.Views;

/// <summary>One poster's image sources. Primary is the artwork to show first; Fallback is what
/// shows when Primary fails to load.</summary>
public sealed record PosterSource(string Primary, string Fallback, string Title = "", IReadOnlyList<string>? Extra = null)
{
    /// <summary>Every URL worth trying, in order, dupes and blanks dropped: Primary, then
    /// Fallback, then Extra.</summary>
    public IReadOnlyList<string> Chain => new[] { Primary, Fallback }.Concat(Extra ?? Array.Empty<string>())
        .Where(x => !string.IsNullOrWhiteSpace(x))
        .Select(x => x!)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToList();
}

/// <summary>Which games get posters, and what image goes on each. For Steam games the chain runs
/// down to the launcher's own portrait and header art.</summary>
public static class PosterPicker
{
    /// <param name="localPortrait">Steam only: how to resolve a cached portrait by app id. A null
    /// result means the CDN portrait is used instead.</param>
    public static IReadOnlyList<PosterSource> Pick(IEnumerable<PosterCandidate> games, int count,
        Func<string, string?> localPortrait, IReadOnlyList<bool>? portraitFrames = null)
    {
        // Recently played first, then games that have artwork, then by name; one poster per title.
        var ranked = games.Where(g => !string.IsNullOrWhiteSpace(g.Title))
            .OrderByDescending(g => g.LastPlayed ?? DateTime.MinValue)
            .ThenByDescending(g => !string.IsNullOrWhiteSpace(g.HeaderUrl) ||
                (g.Launcher.Equals("steam", StringComparison.OrdinalIgnoreCase) &&
                 !string.IsNullOrWhiteSpace(g.AppId)))
            .ThenBy(g => g.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Posters come out in ranked order, so the Nth poster pairs with the Nth entry of
        // portraitFrames.
        var posters = new List<PosterSource>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var g in ranked)
        {
            // A zero or negative count yields an empty list rather than throwing.
            if (posters.Count >= Math.Max(0, count)) break;
            // Titles compare case-insensitively, so "Doom" and "DOOM" share one poster; the
            // higher-ranked copy wins.
            if (!seen.Add(g.Title)) continue;

            // Which orientation this poster leads with. Frames beyond the given list, or no list at
            // all, are portrait.
            bool portrait = portraitFrames == null || posters.Count >= portraitFrames.Count || portraitFrames[posters.Count];

            // A blank header becomes null so it drops out of the chain instead of being tried as a
            // URL.
            string? header = string.IsNullOrWhiteSpace(g.HeaderUrl) ? null : g.HeaderUrl;
            string? primary = null, fallback = null;
            if (g.Launcher.Equals("steam", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(g.AppId))
            {
                // The resolver gets the app id and returns a local path; it is wrapped in a Uri so
                // the poster gets a file URI, not a raw path.
                var cached = localPortrait(g.AppId);
                primary = cached != null ? new Uri(cached).AbsoluteUri : SteamPortraitArt.RemoteUrl(g.AppId);
                fallback = SteamPortraitArt.HeaderUrl(g.AppId);
            }
            // Portrait frames lead with the tall portrait art; landscape frames lead with the wide
            // header art and keep the portrait as fallback. For non-Steam games primary and
            // fallback stay null, so only the header remains in the chain.
            posters.Add(portrait
                ? new PosterSource(primary ?? header, header, g.Title, fallback == null ? null : new[] { fallback })
                : new PosterSource(header ?? fallback, primary, g.Title, fallback == null ? null : new[] { fallback }));
        }
        return posters;
    }
}
