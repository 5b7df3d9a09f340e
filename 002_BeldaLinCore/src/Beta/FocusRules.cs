namespace BeldaLin.Core.Beta;

/// <summary>What the Focus Lock does about a foreground change.</summary>
public enum FocusAction { Allowed, SnapBack }

/// <summary>Why the Focus Lock decided as it did; shown in the event list.</summary>
public enum FocusReason { NoWindow, GameWindowGone, GameMinimized, PlayerKeys, OwnApp, GameProcess, ProtectedApp, ShellWindow, StrayWindow }

/// <summary>Everything the rules look at for one foreground change.</summary>
public sealed record FocusInput(
    nint GameWindow, nint Foreground, bool GameWindowExists, bool GameMinimized, bool RecentIntentKeys,
    int GamePid, int ForegroundPid, int OwnPid,
    string? ProcessName, bool ProcessIsProtected, string WindowClass);

public sealed record FocusDecision(FocusAction Action, FocusReason Reason);

/// <summary>
/// The Focus Lock's decisions: a window the player reached (keys, minimizing the game, the
/// shell) or that belongs to the game, this app or a protected app keeps focus; anything else
/// that stole it is snapped back.
/// </summary>
public static class FocusRules
{
    /// <summary>Taskbar, Alt+Tab and Task View, Start and search.</summary>
    private static readonly HashSet<string> ShellClasses = new(StringComparer.OrdinalIgnoreCase)
    {
        "Shell_TrayWnd", "Shell_SecondaryTrayWnd", "MultitaskingViewFrame", "TaskSwitcherWnd",
        "XamlExplorerHostIslandWindow", "ForegroundStaging", "Windows.UI.Core.CoreWindow",
    };

    public static FocusDecision Decide(FocusInput input)
    {
        FocusReason? allowed =
            input.Foreground == nint.Zero ? FocusReason.NoWindow
            : !input.GameWindowExists ? FocusReason.GameWindowGone
            : input.GameMinimized ? FocusReason.GameMinimized
            : input.RecentIntentKeys ? FocusReason.PlayerKeys
            : input.ForegroundPid == input.OwnPid ? FocusReason.OwnApp
            : input.GamePid != 0 && input.ForegroundPid == input.GamePid ? FocusReason.GameProcess
            : input.ProcessIsProtected ? FocusReason.ProtectedApp
            : ShellClasses.Contains(input.WindowClass) ? FocusReason.ShellWindow
            : null;
        return allowed is { } reason
            ? new FocusDecision(FocusAction.Allowed, reason)
            : new FocusDecision(FocusAction.SnapBack, FocusReason.StrayWindow);
    }
}
