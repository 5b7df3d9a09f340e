/*
 * Decides which release calendar entries belong to games in the user's library and returns the
 * nearest few. FilterComingUpForLibrary keeps entries whose days remaining fall in an inclusive
 * window, tests each title with IsLibraryMatch and returns the soonest maxCount. IsLibraryMatch
 * compares normalized titles by equality, substring in either direction, a shared franchise tag,
 * or shared keywords. Regex calls carry a 250 ms timeout, and a timeout makes the text count as
 * empty or the word as dropped.
 */
using System.Text.RegularExpressions;
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Models;

namespace BeldaLin.Core.Companion;

/// <summary>
/// Tray COMING UP: only games in the user's library, within the next N days.
/// Prevents every upcoming retail game from showing up as "COMING UP".
/// </summary>
public static class ReleaseFilter
{
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// Words that don't tell one game from another; GetKeyWords removes them before comparing.
    /// </summary>
    private static readonly HashSet<string> StopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "the", "a", "an", "of", "in", "and", "or", "for", "on", "at", "to", "by", "with", "from",
        "edition", "remake", "remastered", "dlc", "expansion", "season", "pack", "game", "retold",
        "part", "chapter", "vol", "volume", "episode"
    };

    /// <summary>
    /// The window is inclusive at both ends: with minDays 0 and maxDays 7, entries from today
    /// through 7 days ahead qualify. Null inputs or an empty library give an empty list.
    /// </summary>
    public static List<CalendarEntry> FilterComingUpForLibrary(
        IEnumerable<CalendarEntry>? releases,
        IReadOnlyList<DetectedGame>? library,
        int maxDays = 7,
        int maxCount = 3,
        int minDays = 0)
    {
        var result = new List<CalendarEntry>();
        if (releases == null || library == null || library.Count == 0)
        {
            return result;
        }

        var inWindow = new List<CalendarEntry>();
        foreach (var entry in releases)
        {
            if (entry == null)
            {
                continue;
            }

            if (entry.DaysRemaining < minDays || entry.DaysRemaining > maxDays)
            {
                continue;
            }

            if (!IsLibraryMatch(entry.GameTitle, library))
            {
                continue;
            }

            inWindow.Add(entry);
        }

        // Soonest first, so cutting at maxCount keeps the nearest releases.
        inWindow.Sort((a, b) => a.DaysRemaining.CompareTo(b.DaysRemaining));
        for (var i = 0; i < inWindow.Count && i < maxCount; i++)
        {
            result.Add(inWindow[i]);
        }

        return result;
    }

    /// <summary>
    /// Tries each library game in turn and returns true at the first test that passes; false only
    /// when no game passes any test.
    /// </summary>
    public static bool IsLibraryMatch(string? releaseTitle, IReadOnlyList<DetectedGame>? library)
    {
        if (string.IsNullOrEmpty(releaseTitle) || library == null || library.Count == 0)
        {
            return false;
        }

        // An empty normalized release title, including after a regex timeout, never matches.
        var rel = Normalize(releaseTitle);
        if (rel.Length == 0)
        {
            return false;
        }

        foreach (var game in library)
        {
            if (game == null || string.IsNullOrEmpty(game.Title))
            {
                continue;
            }

            var title = Normalize(game.Title);
            if (title.Length == 0)
            {
                continue;
            }

            if (rel.Equals(title, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Substring in either direction: "sky harbor ii" contains "sky harbor", so a sequel
            // matches its predecessor and the reverse.
            if (rel.IndexOf(title, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            if (title.IndexOf(rel, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            // e.g. "Grand Theft Auto VI" vs "Grand Theft Auto V"
            var relBase = ExtractFranchise(title);
            // Both texts must map to the same franchise tag; a text with no tag never matches
            // here.
            var relandBase = ExtractFranchise(rel);
            if (!string.IsNullOrEmpty(relBase) && !string.IsNullOrEmpty(relandBase) &&
                relBase.Equals(relandBase, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Example: "Iron Moon Tactics" and "Iron Moon Legends" share "iron" and "moon", two
            // short keywords, so they match.
            var titleWords = GetKeyWords(title);
            var relWords = GetKeyWords(rel);
            var overlap = 0;
            foreach (var word in titleWords)
            {
                if (!relWords.Contains(word))
                {
                    continue;
                }

                // A single shared keyword of 5 or more letters is enough.
                if (word.Length >= 5)
                {
                    return true;
                }

                overlap++;
            }

            // Otherwise two shared keywords of 3 or 4 letters are needed.
            if (overlap >= 2)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Replaces every run of characters that are not letters or digits with one space, then trims
    /// and lower-cases: "Sky-Harbor: Part 2" becomes "sky harbor part 2".
    /// </summary>
    private static string Normalize(string? s)
    {
        if (string.IsNullOrEmpty(s))
        {
            return "";
        }

        try
        {
            return Regex.Replace(s, @"[^\p{L}\p{N}]+", " ", RegexOptions.None, RegexTimeout).Trim().ToLowerInvariant();
        }
        catch (RegexMatchTimeoutException)
        {
            return "";
        }
    }

    /// <summary>
    /// Expects normalized lower-case text; phrases are checked in this order and the first hit
    /// gives the tag. Checks are plain substring tests, so a short phrase also hits inside longer
    /// words.
    /// </summary>
    private static string? ExtractFranchise(string normalized)
    {
        if (normalized.Contains("call of duty") || normalized.Contains("warzone") ||
            normalized.Contains("modern warfare") || normalized.Contains("black ops"))
        {
            return "cod";
        }

        if (normalized.Contains("grand theft auto") || normalized.Contains("gta"))
        {
            return "gta";
        }

        if (normalized.Contains("monster hunter") || normalized.Contains("mh wilds") || normalized.Contains("mh world"))
        {
            return "monsterhunter";
        }

        if (normalized.Contains("resident evil") || normalized.Contains("biohazard"))
        {
            return "residentevil";
        }

        if (normalized.Contains("battlefield"))
        {
            return "battlefield";
        }

        if (normalized.Contains("forza"))
        {
            return "forza";
        }

        if (normalized.Contains("witcher"))
        {
            return "witcher";
        }

        if (normalized.Contains("overwatch"))
        {
            return "overwatch";
        }

        if (normalized.Contains("zelda"))
        {
            return "zelda";
        }

        if (normalized.Contains("final fantasy"))
        {
            return "ff";
        }

        if (normalized.Contains("dragon quest"))
        {
            return "dragonquest";
        }

        if (normalized.Contains("tomb raider"))
        {
            return "tombraider";
        }

        if (normalized.Contains("god of war"))
        {
            return "gow";
        }

        if (normalized.Contains("persona"))
        {
            return "persona";
        }

        if (normalized.Contains("pokemon") || normalized.Contains("pokémon"))
        {
            return "pokemon";
        }

        if (normalized.Contains("state of decay"))
        {
            return "stateofdecay";
        }

        if (normalized.Contains("kingdom hearts"))
        {
            return "kingdomhearts";
        }

        return null;
    }

    /// <summary>
    /// Keeps words longer than 2 characters that are neither stop words nor digits only; the set
    /// ignores case.
    /// </summary>
    private static HashSet<string> GetKeyWords(string normalized)
    {
        var words = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in normalized.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (part.Length <= 2 || StopWords.Contains(part))
            {
                continue;
            }

            try
            {
                // Number-only words such as "2" are dropped, so sequel numbers don't count as
                // overlap.
                if (Regex.IsMatch(part, @"^\d+$", RegexOptions.None, RegexTimeout))
                {
                    continue;
                }
            }
            catch (RegexMatchTimeoutException)
            {
                continue;
            }

            words.Add(part);
        }

        return words;
    }
}
