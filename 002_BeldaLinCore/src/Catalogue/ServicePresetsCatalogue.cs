using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BeldaLin.Core.Catalogue;

/// <summary>
/// One preset-bound service: the tier string shipped in safe-services.json under
/// <c>services</c> plus player-friendly display metadata.
/// </summary>
public record ServicePresetEntry(
    [property: JsonPropertyName("tier")] string Tier,
    [property: JsonPropertyName("displayName")] string DisplayName,
    [property: JsonPropertyName("whatBreaks")] string WhatBreaks);

/// <summary>
/// A protected service from the <c>never</c> section of safe-services.json, with its reason.
/// </summary>
public record NeverStopEntry(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("reason")] string Reason);

/// <summary>
/// The full safe-services.json document: <c>services</c> maps each name to its tier entry,
/// and <c>never</c> lists the protected names with plain-English reasons.
/// </summary>
public record ServicePresetsDocument(
    [property: JsonPropertyName("services")] Dictionary<string, ServicePresetEntry> Services,
    [property: JsonPropertyName("never")] List<NeverStopEntry> Never);

/// <summary>A preset tier joined with its catalogue entry — what quick presets consume.</summary>
public record ServicePresetInfo(ServicePreset Tier, string DisplayName, string WhatBreaks);
