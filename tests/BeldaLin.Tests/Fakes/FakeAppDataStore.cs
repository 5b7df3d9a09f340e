/*
 * Keeps app data in a case-insensitive dictionary of file name to text. Writes replace the text in
 * place, and ListFiles turns the stored relative names into paths under Folder.
 */
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Tests.Fakes;

/// <summary>App data in memory, by file name.</summary>
public sealed class FakeAppDataStore : IAppDataStore
{
    public Dictionary<string, string> Files { get; } = new(StringComparer.OrdinalIgnoreCase);
    public string Folder { get; set; } = @"C:\Users\me\AppData\Local\Test";
    public string? ReadText(string name) => Files.TryGetValue(name, out var t) ? t : null;
    public void WriteTextAtomic(string name, string text) => Files[name] = text;
    public void Delete(string name) => Files.Remove(name);
    public bool Exists(string name) => Files.ContainsKey(name);
    public void Move(string sourceName, string destinationName)
    {
        // Move reads the source through the indexer, so a missing source throws
        // KeyNotFoundException, and an existing destination is overwritten.
        Files[destinationName] = Files[sourceName];
        Files.Remove(sourceName);
    }
    /// <summary>
    /// Names match when they start with the folder followed by either separator; for example,
    /// folder "logs/" and stored name "logs\a.txt" give Folder + "\logs\a.txt".
    /// </summary>
    public IReadOnlyList<string> ListFiles(string folder) =>
        Files.Keys.Where(k => k.StartsWith(folder.TrimEnd('\\', '/') + "\\", StringComparison.OrdinalIgnoreCase)
                              || k.StartsWith(folder.TrimEnd('\\', '/') + "/", StringComparison.OrdinalIgnoreCase))
            .Select(k => Folder + "\\" + k).ToList();
}
