/*
 * Finds and caches Steam header-image URLs by app id, saving the cache as JSON through the app
 * data store. GetCached reads only the cache. ResolveAsync, on a miss, queries the Steam store API
 * and checks the returned image URL against Steam CDN hosts. It then stores either that URL or an
 * empty string meaning the app has no art. All cache state sits behind one lock and EnsureLoaded
 * loads it on first use; above 500 entries the oldest-written are evicted first.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.Companion;

public class SteamArt
{
    public const string StorageFileName = "art.json";
    public const int MaxCacheEntries = 500;
    static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(250);
    static readonly Regex AppIdRegex = new Regex(@"^\d{1,10}\z", RegexOptions.CultureInvariant, RegexTimeout);
    static readonly HashSet<string> AllowedImageHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "cdn.akamai.steamstatic.com",
        "shared.akamai.steamstatic.com",
        "cdn.cloudflare.steamstatic.com"
    };

    static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { WriteIndented = true, PropertyNameCaseInsensitive = true };

    private readonly IAppDataStore _appDataStore;
    private readonly IImageFetcher _imageFetcher;
    private readonly ILogSink _log;

    /// <summary>
    /// Set before loading is tried, so a failed load is not retried for the life of the instance.
    /// </summary>
    private bool _loaded;
    private readonly object _sync = new object();
    
    /// <summary>
    /// Maps app id to image URL; an empty value is a negative entry, recording that Steam answered
    /// without usable art.
    /// </summary>
    private readonly Dictionary<string, string> _cache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds cache keys in write order, oldest first, and is used only for eviction. Reads never
    /// move a key, so this is not a recently-used order.
    /// </summary>
    private readonly List<string> _orderedKeys = new List<string>();

    public SteamArt(IAppDataStore appDataStore, IImageFetcher imageFetcher, ILogSink log = null)
    {
        _appDataStore = appDataStore ?? throw new ArgumentNullException(nameof(appDataStore));
        _imageFetcher = imageFetcher ?? throw new ArgumentNullException(nameof(imageFetcher));
        _log = log;
    }

    /// <summary>
    /// Can be called while already holding _sync because C# locks are reentrant on the same thread;
    /// the public readers call it inside their own lock.
    /// </summary>
    public void EnsureLoaded()
    {
        lock (_sync)
        {
            if (_loaded) return;
            _loaded = true;
            try
            {
                if (_appDataStore.Exists(StorageFileName))
                {
                    string json = _appDataStore.ReadText(StorageFileName);
                    if (!string.IsNullOrWhiteSpace(json))
                    {
                        var data = JsonSerializer.Deserialize<Dictionary<string, string>>(json, JsonOptions);
                        if (data != null)
                        {
                            foreach (var kvp in data)
                            {
                                if (string.IsNullOrWhiteSpace(kvp.Key) || kvp.Value == null) continue;
                                // A stored entry is kept only if it is empty (negative) or a URL
                                // that passes the same host check as a fresh lookup; anything else
                                // in the file is dropped.
                                if (kvp.Value.Length == 0 || IsValidImageUrl(kvp.Value))
                                {
                                    _cache[kvp.Key] = kvp.Value;
                                    _orderedKeys.Add(kvp.Key);
                                }
                            }
                            // The file may hold more entries than the limit, so trimming runs once
                            // after loading.
                            TrimCacheLocked();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log?.Log("WARN", "SteamArt: Failed to load art.json: " + ex.Message);
            }
        }
    }

    public string GetCached(string launcher, string appId)
    {
        if (!IsSteam(launcher) || !IsValidAppId(appId)) return null;

        lock (_sync)
        {
            EnsureLoaded();
            if (_cache.TryGetValue(appId, out string url))
            {
                // An empty cached value means art is known to be missing, so null is returned
                // without a network call.
                return string.IsNullOrEmpty(url) ? null : url;
            }
        }
        return null;
    }

    public async Task<string> ResolveAsync(string launcher, string appId, CancellationToken ct = default)
    {
        if (!IsSteam(launcher) || !IsValidAppId(appId)) return null;

        lock (_sync)
        {
            EnsureLoaded();
            if (_cache.TryGetValue(appId, out string url))
            {
                return string.IsNullOrEmpty(url) ? null : url;
            }
        }

        // The request runs outside the lock. Two concurrent misses for the same id may both fetch,
        // and the later write replaces the earlier one.
        string apiUrl = "https://store.steampowered.com/api/appdetails?filters=basic&appids=" + appId;
        string resolvedUrl = null;
        bool definitiveNoArt = false;

        try
        {
            string json = await _imageFetcher.FetchTextAsync(apiUrl, ct);
            if (!string.IsNullOrWhiteSpace(json))
            {
                resolvedUrl = ExtractHeaderImage(json, appId);
                // A negative entry is recorded only when the response names the app and has no
                // valid image; malformed or unrelated JSON leaves the cache alone so a later call
                // retries.
                definitiveNoArt = resolvedUrl == null && IsAnsweredWithoutImage(json, appId);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation of the caller's token propagates. Any other exception, including a
            // cancellation not caused by ct, is logged and gives null without caching.
            throw;
        }
        catch (Exception ex)
        {
            _log?.Log("WARN", "SteamArt: Lookup failed for " + appId + ": " + ex.Message);
            return null;
        }

        // Nothing to cache: the lookup neither found art nor showed that there is none.
        if (resolvedUrl == null && !definitiveNoArt) return null;

        lock (_sync)
        {
            EnsureLoaded();
            // Stores an empty string for no art, then rewrites the whole file on every recorded
            // result.
            RecordUrlLocked(appId, resolvedUrl ?? string.Empty);
            SaveLocked();
        }

        return resolvedUrl;
    }

    private static bool IsAnsweredWithoutImage(string json, string appId)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return false;
            if (!doc.RootElement.TryGetProperty(appId, out var app) || app.ValueKind != JsonValueKind.Object) return false;
            // Example: {"570":{"success":false}} with appId "570" returns true. A data object
            // whose header_image is missing, not a string or on a host that is not allowed also
            // returns true.
            if (app.TryGetProperty("success", out var success) && success.ValueKind == JsonValueKind.False) return true;
            if (!app.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object) return false;
            if (data.TryGetProperty("header_image", out var hdr) && hdr.ValueKind == JsonValueKind.String && IsValidImageUrl(hdr.GetString()))
                return false;
            return true;
        }
        catch
        {
            return false;
        }
    }
    
    public static string ExtractHeaderImage(string json, string appId)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // TryGetProperty throws on a non-object root and GetString throws on a non-string
            // value; the catch swallows both and gives null.
            if (!doc.RootElement.TryGetProperty(appId, out var appElement)) return null;
            if (!appElement.TryGetProperty("data", out var dataElement)) return null;
            if (!dataElement.TryGetProperty("header_image", out var headerElement)) return null;

            string url = headerElement.GetString();
            if (IsValidImageUrl(url)) return url;
        }
        catch { }
        return null;
    }

    public static bool IsValidImageUrl(string url)
    {
        // Requires an absolute https URL of at most 2048 characters whose host is listed or ends
        // in ".steamstatic.com". The suffix includes the leading dot, so a host like
        // notsteamstatic.com fails.
        if (string.IsNullOrWhiteSpace(url) || url.Length > 2048) return false;
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri)) return false;
        if (uri.Scheme != Uri.UriSchemeHttps) return false;
        string host = uri.Host;
        if (AllowedImageHosts.Contains(host)) return true;
        if (host.EndsWith(".steamstatic.com", StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    private void RecordUrlLocked(string appId, string url)
    {
        // Removing the key first moves an existing key to the end, so rewriting an entry renews
        // its place in eviction order.
        if (_cache.ContainsKey(appId)) _orderedKeys.Remove(appId);
        _cache[appId] = url;
        _orderedKeys.Add(appId);
        TrimCacheLocked();
    }

    private void TrimCacheLocked()
    {
        // Removes keys from the front until at most 500 remain; at 501 entries, the single
        // oldest-written key is evicted.
        while (_orderedKeys.Count > MaxCacheEntries)
        {
            string oldest = _orderedKeys[0];
            _orderedKeys.RemoveAt(0);
            _cache.Remove(oldest);
        }
    }

    private void SaveLocked()
    {
        try
        {
            // Only the dictionary is written. The eviction order is not saved and is rebuilt from
            // the file's key order on the next load.
            string json = JsonSerializer.Serialize(_cache, JsonOptions);
            _appDataStore.WriteTextAtomic(StorageFileName, json);
        }
        catch (Exception ex)
        {
            _log?.Log("WARN", "SteamArt: Failed to save art.json: " + ex.Message);
        }
    }

    /// <summary>
    /// Includes negative entries and triggers the lazy load.
    /// </summary>
    public int CacheCount
    {
        get
        {
            lock (_sync)
            {
                EnsureLoaded();
                return _cache.Count;
            }
        }
    }

    private static bool IsSteam(string launcher) => string.Equals(launcher, "steam", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Accepts 1 to 10 digits; \z rejects a trailing newline.
    /// </summary>
    private static bool IsValidAppId(string appId) => !string.IsNullOrWhiteSpace(appId) && AppIdRegex.IsMatch(appId);
}
