using System;
using System.Collections.Generic;
using System.Text;
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.Companion.Library
{
    /// <summary>
    /// Derives "last played" timestamps from Steam's per-account
    /// <c>userdata/&lt;account&gt;/config/localconfig.vdf</c>. Steam doesn't
    /// store a last-played value in the appmanifest, but it does record
    /// <c>LastPlayed</c> (Unix seconds) per app in localconfig, under the
    /// <c>UserRoamingConfigStore.Software.Valve.Steam.apps.&lt;appid&gt;</c>
    /// object. Pure text parsing, so it's testable without a real file.
    /// </summary>
    public static class SteamLocalConfig
    {
        /// <summary>
        /// Reads every Steam account's localconfig.vdf and returns appid →
        /// most recent <c>LastPlayed</c>. Takes the maximum across accounts
        /// since the Library list is per machine, not per account.
        /// </summary>
        public static Dictionary<string, DateTime> ReadAll(string? steamPath, IFileSystem fs)
        {
            // Keys compare case-insensitively, so an app id seen in two accounts lands in one
            // entry.
            var result = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // A null steamPath makes Path.Combine throw, and the outer catch turns that into
                // an empty result.
                var userData = System.IO.Path.Combine(steamPath, "userdata");
                if (!fs.DirectoryExists(userData)) return result;

                foreach (var account in fs.GetDirectories(userData))
                {
                    var vdf = System.IO.Path.Combine(account, "config", "localconfig.vdf");
                    if (!fs.FileExists(vdf)) continue;
                    try
                    {
                        foreach (var kvp in ParseLastPlayed(fs.ReadAllText(vdf)))
                        {
                            // Keeps the newest timestamp per app when several accounts have played
                            // it.
                            if (!result.TryGetValue(kvp.Key, out var existing) || kvp.Value > existing)
                                result[kvp.Key] = kvp.Value;
                        }
                    }
                    catch (Exception) { /* one locked/corrupt file shouldn't lose the lot */ }
                }
            }
            catch (Exception) { /* filesystem hiccup → no timestamps */ }
            return result;
        }

        /// <summary>
        /// Walks quoted tokens and braces: the first quoted token is a key, and the next is its
        /// value unless a brace opens first. Each '{' pushes the pending key onto path, so "apps" {
        /// "570" { "LastPlayed" "1700000000" } } leaves path ending in apps, 570 and records 570.
        /// </summary>
        public static Dictionary<string, DateTime> ParseLastPlayed(string vdf)
        {
            var result = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            var path = new List<string>();
            string? pending = null;
            int i = 0;
            while (i < vdf.Length)
            {
                char c = vdf[i];
                if (c == '"')
                {
                    int start = i + 1;
                    var sb = new StringBuilder();
                    while (start < vdf.Length && vdf[start] != '"')
                    {
                        // A backslash escapes the next character, so an escaped quote doesn't end
                        // the token.
                        if (vdf[start] == '\\' && start + 1 < vdf.Length) start++;
                        sb.Append(vdf[start]);
                        start++;
                    }
                    var token = sb.ToString();
                    // Skips the closing quote. If the text ends inside a token, i moves past the
                    // end and the loop stops.
                    i = start + 1;

                    // Nothing is pending, so this token is a key. Its value is the next quoted
                    // token.
                    if (pending is null) { pending = token; continue; }

                    // Only counts LastPlayed when its direct parent is an object sitting directly
                    // under "apps". Zero, negative or non-numeric values are dropped.
                    if (pending.Equals("LastPlayed", StringComparison.OrdinalIgnoreCase)
                        && path.Count >= 2
                        && path[path.Count - 2].Equals("apps", StringComparison.OrdinalIgnoreCase)
                        && long.TryParse(token, out var t) && t > 0)
                    {
                        // Seconds beyond DateTimeOffset's range throw, and that entry is skipped.
                        try { result[path[path.Count - 1]] = DateTimeOffset.FromUnixTimeSeconds(t).UtcDateTime; }
                        catch (ArgumentOutOfRangeException) { }
                    }
                    // Any key/value pair that isn't LastPlayed is consumed here without being
                    // recorded.
                    pending = null;
                }
                else if (c == '{') { path.Add(pending ?? ""); pending = null; i++; }
                else if (c == '}') { if (path.Count > 0) path.RemoveAt(path.Count - 1); pending = null; i++; }
                else { i++; }
            }
            return result;
        }
    }
}
