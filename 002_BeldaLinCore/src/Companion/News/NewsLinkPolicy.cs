namespace BeldaLin.Core.Companion.News;

/// <summary>
/// Pure policy for the news surface behavior. The WPF station owns lifecycle and host UI.
/// </summary>
public static class NewsLinkPolicy
{
    public const string HomeUrl = "https://app.newsportal.example";

    private static readonly string[] AllowedHosts =
    [
        "app.newsportal.example",
        "newsportal.example",
        "www.newsportal.example"
    ];

    /// <summary>
    /// Policy for Web Surface navigation. url is the full target URI string. Malformed
    /// or unexpected input ALWAYS resolves to Block. about:blank resolves to AllowInApp. Pure.
    /// </summary>
    public static NewsLinkDecision Decide(string url)
    {
        // Rules are checked in order, and the first one that applies decides. Anything unparseable
        // or non-web is blocked before the host is checked, so only http(s) can ever reach the
        // browser.
        if (string.IsNullOrWhiteSpace(url))
            return NewsLinkDecision.Block;
        if (string.Equals(url.Trim(), "about:blank", StringComparison.OrdinalIgnoreCase))
            return NewsLinkDecision.AllowInApp;
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri))
            return NewsLinkDecision.Block;
        if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
            return NewsLinkDecision.Block;

        // IdnHost compares the punycode form, so a Unicode look-alike of an allowed host does not
        // match. A host must match exactly; subdomains outside the list go to the browser.
        var hostExact = Array.Exists(AllowedHosts, h =>
            string.Equals(h, uri.IdnHost, StringComparison.OrdinalIgnoreCase));
        if (!hostExact)
            return NewsLinkDecision.OpenInBrowser;
        // Plain http on an allowed host is sent to the browser rather than loaded in the app.
        if (uri.Scheme != Uri.UriSchemeHttps)
            return NewsLinkDecision.OpenInBrowser;
        // Sign-in style URLs on the portal's own hosts are also sent to the browser, even though
        // the host is allowed.
        if (PathLooksLikeSignIn(uri.AbsolutePath) || QueryLooksLikeSignIn(uri.Query))
            return NewsLinkDecision.OpenInBrowser;
        return NewsLinkDecision.AllowInApp;
    }

    /// <summary>
    /// These are prefix words. "auth" matches "auth", "auth.html" and "auth-callback", but not
    /// "author", because the next character is a letter.
    /// </summary>
    private static readonly string[] AuthWords =
        ["login", "logon", "signin", "sign-in", "sign_in", "auth", "oauth"];
    /// <summary>
    /// Exact words only match the whole segment, or the part before the first dot. "sessions.json"
    /// matches, "sessionsummary" does not.
    /// </summary>
    private static readonly string[] AuthExactWords =
        ["signup", "sign-up", "sign_up", "register", "registration", "sso", "session", "sessions",
         "logout", "log-in", "log_in"];
    private static readonly string[] AuthQueryKeys =
        ["returnurl", "return_url", "redirect_uri", "response_type", "client_id"];

    /// <summary>True when a path segment looks like a sign-in, sign-up, session, or OAuth entry point.
    /// Word-heads match case-insensitively and only at a non-letter boundary, so
    /// "loginteam" no longer trips the gate. Pure.</summary>
    public static bool PathLooksLikeSignIn(string path)
    {
        // Each path segment is judged on its own. "/news/login/x" trips on its second segment.
        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        foreach (var segment in segments)
        {
            // Percent-decode - an AbsolutePath can carry %6co%67in -> decoded login.
            var s = Uri.UnescapeDataString(segment).ToLowerInvariant();
            // A '.' ends the word ("auth.html") for the exact-word list; the part
            // before it must BE one of those words.
            var firstDot = s.IndexOf('.');
            // When firstDot is 0 (".login"), the whole segment is used as the head, so a leading
            // dot does not produce an empty head.
            var head = firstDot > 0 ? s[..firstDot] : s;
            if (Array.IndexOf(AuthExactWords, head) >= 0)
                return true;
            foreach (var word in AuthWords)
            {
                if (!s.StartsWith(word, StringComparison.Ordinal))
                    continue;
                if (s.Length == word.Length || !char.IsLetter(s[word.Length]))
                    return true;
            }
        }
        return false;
    }

    public static bool QueryLooksLikeSignIn(string query)
    {
        if (string.IsNullOrEmpty(query))
            return false;
        // Only the keys are checked, after percent-decoding, never the values. "?client%5Fid=x"
        // decodes to client_id and matches.
        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var i = pair.IndexOf('=');
            var key = Uri.UnescapeDataString(i < 0 ? pair : pair[..i]).ToLowerInvariant();
            if (Array.IndexOf(AuthQueryKeys, key) >= 0)
                return true;
        }
        return false;
    }
}

/// <summary>Decides whether the embedded WebView should be live. WPF passes explicit state;
/// keep policy logic in Core rather than a View/ViewModel predicate.</summary>
public static class NewsWebViewPolicy
{
    /// <summary>
    /// The WebView is live only while all three conditions hold. Any single one, such as game mode,
    /// turns it off.
    /// </summary>
    public static bool ShouldBeLive(bool pageVisible, bool gameModeOn, bool minimisedToTray) =>
        pageVisible && !gameModeOn && !minimisedToTray;
}
