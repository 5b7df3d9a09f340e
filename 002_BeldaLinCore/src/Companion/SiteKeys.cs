/*
 * Maps game titles to stable site keys and sorts headline text into kinds. KeyForTitle first
 * checks a built-in alias table with a comparison that ignores punctuation and spacing. If no
 * alias matches, it builds a key from WnSlug with a "g-" prefix, and GamePageUrl turns that key
 * into a query-string link. LooksLikePatchNotes and PageKeepsHeadline test titles against
 * precompiled case-insensitive patterns. A pattern that hits its timeout gives a negative answer,
 * not an exception.
 */
using System;
using System.Text.RegularExpressions;

namespace BeldaLin.Core.Companion;

public static class SiteKeys
{
    /// <summary>
    /// Every regex here uses this timeout so one title cannot stall matching; the public methods
    /// catch the timeout and return their negative result.
    /// </summary>
    static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Built-in keys with their accepted title aliases; KeyForTitle returns the key of the first
    /// alias that matches.
    /// </summary>
    static readonly BuiltIn[] BuiltIns =
    {
        new BuiltIn("cod-warzone", "Call of Duty Warzone", "Warzone", "Call of Duty", "Black Ops 7", "Modern Warfare 4"),
        new BuiltIn("apex-legends", "Apex Legends"),
        new BuiltIn("game-helldivers-2", "Helldivers 2", "Helldivers II"),
        new BuiltIn("game-cs2", "Counter-Strike 2", "CS2", "Counter-Strike: Global Offensive"),
        new BuiltIn("game-valorant", "Valorant"),
        new BuiltIn("game-destiny-2", "Destiny 2"),
        new BuiltIn("battlefield-2042", "Battlefield 2042", "BF2042"),
        new BuiltIn("battlefield-6", "Battlefield 6", "BF6"),
        new BuiltIn("game-cp2077", "Cyberpunk 2077", "Cyberpunk")
    };

