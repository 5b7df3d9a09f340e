/*
 * An immutable snapshot of a live recording: the game, both mode flags, the current segment's
 * progress, and frame-capture availability with an optional reason.
 */
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.Performance;

public record RecordingStatus(
    bool IsRecording,
    string GameExe,
    bool IsGameModeOn,
    bool IsWindowsGameModeOn,
    double SegmentSeconds,
    int FramesInSegment,
    bool FrameSourceAvailable,
    string FrameSourceError,
    CaptureStatus Status = CaptureStatus.NotStarted,
    string? StatusReason = null
);
