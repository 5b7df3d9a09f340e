/*
 * Holds the downloaded online safe-list document; KnownAppsCatalogue reads only its Apps rows,
 * filtering them before appending after the built-in entries.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BeldaLin.Core.Catalogue;

/// <summary>
/// Versioned online safe-list document (server contract).
/// </summary>
public class OnlineSafeListData
{
    [JsonPropertyName("version")]
    public int Version { get; set; }

    [JsonPropertyName("updated")]
    public string? Updated { get; set; }

    [JsonPropertyName("services")]
    public Dictionary<string, string> Services { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Rows in the Close or Freeze bucket, and file names the built-ins already cover, are dropped
    /// when merged.
    /// </summary>
    [JsonPropertyName("apps")]
    public List<KnownAppsCatalogue.CatalogueEntry> Apps { get; set; } = new();
}
