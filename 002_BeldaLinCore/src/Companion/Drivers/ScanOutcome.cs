namespace BeldaLin.Core.Companion.Drivers;

/// <summary>How a hardware scan ended.</summary>
public enum ScanOutcome
{
    Done,
    /// <summary>A game or Game Mode was active, so nothing was queried.</summary>
    RefusedGameRunning,
    Failed
}