    /// <summary>
    /// Terms that mark a title as patch notes on their own, such as "patch notes", "hotfixes" or
    /// "changelog".
    /// </summary>
    static readonly Regex Strong = new Regex(
        @"\bpatch(?:\s?notes)?\b|\bhot-?fix(?:es)?\b|\bchangelog\b|\bchange\s?log\b|\brelease notes\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, RegexTimeout);

    /// <summary>
    /// Terms too common to decide alone: "update", "balance", "notes" and dotted version numbers
    /// such as 1.2 or v2.0.1. They count only when NewsWords finds nothing.
    /// </summary>
    static readonly Regex Weak = new Regex(
        @"\bupdate\b|\bbalance\b|\bnotes\b|\bv?\d+\.\d+(?:\.\d+)*\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, RegexTimeout);

    static readonly Regex NewsWords = new Regex(
        @"\bearly access\b|\bannounc\w*|\btrailer\b|\breveal\w*|\broadmap\b|\bcoming (?:soon|to)\b|\blaunch(?:es|ing)?\b|\bavailable now\b|\bpre-?order\b|\bsale\b|\bgiveaway\b|\blivestream\b|\bdev(?:eloper)? (?:diary|blog|stream)\b|\bwishlist\b|\bout now\b|\bfree weekend\b|\bdemo\b|\bplaytest\b|\bbeta\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, RegexTimeout);

    /// <summary>
    /// Covers guides, tier lists, outage checks, puzzle hints, code lists and similar filler; the ^
    /// alternatives match only at the start of the title.
    /// </summary>
    static readonly Regex NoiseExclusions = new Regex(
        @"\btier list\b|^(?:how to|all |best |every |top \d+|what (?:is|are|does))|\bguide\b|\bcodes? \(|\bloadouts?\b|\bis [\w\' :-]{2,40}\bdown\b|\boutage today\b|\beverything (?:we know|you need to know)\b|🔴|\[20\d\d\]\s*$|\b(?:meta loadouts?|best loadouts?|best builds?|weapon meta|meta weapons?|weapon tier|nerf or buff|best settings|best attachments|best perks|best class|walkthrough|where to find|how to unlock|how to get|wordle|nyt connections|strands hint|crossword|redeem codes|promo codes|twitch drops)\b|\bbest\b.{0,60}\b(?:builds?|loadouts?|class(?:es)?|attachments?|setups?)\b|\bmeta\b.{0,40}\bbuilds?\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, RegexTimeout);

    public static string WnSlug(string title)
    {
        if (string.IsNullOrEmpty(title)) return "";
        // Example: "My Game: Part II!" lowercases to "my game: part ii!". Each run of other
        // characters becomes one dash, giving "my-game-part-ii-", and the trim drops the trailing
        // dash. Non-ASCII letters act as separators.
        string s = Regex.Replace(title.ToLowerInvariant(), "[^a-z0-9]+", "-", RegexOptions.None, RegexTimeout).Trim('-');
        return s.Length > 60 ? s.Substring(0, 60) : s;
    }

    /// <summary>
    /// Keeps only ASCII letters and digits, so "Part-II" and "part ii" compare equal; null becomes
    /// an empty string.
    /// </summary>
    private static string Loose(string s) =>
        Regex.Replace((s ?? "").ToLowerInvariant(), "[^a-z0-9]+", "", RegexOptions.None, RegexTimeout);

    public static string KeyForTitle(string title)
    {
        if (string.IsNullOrWhiteSpace(title)) return null;
        string loose = Loose(title);
        // Runs before the alias table, so a title with this prefix, or containing this word
        // anywhere, maps to this key whatever else it says.
        if (loose.StartsWith("callofduty") || loose.Contains("warzone")) return "cod-warzone";
        foreach (BuiltIn b in BuiltIns)
        foreach (string n in b.Names)
            if (loose == Loose(n)) return b.Key;
        // Titles not in the table get a slug key. A slug shorter than two characters, such as one
        // from a title made only of symbols or non-Latin script, gives null.
        string slug = WnSlug(title);
        return slug.Length >= 2 ? "g-" + slug : null;
    }

    public static bool IsBuiltInKey(string key)
    {
        foreach (BuiltIn b in BuiltIns) if (b.Key == key) return true;
        return false;
    }

    public static bool LooksLikePatchNotes(string title)
    {
        if (string.IsNullOrEmpty(title)) return false;
        try
        {
            // A strong term wins outright. Otherwise a weak term must appear with no news wording,
            // so "Update 1.5" returns true but "Update 1.5 trailer" returns false.
            if (Strong.IsMatch(title)) return true;
            return Weak.IsMatch(title) && !NewsWords.IsMatch(title);
        }
        catch (RegexMatchTimeoutException) { return false; }
    }

    public static bool PageKeepsHeadline(string title)
    {
        if (string.IsNullOrWhiteSpace(title)) return false;
        // A headline is kept only if no noise pattern matches; blank titles and timeouts drop it.
        try { return !NoiseExclusions.IsMatch(title); }
        catch (RegexMatchTimeoutException) { return false; }
    }

    public static string GamePageUrl(string siteUrl, string title)
    {
        string key = KeyForTitle(title);
        // A null site URL falls back to a built-in base. Trailing slashes are trimmed so the joins
        // below add exactly one.
        string baseUrl = (siteUrl ?? "https://app.gamesite.example").TrimEnd('/');
        // Titles with no key link to the site root, with no query.
        if (key == null) return baseUrl + "/";
        return string.Format("{0}/?game={1}&title={2}", baseUrl, Uri.EscapeDataString(key), Uri.EscapeDataString(title));
    }

    public static string SteamHeaderArt(string launcher, string appId)
    {
        if (!string.Equals(launcher, "steam", StringComparison.OrdinalIgnoreCase)) return null;
        if (string.IsNullOrEmpty(appId)) return null;
        try
        {
            // The id must be 1 to 10 digits before it goes into the CDN path; anything else gives
            // null.
            if (!System.Text.RegularExpressions.Regex.IsMatch(appId, @"^\d{1,10}$", System.Text.RegularExpressions.RegexOptions.None, RegexTimeout)) return null;
        }
        catch (RegexMatchTimeoutException) { return null; }
        return "https://cdn.akamai.steamstatic.com/steam/apps/" + appId + "/header.jpg";
    }

    /// <summary>
    /// Pairs one site key with its aliases, which KeyForTitle compares after passing them through
    /// Loose.
    /// </summary>
    private class BuiltIn
    {
        public string Key { get; }
        public string[] Names { get; }

        public BuiltIn(string key, params string[] names)
        {
            Key = key;
            Names = names;
        }
    }
}
