using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BeldaLin.Core.Companion.PatchNotes;

public static class SteamNewsParser
{
    public const int ExcerptLength = 300;
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// Needs a letter or * after the bracket, so plain text like "[1]" or "[ ]" stays in the
    /// excerpt.
    /// </summary>
    private static readonly Regex BbTag = new(@"\[/?[a-zA-Z*][^\]]*\]", RegexOptions.CultureInvariant, RegexTimeout);
    /// <summary>
    /// At most 200 characters between angle brackets, so a stray "&lt;" can't swallow a long
    /// stretch of text.
    /// </summary>
    private static readonly Regex HtmlTag = new(@"<[^>]{0,200}>", RegexOptions.CultureInvariant, RegexTimeout);
    /// <summary>
    /// Also removes the rest of the word after the placeholder, e.g. "{STEAM_CLAN_IMAGE}/abc/x.png"
    /// as one unit.
    /// </summary>
    private static readonly Regex Token = new(@"\{[A-Z_]{3,40}\}\S*", RegexOptions.CultureInvariant, RegexTimeout);
    private static readonly Regex Spaces = new(@"\s+", RegexOptions.CultureInvariant, RegexTimeout);

    // Lets an item through only if it is one of these well-known company domains or one of their subdomains.
    // Anything else is rejected, because a feed entry can always point at an arbitrary page.
    private static readonly string[] AllowedHosts =
    [
        "steampowered.com", "steamcommunity.com", "steamstatic.com",
        "epicgames.com", "gog.com", "blizzard.com", "riotgames.com", "ubisoft.com", "ea.com", "xbox.com",
    ];

    /// <summary>Picks the newest item that Steam itself flagged as a patch note, falling back to the
    /// newest item of any kind so there's a headline either way.</summary>
    public static PatchNoteItem? PickBest(string json)
    {
        var news = Parse(json);
        // Feed order is not trusted; items are sorted by date. Null only when no item passed
        // Parse.
        return news.Where(i => i.IsPatchNotes).OrderByDescending(i => i.Date).FirstOrDefault()
               ?? news.OrderByDescending(i => i.Date).FirstOrDefault();
    }

    public static IReadOnlyList<PatchNoteItem> Parse(string json)
    {
        var list = new List<PatchNoteItem>();
        // Null, empty or unparsable input gives an empty list, never an exception.
        if (string.IsNullOrWhiteSpace(json)) return list;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("appnews", out var appnews) ||
                !appnews.TryGetProperty("newsitems", out var items) || items.ValueKind != JsonValueKind.Array)
                return list;

            foreach (var it in items.EnumerateArray())
            {
                bool announcement = string.Equals(Str(it, "feedname"), "steam_community_announcements", StringComparison.OrdinalIgnoreCase);
                bool patchNotes   = HasTag(it, "patchnotes");
                // An entry qualifies by feed name or by tag; only the tag makes IsPatchNotes true.
                if (!(announcement || patchNotes)) continue;            // forum chatter, guides etc. never qualify
                var url = Str(it, "url"); if (!IsAllowedNoteUrl(url)) continue;
                var title = Str(it, "title").Trim(); if (title.Length == 0) continue;   // untitled = nothing worth showing
                // The date must be an integer of Unix seconds; strings or fractional numbers drop
                // the entry.
                if (!it.TryGetProperty("date", out var d) || d.ValueKind != JsonValueKind.Number || !d.TryGetInt64(out var epoch)) continue;
                list.Add(new PatchNoteItem(title, DateTimeOffset.FromUnixTimeSeconds(epoch), ToPlainExcerpt(Str(it, "contents")), url!.Trim(), patchNotes));
            }
        }
        catch (JsonException) { }
        catch (RegexMatchTimeoutException) { }   // a pathological body must fail soft, like every other bad network response in this app
        return list;
    }

    /// <summary>Only ever surface a link that actually points at an HTTPS page, without user info,
    /// on one of the allowed domains; a crafted or odd entry can point anywhere.</summary>
    public static bool IsAllowedNoteUrl(string? url)
    {
        if (!SafeLink.IsSafeHttpUrl(url)) return false;
        if (!Uri.TryCreate(url!.Trim(), UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps) return false;
        if (!string.IsNullOrEmpty(u.UserInfo)) return false;
        var host = u.IdnHost.ToLowerInvariant();
        foreach (var allowed in AllowedHosts)
            if (host == allowed || host.EndsWith("." + allowed, StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>Reduces HTML/BBCode content to a plain one-line preview, cut at a word boundary where possible.</summary>
    public static string ToPlainExcerpt(string? raw, int max = ExcerptLength)
    {
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
        string s = raw!;
        // Tokens go first, before the BBCode and HTML passes can split them up.
        s = Token.Replace(s, " ");                              // {STEAM_CLAN_IMAGE}/… placeholders, their artifacts included
        s = BbTag.Replace(s, " ");
        s = HtmlTag.Replace(s, " ");
        // Decoding after tag removal means an encoded "&lt;b&gt;" ends up as the text "<b>", not
        // as a removed tag.
        s = WebUtility.HtmlDecode(s);
        s = Spaces.Replace(s, " ").Trim();
        if (s.Length <= max) return s;
        int cut = s.LastIndexOf(' ', max);
        // If the last space is before the halfway point, cut hard at max: with max 300 and the
        // last space at 100, the cut lands at 300.
        if (cut < max / 2) cut = max;
        // The "..." comes on top, so an excerpt can be up to max + 3 characters.
        return s[..cut].TrimEnd(' ', ',', '.', ';', ':') + "...";
    }

    private static string Str(JsonElement el, string name) =>
        el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? string.Empty : string.Empty;

    private static bool HasTag(JsonElement el, string tag)
    {
        if (!el.TryGetProperty("tags", out var t) || t.ValueKind != JsonValueKind.Array) return false;
        foreach (var e in t.EnumerateArray())
            if (e.ValueKind == JsonValueKind.String && string.Equals(e.GetString(), tag, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
}
