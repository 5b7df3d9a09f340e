/*
 * Wraps a text HTTP client and turns each site request into a result record. Content calls (news,
 * patch notes, calendar, track-game) and account calls (providers, handshake start and poll, QR
 * code) each build a URL from BaseUrl, send one request, and map the status code and JSON body to
 * success or to an error code and message. Library sync first reduces detected games to a
 * deduplicated, sanitised list with BuildSyncList, then posts it; the status call reuses
 * InterpretSyncReply to map its failures. The static parsers and property readers below are shared
 * by all these calls and hold no state, so any call can run on its own and in any order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Companion.Account;
using BeldaLin.Core.Companion.Library;
using BeldaLin.Core.Models;

namespace BeldaLin.Core.Companion;

/// <summary>
/// The launcher's doorway to the ElneTo backend. It does three things:
/// - it reads the site's content files (<c>/data/news-*.json</c>, <c>/data/patch-*.json</c>,
///   <c>/data/calendar.json</c>) and the track-game feed;
/// - it sends your library up and fetches your status (<c>/api/companion-sync</c>);
/// - it manages your web account (<c>/api/auth</c>).
/// The sync, status and QR calls need a pairing code (<c>wn_comp_</c>) or an account
/// token (<c>wn_usr_</c>). A failed request comes back as a result value, not an exception.
/// </summary>
public class SiteApi : ISiteApi
{
    /// <summary>
    /// The only base URL any request is built on, because NormalizeBaseUrl returns it on every
    /// path.
    /// </summary>
    public const string DefaultSiteUrl = "https://app.gamefeed.example";

    // Regex with a hard time limit so untrusted input can't hang a call.
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Does the actual GET and POST work; a reply with status 0 is read by the code below as "could
    /// not reach the site".
    /// </summary>
    private readonly IHttpText _httpText;
    /// <summary>
    /// Optional lookup for a configured site URL; it may be null, and it is invoked every time
    /// BaseUrl is read.
    /// </summary>
    private readonly Func<string?>? _baseUrlProvider;

    /// <summary>
    /// Wraps the settings store in a lambda, so each BaseUrl read calls settingsStore.Load(); a
    /// null store makes the lambda yield null.
    /// </summary>
    public SiteApi(IHttpText httpText, CompanionSettingsStore? settingsStore)
        : this(httpText, () => settingsStore?.Load().SiteUrl)
    {
    }

    // The URL lookup can be handed over directly; without one the default site is used.
    public SiteApi(IHttpText httpText, Func<string?>? baseUrlProvider = null)
    {
        // Unlike request failures, a missing HTTP client is a programming error and throws at
        // construction.
        _httpText = httpText ?? throw new ArgumentNullException(nameof(httpText));
        _baseUrlProvider = baseUrlProvider;
    }

    // Resolved on every call.
    public string BaseUrl => NormalizeBaseUrl(_baseUrlProvider?.Invoke());

    // Every value resolves to the default site, so a setting can never redirect the
    // connection somewhere else.
    public static string NormalizeBaseUrl(string? url)
    {
        // Null, empty and whitespace-only values are the common case when no site URL was ever
        // saved.
        if (string.IsNullOrWhiteSpace(url))
        {
            return DefaultSiteUrl;
        }
        // The trailing slash is stripped before parsing so that paths such as "/data/..." can be
        // appended without a double slash.
        if (!Uri.TryCreate(url.Trim().TrimEnd('/'), UriKind.Absolute, out var uri))
        {
            return DefaultSiteUrl;
        }
        if (uri.Scheme != Uri.UriSchemeHttps)
        {
            return DefaultSiteUrl;
        }
        return DefaultSiteUrl;
    }

    /// <summary>
    /// Fetches one news pack per key. A 200 reply with a non-empty JSON body is parsed; every other
    /// outcome becomes a failed result with an empty story list.
    /// </summary>
    public async Task<NewsApiResult> GetNewsAsync(string key, CancellationToken ct = default)
    {
        // An empty or whitespace key throws ArgumentException instead of returning a failed
        // result, so callers must check the key first.
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        // Escaping keeps the key inside one path segment; for example, the key "a b/c" becomes
        // "a%20b%2Fc".
        string url = BaseUrl + "/data/news-" + Uri.EscapeDataString(key) + ".json";
        // No headers are passed, so content files are fetched without any token.
        HttpResponseText response = await _httpText.GetAsync(url, null, ct);
        // 401 and 403 are both reported as "token_revoked", which callers can treat like the same
        // code from the sync calls.
        if (response.StatusCode == 401 || response.StatusCode == 403)
        {
            return new NewsApiResult(false, "token_revoked", "Authentication token was revoked.", Array.Empty<NewsStory>());
        }
        // A 200 reply with an empty body is not success; it falls to the generic failure with code
        // "http_200" unless the client supplied an error message.
        if (response.StatusCode == 200 && !string.IsNullOrWhiteSpace(response.Body))
        {
            // A misconfigured route can answer with an HTML page - never treat markup
            // as a successful story feed.
            if (response.Body.TrimStart().StartsWith('<'))
            {
                // The HTTP layer usually has no error message for a 200, so the code here is
                // usually "http_200".
                return new NewsApiResult(false, response.ErrorMessage ?? $"http_{response.StatusCode}", response.ErrorMessage, Array.Empty<NewsStory>());
            }
            // The key is passed on as the game title, so each parsed story is tagged with the key
            // it was fetched under.
            var stories = ParseStories(response.Body, isPatchFile: false, gameTitle: key);
            // Success can still carry zero stories when the pack parses but no record passes the
            // filters in ParseStories.
            return new NewsApiResult(true, null, null, stories);
        }
        return new NewsApiResult(false, response.ErrorMessage ?? $"http_{response.StatusCode}", response.ErrorMessage, Array.Empty<NewsStory>());
    }

    /// <summary>
    /// Same flow as GetNewsAsync, but against the patch-file path.
    /// </summary>
    public async Task<NewsApiResult> GetPatchAsync(string key, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        string url = BaseUrl + "/data/patch-" + Uri.EscapeDataString(key) + ".json";
        HttpResponseText response = await _httpText.GetAsync(url, null, ct);
        if (response.StatusCode == 401 || response.StatusCode == 403)
        {
            return new NewsApiResult(false, "token_revoked", "Authentication token was revoked.", Array.Empty<NewsStory>());
        }
        if (response.StatusCode == 200 && !string.IsNullOrWhiteSpace(response.Body))
        {
            if (response.Body.TrimStart().StartsWith('<'))
            {
                return new NewsApiResult(false, response.ErrorMessage ?? $"http_{response.StatusCode}", response.ErrorMessage, Array.Empty<NewsStory>());
            }
            // isPatchFile true makes ParseStories keep every valid record, not only patch-like or
            // kept headlines, and makes the default source name "Official".
            var stories = ParseStories(response.Body, isPatchFile: true, gameTitle: key);
            return new NewsApiResult(true, null, null, stories);
        }
        return new NewsApiResult(false, response.ErrorMessage ?? $"http_{response.StatusCode}", response.ErrorMessage, Array.Empty<NewsStory>());
    }

    /// <summary>
    /// Fetches the release calendar; the reply is mapped the same way as the news calls.
    /// </summary>
    public async Task<CalendarApiResult> GetCalendarAsync(CancellationToken ct = default)
    {
        string url = BaseUrl + "/data/calendar.json";
        HttpResponseText response = await _httpText.GetAsync(url, null, ct);
        if (response.StatusCode == 401 || response.StatusCode == 403)
        {
            return new CalendarApiResult(false, "token_revoked", "Authentication token was revoked.", Array.Empty<CalendarEntry>());
        }
        if (response.StatusCode == 200 && !string.IsNullOrWhiteSpace(response.Body))
        {
            if (response.Body.TrimStart().StartsWith('<'))
            {
                return new CalendarApiResult(false, response.ErrorMessage ?? $"http_{response.StatusCode}", response.ErrorMessage, Array.Empty<CalendarEntry>());
            }
            // 45 is the look-ahead in days, so only entries dated from today through 45 days ahead
            // are kept.
            var games = ParseCalendarEntries(response.Body, 45);
            return new CalendarApiResult(true, null, null, games);
        }
        return new CalendarApiResult(false, response.ErrorMessage ?? $"http_{response.StatusCode}", response.ErrorMessage, Array.Empty<CalendarEntry>());
    }

    /// <summary>
    /// Looks up stories for a free-text game title. The title is checked locally before any
    /// request, so invalid input never reaches the network.
    /// </summary>
    public async Task<TrackGameApiResult> TrackGameAsync(string title, CancellationToken ct = default)
    {
        // The 80-character cap matches the title cap used in BuildSyncList.
        if (string.IsNullOrWhiteSpace(title) || title.Length > 80)
        {
            return new TrackGameApiResult(false, "invalid_title", "Game title is invalid or too long.", Array.Empty<NewsStory>());
        }
        // Allowed are letters, digits, spaces and : ' & . , ! + - ( ). Using \z rather than $
        // rejects a trailing newline; for example, "Game (2)" passes and "Game<b>" fails.
        if (!Regex.IsMatch(title, @"^[\p{L}\p{N} :'&.,!+\-()]+\z", RegexOptions.None, RegexTimeout))
        {
            return new TrackGameApiResult(false, "invalid_title", "Game title contains invalid characters.", Array.Empty<NewsStory>());
        }

        // The title is escaped again for the query string, so spaces and ampersands reach the
        // server as data, not as extra parameters.
        string url = BaseUrl + "/api/track-game?title=" + Uri.EscapeDataString(title);
        HttpResponseText response = await _httpText.GetAsync(url, null, ct);
        if (response.StatusCode == 401 || response.StatusCode == 403)
        {
            return new TrackGameApiResult(false, "token_revoked", "Authentication token was revoked.", Array.Empty<NewsStory>());
        }
        if (response.StatusCode == 200 && !string.IsNullOrWhiteSpace(response.Body))
        {
            if (response.Body.TrimStart().StartsWith('<'))
            {
                return new TrackGameApiResult(false, response.ErrorMessage ?? $"http_{response.StatusCode}", response.ErrorMessage, Array.Empty<NewsStory>());
            }
            // The user-typed title, not a site key, becomes the GameTitle on every returned story.
            var stories = ParseStories(response.Body, isPatchFile: false, gameTitle: title);
            return new TrackGameApiResult(true, null, null, stories);
        }
        return new TrackGameApiResult(false, response.ErrorMessage ?? $"http_{response.StatusCode}", response.ErrorMessage, Array.Empty<NewsStory>());
    }

    /// <summary>
    /// Lists the sign-in provider ids the site offers. Success needs a JSON object with a
    /// "providers" array.
    /// </summary>
    public async Task<ProvidersApiResult> GetProvidersAsync(CancellationToken ct = default)
    {
        string url = BaseUrl + "/api/auth?action=providers";
        HttpResponseText response = await _httpText.GetAsync(url, null, ct);
        if (response.StatusCode == 401 || response.StatusCode == 403)
        {
            return new ProvidersApiResult(false, "token_revoked", "Authentication token was revoked.", Array.Empty<string>());
        }
        if (response.StatusCode == 200 && !string.IsNullOrWhiteSpace(response.Body))
        {
            // Any parse failure is swallowed here and reported through the generic failure below,
            // so a malformed body never throws to the caller.
            try
            {
                using JsonDocument doc = JsonDocument.Parse(response.Body);
                // A reply whose root is an object without a "providers" array also falls to the
                // failure result, not to an empty success.
                if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                    doc.RootElement.TryGetProperty("providers", out JsonElement providersEl) &&
                    providersEl.ValueKind == JsonValueKind.Array)
                {
                    var list = new List<string>();
                    foreach (JsonElement id in providersEl.EnumerateArray())
                    {
                        // Non-string and empty entries are skipped; for example, ["a", 3, "", "b"]
                        // yields ["a", "b"].
                        if (id.ValueKind == JsonValueKind.String)
                        {
                            string? s = id.GetString();
                            if (!string.IsNullOrEmpty(s))
                            {
                                list.Add(s);
                            }
                        }
                    }
                    return new ProvidersApiResult(true, null, null, list);
                }
            }
            catch
            {
                // fall through to the generic envelope error below
            }
        }
        return new ProvidersApiResult(false, response.ErrorMessage ?? $"http_{response.StatusCode}", response.ErrorMessage, Array.Empty<string>());
    }

    /// <summary>
    /// Starts a browser sign-in by posting an empty JSON object. A usable reply must carry a
    /// non-empty "session"; "confirm" and "providers" are optional.
    /// </summary>
    public async Task<HandshakeStartApiResult> CreateHandshakeAsync(CancellationToken ct = default)
    {
        string url = BaseUrl + "/api/auth?action=handshake_create";
        HttpResponseText response = await _httpText.PostJsonAsync(url, "{}", null, ct);
        if (response.StatusCode == 401 || response.StatusCode == 403)
        {
            return new HandshakeStartApiResult(false, "token_revoked", "Authentication token was revoked.", null, null, Array.Empty<string>());
        }
        if (response.StatusCode == 200 && !string.IsNullOrWhiteSpace(response.Body))
        {
            try
            {
                using JsonDocument doc = JsonDocument.Parse(response.Body);
                // Throwing here sends a non-object root down the same catch path as unparseable
                // JSON.
                if (doc.RootElement.ValueKind != JsonValueKind.Object)
                {
                    throw new JsonException("root");
                }
                string? session = TryGetStringProp(doc.RootElement, "session");
                string? confirm = TryGetStringProp(doc.RootElement, "confirm");
                var providers = new List<string>();
                if (doc.RootElement.TryGetProperty("providers", out JsonElement providersEl) &&
                    providersEl.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement id in providersEl.EnumerateArray())
                    {
                        if (id.ValueKind == JsonValueKind.String)
                        {
                            string? s = id.GetString();
                            if (!string.IsNullOrEmpty(s))
                            {
                                providers.Add(s);
                            }
                        }
                    }
                }
                // Without a session there is nothing to poll, so a 200 reply that lacks one falls
                // through to the failure mapping below.
                if (!string.IsNullOrEmpty(session))
                {
                    return new HandshakeStartApiResult(true, null, null, session, confirm, providers);
                }
            }
            catch
            {
                // fall through
            }
        }
        // Unlike most calls here, this failure text is built from the status code, not from the
        // client's error message; a 200 with a bad body lands in the default arm with "error 200".
        string fail = response.StatusCode switch
        {
            429 => "Too many sign-in attempts from this address. Try again in an hour.",
            503 => "Accounts aren't available on the site right now. You can still pair with a code.",
            0 => "Couldn't reach ElneTo. Check your internet connection.",
            _ => $"The site couldn't start the sign-in (error {response.StatusCode}).",
        };
        // The code is always "http_" plus the status, for example "http_429" or "http_0" when the
        // site could not be reached.
        return new HandshakeStartApiResult(false, $"http_{response.StatusCode}", fail, null, null, Array.Empty<string>());
    }

    /// <summary>
    /// Polls a sign-in session started by CreateHandshakeAsync. It returns pending, completed with
    /// a token and display name, expired, or a failure.
    /// </summary>
    public async Task<HandshakePollApiResult> PollHandshakeAsync(string session, CancellationToken ct = default)
    {
        // The session id is required; a blank one throws before any request.
        ArgumentException.ThrowIfNullOrWhiteSpace(session);
        string url = BaseUrl + "/api/auth?action=handshake_poll&session=" + Uri.EscapeDataString(session);
        HttpResponseText response = await _httpText.GetAsync(url, null, ct);
        if (response.StatusCode == 401 || response.StatusCode == 403)
        {
            return new HandshakePollApiResult(false, "token_revoked", "Authentication token was revoked.", false, false, null, null);
        }
        // 400, 404 and 410 all mean the session is gone, so the caller gets the "expired" code
        // with the expired flag set and can stop polling.
        if (response.StatusCode is 400 or 404 or 410)
        {
            return new HandshakePollApiResult(false, "expired", "The sign-in session has expired.", false, true, null, null);
        }
        if (response.StatusCode == 200 && !string.IsNullOrWhiteSpace(response.Body))
        {
            try
            {
                using JsonDocument doc = JsonDocument.Parse(response.Body);
                if (doc.RootElement.ValueKind != JsonValueKind.Object)
                {
                    throw new JsonException("root");
                }
                string? status = TryGetStringProp(doc.RootElement, "status");
                // Status values are compared case-insensitively, so "Completed" and "completed"
                // are treated the same.
                if (string.Equals(status, "completed", StringComparison.OrdinalIgnoreCase))
                {
                    // The token is passed on as read; it is not checked against the token format
                    // here.
                    string? token = TryGetStringProp(doc.RootElement, "token");
                    string? displayName = TryGetStringProp(doc.RootElement, "displayName");
                    if (string.IsNullOrEmpty(displayName))
                    {
                        // A missing or empty display name falls back to "Gamer", so callers always
                        // get a non-empty name on completion.
                        displayName = "Gamer";
                    }
                    return new HandshakePollApiResult(true, null, null, false, false, token, displayName);
                }
                if (string.Equals(status, "pending", StringComparison.OrdinalIgnoreCase))
                {
                    // Pending is a successful poll with the pending flag set and no token, so the
                    // caller should keep polling.
                    return new HandshakePollApiResult(true, null, null, true, false, null, null);
                }
            }
            catch
            {
                // fall through
            }
        }
        // Any other status value, or a body that is not an object, ends up as this generic
        // failure.
        return new HandshakePollApiResult(false, response.ErrorMessage ?? $"http_{response.StatusCode}", response.ErrorMessage, false, false, null, null);
    }

    /// <summary>
    /// Convenience overload: trims the detected games to the sync payload first, so the network
    /// overload only ever sees sanitised items.
    /// </summary>
    public Task<SyncApiResult> SyncGamesAsync(string? token, IReadOnlyList<DetectedGame> games, CancellationToken ct = default)
    {
        var synced = BuildSyncList(games);
        return SyncGamesAsync(token, synced, ct);
    }

    /// <summary>
    /// Sends the prepared list with one POST. The token decides both the endpoint and the body
    /// shape, and the reply is mapped by InterpretSyncReply.
    /// </summary>
    public async Task<SyncApiResult> SyncGamesAsync(string? token, IReadOnlyList<SyncedGameItem> games, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            // A missing token returns before any request, with zero counts and status 0 in the
            // result.
            return new SyncApiResult(false, "missing_token", "Not paired yet. Pair with the site to send your games.", 0, 0, null, null, 0);
        }
        string trimmed = token.Trim();
        // The format check runs on the trimmed token, so surrounding whitespace from a pasted code
        // is tolerated.
        if (!IsValidToken(trimmed))
        {
            return new SyncApiResult(false, "invalid_token_format", "That pairing code doesn't look right. It starts with wn_comp_ followed by 24 letters and numbers.", 0, 0, null, null, 0);
        }

        // Pairing codes go in the header and the body; account tokens in the header only.
        Dictionary<string, string>? headers = BuildHeaders(trimmed);
        // The prefix check is ordinal and case-sensitive, which matches IsValidToken's
        // lowercase-only pattern.
        bool isUser = trimmed.StartsWith("wn_usr_", StringComparison.Ordinal);
        string url = isUser ? BaseUrl + "/api/auth?action=sync_games" : BaseUrl + "/api/companion-sync";
        // Account tokens post {"games":[...]} to the auth endpoint; pairing codes post
        // {"token":"...","games":[...]} to the companion endpoint.
        string json = isUser
            ? JsonSerializer.Serialize(new { games })
            : JsonSerializer.Serialize(new { token = trimmed, games });
        HttpResponseText response = await _httpText.PostJsonAsync(url, json, headers, ct);
        // games.Count is passed as the fallback count, used when a successful reply omits "count".
        return InterpretSyncReply(response.StatusCode, response.Body, response.ErrorMessage, games.Count);
    }

    /// <summary>
    /// Reads pairing status and theme settings with the same token rules as sync. Only a 200 JSON
    /// object with "ok": true counts as success.
    /// </summary>
    public async Task<StatusApiResult> GetStatusAsync(string? token, CancellationToken ct = default)
    {
        // Unlike SyncGamesAsync, a missing token and a malformed token both give
        // "invalid_token_format".
        if (string.IsNullOrWhiteSpace(token) || !IsValidToken(token.Trim()))
        {
            return new StatusApiResult(false, "invalid_token_format", "That pairing code doesn't look right. It starts with wn_comp_ followed by 24 letters and numbers.", 0, 0, null, null, 0);
        }

        // BuildHeaders picks the header from the AccountRules checks, so which header is sent
        // depends on those checks, not on IsValidToken.
        Dictionary<string, string>? headers = BuildHeaders(token.Trim());
        string url = BaseUrl + "/api/companion-sync?action=status";
        HttpResponseText response = await _httpText.GetAsync(url, headers, ct);

        if (response.StatusCode == 401 || response.StatusCode == 403)
        {
            return new StatusApiResult(false, "token_revoked", "Your pairing was removed on the site, so nothing was sent. Pair again to keep syncing.", 0, 0, null, null, 0);
        }

        // Markup at 200 skips parsing here and is later mapped by InterpretSyncReply to
        // "not_sync_service".
        if (response.StatusCode == 200 && !string.IsNullOrWhiteSpace(response.Body) && !response.Body.TrimStart().StartsWith('<'))
        {
            // Parse success envelope
            try
            {
                using JsonDocument doc = JsonDocument.Parse(response.Body);
                JsonElement root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                {
                    throw new JsonException("root");
                }

                // Only a literal JSON true counts; a string "true", a number or a missing "ok"
                // falls through to the error mapping.
                if (TryGetBoolProp(root, "ok") == true)
                {
                    int count = TryGetIntProp(root, "count") ?? 0;
                    long lastSync = TryGetLongProp(root, "lastSync") ?? 0L;
                    // The older field names "colorTheme" and "fontId" are read when "theme" or
                    // "font" are missing or not strings.
                    string? theme = TryGetStringProp(root, "theme") ?? TryGetStringProp(root, "colorTheme");
                    string? font = TryGetStringProp(root, "font") ?? TryGetStringProp(root, "fontId");
                    long themeUpdatedAt = TryGetLongProp(root, "themeUpdatedAt") ?? 0L;

                    return new StatusApiResult(true, null, "Paired with ElneTo", count, lastSync, theme, font, themeUpdatedAt);
                }
            }
            catch
            {
                // fall through to the error mapping below
            }
        }

        // Reuse the sync error mapping, then map to a status result
        var mapped = InterpretSyncReply(response.StatusCode, response.Body, response.ErrorMessage, 0);
        // Only the code and message are kept from the mapped reply; counts and theme fields are
        // reset to their empty values.
        return new StatusApiResult(false, mapped.Error, mapped.Message, 0, 0, null, null, 0);
    }

    /// <summary>
    /// Asks the site for a one-time phone link code. Only an account token qualifies, and the reply
    /// must carry a "code" of 64 lowercase hex characters.
    /// </summary>
    public async Task<QrCodeApiResult> GetQrCodeAsync(string? token, CancellationToken ct = default)
    {
        // Pairing codes are rejected here before any request, since only the account check is
        // applied.
        if (string.IsNullOrWhiteSpace(token) || !AccountRules.IsValidUserToken(token.Trim()))
        {
            return new QrCodeApiResult(false, "user_token_required", "A user account token is required for phone QR links.", null);
        }

        Dictionary<string, string>? headers = BuildHeaders(token.Trim());
        string url = BaseUrl + "/api/auth?action=qr_code";
        HttpResponseText response = await _httpText.PostJsonAsync(url, "{}", headers, ct);

        if (response.StatusCode == 401 || response.StatusCode == 403)
        {
            return new QrCodeApiResult(false, "token_revoked", "Authentication token was revoked.", null);
        }

        if (response.StatusCode == 200 && !string.IsNullOrWhiteSpace(response.Body))
        {
            try
            {
                using JsonDocument doc = JsonDocument.Parse(response.Body);
                if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                    doc.RootElement.TryGetProperty("code", out JsonElement codeEl) &&
                    codeEl.ValueKind == JsonValueKind.String)
                {
                    string? code = codeEl.GetString();
                    // The strict pattern rejects uppercase hex, surrounding whitespace and any
                    // other length, so only a code of exactly 64 lowercase hex characters is
                    // returned.
                    if (!string.IsNullOrEmpty(code) && Regex.IsMatch(code, "^[0-9a-f]{64}\\z", RegexOptions.None, RegexTimeout))
                    {
                        return new QrCodeApiResult(true, null, null, code);
                    }
                }
            }
            catch
            {
                // fall through to error below
            }
        }

        return new QrCodeApiResult(false, response.ErrorMessage ?? $"http_{response.StatusCode}", response.ErrorMessage, null);
    }

    // Auth header: account tokens get the user header, pairing codes the companion header.
    // Protected (dpapi:) values are never sent.
    public static Dictionary<string, string>? BuildHeaders(string? token)
    {
        // Null means "send no auth header"; the GET and POST helpers receive it unchanged.
        if (string.IsNullOrWhiteSpace(token))
        {
            return null;
        }
        string trimmed = token.Trim();
        if (trimmed.StartsWith("dpapi:", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        // A token that matches neither AccountRules check gets an empty dictionary rather than
        // null, so the request still goes out with no auth header.
        var headers = new Dictionary<string, string>();
        if (AccountRules.IsValidUserToken(trimmed))
        {
            headers["X-User-Token"] = trimmed;
        }
        else if (AccountRules.IsValidPairingCode(trimmed))
        {
            headers["X-Companion-Token"] = trimmed;
        }
        return headers;
    }

    // Format check for a pairing code (24 lowercase hex chars after the prefix) or an
    // account token (32 lowercase hex chars after the prefix).
    public static bool IsValidToken(string? token)
    {
        // Whitespace-only input is rejected up front, so the regex never sees an empty string.
        if (string.IsNullOrWhiteSpace(token))
        {
            return false;
        }
        try
        {
            // Both prefixes require lowercase hex; for example, "wn_comp_" plus 24 characters that
            // include "A" fails, and so does a 25-character tail, because of \z.
            return Regex.IsMatch(token.Trim(), @"^(wn_comp_[0-9a-f]{24}|wn_usr_[0-9a-f]{32})\z", RegexOptions.None, RegexTimeout);
        }
        catch (RegexMatchTimeoutException)
        {
            return false;
        }
    }

    /// <summary>
    /// Turns one sync reply into a <see cref="SyncApiResult"/>. HTTP errors are never
    /// mistaken for success, and markup from a wrong address is never mistaken for a
    /// sync answer.
    /// </summary>
    public static SyncApiResult InterpretSyncReply(int status, string? body, string? netError, int sentCount)
    {
        // Leading whitespace is ignored, so a body that starts with a newline and then "<html"
        // still counts as markup.
        bool looksLikeMarkup = body != null && body.TrimStart().StartsWith('<');
        JsonDocument? parsed = null;
        if (!string.IsNullOrWhiteSpace(body) && !looksLikeMarkup)
        {
            try
            {
                // Parse failures are swallowed; parsed stays null and the reply is treated as
                // having no usable JSON.
                parsed = JsonDocument.Parse(body);
            }
            catch
            {
            }
            // A valid JSON array or scalar is disposed here and treated like no JSON, so every
            // later step can assume an object root.
            if (parsed != null && parsed.RootElement.ValueKind != JsonValueKind.Object)
            {
                parsed.Dispose();
                parsed = null;
            }
        }
        using JsonDocument? doc = parsed;

        // The server's "error" field can override the HTTP status; for example, "token_revoked"
        // with status 400 is still reported as revoked.
        string? errorCode = doc is not null ? TryGetStringProp(doc.RootElement, "error") : null;

        // Success is checked first and needs all three: status 200, an object body, and "ok" set
        // to true.
        if (status == 200 && doc is not null)
        {
            if (TryGetBoolProp(doc.RootElement, "ok") == true)
            {
                // When the server omits "count" the sent count is reported; for example, sending 3
                // games and getting back {"ok":true} gives the message "Sent 3 games".
                int count = TryGetIntProp(doc.RootElement, "count") ?? sentCount;
                string? theme = TryGetStringProp(doc.RootElement, "theme")
                                ?? TryGetStringProp(doc.RootElement, "colorTheme");
                string? font = TryGetStringProp(doc.RootElement, "font")
                               ?? TryGetStringProp(doc.RootElement, "fontId");
                long themeUpdatedAt = TryGetLongProp(doc.RootElement, "themeUpdatedAt") ?? 0L;
                return new SyncApiResult(true, null,
                    $"Sent {count} game{(count == 1 ? "" : "s")} to ElneTo", count, status, theme, font, themeUpdatedAt);
            }
        }

        // Status 0 means no HTTP reply came back at all, so it is checked before any
        // status-specific mapping.
        if (status == 0)
        {
            return new SyncApiResult(false, "network_error",
                "Couldn't reach ElneTo. Check your internet connection; the app will try again later.", 0, 0, null, null, 0);
        }
        if (status == 401 || status == 403 || errorCode == "token_revoked")
        {
            return new SyncApiResult(false, "token_revoked",
                "Your pairing was removed on the site, so nothing was sent. Pair again to keep syncing.", 0, status, null, null, 0);
        }
        if (status == 404)
        {
            return new SyncApiResult(false, "not_found",
                "The site's sync address wasn't found (error 404). Nothing was sent. Check the site address in Settings.", 0, status, null, null, 0);
        }
        if (status == 429)
        {
            return new SyncApiResult(false, "too_many",
                "The site is limiting syncs right now (too many this hour). Nothing was sent; try again later.", 0, status, null, null, 0);
        }
        // This also catches a 200 object whose "ok" is not true only when no JSON object was
        // parsed; a 200 object without "ok" falls through to the generic refusal below.
        if (status == 200 && doc is null)
        {
            return new SyncApiResult(false, "not_sync_service",
                "The site answered with a web page instead of the sync service. Nothing was sent. Check the site address in Settings.", 0, status, null, null, 0);
        }
        // Every 5xx status is mapped to one server_error code that carries the actual status in
        // its message.
        if (status >= 500)
        {
            return new SyncApiResult(false, "server_error",
                $"The site had a problem (error {status}). Nothing was sent; try again later.", 0, status, null, null, 0);
        }

        // Remaining statuses use the server's error code when present; for example, 400 with
        // {"error":"bad_games","message":"Too many"} gives code "bad_games" and the message "The
        // site refused the sync: Too many".
        string code = errorCode ?? $"http_{status}";
        string? serverMessage = doc is not null ? TryGetStringProp(doc.RootElement, "message") : null;
        string message = string.IsNullOrEmpty(serverMessage)
            ? $"The site refused the sync (error {status}). Nothing was sent."
            : "The site refused the sync: " + serverMessage;
        return new SyncApiResult(false, code, message, 0, status, null, null, 0);
    }

    // Builds the sync payload: keeps games with a usable title and launcher, derives an
    // id where a game has none, cleans ids and app ids, keeps only allowed launch links,
    // drops duplicate ids and caps at 600 entries.
    public static List<SyncedGameItem> BuildSyncList(IEnumerable<LibraryGame>? games)
    {
        // LibraryGame entries are converted to DetectedGame and go through the same filter, so
        // both overloads produce the same payload rules.
        if (games == null)
        {
            return new List<SyncedGameItem>();
        }
        return BuildSyncList(games.Select(g => g.ToDetectedGame()));
    }

    public static List<SyncedGameItem> BuildSyncList(IEnumerable<DetectedGame>? games)
    {
        var list = new List<SyncedGameItem>();
        if (games == null)
        {
            return list;
        }
        // Case-insensitive, so "Steam-Abc" and "steam-abc" count as the same id and only the first
        // one is kept.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (DetectedGame g in games)
        {
            // Null entries and games without a title are skipped without error.
            if (g == null || string.IsNullOrWhiteSpace(g.Title))
            {
                continue;
            }
            string title = g.Title.Trim();
            // Titles shorter than two characters after trimming are dropped; longer ones are cut
            // to 80 characters with no ellipsis, unlike Clean.
            if (title.Length < 2)
            {
                continue;
            }
            if (title.Length > 80)
            {
                title = title.Substring(0, 80);
            }
            // A missing launcher becomes "custom". A present one is only lowercased, so "Epic
            // Games" fails the pattern below because of its space, and that game is skipped.
            string launcher = !string.IsNullOrEmpty(g.Launcher) ? g.Launcher!.ToLowerInvariant() : "custom";
            string idSafe;
            try
            {
                // The launcher must be 2 to 20 ASCII lowercase letters; it becomes the id prefix
                // and the Launcher field, so it is checked before either is built.
                if (!Regex.IsMatch(launcher, @"^[a-z]{2,20}\z", RegexOptions.CultureInvariant, RegexTimeout))
                {
                    continue;
                }
                string idSlug = string.Empty;
                if (string.IsNullOrEmpty(g.Id))
                {
                    // A derived id is the launcher, a dash and a slug of the title; for example,
                    // launcher "steam" gives an id starting with "steam-".
                    string slug = SiteKeys.WnSlug(title);
                    if (string.IsNullOrEmpty(slug))
                    {
                        byte[] d = SHA256.HashData(Encoding.UTF8.GetBytes(title.ToLowerInvariant()));
                        slug = "t" + Convert.ToHexString(d).Substring(0, 12).ToLowerInvariant();
                    }
                    idSlug = slug;
                }
                string id = string.IsNullOrEmpty(g.Id) ? launcher + "-" + idSlug : g.Id;
                // Each run of disallowed characters becomes a single dash; for example, "my
                // game/2" becomes "my-game-2".
                idSafe = Regex.Replace(id, @"[^A-Za-z0-9._:-]+", "-", RegexOptions.None, RegexTimeout);
            }
            catch (RegexMatchTimeoutException)
            {
                // A regex timeout skips the whole game rather than sending an unsanitised id.
                continue;
            }
            // The id is cut to 80 characters before the duplicate check, so two ids that differ
            // only after character 80 collapse into one entry.
            if (idSafe.Length > 80)
            {
                idSafe = idSafe.Substring(0, 80);
            }
            if (seen.Add(idSafe) == false)
            {
                continue;
            }
            string? appId = g.AppId;
            if (!string.IsNullOrEmpty(appId))
            {
                try
                {
                    // Unlike ids, disallowed characters are removed from app ids with no dash in
                    // their place; for example, "123 456" becomes "123456".
                    appId = Regex.Replace(appId, @"[^A-Za-z0-9._:-]+", "", RegexOptions.None, RegexTimeout);
                }
                catch (RegexMatchTimeoutException)
                {
                    appId = "";
                }
                if (appId.Length > 60)
                {
                    appId = appId.Substring(0, 60);
                }
                // An app id that ends up empty or equals "unknown" in any case is sent as null.
                if (appId.Length == 0 || string.Equals(appId, "unknown", StringComparison.OrdinalIgnoreCase))
                {
                    appId = null;
                }
            }
            string? launchUri = g.LaunchUri;
            if (string.IsNullOrEmpty(launchUri))
            {
                // A launch link is built from the launcher and the cleaned app id only when the
                // game has none of its own.
                launchUri = BuildLauncherUri(launcher, appId);
            }
            // Supplied and built links alike must pass the allow check; any other link is sent as
            // null while the game itself is still synced.
            if (!IsValidLauncherUri(launchUri))
            {
                launchUri = null;
            }
            long? lastMs = null;
            if (g.LastPlayed is DateTime lp)
            {
                // Converts to Unix milliseconds; DateTime.ToUniversalTime treats an Unspecified
                // kind as local time before converting.
                lastMs = (long)(lp.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
            }
            list.Add(new SyncedGameItem
            {
                Id = idSafe,
                Title = title,
                Launcher = launcher,
                AppId = appId,
                LaunchUri = launchUri,
                LastPlayedMs = lastMs,
            });
            // The limit is checked after adding, so the list holds at most 600 items and later
            // games are ignored.
            if (list.Count >= 600)
            {
                break;
            }
        }
        return list;
    }

    // Only launch links of an allowed shape are sent.
    public static bool IsValidLauncherUri(string? uri) => LaunchLinks.IsAllowedLaunchUri(uri);

    public static string? BuildLauncherUri(string launcher, string? appId)
        => LaunchLinks.BuildLaunchUri(launcher, appId);

    /// <summary>
    /// Parses a ElneTo news pack into story rows. Records without a title or a web
    /// link, or timestamped more than an hour ahead, are skipped; a malformed pack yields
    /// an empty list. Outside patch files, a record is only kept when it looks like patch
    /// notes or its headline is one the page keeps.
    /// </summary>
    public static List<NewsStory> ParseStories(string? json, bool isPatchFile, string? gameTitle,
                                               DateTime? nowUtc = null)
    {
        // Each early return yields an empty list, never null.
        var stories = new List<NewsStory>();
        if (string.IsNullOrWhiteSpace(json))
        {
            return stories;
        }
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return stories;
            }
            if (!root.TryGetProperty("items", out JsonElement items) || items.ValueKind != JsonValueKind.Array)
            {
                return stories;
            }

            // Tests can pin the current time through nowUtc; the cut-off is an hour past it, in
            // Unix milliseconds.
            long now = (long)((nowUtc ?? DateTime.UtcNow) - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc))
                .TotalMilliseconds;
            foreach (JsonElement el in items.EnumerateArray())
            {
                try
                {
                    if (el.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }
                    string? title = TryGetStringProp(el, "title");
                    string? raw = TryGetStringProp(el, "rawTitle");
                    string? link = TryGetStringProp(el, "url");
                    string t = Clean(title, 220) ?? "";
                    string rawT = Clean(raw, 220) ?? "";
                    // A record needs a non-empty cleaned title and an http or https link, or it is
                    // skipped.
                    if (string.IsNullOrEmpty(t) || !IsWebLink(link))
                    {
                        continue;
                    }
                    // A missing, non-numeric or non-positive timestamp skips the record, since
                    // stories without a time can't be ordered.
                    long ts = TryGetLongProp(el, "timestamp") ?? 0L;
                    if (ts <= 0)
                    {
                        continue;
                    }
                    // Values below 10^12 are read as seconds; for example, 1700000000 becomes
                    // 1700000000000 ms.
                    if (ts > 0 && ts < 1000000000000L)
                    {
                        // Timestamps in seconds are turned into milliseconds.
                        ts *= 1000L;
                    }
                    // Records dated more than 3,600,000 ms past now are dropped, which allows for
                    // small clock differences.
                    if (ts <= 0 || ts > now + 60L * 60 * 1000)
                    {
                        continue;
                    }
                    bool recordPatch = SiteKeys.LooksLikePatchNotes(t);
                    // In news packs a record is kept only when it looks like patch notes or
                    // SiteKeys.PageKeepsHeadline accepts it; patch files keep every valid record.
                    if (!isPatchFile && !recordPatch && !SiteKeys.PageKeepsHeadline(t))
                    {
                        continue;
                    }

                    // "text" is read only when "summary" is missing or not a string.
                    string? summary = TryGetStringProp(el, "summary") ?? TryGetStringProp(el, "text");
                    string? thumb = TryGetStringProp(el, "image");
                    string? source = TryGetStringProp(el, "source");
                    stories.Add(new NewsStory
                    {
                        Id = TryGetStringProp(el, "id") ?? link,
                        Title = t,
                        RawTitle = !string.IsNullOrEmpty(rawT) ? rawT : t,
                        Summary = Clean(summary, 240),
                        Url = link,
                        ImageUrl = !string.IsNullOrEmpty(thumb) && IsWebLink(thumb) && thumb.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                            ? thumb : null,
                        SourceName = Clean(source, 40) ?? (isPatchFile ? "Official" : "News"),
                        Timestamp = ts,
                        IsPatchNote = recordPatch,
                        GameTitle = gameTitle,
                    });
                }
                catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException or RegexMatchTimeoutException)
                {
                }
            }
        }
        catch
        {
        }
        return stories;
    }

    /// Parses /data/calendar.json into window-filtered, soonest-first entries.
    public static List<CalendarEntry> ParseCalendarEntries(string? json, int days = 45, DateTime? todayLocal = null)
    {
        // Each early return yields an empty list, never null.
        var list = new List<CalendarEntry>();
        if (string.IsNullOrWhiteSpace(json))
        {
            return list;
        }
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return list;
            }
            if (!root.TryGetProperty("games", out JsonElement games) || games.ValueKind != JsonValueKind.Array)
            {
                return list;
            }

            // Tests can pin the day through todayLocal; the time of day is dropped so the day
            // difference counts whole calendar days.
            DateTime today = (todayLocal ?? DateTime.Today).Date;
            foreach (JsonElement el in games.EnumerateArray())
            {
                try
                {
                    if (el.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }
                    string? title = TryGetStringProp(el, "title");
                    string? iso = TryGetStringProp(el, "isoDate");
                    string? cleaned = Clean(title, 80);
                    if (string.IsNullOrEmpty(cleaned) || string.IsNullOrEmpty(iso))
                    {
                        continue;
                    }
                    // Entries marked approximate are left out, because only an exact date can give
                    // a day count.
                    if (el.TryGetProperty("approximate", out JsonElement approx) && approx.ValueKind == JsonValueKind.True)
                    {
                        continue;
                    }
                    // The date must be exactly yyyy-MM-dd; for example, "2-5" and ISO strings with
                    // a time part are skipped.
                    if (!DateTime.TryParseExact(iso, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                                                DateTimeStyles.None, out DateTime exact))
                    {
                        continue;
                    }
                    // The window is inclusive at both ends: 0 means today and days means the last
                    // kept day, so with 45 an entry 46 days ahead is dropped.
                    int daysRemaining = (exact.Date - today).Days;
                    if (daysRemaining < 0 || daysRemaining > days)
                    {
                        continue;
                    }

                    string? steamUrl = TryGetStringProp(el, "steamUrl");
                    string? sourceUrl = TryGetStringProp(el, "sourceUrl");
                    string? link = null;
                    // The Steam link wins over the source link; each is used only if it is an http
                    // or https URL.
                    if (!string.IsNullOrEmpty(steamUrl) && IsWebLink(steamUrl)) link = steamUrl;
                    else if (!string.IsNullOrEmpty(sourceUrl) && IsWebLink(sourceUrl)) link = sourceUrl;
                    string? img = TryGetStringProp(el, "imageUrl");
                    string? type = TryGetStringProp(el, "type");
                    // The display date falls back to the ISO string when "date" is missing or not
                    // a string.
                    string? dateStr = TryGetStringProp(el, "date") ?? iso;

                    list.Add(new CalendarEntry
                    {
                        GameTitle = cleaned,
                        DateString = dateStr,
                        ExactDate = exact,
                        DaysRemaining = daysRemaining,
                        ImageUrl = !string.IsNullOrEmpty(img) && IsWebLink(img) && img.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                            ? img : null,
                        Url = link,
                        Type = type,
                    });
                }
                catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException or RegexMatchTimeoutException)
                {
                    // Skip malformed rows
                }
            }

            // Soonest first; List.Sort is not stable, so entries on the same day have no fixed
            // order.
            list.Sort((a, b) => a.DaysRemaining.CompareTo(b.DaysRemaining));
        }
        catch
        {
            // Fall back to an empty list
        }
        return list;
    }

    internal static string? TryGetStringProp(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        // Only JSON strings count; a number or null value gives null, the same as a missing
        // property.
        return obj.TryGetProperty(name, out JsonElement e) && e.ValueKind == JsonValueKind.String
            ? e.GetString() : null;
    }

    internal static bool? TryGetBoolProp(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out JsonElement e))
        {
            return null;
        }
        return e.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null,
        };
    }

    internal static int? TryGetIntProp(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out JsonElement e))
        {
            return null;
        }
        // Only integers that fit in an int are returned; for example, 3.5 and 3000000000 give
        // null.
        return e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out int n) ? n : null;
    }

    internal static long? TryGetLongProp(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out JsonElement e))
        {
            return null;
        }
        if (e.ValueKind == JsonValueKind.Number)
        {
            // Integers that fit in a long are accepted; fractional values give null.
            return e.TryGetInt64(out long n) ? n : null;
        }
        // numbers written as strings are accepted too
        if (e.ValueKind == JsonValueKind.String && long.TryParse(e.GetString(), out long n2))
        {
            return n2;
        }
        return null;
    }

    /// <summary>
    /// Only absolute http or https URLs under 2000 characters pass; relative paths and other
    /// schemes fail.
    /// </summary>
    public static bool IsWebLink([NotNullWhen(true)] string? url) =>
        !string.IsNullOrEmpty(url) && url!.Length < 2000
        && Uri.TryCreate(url, UriKind.Absolute, out var u)
        && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp);

    /// <summary>
    /// Collapses each whitespace run to one space, trims, and caps the length; an empty result
    /// comes back as null so callers can use ?? defaults.
    /// </summary>
    public static string? Clean(string? s, int max)
    {
        if (string.IsNullOrEmpty(s))
        {
            return null;
        }
        try
        {
            s = Regex.Replace(s, @"\s+", " ", RegexOptions.None, RegexTimeout).Trim();
        }
        catch (RegexMatchTimeoutException)
        {
            // best-effort cleanup, keep what we have
        }
        if (s.Length > max)
        {
            // The cut keeps max - 1 characters plus an ellipsis, so the result never exceeds max;
            // for example, a 300-character title with max 220 becomes 219 characters plus "…".
            s = s.Substring(0, max - 1).TrimEnd() + "…";
        }
        return s.Length > 0 ? s : null;
    }
}
