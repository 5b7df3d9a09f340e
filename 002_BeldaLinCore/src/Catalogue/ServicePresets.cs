using System.Reflection;
using System.Text.Json;
using BeldaLin.Core.Protection;

namespace BeldaLin.Core.Catalogue;

/// <summary>The service presets, each stopping more than the one before.</summary>
public enum ServicePreset
{
    Safe,
    Balanced,
    Extreme,
}

/// <summary>
/// The service presets' catalogue, read from the embedded safe-services.json: each service's tier
/// and what stops working, and the services never to stop.
/// </summary>
public class ServicePresetsCatalogue
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    private static readonly Lazy<ServicePresetsCatalogue> Shared = new(() => new ServicePresetsCatalogue());

    /// <summary>The embedded catalogue, read once.</summary>
    public static ServicePresetsCatalogue Default => Shared.Value;

    private readonly Dictionary<string, ServicePresetInfo> _services = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _never = new(StringComparer.OrdinalIgnoreCase);

    public ServicePresetsCatalogue() : this(LoadEmbedded())
    {
    }

    /// <remarks>Entries with a tier that is no preset are left out.</remarks>
    public ServicePresetsCatalogue(ServicePresetsDocument document)
    {
        foreach (var (name, entry) in document.Services ?? new Dictionary<string, ServicePresetEntry>())
        {
            if (entry is not null && Enum.TryParse<ServicePreset>(entry.Tier, ignoreCase: true, out var tier))
                _services[name] = new ServicePresetInfo(tier, entry.DisplayName ?? name, entry.WhatBreaks ?? string.Empty);
        }
        foreach (var n in document.Never ?? new List<NeverStopEntry>())
        {
            if (!string.IsNullOrWhiteSpace(n?.Name)) _never[n.Name] = n.Reason ?? string.Empty;
        }
    }

    /// <summary>A service name without its per-user suffix ("cbdhsvc_3a7f1" is "cbdhsvc").</summary>
    public static string NormalizeName(string? name) => ProtectionPolicy.StripLuidSuffix(name?.Trim());

    /// <summary>The preset entry for a service, by its name or normalised name; null when none.</summary>
    public ServicePresetInfo? Lookup(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        return _services.TryGetValue(name, out var info) || _services.TryGetValue(NormalizeName(name), out info) ? info : null;
    }

    public bool IsNever(string? name) => IsNever(name, out _);

    /// <summary>Whether a service is on the never-stop list, by its name or normalised name.</summary>
    public bool IsNever(string? name, out string? reason)
    {
        reason = null;
        if (string.IsNullOrWhiteSpace(name)) return false;
        return _never.TryGetValue(name, out reason) || _never.TryGetValue(NormalizeName(name), out reason);
    }

    /// <summary>The services a preset stops: those of its tier and of the milder ones.</summary>
    public IReadOnlySet<string> NamesFor(ServicePreset preset)
        => _services.Where(s => s.Value.Tier <= preset).Select(s => s.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);

    private static ServicePresetsDocument LoadEmbedded()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("BeldaLin.Core.Catalogue.safe-services.json")
            ?? throw new InvalidOperationException("Embedded resource 'BeldaLin.Core.Catalogue.safe-services.json' not found.");
        return JsonSerializer.Deserialize<ServicePresetsDocument>(stream, JsonOptions)
            ?? throw new InvalidOperationException("Embedded resource 'safe-services.json' is empty.");
    }
}
