using System;

namespace BeldaLin.Core.Beta;

/// <summary>
/// Mouse parameters: speed and the two acceleration thresholds.
/// </summary>
public sealed class MouseSnapshot
{
    public int Speed { get; set; }
    public int Threshold1 { get; set; }
    public int Threshold2 { get; set; }
}

/// <summary>Display mode: width, height and refresh rate of a display device.</summary>
public sealed class DisplaySnapshot
{
    public int Width { get; set; }
    public int Height { get; set; }
    public int RefreshHz { get; set; }
    public string DeviceName { get; set; } = string.Empty;
}

/// <summary>
/// Per-role default audio endpoint IDs for render and capture, console and communications roles.
/// </summary>
public sealed class AudioSnapshot
{
    public string? RenderConsoleId { get; set; }
    public string? RenderCommunicationsId { get; set; }
    public string? CaptureConsoleId { get; set; }
    public string? CaptureCommunicationsId { get; set; }
}

/// <summary>
/// A restorable master-profile snapshot.
/// </summary>
public sealed class MasterProfile
{
    /// <summary>
    /// Schema version of the saved shape; defaults to 1 for newly built profiles.
    /// </summary>
    public int Version { get; set; } = 1;
    /// <summary>
    /// Capture time stored in UTC, so comparisons do not depend on the local time zone.
    /// </summary>
    public DateTime CapturedUtc { get; set; }
    /// <summary>
    /// Declared non-nullable but given no initializer, so a fresh instance holds null here until
    /// capture or deserialization fills it.
    /// </summary>
    public MouseSnapshot Mouse { get; set; }
    public DisplaySnapshot Display { get; set; }
    public AudioSnapshot Audio { get; set; }
    /// <summary>
    /// Null when no active power plan was recorded.
    /// </summary>
    public string? PowerPlanGuid { get; set; }
}

/// <summary>Status of one comparison line in the Master results panel.</summary>
public enum MasterItemStatus { Current, Changed, Unavailable, Locked = Current, Drift = Changed, Unknown = Unavailable }

/// <summary>One comparison line in the Master results panel (baseline/current detail).</summary>
public sealed record MasterItemCheck(MasterItemKind Kind, MasterItemStatus Status, string Description);

/// <summary>Per-item outcome of applying a captured Master profile.</summary>
public sealed record MasterItemResult(MasterItemKind Kind, MasterEnforceOutcome Outcome, string Message);

/// <summary>
/// Result of capturing the system baseline.
/// </summary>
public sealed record MasterCaptureResult(MasterProfile Profile, bool Saved, string? Error);
