using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.Platform;

/// <summary>
/// IAppDataStore over the program's folder on disk, by default
/// <c>%LocalAppData%\AldaBex Hub</c>. Writes go to a temporary file beside the target that then
/// replaces it, so a reader sees either the old text or the new, never half of one.
/// </summary>
public sealed class RealAppDataStore : IAppDataStore
{
    private const string ProgramFolderName = "AldaBex Hub";

    /// <summary>A null or blank folder means <see cref="DefaultFolder"/>.</summary>
    public RealAppDataStore(string? folder = null)
    {
        Folder = string.IsNullOrWhiteSpace(folder) ? DefaultFolder() : folder;
        Directory.CreateDirectory(Folder);
    }

    /// <summary>The program's folder under the user's local application data.</summary>
    public static string DefaultFolder() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ProgramFolderName);

    public string Folder { get; }

    public string? ReadText(string name)
    {
        var path = PathOf(name);
        return File.Exists(path) ? File.ReadAllText(path) : null;
    }

    public void WriteTextAtomic(string name, string text)
    {
        var path = PathOf(name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // Flushed through to disk before the swap, so a power cut can't leave the target
            // pointing at an empty file.
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var writer = new StreamWriter(stream))
            {
                writer.Write(text);
                writer.Flush();
                stream.Flush(flushToDisk: true);
            }
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            // Only left behind when the write or the swap failed.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>An absent file is not an error.</summary>
    public void Delete(string name) => File.Delete(PathOf(name));

    public bool Exists(string name) => File.Exists(PathOf(name));

    /// <summary>Replaces the destination when it exists.</summary>
    public void Move(string sourceName, string destinationName)
    {
        var destination = PathOf(destinationName);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        File.Move(PathOf(sourceName), destination, overwrite: true);
    }

    /// <summary>Full paths of the files directly in the subfolder; none when it is absent.</summary>
    public IReadOnlyList<string> ListFiles(string folder)
    {
        var dir = PathOf(folder);
        return Directory.Exists(dir) ? Directory.GetFiles(dir) : Array.Empty<string>();
    }

    private string PathOf(string name) => Path.Combine(Folder, name);
}
