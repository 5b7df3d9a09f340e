/*
 * An in-memory file system keyed by normalized Windows paths, ignoring case. AddFile also records
 * every ancestor folder, so folder queries and file queries both derive parent folders through the
 * same Parent helper.
 */
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Tests.Fakes;

/// <summary>Files in memory by full Windows path; folders are implied by the files under them or added.</summary>
public sealed class FakeFileSystem : IFileSystem
{
    public Dictionary<string, string> Files { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> Dirs { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> FixedDrives { get; } = new() { @"C:\" };

    /// <summary>
    /// Forward slashes become backslashes and trailing ones are dropped, so "C:/Games/" and
    /// "C:\Games" are the same key.
    /// </summary>
    private static string Norm(string p) => p.Replace('/', '\\').TrimEnd('\\');

    /// <summary>The parent folder with Windows separators, also on Linux where Path does not split on '\\'.</summary>
    private static string? Parent(string p) => Norm(p) is var n && n.LastIndexOf('\\') is var i and > 0 ? n[..i] : null;

    /// <summary>
    /// The text after the last backslash; "C:\Games\a.acf" gives "a.acf".
    /// </summary>
    private static string Name(string p) => Norm(p)[(Norm(p).LastIndexOf('\\') + 1)..];

    /// <summary>
    /// For "C:\Games\a.acf", the folders "C:\Games" and "C:" are added; Parent("C:") is null, which
    /// ends the loop, so DirectoryExists(@"C:\") is true.
    /// </summary>
    public void AddFile(string path, string text = "")
    {
        Files[Norm(path)] = text;
        for (var d = Parent(path); !string.IsNullOrEmpty(d); d = Parent(d))
            Dirs.Add(Norm(d));
    }

    public bool FileExists(string path) => Files.ContainsKey(Norm(path));
    public bool DirectoryExists(string path) => Dirs.Contains(Norm(path));
    public string ReadAllText(string path) =>
        Files.TryGetValue(Norm(path), out var t) ? t : throw new FileNotFoundException(path);
    /// <summary>
    /// Only folders one level below the path are returned.
    /// </summary>
    public string[] GetDirectories(string path) =>
        Dirs.Where(d => Parent(d)?.Equals(Norm(path), StringComparison.OrdinalIgnoreCase) == true).ToArray();
    /// <summary>
    /// The pattern becomes a regex with * as any run and ? as one character, matched against the
    /// file name only; "*.acf" matches "appmanifest_1.acf" directly in that folder, not in
    /// subfolders.
    /// </summary>
    public string[] GetFiles(string dir, string pattern)
    {
        var rx = new System.Text.RegularExpressions.Regex(
            "^" + System.Text.RegularExpressions.Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        return Files.Keys.Where(f => Parent(f)?.Equals(Norm(dir), StringComparison.OrdinalIgnoreCase) == true
                                     && rx.IsMatch(Name(f))).ToArray();
    }
    public string[] GetFixedDrives() => FixedDrives.ToArray();
}
