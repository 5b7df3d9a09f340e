using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using BeldaLin.Core.Models;

namespace BeldaLin.Core.Catalogue;

/// <summary>
/// Bundled, version-controlled app-kind intelligence. Loads the
/// embedded <c>known-apps.json</c> and matches it against running processes.
/// The catalogue is DATA: each entry names executable file names plus
/// publisher / product fragments and the bucket it maps to, so adding support
/// needs no code change. Merged online lists are appended as separate
/// entries.
///
/// ALSO the single fix-up engine: <see cref="AutoTickBucket"/>
/// gives the quick-fix dialog and the app's startup auto-tick identical,
/// testable eligibility over this SAME catalogue, behind the
/// <see cref="AutoTickRules"/> fail-closed boundary.
/// </summary>
public class KnownAppsCatalogue
{
    /// <summary>Bundled process names shared by many unrelated apps
    /// (WebView2, CEF and Qt web-engine hosts). <see cref="Lookup"/> never
    /// answers for them, so whichever host is running cannot inherit a
    /// known vendor's entry.</summary>
    private static readonly HashSet<string> SharedRuntimes = new(StringComparer.OrdinalIgnoreCase)
    {
        "msedgewebview2.exe", "CefSharp.BrowserSubprocess.exe", "QtWebEngineProcess.exe"
    };

    /// <summary>
    /// Case-insensitive binding also applies to the JsonPropertyName names, so 'FileNames' in a
    /// document binds like 'fileNames'.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>Identity signals an entry must ALL hit (when present) to apply.</summary>
    public class MatchCriteria
    {
        [JsonPropertyName("fileNames")]
        public List<string> FileNames { get; set; } = new();

        [JsonPropertyName("publishers")]
        public List<string> Publishers { get; set; } = new();

        [JsonPropertyName("products")]
        public List<string> Products { get; set; } = new();
    }

    public class CatalogueEntry
    {
        /// <summary>
        /// The initializers cover absent properties only; an explicit JSON null still leaves this
        /// null. That is why Check and PrepareOnlineEntries test Match for null.
        /// </summary>
        [JsonPropertyName("match")]
        public MatchCriteria Match { get; set; } = new MatchCriteria();

        [JsonPropertyName("bucket")]
        public string Bucket { get; set; } = string.Empty;

        [JsonPropertyName("reason")]
        public string Reason { get; set; } = string.Empty;

        // Fix-up engine fields: entries eligible for
        // AUTO-tick (onboarding / --fix-paths).
        [JsonPropertyName("autoTick")]
        public bool AutoTick { get; set; }

        /// <summary>Exact publisher names a match vouches for — small and
        /// reviewed per entry, never a generic "Microsoft".</summary>
        [JsonPropertyName("autoTickPublishers")]
        public List<string> AutoTickPublishers { get; set; } = new();

        /// <summary>Environment-relative vendor install roots (e.g.
        /// '%ProgramFiles%\Microsoft VS Code'), so a same-named Cursor.exe or
        /// code.exe dropped elsewhere (Downloads, AppData) never matches.</summary>
        [JsonPropertyName("autoTickPathRoots")]
        public List<string> AutoTickPathRoots { get; set; } = new();

        /// <summary>Lean ONLY: accept an EMPTY publisher when the
        /// exe sits under an allow-listed root of an ADMIN-ONLY folder
        /// (%ProgramFiles%) — only admins can plant there. Still requires an
        /// exact file name + valid roots; never unblocks any other entry.</summary>
        [JsonPropertyName("autoTickAllowEmptyPublisher")]
        public bool AutoTickAllowEmptyPublisher { get; set; }
    }

    private readonly List<CatalogueEntry> _builtInEntries;
    private readonly List<CatalogueEntry> _onlineEntries;
    private readonly List<CatalogueEntry> _entries;
    public IReadOnlyList<CatalogueEntry> Entries => _entries;

    /// <summary>Loads the EMBEDDED <c>known-apps.json</c> (works for the
    /// normal <c>dotnet build</c> flow and single-file publish alike).</summary>
    public KnownAppsCatalogue()
        : this(LoadEmbeddedEntries())
    {
    }

