/*
 * Holds one news or patch-note record along with two derived time views, which are excluded from
 * JSON.
 */
using System.Text.Json.Serialization;

namespace BeldaLin.Core.Models;

/// <summary>
/// News / patch-note record. Tagged with <c>GameId</c> by the caller so
/// per-game news can be surfaced; <c>IsPatchNote</c> marks patch-note rows.
/// </summary>
public class NewsStory
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string RawTitle { get; set; } = string.Empty;
    public string? Summary { get; set; }
    public string? SourceName { get; set; }
    public string? SourceDomain { get; set; }
    public string? ImageUrl { get; set; }
    public string Url { get; set; } = string.Empty;
    public string? PublishedAt { get; set; }
    public long Timestamp { get; set; }
    public bool IsPatchNote { get; set; }
    public string? GameId { get; set; }
    public string? GameTitle { get; set; }

    [JsonIgnore]
    public DateTime PublishedDate
    {
        get
        {
            if (Timestamp > 0)
            {
                // Values of 1e12 or more are read as milliseconds, and smaller ones as seconds.
                // For example, 1_700_000_000_000 becomes 1_700_000_000 seconds.
                long seconds = Timestamp >= 1_000_000_000_000L ? Timestamp / 1000L : Timestamp;
                // AddSeconds throws on out-of-range values, which are then reported as
                // DateTime.MinValue.
                try
                {
                    var dt = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds);
                    return dt.ToLocalTime();
                }
                catch
                {
                    return DateTime.MinValue;
                }
            }
            // This branch is used only when Timestamp is zero or negative. It parses the text with
            // the current culture and returns the result unconverted.
            if (!string.IsNullOrEmpty(PublishedAt) && DateTime.TryParse(PublishedAt, out var parsed))
            {
                return parsed;
            }
            return DateTime.MinValue;
        }
    }

    /// <summary>
    /// Scales seconds to milliseconds only when the value is between 0 and 1e12. Millisecond
    /// values, zero and negative values pass through unchanged, so 1_700_000_000 becomes
    /// 1_700_000_000_000.
    /// </summary>
    [JsonIgnore]
    public long TimestampMs => Timestamp > 0 && Timestamp < 1_000_000_000_000L
        ? Timestamp * 1000L
        : Timestamp;
}
