using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Platform;

namespace BeldaLin.Core.Catalogue;

/// <summary>
/// The online safe list. Download, validation and caching happen here; feature
/// catalogues consume only the returned/read values.
/// </summary>
public class OnlineSafeList
{
    public const string CacheFileName = "safe-list-cache.json";
    public const string TimestampFileName = "safe-list-timestamp.txt";
    public const string OnlineReasonPrefix = "Checked list (online): ";
    public const int MaxBytes = 256 * 1024;
    private const string FailureTimestampPrefix = "fail:";

    public static readonly Uri DefaultUrl = new("https://safelist.example/hub/safe-list.json");
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan RefreshInterval = TimeSpan.FromHours(24);
    public static readonly TimeSpan FailureBackoffInterval = TimeSpan.FromHours(1);
    public const int ExpectedVersion = 1;
    public const int MaxNameLength = 128;
    public const int MaxReasonLength = 300;
    public const int MaxServices = 500;
    public const int MaxApps = 500;

    private static readonly HashSet<string> AllowedBuckets = new(StringComparer.OrdinalIgnoreCase) { "Cage", "Close", "Freeze", "Other" };

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    private readonly IAppDataStore _appDataStore;
    private readonly IHttpFetcher _httpFetcher;
    private readonly IClock _clock;
    private readonly Func<Boolean>? _isEnabledProvider;
    private readonly Uri _url;
    private Task<Boolean>? _inFlightRefresh;
    private DateTime? _lastAttemptUtc;
    private Boolean _lastAttemptSucceeded;

    /// <summary>
    /// Master switch; the optional provider supplied at construction can disable it further.
    /// </summary>
    private Boolean _isEnabled;
    public Boolean IsEnabled
    {
        get => _isEnabled && (_isEnabledProvider?.Invoke() ?? true);
        set => _isEnabled = value;
    }

    private readonly object _refreshLock = new();

    public OnlineSafeList(
        IAppDataStore appDataStore,
        IHttpFetcher httpFetcher,
        IClock? clock = null,
        Func<Boolean>? isEnabled = null,
        Uri? url = null)
    {
        _appDataStore = appDataStore ?? throw new ArgumentNullException(nameof(appDataStore));
        _httpFetcher = httpFetcher ?? throw new ArgumentNullException(nameof(httpFetcher));
        _clock = clock ?? new RealClock();
        _isEnabledProvider = isEnabled;
        _url = url ?? DefaultUrl;
    }

    /// <summary>
    /// Completes after one download/validate/cache attempt has finished.
    /// Returns true only when a valid list was stored; every failure is swallowed so the caller
    /// can treat a missing, stale, unreachable, or tampered source as "fall back to built-in".
    /// </summary>
    public Task<Boolean> RefreshAsync()
    {
        lock (_refreshLock)
        {
            // A finished or absent task starts a new attempt; a running one is shared, so
            // concurrent callers get the same result and only one fetch happens at a time.
            if (_inFlightRefresh is null || _inFlightRefresh.IsCompleted)
            {
                _inFlightRefresh = RefreshCoreAsync();
            }
            return _inFlightRefresh;
        }
    }

    private async Task<Boolean> RefreshCoreAsync()
    {
        // MinValue marks "clock not read yet", so the catch block can tell an early failure from a
        // failed fetch.
        DateTime now = DateTime.MinValue;
        Boolean attemptedFetch = false;
        try
        {
            if (!IsEnabled)
            {
                return false;
            }
            now = _clock.UtcNow;
            if (IsRecentAttempt(now))
            {
                return false;
            }
            attemptedFetch = true;
            string json = await _httpFetcher.GetStringAsync(_url, MaxBytes, DefaultTimeout).ConfigureAwait(false);
            // The JSON is parsed only to validate it; the cache keeps the exact downloaded text so
            // a later Load re-runs the same validation on the same bytes.
            if (ValidateAndParse(json) is null || json is null)
            {
                RecordAttempt(now, false);
                return false;
            }
            _appDataStore.WriteTextAtomic(CacheFileName, json);
            RecordAttempt(now, true);
            return true;
        }
        catch
        {
            // Only attempts that reached the fetch are recorded, so a disabled switch or a
            // rate-limit skip never pushes the next allowed attempt further out.
            if (attemptedFetch && now != DateTime.MinValue)
            {
                RecordAttempt(now, false);
            }
            return false;
        }
        finally
        {
            // Clearing under the same lock that RefreshAsync uses; if the body completed
            // synchronously, this runs before the assignment there, which then stores an
            // already-completed task that the next call replaces.
            lock (_refreshLock)
            {
                _inFlightRefresh = null;
            }
        }
    }

