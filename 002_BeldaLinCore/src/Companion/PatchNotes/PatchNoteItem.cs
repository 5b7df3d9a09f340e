namespace BeldaLin.Core.Companion.PatchNotes;

/// <summary>A single announcement, reduced to a headline, a date, a short plain-text excerpt and a link. <see cref="IsPatchNotes"/> is only ever set when the feed tagged the entry as a patch note; it is never guessed from a title.</summary>
public record PatchNoteItem(string Title, DateTimeOffset Date, string Excerpt, string Url, bool IsPatchNotes);

/// <summary>
/// FallbackUrl lets callers still offer a link when Item is null.
/// </summary>
public record PatchNotesResult(PatchNotesStatus Status, PatchNoteItem? Item, string? FallbackUrl);
