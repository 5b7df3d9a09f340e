namespace BeldaLin.Core.SystemMonitor;

/// <summary>
/// What the PresentMon gate reads each time it is asked. Evaluate answers in the order of
/// <see cref="GateDecision"/>: the mode first, then the game, the wish for FPS, the user's own
/// tool, another PresentMon.
/// </summary>
public sealed class PresentMonGateInputs
{
    public Func<FpsSourceMode> Mode { get; init; } = () => FpsSourceMode.Auto;
    public Func<bool> GameRunning { get; init; } = () => false;
    public Func<bool> FpsWanted { get; init; } = () => false;
    public Func<bool> UserToolProvidesFps { get; init; } = () => false;
    public Func<bool> OtherPresentMonToolRunning { get; init; } = () => false;

    public GateDecision Evaluate()
    {
        var mode = Mode();
        if (mode == FpsSourceMode.Off) return GateDecision.DenyOff;
        if (mode == FpsSourceMode.MyToolsOnly) return GateDecision.DenyMyToolsOnly;
        if (!GameRunning()) return GateDecision.DenyNoGame;
        if (!FpsWanted()) return GateDecision.DenyNotWanted;
        if (UserToolProvidesFps()) return GateDecision.DenyUserToolHasFps;
        if (OtherPresentMonToolRunning()) return GateDecision.DenyOtherToolRunning;
        return GateDecision.Allow;
    }
}

/// <summary>The gate's wording and its test for a PresentMon that isn't ours.</summary>
public static class PresentMonGate
{
    public static string Reason(GateDecision decision) => decision switch
    {
        GateDecision.DenyOff => "FPS source is Off in Settings.",
        GateDecision.DenyMyToolsOnly => "FPS source is My tools only: the Hub starts no PresentMon of its own.",
        GateDecision.DenyNoGame => "No game is running.",
        GateDecision.DenyNotWanted => "Neither the session report nor live FPS is on.",
        GateDecision.DenyUserToolHasFps => "Your own tool already provides FPS.",
        GateDecision.DenyOtherToolRunning => "Another PresentMon is already running.",
        _ => "",
    };

    /// <summary>
    /// A PresentMon image (the console tool or its service) whose PID isn't one we started.
    /// </summary>
    public static bool IsOtherPresentMonTool(string exeName, int pid, IReadOnlySet<int> ownPids) =>
        exeName.StartsWith("PresentMon", StringComparison.OrdinalIgnoreCase) && !ownPids.Contains(pid);
}
