/*
 * Turns PresentMon CSV text into lists of frame times, one list per process. The string overload
 * wraps the text in a reader and passes it to the reader overload. That overload takes the first
 * non-blank line as the header and finds the Application, ProcessID and MsBetweenPresents columns.
 * It then splits each later row with ParseCsvLine and adds the parsed time to the list for that
 * row's (name, pid) key. ProcessKeyComparer lets "Game.exe" and "game.exe" with the same pid share
 * one list. Rows that are too short, have no name, or hold an unparseable pid or time are skipped
 * without failing the parse.
 */
namespace BeldaLin.Core.Performance;

/// <summary>
/// Parser for PresentMon CLI CSV output. Groups "MsBetweenPresents" times by process name
/// (case-insensitive) and process id.
/// </summary>
public static class PresentMonCsvParser
{
    /// <summary>
    /// Parse CSV text produced by PresentMon (one row per frame present) grouped by process key.
    /// </summary>
    public static IReadOnlyDictionary<(string? processName, int processId), IReadOnlyList<double>> Parse(string csvText)
    {
        using var reader = new StringReader(csvText);
        return Parse(reader);
    }

    /// <summary>
    /// Parse CSV rows from any <see cref="TextReader"/>, grouping "MsBetweenPresents" values by
    /// (Application, ProcessID). Application matching on grouping is case-insensitive and handles
    /// optional double-quote wrapping.
    /// </summary>
    public static IReadOnlyDictionary<(string? processName, int processId), IReadOnlyList<double>> Parse(TextReader reader)
    {
        var groups = new Dictionary<(string? processName, int processId), List<double>>(ProcessKeyComparer.Instance);

        // Even this empty result is built with the comparer, so lookups on every returned
        // dictionary ignore name case.
        if (reader == null) return new Dictionary<(string? processName, int processId), IReadOnlyList<double>>(ProcessKeyComparer.Instance);

        string? line;
        string? headerLine = null;

        // Read past any leading blank lines to find the header row.
        while ((line = reader.ReadLine()) != null)
        {
            if (!string.IsNullOrWhiteSpace(line))
            {
                headerLine = line;
                break;
            }
        }

        if (string.IsNullOrWhiteSpace(headerLine))
            return new Dictionary<(string? processName, int processId), IReadOnlyList<double>>(ProcessKeyComparer.Instance);

        // PresentMon normally names columns: "Application", "ProcessID", "MsBetweenPresents".
        var headerCols = ParseCsvLine(headerLine);
        var appIdx = -1;
        var pidIdx = -1;
        var timeIdx = -1;

        for (var i = 0; i < headerCols.Count; i++)
        {
            var col = headerCols[i].Trim('"', ' ');
            if (string.Equals(col, "Application", StringComparison.OrdinalIgnoreCase))
                appIdx = i;
            else if (string.Equals(col, "ProcessID", StringComparison.OrdinalIgnoreCase)
                     || string.Equals(col, "ProcessId", StringComparison.OrdinalIgnoreCase))
                pidIdx = i;
            else if (string.Equals(col, "MsBetweenPresents", StringComparison.OrdinalIgnoreCase))
                timeIdx = i;
        }

        // If any of the three columns is missing, no row can be grouped, so the result is empty.
        if (appIdx < 0 || pidIdx < 0 || timeIdx < 0)
            return new Dictionary<(string? processName, int processId), IReadOnlyList<double>>(ProcessKeyComparer.Instance);

        // If the columns sit at indices 0, 1 and 9, this gives 9, and a row then needs at least 10
        // fields or it is skipped below.
        var maxNeededCol = Math.Max(appIdx, Math.Max(pidIdx, timeIdx));

        while ((line = reader.ReadLine()) != null)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;

            var cols = ParseCsvLine(line);
            if (cols.Count < maxNeededCol + 1) continue;

            var appName = cols[appIdx].Trim('"', ' ');
            if (string.IsNullOrEmpty(appName)) continue;

            if (!int.TryParse(cols[pidIdx].Trim('"', ' '), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var pid))
                continue;

            // InvariantCulture makes "16.67" parse with a dot on any machine locale. A thousands
            // comma only survives to this point inside a quoted field, because an unquoted comma
            // already split the field.
            if (!double.TryParse(cols[timeIdx].Trim('"', ' '),
                    System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands,
                    System.Globalization.CultureInfo.InvariantCulture, out var time))
                continue;

            // The stored key keeps the casing of the first row seen; later rows that differ only
            // in case find the same list through the comparer.
            var key = (appName, pid);
            if (!groups.TryGetValue(key, out var list))
            {
                list = new List<double>();
                groups[key] = list;
            }
            list.Add(time);
        }

        // The lists are not copied: the result hands out the same List instances that were filled
        // above.
        var result = new Dictionary<(string? processName, int processId), IReadOnlyList<double>>(ProcessKeyComparer.Instance);
        foreach (var kvp in groups)
            result[kvp.Key] = kvp.Value;
        return result;
    }

    /// <summary>
    /// Equals and GetHashCode both use OrdinalIgnoreCase, so keys that compare equal also hash
    /// equally. A null name hashes like an empty string.
    /// </summary>
    public sealed class ProcessKeyComparer : IEqualityComparer<(string? processName, int processId)>
    {
        public static readonly ProcessKeyComparer Instance = new();
        public bool Equals((string? processName, int processId) x, (string? processName, int processId) y)
            => string.Equals(x.processName, y.processName, StringComparison.OrdinalIgnoreCase) && x.processId == y.processId;
        public int GetHashCode((string? processName, int processId) obj)
            => HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(obj.processName ?? string.Empty), obj.processId);
    }

    /// <summary>
    /// Minimal CSV line parser that understands double-quoted fields (and embedded commas).
    /// </summary>
    private static List<string> ParseCsvLine(string? line)
    {
        var result = new List<string>();
        if (string.IsNullOrEmpty(line)) return result;

        var current = new System.Text.StringBuilder();
        var inQuotes = false;

        for (var i = 0; i < line.Length; i++)
        {
            var ch = line[i];
            // Inside quotes, a doubled quote adds one literal quote and skips its partner. Any
            // other quote only toggles quoted mode and is dropped, so "a ""b"", c" yields the
            // single field a "b", c.
            if (ch == '"')
            {
                if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                {
                    current.Append('"');
                    i++;
                }
                else
                {
                    inQuotes = !inQuotes;
                }
            }
            else if (ch == ',' && !inQuotes)
            {
                // Each field is trimmed, so spaces around delimiters disappear, and so do spaces
                // at the edges of a quoted value.
                result.Add(current.ToString().Trim());
                current.Clear();
            }
            else
            {
                current.Append(ch);
            }
        }

        // The final field is added after the loop, so "a,b," yields three fields with an empty
        // last one.
        result.Add(current.ToString().Trim());
        return result;
    }
}
