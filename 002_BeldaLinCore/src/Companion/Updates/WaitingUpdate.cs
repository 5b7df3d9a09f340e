/*
 * Read-only display record for one game with pending work. It combines download progress, optional
 * patch-notes details and the library entry, and turns Kind and Paused into a status label.
 */
using BeldaLin.Core.Companion.Library;

namespace BeldaLin.Core.Companion.Updates;

public class WaitingUpdate
{
    public string Key { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Launcher { get; init; } = string.Empty;
    public string AppId { get; init; }

    public string Kind { get; init; } = "update";

    public long BytesRemaining { get; init; }
    public bool Paused { get; init; }

    public string NotesTitle { get; init; }
    public string NotesUrl { get; init; }
    public string NotesSource { get; init; }
    public long NotesTimestamp { get; init; }

    public LibraryGame Game { get; init; }

    public string Status
    {
        get
        {
            // Only "preload", "downloading" and "update" get progress wording, each with a paused
            // variant; any other Kind reads as patch notes.
            return Kind switch
            {
                "preload" => Paused ? "Preload paused" : "Preload ready",
                "downloading" => Paused ? "Paused" : "Downloading",
                "update" => Paused ? "Update paused" : "Update waiting",
                _ => "Patch notes posted",
            };
        }
    }

    /// <summary>
    /// Null when nothing remains so the size can be hidden; otherwise UpdateDetector does the
    /// formatting.
    /// </summary>
    public string FormattedSize => BytesRemaining <= 0 ? null : UpdateDetector.FormatSize(BytesRemaining);
}
