namespace BeldaLin.Core.Display;

/// <summary>Result of a display profile apply: success flag and a human-readable message.</summary>
public sealed class DisplayApplyResult
{
    public bool Success { get; init; }
    /// <summary>
    /// Never null; empty when no message is set.
    /// </summary>
    public string Message { get; init; } = string.Empty;

    /// <summary>The pending display change to keep or roll back, or null when there is none.</summary>
    public PendingDisplayChange? Pending { get; init; }
}
