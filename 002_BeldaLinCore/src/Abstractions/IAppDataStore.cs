/*
 * Declares the seam for reading and replacing named text files in one Folder; ReadText is typed to
 * allow a null result.
 */
namespace BeldaLin.Core.Abstractions;

public interface IAppDataStore
{
    string Folder { get; }

    string? ReadText(string name);
    void WriteTextAtomic(string name, string text);
    void Delete(string name);
    bool Exists(string name);
    void Move(string sourceName, string destinationName);

    /// <summary>Returns paths of files in a subfolder.</summary>
    IReadOnlyList<string> ListFiles(string folder);
}
