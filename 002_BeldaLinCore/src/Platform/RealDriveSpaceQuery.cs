using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.Platform;

/// <summary>
/// IDriveSpaceQuery over kernel32's GetDiskFreeSpaceEx; free bytes are those available to the user.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RealDriveSpaceQuery : IDriveSpaceQuery
{
    [DllImport("kernel32.dll", EntryPoint = "GetDiskFreeSpaceExW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetDiskFreeSpaceEx(string directory, out ulong freeBytesAvailable,
        out ulong totalBytes, out ulong totalFreeBytes);

    /// <summary>An unreadable drive gives zero total bytes, which PreGameChecker skips.</summary>
    public DriveSpaceStatus GetDriveSpace(string path)
    {
        if (!GetDiskFreeSpaceEx(path, out var free, out var total, out _))
            return new DriveSpaceStatus(path, 0, 0);
        return new DriveSpaceStatus(path, (long)total, (long)free);
    }
}
