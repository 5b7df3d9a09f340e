/*
 * Compares file system paths in a canonical form. Normalize resolves a path to its full form,
 * keeping the input if resolution throws, and trims trailing separators except from a bare root.
 * SamePath and IsUnder normalize both arguments and compare them ordinally, ignoring case.
 */
namespace BeldaLin.Core.Protection;

public static class PathMatcher
{
    public static string Normalize(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return string.Empty;

        string expanded;
        try
        {
            // Relative input resolves against the current directory.
            expanded = Path.GetFullPath(path);
        }
        catch
        {
            expanded = path;
        }

        var root = Path.GetPathRoot(expanded);
        // A bare root such as C:\ is returned as is, because trimming it to C: would mean the
        // current directory on that drive.
        if (!string.IsNullOrEmpty(root) && expanded.Length <= root.Length)
            return expanded;

        // For example, D:\Games\\ becomes D:\Games.
        return expanded.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    public static bool SamePath(string a, string b)
    {
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
            return false;

        var na = Normalize(a);
        var nb = Normalize(b);

        return string.Equals(na, nb, StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsUnder(string path, string folder)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(folder))
            return false;

        var np = Normalize(path);
        var nf = Normalize(folder);

        if (string.IsNullOrEmpty(np) || string.IsNullOrEmpty(nf))
            return false;

        // Appending a separator stops C:\GamesX from counting as under C:\Games. The folder itself
        // is not under itself.
        var separator = nf.EndsWith(Path.DirectorySeparatorChar) || nf.EndsWith(Path.AltDirectorySeparatorChar)
            ? nf
            : nf + Path.DirectorySeparatorChar;

        return np.StartsWith(separator, StringComparison.OrdinalIgnoreCase);
    }
}
