using BeldaLin.Core.Abstractions;

namespace BeldaLin.Tests.Fakes;

/// <summary>Every drive reports the same sizes; the roots asked for are kept.</summary>
public sealed class FakeDriveSpaceQuery : IDriveSpaceQuery
{
    public long TotalBytes { get; set; } = 1000L << 30;
    public long FreeBytes { get; set; } = 500L << 30;
    public List<string> Asked { get; } = new();
    public DriveSpaceStatus GetDriveSpace(string path)
    {
        Asked.Add(path);
        return new DriveSpaceStatus(path, TotalBytes, FreeBytes);
    }
}