    /// <summary>Builds from embedded built-ins plus a cached/downloaded online data set.</summary>
    public KnownAppsCatalogue(OnlineSafeListData? online)
        : this(LoadEmbeddedEntries(), online?.Apps)
    {
    }

    /// <summary>Builds from an explicit built-in entry list (used by tests and the merger).</summary>
    public KnownAppsCatalogue(IEnumerable<CatalogueEntry> entries)
        : this(entries, null)
    {
    }

    /// <summary>
    /// Combines built-ins with the online rows that survive the safe-list filter.
    /// </summary>
    public KnownAppsCatalogue(IEnumerable<CatalogueEntry> builtInEntries, IEnumerable<CatalogueEntry>? onlineEntries)
    {
        // The input is materialized once, so a lazy sequence is not re-enumerated. Later additions
        // to or removals from the caller's list do not reach this catalogue.
        _builtInEntries = builtInEntries.ToList();
        _onlineEntries = PrepareOnlineEntries(_builtInEntries, onlineEntries);
        _entries = new List<CatalogueEntry>(_builtInEntries.Count + _onlineEntries.Count);
        // Built-ins precede online rows in Entries, matching the order Lookup consults them.
        _entries.AddRange(_builtInEntries);
        _entries.AddRange(_onlineEntries);
    }

    /// <summary>Builds a new catalogue from cached/downloaded online data applied over the embedded built-ins.</summary>
    public KnownAppsCatalogue WithOnline(IEnumerable<CatalogueEntry>? onlineEntries)
        => new KnownAppsCatalogue(_builtInEntries, onlineEntries);

    /// <summary>Merges online safe-list matches over the embedded built-ins.</summary>
    public KnownAppsCatalogue WithOnline(OnlineSafeListData? online)
        => new KnownAppsCatalogue(_builtInEntries, online?.Apps);

    /// <summary>Merges online safe-list matches over the bundled built-ins (static, fail-open).</summary>
    public static KnownAppsCatalogue Merge(KnownAppsCatalogue builtIn, IEnumerable<CatalogueEntry>? onlineEntries)
        => builtIn.WithOnline(onlineEntries);

    /// <summary>Merges online safe-list matches over the bundled built-ins (static, fail-open).</summary>
    public static KnownAppsCatalogue Merge(KnownAppsCatalogue builtIn, OnlineSafeListData? online)
        => builtIn.WithOnline(online);

    /// <summary>Parses an explicit JSON document (used by tests).</summary>
    public static KnownAppsCatalogue FromJson(string json)
        => new(JsonSerializer.Deserialize<List<CatalogueEntry>>(json, JsonOptions) ?? new List<CatalogueEntry>());

    /// <summary>
    /// The fix-up engine: ONE quiet auto-tickable bucket
    /// for a running exe — a reviewed <c>autoTick</c> entry whose file name,
    /// publisher AND path root ALL match — or null. THE single code path for
    /// the quick-fix dialog getting its "Suggested:" hints and the app's
    /// startup auto-tick: matching-rules-update guarantee, no second copy.
    /// </summary>
    public string? AutoTickBucket(RunningProcess p)
        => AutoTickBucket(p, env: null);

