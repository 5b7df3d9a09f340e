/*
 * Lists and deletes files from an in-memory list, matching paths under a root with either
 * separator and ignoring case.
 */
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Tests.Fakes;

/// <summary>Files to clean in memory; a locked file can't be deleted. Patterns are "*" or "*.ext".</summary>
public sealed class FakeCleanerFileSystem : ICleanerFileSystem
{
    public List<CleanerFileInfo> Files { get; } = new();
    public HashSet<string> Locked { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Files added with no write time get one fixed UTC default.
    /// </summary>
    public void Add(string path, long size, DateTime? lastWriteUtc = null) =>
        Files.Add(new CleanerFileInfo(path, size, lastWriteUtc ?? new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc)));

    /// <summary>
    /// A root matches only paths below it, not the root itself, whether the root ends in a
    /// separator or not.
    /// </summary>
    private static bool Under(string path, string root) =>
        path.StartsWith(root.TrimEnd('/', '\\') + "/", StringComparison.OrdinalIgnoreCase)
        || path.StartsWith(root.TrimEnd('/', '\\') + "\\", StringComparison.OrdinalIgnoreCase);

    public bool DirectoryExists(string path) => Files.Any(f => Under(f.FullPath, path));
    /// <summary>
    /// For "*.log" the suffix ".log" is matched; recursive is ignored, so every file anywhere under
    /// the root is returned.
    /// </summary>
    public IReadOnlyList<CleanerFileInfo> EnumerateFiles(string root, string pattern, bool recursive) =>
        Files.Where(f => Under(f.FullPath, root) && (pattern == "*" || f.FullPath.EndsWith(pattern.TrimStart('*'), StringComparison.OrdinalIgnoreCase))).ToList();
    /// <summary>
    /// The path must be under the root and not locked; the removal compares exact text while Locked
    /// ignores case, so a path that differs only in case counts as not found.
    /// </summary>
    public bool TryDeleteFile(string root, string path) =>
        Under(path, root) && !Locked.Contains(path) && Files.RemoveAll(f => f.FullPath == path) > 0;
}
