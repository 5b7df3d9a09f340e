namespace BeldaLin.Core.SystemMonitor;

/// <summary>
/// Decides when the System Monitor should pause itself to save resources.
///   • hidden window or off-tab   → always PausedHidden (no point sampling invisible UI)
///   • a game is running          → PausedForGame, unless the user opted to keep monitoring
///   otherwise                    → Sampling
///
/// Pure function — no timers, no UI — so the gating logic is unit-testable and the page
/// only has to wire events to it.
/// </summary>
public static class MonitorPausePolicy
{
    public const string PausedForGameMessage =
        "Paused while you play: turn on in Settings to monitor during games";

    public static MonitorState Evaluate(bool pageVisible, bool windowVisible, bool gameRunning,
                                        bool keepMonitoringDuringGames)
    {
        // Hidden is checked first, so a hidden page during a game reports PausedHidden, not
        // PausedForGame.
        if (!pageVisible || !windowVisible) return MonitorState.PausedHidden;
        if (gameRunning && !keepMonitoringDuringGames) return MonitorState.PausedForGame;
        return MonitorState.Sampling;
    }
}