    // env: seam for the graduation test; defaults to the real environment.
    internal string? AutoTickBucket(RunningProcess p, Func<string, string?>? env)
    {
        // Without a path the root check cannot hold, so nothing is auto-ticked.
        if (string.IsNullOrWhiteSpace(p.Path))
        {
            return null;
        }

        // A null publisher reads as empty and so takes the empty-publisher branch below.
        string publisher = (p.Publisher ?? string.Empty).Trim();
        string fileName = NormalizeExeFileName(p.Name);
        // Built-in ONLY — a compromised/malicious
        // catalogue update must never be able to cage a new exe name.
        foreach (CatalogueEntry e in _builtInEntries)
        {
            // Check is rerun on every call, so an entry that becomes ineligible stops firing at
            // once. Passing it also guarantees a non-null Match with file names, which the next
            // test relies on.
            if (!e.AutoTick || AutoTickRules.Check(e).Count > 0)
            {
                continue; // fail closed: an entry that fails the boundary never fires
            }

            if (!e.Match.FileNames.Any(fn =>
                    string.Equals(NormalizeExeFileName(fn), fileName,
                        StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            // Lean's exception: empty-publisher entries match on
            // file name + an ADMIN-ONLY root (%ProgramFiles%) alone — holding
            // PathIsUnderRoots is what proves the folder really is one.
            if ((publisher.Length == 0
                 ? e.AutoTickAllowEmptyPublisher
                 : e.AutoTickPublishers.Any(pub =>
                     string.Equals(pub.Trim(), publisher,
                         StringComparison.OrdinalIgnoreCase)))
                && AutoTickRules.PathIsUnderRoots(p.Path, e.AutoTickPathRoots, env))
            {
                // Check has already passed, so this is always 'Cage' or 'Close'. The first
                // qualifying built-in entry wins.
                return AutoTickRules.NormalizeBucket(e.Bucket);
            }
        }

        return null;
    }

    /// <summary>
    /// Returns (bucket, reason) when the process matches a catalogue entry,
    /// otherwise <c>null</c>. First matching entry wins.
    /// </summary>
    public (string Bucket, string Reason)? Lookup(RunningProcess p)
    {
        string fileName = NormalizeExeFileName(p.Name);

        // This is checked after normalization, so 'msedgewebview2' without '.exe' is caught as
        // well.
        if (SharedRuntimes.Contains(fileName))
        {
            return null;
        }

        // Built-ins are consulted first, and online rows were already stripped of built-in file
        // names, so the bundled answer wins for those names.
        var builtInHit = TryMatchBuiltInEntries(_builtInEntries, p, fileName);
        if (builtInHit != null)
        {
            return builtInHit;
        }

        return TryMatchOnlineEntries(_onlineEntries, p, fileName);
    }

    private static (string Bucket, string Reason)? TryMatchBuiltInEntries(List<CatalogueEntry> entries, RunningProcess p, string fileName)
    {
        foreach (var entry in entries)
        {
            // A built-in entry with no file names matches any exe, which is why the next check
            // demands a publisher or product.
            if (entry.Match.FileNames is { Count: > 0 } names
                && !names.Any(fn =>
                    string.Equals(
                        NormalizeExeFileName(fn),
                        fileName,
                        StringComparison.OrdinalIgnoreCase)))
                continue;

            bool hasPub = entry.Match.Publishers != null && entry.Match.Publishers.Count > 0;
            bool hasProd = entry.Match.Products != null && entry.Match.Products.Count > 0;
            // An entry with no file name, publisher or product would match every process, so it is
            // skipped.
            if (!hasPub && !hasProd && entry.Match.FileNames is not { Count: > 0 })
                continue;

            // Publisher and product fragments are substrings, so 'Foo' matches 'Foo Corp' and also
            // 'NotFoo Ltd'. A process with no publisher fails any entry that names one.
            bool pubOk = !hasPub
                || (!string.IsNullOrWhiteSpace(p.Publisher)
                    && entry.Match.Publishers!.Any(pub => p.Publisher.Contains(pub, StringComparison.OrdinalIgnoreCase)));
            bool prodOk = !hasProd
                || (!string.IsNullOrWhiteSpace(p.Product)
                    && entry.Match.Products!.Any(prod => p.Product.Contains(prod, StringComparison.OrdinalIgnoreCase)));

            if (pubOk && prodOk)
                return (entry.Bucket, entry.Reason);
        }

        return null;
    }

    private static (string Bucket, string Reason)? TryMatchOnlineEntries(List<CatalogueEntry> entries, RunningProcess p, string fileName)
    {
        foreach (var entry in entries)
        {
            // Online rows without file names never match. PrepareOnlineEntries has already dropped
            // them.
            if (entry.Match.FileNames is null || entry.Match.FileNames.Count == 0)
            {
                continue;
            }

            if (!entry.Match.FileNames.Any(fn =>
                    string.Equals(
                        NormalizeExeFileName(fn),
                        fileName,
                        StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            if (entry.Match.Publishers is { Count: > 0 })
            {
                if (string.IsNullOrWhiteSpace(p.Publisher)
                    || !entry.Match.Publishers.Any(pub => p.Publisher.Contains(pub, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }
            }

            if (entry.Match.Products is { Count: > 0 })
            {
                if (string.IsNullOrWhiteSpace(p.Product)
                    || !entry.Match.Products.Any(prod => p.Product.Contains(prod, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }
            }

            return (entry.Bucket, entry.Reason);
        }

        return null;
    }

    private static List<CatalogueEntry> PrepareOnlineEntries(
        List<CatalogueEntry> builtInEntries,
        IEnumerable<CatalogueEntry>? onlineEntries)
    {
        if (onlineEntries is null)
        {
            return new List<CatalogueEntry>();
        }

        // Online rows may never target the Close or Freeze buckets, and never
        // re-answer a file name the bundled catalogue already covers.
        var builtInFileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in builtInEntries)
        {
            if (entry.Match?.FileNames is null)
            {
                continue;
            }

            foreach (string name in entry.Match.FileNames)
            {
                // Blank names are skipped rather than normalized into the set.
                if (!string.IsNullOrWhiteSpace(name))
                {
                    builtInFileNames.Add(NormalizeExeFileName(name));
                }
            }
        }

        var safe = new List<CatalogueEntry>();
        foreach (var entry in onlineEntries)
        {
            if (entry?.Match is null
                || string.IsNullOrWhiteSpace(entry.Bucket)
                || string.IsNullOrWhiteSpace(entry.Reason))
            {
                continue;
            }
            if (string.Equals(entry.Bucket, "Close", StringComparison.OrdinalIgnoreCase)
                || string.Equals(entry.Bucket, "Freeze", StringComparison.OrdinalIgnoreCase))
                continue;

            // Only the covered names are removed. An online row for 'a.exe' and 'b.exe', where
            // built-ins already cover 'a.exe', survives as a 'b.exe' row.
            var fileNames = (entry.Match.FileNames ?? new List<string>())
                .Where(fn => !string.IsNullOrWhiteSpace(fn))
                .Where(fn => !builtInFileNames.Contains(NormalizeExeFileName(fn)))
                .ToList();
            if (fileNames.Count == 0)
            {
                continue; // The bundled authority already answered this identity.
            }

            // Blank fragments are dropped because Contains("") is true for every string and would
            // match any publisher. A row left with none then matches on file name alone.
            var publishers = (entry.Match.Publishers ?? new List<string>())
                .Where(pub => !string.IsNullOrWhiteSpace(pub))
                .ToList();
            var products = (entry.Match.Products ?? new List<string>())
                .Where(prod => !string.IsNullOrWhiteSpace(prod))
                .ToList();

            // The row is rebuilt rather than kept, so any autoTick fields from the download are
            // discarded. Only match data, bucket and a prefixed reason survive.
            safe.Add(new CatalogueEntry
            {
                Match = new MatchCriteria
                {
                    FileNames = fileNames,
                    Publishers = publishers,
                    Products = products,
                },
                Bucket = entry.Bucket,
                Reason = OnlineSafeList.PrefixOnlineReason(entry.Reason),
            });
        }

        return safe;
    }

    private static string NormalizeExeFileName(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return string.Empty;
        }

        // Only a missing '.exe' is appended, and case and whitespace are kept. 'Code' becomes
        // 'Code.exe', while 'app.EXE' stays as it is.
        return name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? name
            : name + ".exe";
    }

    private static List<CatalogueEntry> LoadEmbeddedEntries()
    {
        Assembly asm = typeof(KnownAppsCatalogue).Assembly;
        // Manifest resource names carry a namespace prefix, hence the suffix match. The first such
        // resource is used.
        string? resName = asm.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith("known-apps.json", StringComparison.OrdinalIgnoreCase));

        if (resName is null)
        {
            // The parameterless and online constructors throw when the resource is absent, rather
            // than yielding an empty catalogue.
            throw new InvalidOperationException(
                "Embedded resource 'known-apps.json' not found in assembly.");
        }

        using Stream stream = asm.GetManifestResourceStream(resName)
            ?? throw new InvalidOperationException($"Could not open resource stream: {resName}");
        using var reader = new StreamReader(stream);
        string json = reader.ReadToEnd();
        // A document that is JSON null yields an empty list, while malformed JSON throws from
        // Deserialize.
        return JsonSerializer.Deserialize<List<CatalogueEntry>>(json, JsonOptions)
               ?? new List<CatalogueEntry>();
    }
}
