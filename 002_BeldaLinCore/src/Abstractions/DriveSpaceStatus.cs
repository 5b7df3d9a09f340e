namespace BeldaLin.Core.Abstractions;

/// <summary>
/// Free + total bytes on a drive's root volume at a moment in time.
/// </summary>
public record DriveSpaceStatus(
    string RootPath,
    long TotalBytes,
    long FreeBytes);
