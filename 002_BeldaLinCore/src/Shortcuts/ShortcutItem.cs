using System.Text.Json.Serialization;

namespace BeldaLin.Core.Shortcuts;

/// <summary>
/// A tool on the Shortcuts page: a detected catalogue tool or one the user added.
/// </summary>
public class ShortcutItem
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    /// <summary>A program, a shortcut file or a URI, opened through the shell.</summary>
    public string Target { get; set; } = string.Empty;
    public bool IsCustom { get; set; }
    /// <summary>Opened when Game Mode turns on.</summary>
    public bool OpenWithGameMode { get; set; }
}

/// <summary>
/// What the Shortcuts page keeps: the user's own shortcuts, the catalogue tools they removed, and
/// the "open with Game Mode" tick of each shortcut id.
/// </summary>
public class ShortcutConfig
{
    public List<ShortcutItem> CustomShortcuts { get; set; } = new();
    public List<string> HiddenCatalogueIds { get; set; } = new();
    /// <summary>Filled on load rather than replaced, so ids keep matching in any letter case.</summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Dictionary<string, bool> OpenWithGameMode { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
