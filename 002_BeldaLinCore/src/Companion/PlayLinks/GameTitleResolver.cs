using System.Text.RegularExpressions;
using BeldaLin.Core.Models;

namespace BeldaLin.Core.Companion.PlayLinks;

/// <summary>
/// Matches a running executable to a library game: first by the game's own process names or exe,
/// then by the exe name read as the title ("EldenRing.exe" is "ELDEN RING").
/// </summary>
public static class GameTitleResolver
{
    private static readonly Regex NonAlnum = new("[^a-z0-9]+", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250));

    /// <summary>Engine build suffixes that say nothing about the title ("Game-Win64-Shipping").</summary>
    private static readonly string[] ExeSuffixes = { "win64shipping", "shipping", "x64", "dx12", "dx11" };

    public static DetectedGame? Resolve(string? exeName, IReadOnlyList<DetectedGame>? games)
    {
        if (string.IsNullOrWhiteSpace(exeName) || games == null) return null;
        var stem = Stem(exeName);

        foreach (var g in games)
        {
            if (g == null) continue;
            if (g.ProcessNames?.Any(p => SameExe(p, stem)) == true) return g;
            if (!string.IsNullOrEmpty(g.ExecutablePath) && SameExe(g.ExecutablePath, stem)) return g;
        }

        var loose = Loose(stem);
        foreach (var suffix in ExeSuffixes)
            if (loose.Length > suffix.Length && loose.EndsWith(suffix, StringComparison.Ordinal))
                loose = loose[..^suffix.Length];
        // Very short names ("ds", "re") would match too much.
        if (loose.Length < 3) return null;
        return games.FirstOrDefault(g => g != null && Loose(g.Title) == loose);
    }

    private static bool SameExe(string? pathOrName, string stem)
    {
        if (string.IsNullOrWhiteSpace(pathOrName)) return false;
        return string.Equals(Stem(pathOrName), stem, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The file name without its folder and ".exe".</summary>
    private static string Stem(string pathOrName)
    {
        var name = pathOrName.Trim();
        name = name[(name.LastIndexOfAny(new[] { '\\', '/' }) + 1)..];
        return name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name;
    }

    private static string Loose(string? s)
    {
        try { return NonAlnum.Replace((s ?? "").ToLowerInvariant(), ""); }
        catch (RegexMatchTimeoutException) { return ""; }
    }
}
