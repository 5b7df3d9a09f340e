/*
 * Builds launcher deep-link URIs from a launcher key and an app id, checks candidate URIs against
 * two fixed allowlists of anchored, case-insensitive patterns, and keeps a table of per-launcher
 * metadata. BuildLaunchUri checks each id with a per-call pattern through Matches before putting
 * it into the URI. The two IsAllowed methods share the same pre-checks (length cap, no surrounding
 * whitespace, character filter) and then try their patterns in order. Every regex match is bounded
 * by RegexTimeout, and a timeout counts as no match. The pattern arrays and the launcher table are
 * built once, during static initialization, and nothing here modifies them afterwards.
 */
using System.Text.RegularExpressions;

namespace BeldaLin.Core.Companion;

/// <summary>
/// Builds and validates gaming-launcher deep links and holds the metadata
/// for each supported launcher.
/// </summary>
/// <remarks>
/// Every pattern is anchored with <c>^...\z</c>. <c>\z</c> refuses a
/// trailing newline, so a caller that forgets to pre-reject the newline
/// still cannot slip one through.
/// </remarks>
public static class LaunchLinks
{
    /// <summary>
    /// Per-match wall-clock ceiling for <see cref="IsAllowedLaunchUri"/>
    /// and <see cref="IsAllowedLauncherLink"/>. Bounds the cost of the
    /// alternation backtracking on a hostile input even if a future
    /// pattern edit accidentally introduces catastrophic backtracking.
    /// </summary>
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Wraps a body pattern with strict <c>^...\z</c> anchors and
    /// case-insensitive matching.
    /// </summary>
    private static Regex Strict(string body) =>
        new(
            $"^{body}\\z",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
            RegexTimeout);

    /// <summary>
    /// Runs a single-pass scan with <see cref="RegexTimeout"/>.
    /// Treats <see cref="RegexMatchTimeoutException"/> as a denial.
    /// </summary>
    private static bool Matches(string pattern, string input)
    {
        // The pattern is wrapped in a non-capturing group so that an alternation inside it is
        // anchored as a whole: without the group, "a|b" would become "^a|b\z". No IgnoreCase flag
        // is passed, so matching is case-sensitive, which is why every id pattern lists both
        // letter cases explicitly.
        try
        {
            return Regex.IsMatch(
                input,
                $"^(?:{pattern})\\z",
                RegexOptions.CultureInvariant,
                RegexTimeout);
        }
        catch (RegexMatchTimeoutException)
        {
            // BuildLaunchUri turns this false into a null result, so a timed-out id produces no
            // URI at all.
            return false;
        }
    }

    public static string? BuildLaunchUri(string? launcher, string? appId)
    {
        if (string.IsNullOrWhiteSpace(launcher))
        {
            return null;
        }
        var launcherKey = launcher.Trim().ToLowerInvariant();
        // "xbox" is handled before the app-id check because its URI takes no id, so it succeeds
        // even when appId is null.
        switch (launcherKey)
        {
            case "xbox":
                return "ms-gamepass://";
        }
        if (string.IsNullOrWhiteSpace(appId))
        {
            return null;
        }
        // The id is trimmed before it is matched, and the trimmed form is the one placed in the
        // URI.
        var appIdValue = appId.Trim();
        switch (launcherKey)
        {
            case "steam":
                return Matches(@"\d{1,20}", appIdValue) ? $"steam://rungameid/{appIdValue}" : null;
            case "battlenet":
                return Matches(@"[A-Za-z0-9_]{1,24}", appIdValue)
                    ? $"battlenet://{appIdValue.ToUpperInvariant()}"
                    : null;
            case "epic":
                // "%3A" or "%3a" (an encoded colon) counts as one of the up to 160 units. The
                // suffix "?action=launch&silent=true" matches the optional &silent=true in the
                // matching allowlist pattern.
                return Matches(@"(?:[A-Za-z0-9._:\-]|%3[Aa]){1,160}", appIdValue)
                    ? $"com.epicgames.launcher://apps/{appIdValue}?action=launch&silent=true"
                    : null;
            case "ubisoft":
                // The trailing "/0" is accepted by the optional (?:/\d{1,3}) segment of the
                // matching allowlist pattern.
                return Matches(@"\d{1,10}", appIdValue) ? $"uplay://launch/{appIdValue}/0" : null;
            case "gog":
                return Matches(@"\d{1,20}", appIdValue) ? $"goggalaxy://openGameView/{appIdValue}" : null;
            case "ea":
                return Matches(@"[A-Za-z0-9.:_,\-]{1,160}", appIdValue)
                    ? $"origin2://game/launch?offerIds={appIdValue}"
                    : null;
            case "riot":
                return Matches(@"[A-Za-z0-9_\-]{1,40}", appIdValue)
                    ? $"riotclient://rso-auth/?product={appIdValue}"
                    : null;
            // "xbox" never reaches this branch, because it already returned from the first switch.
            default:
                return null;
        }
    }

