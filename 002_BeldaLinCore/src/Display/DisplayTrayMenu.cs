namespace BeldaLin.Core.Display;

using BeldaLin.Core.Models;

/// <summary>One openable-profile entry. A profile whose displays are absent keeps its
/// name with a suffix and cannot be opened.</summary>
public sealed record DisplayTrayMenuItem(string? ProfileId, string Text, bool IsChecked, bool Enabled);

/// <summary>The submenu: the saved profiles under a header.</summary>
public sealed record DisplayTrayMenu(string Title, bool Enabled,
    IReadOnlyList<DisplayTrayMenuItem> Items);

/// <summary>
/// Pure tray-submenu logic. The matched row is checked. Game Mode on or busy locks
/// every row; a missing profile can never be opened.
/// </summary>
public static class DisplayTrayMenuBuilder
{
    /// <summary>Submenu header.</summary>
    public const string Title = "Display profiles";

    /// <summary>Empty state.</summary>
    public const string EmptyText = "No saved profiles";

    /// <summary>Suffix for a profile whose hardware is absent.</summary>
    public const string MissingSuffix = " (monitor missing)";

    /// <summary>
    /// Profiles keep their input order and each yields exactly one row, so an empty list still
    /// produces one disabled placeholder row.
    /// </summary>
    public static DisplayTrayMenu Build(
        IReadOnlyList<SavedDisplayProfile> profiles,
        IReadOnlyList<DisplayInfo> displays,
        bool gameModeOn,
        bool busy)
    {
        // Game Mode on or a busy operation locks the header and every row.
        var locked = gameModeOn || busy;

        if (profiles.Count == 0)
        {
            // The placeholder row is always disabled; only the header follows the lock.
            return new DisplayTrayMenu(Title, Enabled: !locked,
                [new DisplayTrayMenuItem(null, EmptyText, IsChecked: false, Enabled: false)]);
        }

        var items = profiles.Select(p =>
        {
            var available = DisplayProfileService.IsAvailable(p, displays);
            // Matching is tested only for available profiles, so a profile with absent monitors is
            // never checked.
            var matched = available && DisplayProfileService.Matches(p, displays);
            // A missing profile keeps its name plus the suffix, and stays disabled even when
            // nothing is locked.
            return new DisplayTrayMenuItem(
                p.Id,
                available ? p.Name : p.Name + MissingSuffix,
                IsChecked: matched,
                Enabled: !locked && available);
        }).ToList();

        return new DisplayTrayMenu(Title, Enabled: !locked, items);
    }
}
