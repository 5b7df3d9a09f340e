using System.IO.Enumeration;
using System.Runtime.Versioning;
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.Platform;

/// <summary>
/// ICleanerFileSystem over System.IO. It never steps into a reparse point (junction or symbolic
/// link), so listing and deleting stay inside the root; unreadable folders are passed over.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RealCleanerFileSystem : ICleanerFileSystem
{
    public bool DirectoryExists(string path) => Directory.Exists(path);

    /// <summary>A root that is a file (a memory dump) lists that file alone; a missing root lists nothing.</summary>
    public IReadOnlyList<CleanerFileInfo> EnumerateFiles(string root, string pattern, bool recursive)
    {
        var found = new List<CleanerFileInfo>();
        try
        {
            var rootFile = new FileInfo(root);
            if (rootFile.Exists)
            {
                if (!IsLink(rootFile) && FileSystemName.MatchesSimpleExpression(pattern, rootFile.Name)) found.Add(Info(rootFile));
                return found;
            }

            var pending = new Stack<DirectoryInfo>();
            var rootDir = new DirectoryInfo(root);
            if (rootDir.Exists && !IsLink(rootDir)) pending.Push(rootDir);
            while (pending.Count > 0)
            {
                var dir = pending.Pop();
                try
                {
                    found.AddRange(dir.EnumerateFiles(pattern).Where(f => !IsLink(f)).Select(Info));
                    if (recursive)
                    {
                        foreach (var sub in dir.EnumerateDirectories().Where(d => !IsLink(d))) pending.Push(sub);
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* pass over it */ }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { /* bad root */ }
        return found;
    }

    /// <summary>
    /// Deletes the file only when it is the root or lies under it with no reparse point on the
    /// way, so a link made after listing cannot lead the delete elsewhere.
    /// </summary>
    public bool TryDeleteFile(string root, string path)
    {
        try
        {
            string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            string full = Path.GetFullPath(path);
            if (!string.Equals(full, fullRoot, StringComparison.OrdinalIgnoreCase))
            {
                if (!full.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return false;
                for (var dir = Path.GetDirectoryName(full); dir != null && dir.Length >= fullRoot.Length; dir = Path.GetDirectoryName(dir))
                {
                    if (IsLink(new DirectoryInfo(dir))) return false;
                }
            }

            var file = new FileInfo(full);
            if (!file.Exists || IsLink(file)) return false;
            file.Delete();
            return true;
        }
        catch
        {
            return false; // in use, denied or gone
        }
    }

    private static bool IsLink(FileSystemInfo info) => info.Attributes.HasFlag(FileAttributes.ReparsePoint);

    private static CleanerFileInfo Info(FileInfo f) => new(f.FullName, f.Length, f.LastWriteTimeUtc);
}