    private static readonly Regex[] AllowedLaunchLinks = new[]
    {
        Strict(@"steam://(?:rungameid|run)/\d{1,20}/?"),
        Strict($"battlenet://[A-Za-z0-9_]{{1,24}}/?"),
        Strict($@"com\.epicgames\.launcher://apps/(?:[A-Za-z0-9._:\-]|%3[Aa]){{1,160}}\?action=launch(?:&silent=true)?"),
        Strict(@"goggalaxy://openGameView/\d{1,20}"),
        Strict(@"uplay://launch/\d{1,10}(?:/\d{1,3})?"),
        Strict($@"origin2://game/launch\?offerIds?=[A-Za-z0-9.:_,\-]{{1,160}}"),
        Strict($@"riotclient://(?:rso-auth/\?product=[A-Za-z0-9_\-]{{1,40}})?"),
        Strict($@"ms-gamepass://[A-Za-z0-9._/\-]{{0,120}}"),
    };

    /// <summary>
    /// The 300-character cap limits the input before any regex runs. Null and empty input are
    /// denied.
    /// </summary>
    public static bool IsAllowedLaunchUri(string? uri)
    {
        if (string.IsNullOrEmpty(uri) || uri.Length > 300)
        {
            return false;
        }
        if (uri != uri.Trim())
        {
            return false;
        }
        // ch > '~' rejects every character above ASCII 0x7E, so only printable ASCII outside the
        // listed specials gets through. '&', '?', '%' and ':' are still allowed, because the epic
        // and ea links need them.
        foreach (var ch in uri)
        {
            // Reject control characters plus shell / URL-meta specials so
            // the URI never ends up treated as a command line by the OS
            // launcher.
            if (char.IsControl(ch) ||
                ch is ' ' or '"' or '\'' or '\\' or '`' or '<' or '>' or '|' or '^' ||
                ch > '~')
            {
                return false;
            }
        }
        // Each pattern carries <see cref="RegexTimeout"/>, so a
        // pathological input raises <see cref="RegexMatchTimeoutException"/>
        // instead of wedging the process.
        foreach (var rx in AllowedLaunchLinks)
        {
            // A timeout on one pattern only skips that pattern; the loop goes on to try the rest.
            try
            {
                if (rx.IsMatch(uri))
                {
                    return true;
                }
            }
            catch (RegexMatchTimeoutException)
            {
                // Treat catastrophic backtracking as a denial.
            }
        }
        // This point is reached only when no pattern matched or every attempt timed out.
        return false;
    }

    /// <summary>
    /// Holds the scheme roots and the launcher settings and downloads pages, most with an optional
    /// trailing slash. Every OpenUri, DownloadsUri and SettingsUri value in Launchers matches one
    /// entry here, so the metadata links pass IsAllowedLauncherLink.
    /// </summary>
    private static readonly Regex[] AllowedSettingsLinks = new[]
    {
        Strict(@"steam://settings/downloads/?"),
        Strict(@"steam://open/downloads/?"),
        Strict(@"steam://open/main/?"),
        Strict(@"com\.epicgames\.launcher://settings/?"),
        Strict(@"com\.epicgames\.launcher://store/download/?"),
        Strict(@"com\.epicgames\.launcher://"),
        Strict(@"uplay://settings/?"),
        Strict(@"uplay://downloads/?"),
        Strict(@"uplay://"),
        Strict(@"battlenet://"),
        Strict(@"origin2://settings/?"),
        Strict(@"origin2://"),
        Strict(@"goggalaxy://openView/settings/?"),
        Strict(@"goggalaxy://openView/downloads/?"),
        Strict(@"goggalaxy://openGalaxy/?"),
        Strict(@"riotclient://"),
        Strict(@"ms-gamepass://"),
    };

    /// <summary>
    /// Runs the same pre-checks as IsAllowedLaunchUri but with a tighter 200-character cap, which
    /// is enough for the short fixed links listed above.
    /// </summary>
    public static bool IsAllowedLauncherLink(string? uri)
    {
        if (string.IsNullOrEmpty(uri) || uri.Length > 200)
        {
            return false;
        }
        if (uri != uri.Trim())
        {
            return false;
        }
        // Uses the same character filter as IsAllowedLaunchUri. A change to one filter should be
        // mirrored in the other.
        foreach (var ch in uri)
        {
            if (char.IsControl(ch) ||
                ch is ' ' or '"' or '\'' or '\\' or '`' or '<' or '>' or '|' or '^' ||
                ch > '~')
            {
                return false;
            }
        }
        // Wrapped in try/catch for the same reason as
        // <see cref="IsAllowedLaunchUri"/> — bound the per-request cost
        // of a hostile alternation.
        foreach (var rx in AllowedSettingsLinks)
        {
            // As in IsAllowedLaunchUri, a timeout moves on to the next pattern instead of ending
            // the check.
            try
            {
                if (rx.IsMatch(uri))
                {
                    return true;
                }
            }
            catch (RegexMatchTimeoutException)
            {
                // See <see cref="IsAllowedLaunchUri"/>.
            }
        }
        // Returns false when no settings pattern matched.
        return false;
    }

