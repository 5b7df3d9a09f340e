/*
 * Holds one release-calendar row: a title, the date as display text plus an optional exact date, a
 * day countdown, and an optional image, link and type.
 */
using System.Text.Json.Serialization;

namespace BeldaLin.Core.Models;

/// <summary>
/// Release-calendar entry.
/// </summary>
public class CalendarEntry
{
    public string GameTitle { get; set; } = string.Empty;
    public string DateString { get; set; } = string.Empty;
    public DateTime? ExactDate { get; set; }
    public int DaysRemaining { get; set; }
    public string? ImageUrl { get; set; }
    public string? Url { get; set; }
    public string? Type { get; set; }
}
