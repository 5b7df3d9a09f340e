using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.Platform;

/// <summary>
/// IFileSystem backed by the real disk (System.IO). Missing paths throw as System.IO does;
/// callers check DirectoryExists or FileExists first.
/// </summary>
public sealed class RealFileSystem : IFileSystem
{
    public bool FileExists(string path) => File.Exists(path);

    public bool DirectoryExists(string path) => Directory.Exists(path);

    public string ReadAllText(string path) => File.ReadAllText(path);

    public string[] GetDirectories(string path) => Directory.GetDirectories(path);

    public string[] GetFiles(string dir, string pattern) => Directory.GetFiles(dir, pattern);

    /// <summary>
    /// Fixed volumes that are ready; a locked or absent volume is left out.
    /// </summary>
    public string[] GetFixedDrives() =>
        DriveInfo.GetDrives()
            .Where(d => d.DriveType == DriveType.Fixed && d.IsReady)
            .Select(d => d.RootDirectory.FullName)
            .ToArray();
}