    /// <summary>
    /// The keys match the switch keys in BuildLaunchUri, and OrdinalIgnoreCase lets "STEAM" find
    /// the "steam" entry. HasDirectSettingsUri is false exactly where SettingsUri is only the bare
    /// scheme root, as for "battlenet", "riot" and "xbox".
    /// </summary>
    private static readonly Dictionary<string, LauncherInfo> Launchers = new(StringComparer.OrdinalIgnoreCase)
    {
        ["steam"] = new LauncherInfo
        {
            Id = "steam",
            DisplayName = "Steam",
            OpenUri = "steam://open/main",
            DownloadsUri = "steam://open/downloads",
            SettingsUri = "steam://settings/downloads",
            HasDirectSettingsUri = true,
            AutoDownloadInstructions = "In Steam: Settings › Downloads › Enable \"Allow downloads during gameplay\" and verify \"Automatically update games\" is active.",
        },
        ["epic"] = new LauncherInfo
        {
            Id = "epic",
            DisplayName = "Epic Games Launcher",
            OpenUri = "com.epicgames.launcher://",
            DownloadsUri = "com.epicgames.launcher://store/download",
            SettingsUri = "com.epicgames.launcher://settings",
            HasDirectSettingsUri = true,
            AutoDownloadInstructions = "In Epic Games: Settings › Check \"Allow Auto-Updates\" and ensure automatic updates are checked for your games.",
        },
        ["ubisoft"] = new LauncherInfo
        {
            Id = "ubisoft",
            DisplayName = "Ubisoft Connect",
            OpenUri = "uplay://",
            DownloadsUri = "uplay://downloads",
            SettingsUri = "uplay://settings",
            HasDirectSettingsUri = true,
            AutoDownloadInstructions = "In Ubisoft Connect: Settings › Downloads › Check \"Enable automatic game updates\" and background downloads.",
        },
        ["battlenet"] = new LauncherInfo
        {
            Id = "battlenet",
            DisplayName = "Battle.net",
            OpenUri = "battlenet://",
            DownloadsUri = "battlenet://",
            SettingsUri = "battlenet://",
            HasDirectSettingsUri = false,
            AutoDownloadInstructions = "In Battle.net: App Settings › Game Install/Update › Under \"Automatic Updates\", select \"Apply latest updates and download future patch data\".",
        },
        ["ea"] = new LauncherInfo
        {
            Id = "ea",
            DisplayName = "EA App",
            OpenUri = "origin2://",
            DownloadsUri = "origin2://",
            SettingsUri = "origin2://settings",
            HasDirectSettingsUri = true,
            AutoDownloadInstructions = "In EA App: Settings › Download › Toggle ON \"Update game automatically\" and \"Enable background downloads\".",
        },
        ["gog"] = new LauncherInfo
        {
            Id = "gog",
            DisplayName = "GOG GALAXY",
            OpenUri = "goggalaxy://openGalaxy",
            DownloadsUri = "goggalaxy://openView/downloads",
            SettingsUri = "goggalaxy://openView/settings",
            HasDirectSettingsUri = true,
            AutoDownloadInstructions = "In GOG GALAXY: Settings › Installing & updating › Check \"Automatically update games\".",
        },
        ["riot"] = new LauncherInfo
        {
            Id = "riot",
            DisplayName = "Riot Games",
            OpenUri = "riotclient://",
            DownloadsUri = "riotclient://",
            SettingsUri = "riotclient://",
            HasDirectSettingsUri = false,
            AutoDownloadInstructions = "In Riot Client: Verify games and automatic updates.",
        },
        ["xbox"] = new LauncherInfo
        {
            Id = "xbox",
            DisplayName = "Xbox",
            OpenUri = "ms-gamepass://",
            DownloadsUri = "ms-gamepass://",
            SettingsUri = "ms-gamepass://",
            HasDirectSettingsUri = false,
            AutoDownloadInstructions = "In the Xbox app: Settings › General › Check \"Keep my games up to date automatically\".",
        },
    };

    public static LauncherInfo? GetLauncherInfo(string? launcher)
    {
        if (string.IsNullOrWhiteSpace(launcher))
        {
            return null;
        }
        // The key is only trimmed, not lowercased; case-insensitive lookup comes from the
        // dictionary comparer. An unknown key returns null.
        return Launchers.TryGetValue(launcher.Trim(), out var info) ? info : null;
    }

    /// <summary>
    /// Exposes the dictionary's live value view rather than a copy. Enumeration order follows the
    /// dictionary and is not guaranteed to match the declaration order.
    /// </summary>
    public static IReadOnlyCollection<LauncherInfo> AllLaunchers => Launchers.Values;
}

/// <summary>
/// Metadata for a supported gaming launcher.
/// </summary>
public class LauncherInfo
{
    /// <summary>
    /// The init-only setters mean the shared instances in Launchers cannot be reassigned after
    /// construction. Unset string fields read as "" rather than null.
    /// </summary>
    public string Id { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string OpenUri { get; init; } = string.Empty;
    public string DownloadsUri { get; init; } = string.Empty;
    public string SettingsUri { get; init; } = string.Empty;
    public bool HasDirectSettingsUri { get; init; }
    public string AutoDownloadInstructions { get; init; } = string.Empty;
}