    private void RecordAttempt(DateTime nowUtc, Boolean succeeded)
    {
        _lastAttemptUtc = nowUtc;
        _lastAttemptSucceeded = succeeded;
        try
        {
            var iso = nowUtc.ToString("O", CultureInfo.InvariantCulture);
            // A failure is written as "fail:" plus the round-trip timestamp, which selects the
            // one-hour backoff instead of the 24-hour interval on the next check.
            _appDataStore.WriteTextAtomic(TimestampFileName, succeeded ? iso : FailureTimestampPrefix + iso);
        }
        catch
        {
            // In-memory rate limiting remains for this process; the next launch retries the fetch.
        }
    }

    /// <summary>
    /// Load, validate, and return the cached list — the synchronous "read the last
    /// good cached online list at construction" path. Any failure (missing file, bad JSON) yields
    /// <c>null</c>, i.e. "use only the built-in catalogue".
    /// </summary>
    public OnlineSafeListData? Load()
    {
        try
        {
            if (!IsEnabled)
            {
                return null;
            }
            if (!_appDataStore.Exists(CacheFileName))
            {
                return null;
            }
            return ValidateAndParse(_appDataStore.ReadText(CacheFileName));
        }
        catch
        {
            // Malformed cache must not take down startup; callers fall back to built-ins.
            return null;
        }
    }

    /// <summary>
    /// Validation rules: version must be 1 and the service and app counts are bounded;
    /// every service name and reason must be non-blank and within its length limit; every app
    /// needs a matcher, a known bucket, a bounded reason, at least one file name, and non-blank,
    /// bounded matcher values. Any violation, or input that is not valid JSON, rejects the whole
    /// list (<c>null</c>), so the caller treats it as absent.
    /// </summary>
    public static OnlineSafeListData? ValidateAndParse(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }
        try
        {
            // Responses are capped at fetch time; re-check here so cached input obeys the same cap.
            if (Encoding.UTF8.GetByteCount(json) > MaxBytes)
            {
                return null;
            }
            OnlineSafeListData? data;
            data = JsonSerializer.Deserialize<OnlineSafeListData>(json, JsonOptions);
            if (data is null || data.Version != ExpectedVersion)
            {
                return null;
            }
            // Missing sections become empty collections so the count and entry checks below never
            // see null; a document with version 1 and nothing else is valid and empty.
            data.Services ??= new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);
            data.Apps ??= [];
            if (data.Services.Count > MaxServices || data.Apps.Count > MaxApps)
            {
                return null;
            }

            // Validate service names/reasons and copy them into a case-insensitive dictionary.
            Dictionary<String, String> services = new(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<String, String> service in data.Services)
            {
                if (!IsValidName(service.Key) || !IsValidReason(service.Value))
                {
                    return null;
                }
                services[service.Key] = service.Value; // later JSON duplicate replaces the earlier one
            }
            data.Services = services;

