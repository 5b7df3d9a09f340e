namespace BeldaLin.Core.Models;

/// <summary>
/// Per-game digest: recent patches and articles for one tracked game,
/// relative to <see cref="LastPlayed"/>, in renderer-friendly slices.
/// </summary>
public class GameDigest
{
    public string? GameId { get; set; }
    public string GameTitle { get; set; } = string.Empty;
    public string? SiteKey { get; set; }
    public DateTime? LastPlayed { get; set; }
    public List<NewsStory> RecentPatches { get; set; } = new();
    public List<NewsStory> RecentArticles { get; set; } = new();
    public int PatchCount { get; set; }
    public int ArticleCount { get; set; }
    public bool HasSiteFile { get; set; }

    /// <summary>
    /// Computed from the two counters rather than the list lengths, so it can differ from
    /// RecentPatches.Count plus RecentArticles.Count.
    /// </summary>
    public int Total => PatchCount + ArticleCount;
}
