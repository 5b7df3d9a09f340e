using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace BeldaLin.Core.Catalogue;

/// <summary>
/// Read-only access to the App Trimmer's built-in "close it for you" service catalogue
/// (embedded safe-services.json), optionally merged with the online safe list (override by name, the built-in entry wins a name collision). The class holds only in-memory
/// Dictionaries: it never writes files or the registry, and the online side arrives as an
/// already-validated <see cref="OnlineSafeListData"/> injected by its caller.
/// </summary>
public class SafeServicesCatalogue
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Kept separate from <see cref="_services"/> so a built-in/online name collision can never
    /// be resolved toward the online entry, even if a future caller mutates the merged view;
    /// the containment test against this copy is the in-process enforcement of that rule.
    /// </summary>
    private readonly Dictionary<string, string> _builtInServices;

    private readonly Dictionary<string, string> _services;

    public IReadOnlyDictionary<string, string> Services => _services;

    public SafeServicesCatalogue() : this(LoadEmbeddedEntries())
    {
    }

    /// <summary>
    /// Built-ins merged with an already-validated online document (null = built-ins only).
    /// Built-in entries win any name collision, a hard rule, under a
    /// case-insensitive name comparison.
    /// </summary>
    public SafeServicesCatalogue(OnlineSafeListData? online)
        : this(LoadEmbeddedEntries(), online?.Services)
    {
    }

    /// <summary>
    /// Service name (case-insensitive) -> plain-English reason marking it as safe to close.
    /// </summary>
    public SafeServicesCatalogue(IDictionary<string, string> services) : this(services, null)
    {
    }

    public SafeServicesCatalogue(
        IDictionary<string, string> builtInServices,
        IDictionary<string, string>? onlineServices)
    {
        // Both copies are built with a case-insensitive comparer whatever comparer the input used,
        // so collision checks and lookups ignore case.
        _builtInServices = new Dictionary<string, string>(builtInServices, StringComparer.OrdinalIgnoreCase);
        _services = new Dictionary<string, string>(_builtInServices, StringComparer.OrdinalIgnoreCase);
        if (onlineServices is not null)
        {
            foreach (KeyValuePair<string, string> entry in onlineServices)
            {
                // Blank online keys or reasons are skipped one by one here, unlike
                // ValidateAndParse, because this constructor also accepts dictionaries that were
                // never validated.
                if (string.IsNullOrWhiteSpace(entry.Key) || string.IsNullOrWhiteSpace(entry.Value))
                {
                    continue;
                }
                // The check is made against the untouched built-in copy, so an online entry can
                // never replace a built-in reason, even one that differs only by case.
                if (_builtInServices.ContainsKey(entry.Key))
                {
                    continue;
                }
                // The reason gets the online prefix so users can tell synced reasons apart;
                // PrefixOnlineReason leaves an already-prefixed reason unchanged, so rebuilding
                // via WithOnline does not stack prefixes.
                _services[entry.Key] = OnlineSafeList.PrefixOnlineReason(entry.Value);
            }
        }
    }

    /// <summary>
    /// Same merge rule as the constructor, applied to an existing catalogue — the shape the
    /// one-shot refresh will feed it: keep the shared built-ins, merge the
    /// freshly fetched list.
    /// </summary>
    public SafeServicesCatalogue WithOnline(IDictionary<string, string> onlineServices)
    {
        // Passing only the built-ins starts from scratch, so online entries from an earlier merge
        // are dropped instead of accumulating.
        return new SafeServicesCatalogue(_builtInServices, onlineServices);
    }

    /// <summary>Same merge rule as the constructor, applied to an existing catalogue.</summary>
    public SafeServicesCatalogue WithOnline(OnlineSafeListData? online)
    {
        return new SafeServicesCatalogue(_builtInServices, online?.Services);
    }

    /// <summary>
    /// True when <paramref name="serviceName"/> is one of the shipped built-ins — stays true
    /// even if an online list adds a lookalike name, so callers can always tell starter from
    /// synced entries apart (the built-in Reason always wins).
    /// </summary>
    public bool IsBuiltIn(string? serviceName)
    {
        return !string.IsNullOrWhiteSpace(serviceName) && _builtInServices.ContainsKey(serviceName);
    }

    /// <summary>
    /// Static-style merge: built-ins win on collision,
    /// as in <see cref="WithOnline(IDictionary{string, string})"/>.
    /// </summary>
    public static SafeServicesCatalogue Merge(
        SafeServicesCatalogue builtIn,
        IDictionary<string, string>? onlineServices)
        => builtIn.WithOnline(onlineServices);

    /// <summary>Static-style merge.</summary>
    public static SafeServicesCatalogue Merge(SafeServicesCatalogue builtIn, OnlineSafeListData? online)
        => builtIn.WithOnline(online?.Services);

    /// <summary>
    /// Builds a read-only catalogue from a raw safe-services.json string. Kept separate from
    /// the embedded-resource constructor so the service-close feature stays fully unit-testable:
    /// tests hand a JSON string in directly instead of mutating the compiled resource.
    /// </summary>
    public static SafeServicesCatalogue FromJson(string json)
    {
        // A JSON "null" document yields an empty catalogue; malformed JSON throws from here
        // instead of being swallowed.
        Dictionary<string, string> entries =
            JsonSerializer.Deserialize<Dictionary<string, string>>(json, JsonOptions)
            ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        return new SafeServicesCatalogue(entries);
    }

    public bool TryGetReason(string? serviceName, [NotNullWhen(true)] out string? reason)
    {
        if (string.IsNullOrWhiteSpace(serviceName))
        {
            reason = null;
            return false;
        }
        // A whitespace name returns false early, and the case-insensitive dictionary handles the
        // lookup, so "Spooler" and "spooler" resolve to the same entry.
        return _services.TryGetValue(serviceName, out reason);
    }

    public string? GetReason(string? serviceName)
    {
        return TryGetReason(serviceName, out string? reason) ? reason! : null;
    }

    private static Dictionary<string, string> LoadEmbeddedEntries()
    {
        Assembly assembly = Assembly.GetExecutingAssembly();
        using Stream stream = assembly.GetManifestResourceStream("BeldaLin.Core.Catalogue.safe-services.json")
            ?? throw new InvalidOperationException(
                "Embedded resource 'BeldaLin.Core.Catalogue.safe-services.json' not found.");

        using StreamReader reader = new(stream);
        string json = reader.ReadToEnd();
        // The file is the service presets document (ServicePresetsDocument); each entry under
        // "services" carries its reason. The comparer on this result is irrelevant; the
        // constructor rebuilds both dictionaries case-insensitively.
        using JsonDocument doc = JsonDocument.Parse(json);
        return doc.RootElement.GetProperty("services").EnumerateObject()
            .Where(p => p.Value.TryGetProperty("reason", out JsonElement r) && r.ValueKind == JsonValueKind.String)
            .ToDictionary(p => p.Name, p => p.Value.GetProperty("reason").GetString()!);
    }
}
