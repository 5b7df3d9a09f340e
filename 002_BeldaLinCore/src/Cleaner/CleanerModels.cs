/*
 * Holds the data types the cleaner passes around. CleanerJob is an immutable job description whose
 * constructor rejects a missing id or title and normalises the other inputs. Two records carry
 * per-job counts and run totals, and a settings class holds the selected job ids.
 */
using System;
using System.Collections.Generic;

namespace BeldaLin.Core.Cleaner;

/// <summary>
/// Safe cleaning jobs definition.
/// </summary>
public class CleanerJob
{
    public string Id { get; }
    public string Title { get; }
    public CleanerGroup Group { get; }
    public string Description { get; }
    public IReadOnlyList<string> Roots { get; }
    public string SearchPattern { get; }
    public TimeSpan? MinAge { get; }
    public bool BlockedWhileGaming { get; }
    public bool DefaultTicked { get; }
    public string BrowserExeName { get; }
    public bool IsRecycleBin { get; }

    public CleanerJob(
        string id,
        string title,
        CleanerGroup group,
        string description,
        IEnumerable<string> roots,
        string searchPattern = "*",
        TimeSpan? minAge = null,
        bool blockedWhileGaming = false,
        bool defaultTicked = false,
        string browserExeName = null,
        bool isRecycleBin = false)
    {
        Id = id ?? throw new ArgumentNullException(nameof(id));
        Title = title ?? throw new ArgumentNullException(nameof(title));
        Group = group;
        // A null description becomes empty, so consumers can display it without a null check.
        Description = description ?? string.Empty;
        // The roots are copied into a new list, so later changes to the caller's sequence do not
        // affect the job; null becomes an empty list.
        Roots = new List<string>(roots ?? Array.Empty<string>());
        // A null or blank pattern falls back to "*", which matches everything.
        SearchPattern = string.IsNullOrWhiteSpace(searchPattern) ? "*" : searchPattern;
        MinAge = minAge;
        BlockedWhileGaming = blockedWhileGaming;
        DefaultTicked = defaultTicked;
        BrowserExeName = browserExeName;
        IsRecycleBin = isRecycleBin;
    }
}

/// <summary>
/// Results of an evaluation/clean run of a single job (dry run preview counts).
/// </summary>
public record CleanerJobMetric(
    string JobId,
    long SizeBytes,
    int FileCount,
    int SkippedCount,
    string Status);

/// <summary>
/// Full cleaning run results.
/// </summary>
public record CleanerRunResult(
    IReadOnlyList<CleanerJobMetric> JobMetrics,
    long TotalFreedBytes,
    int TotalDeletedCount,
    int TotalSkippedCount);

/// <summary>
/// Serialized state of the cleaner dialog selections.
/// </summary>
public class CleanerSettings
{
    /// <summary>
    /// Starts as an empty list, so a new instance has no selection rather than null.
    /// </summary>
    public List<string> SelectedJobIds { get; set; } = new List<string>();
}
