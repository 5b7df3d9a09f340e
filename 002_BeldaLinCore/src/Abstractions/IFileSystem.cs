namespace BeldaLin.Core.Abstractions;

/// <summary>
/// Seam over disk access so scans can run against an in-memory fake.
/// </summary>
public interface IFileSystem
{
    bool FileExists(string path);
    bool DirectoryExists(string path);
    string ReadAllText(string path);
    string[] GetDirectories(string path);
    string[] GetFiles(string dir, string pattern);

    /// <summary>
    /// Returns the drive roots of fixed volumes ("C:\", "D:\").
    /// </summary>
    string[] GetFixedDrives();
}
