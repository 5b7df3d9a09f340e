namespace BeldaLin.Core.Companion.PlayLinks;

/// <summary>Plain facts about the current moment, with no Win32 objects in them, so the whole decision can be worked out and tested without a desktop.</summary>
public readonly record struct PopupInput(
    bool NotificationsEnabled,
    bool CompanionRunning,
    bool GameMuted,
    int DigestItems,
    bool FullScreen);

/// <summary>A size and place on screen, again without touching User32 types, so the rules stay testable.</summary>
public readonly record struct RectI(int Left, int Top, int Right, int Bottom);

/// <summary>
/// The rules take plain values only, so each method can be checked against made-up rectangles and
/// process ids.
/// </summary>
public static class PopupDecision
{
    /// <summary>Turn the facts into a single answer. Order matters: "the player muted the game" is the most specific truth and has to win over everything else; an empty inbox should never produce a notification, because there is nothing in it worth saying.</summary>
    public static PopupAction Decide(PopupInput i)
    {
        // Muting and an empty digest are checked first, so a muted game with items pending gets no
        // badge either.
        if (i.GameMuted || i.DigestItems <= 0) return PopupAction.None;
        // Any one of these turns a would-be popup into a badge; the digest still counts, it just
        // isn't shown over the player.
        if (!i.NotificationsEnabled || i.CompanionRunning || i.FullScreen) return PopupAction.BadgeOnly;
        // Reached only with notifications on, the companion not running, not full screen, unmuted
        // and at least one item.
        return PopupAction.Show;
    }

    /// <summary>A window that covers a whole monitor.</summary>
    public static bool CoversMonitor(RectI window, RectI monitor)
        => window.Left <= monitor.Left && window.Top <= monitor.Top
           && window.Right >= monitor.Right && window.Bottom >= monitor.Bottom;

    /// <summary>Stay out of the player's way: stay quiet when the window covers the monitor or when a known game is in the foreground.</summary>
    public static bool ShouldStayQuiet(int foregroundPid, IEnumerable<int> gamePids, RectI window, RectI monitor)
        => CoversMonitor(window, monitor) || (foregroundPid > 0 && gamePids is not null && gamePids.Contains(foregroundPid));

    /// <summary>True when the window's owning process is one of the known game processes AND the window covers the monitor. This is the badge-instead-of-popup case even if notifications are turned on and the companion isn't running.</summary>
    public static bool IsFullScreen(int foregroundPid, IEnumerable<int> gamePids, RectI window, RectI monitor)
    {
        // A non-positive pid, a null list or a pid not in it means no game owns the window,
        // whatever its size.
        if (foregroundPid <= 0 || gamePids is null || !gamePids.Contains(foregroundPid)) return false;
        // Edges may overhang: a window at -8,-8 to 1928,1088 still covers a 0,0 to 1920,1080
        // monitor.
        return CoversMonitor(window, monitor);
    }
}
