/*
 * Declares capture status codes and a seam that reports drive space for a path.
 */
namespace BeldaLin.Core.Abstractions;

public enum CaptureStatus
{
    NotStarted = 0,
    Recording = 1,
    NoFramesSeen = 2,
    NeedsElevation = 3,
    SessionFailed = 4,
    ReportTurnedOff = 5,
    TooShort = 6,
}

public interface IDriveSpaceQuery
{
    DriveSpaceStatus GetDriveSpace(string path);
}
