/*
 * Result records for the news, calendar and game-tracking API calls, each giving an Ok flag, error
 * and message text, and an optional list.
 */
using System.Collections.Generic;
using BeldaLin.Core.Models;

namespace BeldaLin.Core.Companion;

public record NewsApiResult(bool Ok, string? Error, string? Message, IReadOnlyList<NewsStory>? Stories);
public record CalendarApiResult(bool Ok, string? Error, string? Message, IReadOnlyList<CalendarEntry>? Entries);
public record TrackGameApiResult(bool Ok, string? Error, string? Message, IReadOnlyList<NewsStory>? Stories);
