/*
 * Holds one cached news state: refresh flags, per-key news and patch lists, headlines and upcoming
 * releases.
 */
using System.Text.Json.Serialization;

namespace BeldaLin.Core.Models;

/// <summary>
/// Parsed news snapshot in the in-memory cache.
/// </summary>
public class NewsSnapshot
{
    public DateTime? RefreshedAt { get; set; }
    public bool Refreshing { get; set; }
    public bool Offline { get; set; }
    /// <summary>
    /// Lookups ignore key case, but only while these default dictionaries are kept; a dictionary
    /// assigned through the setter brings its own comparer.
    /// </summary>
    public Dictionary<string, List<NewsStory>> NewsByKey { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, List<NewsStory>> PatchesByKey { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
    public List<NewsStory> Headlines { get; set; } = new();
    public List<CalendarEntry> Releases { get; set; } = new();
}
