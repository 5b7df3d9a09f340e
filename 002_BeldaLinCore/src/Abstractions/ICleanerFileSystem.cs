namespace BeldaLin.Core.Abstractions;

/// <summary>
/// File access for cleaning, confined to a root folder.
/// </summary>
public interface ICleanerFileSystem
{
    bool DirectoryExists(string path);
    IReadOnlyList<CleanerFileInfo> EnumerateFiles(string root, string pattern, bool recursive);
    /// <summary>Deletes <paramref name="path"/> if it lies under <paramref name="root"/>; false when it doesn't or fails.</summary>
    bool TryDeleteFile(string root, string path);
}

/// <summary>A file found for cleaning; its last write time gives its age.</summary>
public sealed record CleanerFileInfo(string FullPath, long SizeBytes, DateTime LastWriteTimeUtc = default);