            // One bad entry rejects the whole list instead of being skipped, so a partly invalid
            // list is never cached.
            foreach (KnownAppsCatalogue.CatalogueEntry app in data.Apps)
            {
                if (app is null || app.Match is null)
                {
                    return null;
                }
                if (String.IsNullOrWhiteSpace(app.Bucket) || !AllowedBuckets.Contains(app.Bucket))
                {
                    return null;
                }
                // Reasons are rendered verbatim: keep them bounded.
                if (!IsValidReason(app.Reason))
                {
                    return null;
                }

                List<String> fileNames = app.Match.FileNames ?? [];
                List<String> publishers = app.Match.Publishers ?? [];
                List<String> products = app.Match.Products ?? [];

                // An entry needs at least one file name to match on.
                if (fileNames.Count == 0)
                {
                    return null;
                }
                foreach (String fileName in fileNames)
                {
                    if (!IsValidName(fileName))
                    {
                        return null;
                    }
                }
                foreach (String publisher in publishers)
                {
                    if (!IsValidName(publisher))
                    {
                        return null;
                    }
                }
                foreach (String product in products)
                {
                    if (!IsValidName(product))
                    {
                        return null;
                    }
                }
            }

            return data;
        }
        catch
        {
            // Not JSON, an unexpected shape, or otherwise unusable: treat the list as absent.
            return null;
        }
    }

    /// <summary>
    /// Add OnlineReasonPrefix unless the reason already starts with it, so applying it twice
    /// yields the same string. An empty reason yields the bare prefix.
    /// </summary>
    public static String PrefixOnlineReason(String? reason)
    {
        if (String.IsNullOrEmpty(reason))
        {
            // Trimming removes the trailing space, so an empty reason yields "Checked list
            // (online):" with no dangling space.
            return OnlineReasonPrefix.TrimEnd();
        }
        return reason.StartsWith(OnlineReasonPrefix, StringComparison.Ordinal)
            ? reason
            : OnlineReasonPrefix + reason;
    }

    /// <summary>
    /// In-memory high-water mark prevents retries when persistence fails; the persisted
    /// timestamp survives process restarts.
    /// </summary>
    private Boolean IsRecentAttempt(DateTime nowUtc)
    {
        // The persisted timestamp takes precedence over the in-memory one whenever it exists and
        // parses; an unparsable file falls through to the in-memory mark.
        if (_appDataStore.Exists(TimestampFileName))
        {
            String raw = _appDataStore.ReadText(TimestampFileName);
            if (!String.IsNullOrWhiteSpace(raw))
            {
                String trimmed = raw.Trim();
                // For example, "fail:2024-01-01T10:00:00.0000000Z" checked at 10:30 UTC is 30
                // minutes old, under the one-hour backoff, so the fetch is skipped.
                Boolean failed = trimmed.StartsWith(
                    FailureTimestampPrefix,
                    StringComparison.OrdinalIgnoreCase);
                String value = failed
                    ? trimmed[FailureTimestampPrefix.Length..].Trim()
                    : trimmed;
                TimeSpan interval = failed ? FailureBackoffInterval : RefreshInterval;
                if (DateTime.TryParse(
                    value,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind,
                    out DateTime lastAttempt))
                {
                    TimeSpan elapsed = nowUtc - lastAttempt.ToUniversalTime();
                    // A negative elapsed time, from a clock moved backwards or a future timestamp,
                    // is not treated as recent, so the fetch is allowed rather than blocked
                    // indefinitely.
                    return elapsed >= TimeSpan.Zero && elapsed < interval;
                }
            }
        }

        if (_lastAttemptUtc.HasValue)
        {
            TimeSpan interval = _lastAttemptSucceeded ? RefreshInterval : FailureBackoffInterval;
            TimeSpan elapsed = nowUtc - _lastAttemptUtc.Value.ToUniversalTime();
            return elapsed >= TimeSpan.Zero && elapsed < interval;
        }
        return false;
    }

    private static Boolean IsValidName(String? value)
    {
        return !String.IsNullOrWhiteSpace(value)
            && value.Length <= MaxNameLength;
    }

    private static Boolean IsValidReason(String? value)
    {
        return !String.IsNullOrWhiteSpace(value)
            && value.Length <= MaxReasonLength;
    }
}
