namespace BeldaLin.Core.Platform;

/// <summary>
/// The priority an undo may put back.
/// </summary>
public static class PriorityClamp
{
    /// <summary>
    /// A saved "RealTime" is put back as "High": an undo never raises a process above the
    /// system's own threads. Every other name passes unchanged; a missing one is "Normal".
    /// </summary>
    public static string ForUndo(string? priorityClass)
        => string.Equals(priorityClass?.Trim(), "RealTime", StringComparison.OrdinalIgnoreCase)
            ? "High"
            : priorityClass ?? "Normal";
}
