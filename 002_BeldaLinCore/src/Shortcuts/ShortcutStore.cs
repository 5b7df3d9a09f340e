using System.Text.Json;
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.Shortcuts;

/// <summary>
/// Keeps the Shortcuts page's <see cref="ShortcutConfig"/> in shortcuts.json.
/// </summary>
public class ShortcutStore
{
    public const string FileName = "shortcuts.json";

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly IAppDataStore _appDataStore;

    public ShortcutStore(IAppDataStore appDataStore)
    {
        _appDataStore = appDataStore ?? throw new ArgumentNullException(nameof(appDataStore));
    }

    /// <summary>A missing or unreadable file gives an empty config.</summary>
    public ShortcutConfig Load()
    {
        try
        {
            var json = _appDataStore.ReadText(FileName);
            return string.IsNullOrWhiteSpace(json) ? new ShortcutConfig()
                : JsonSerializer.Deserialize<ShortcutConfig>(json, JsonOptions) ?? new ShortcutConfig();
        }
        catch
        {
            return new ShortcutConfig();
        }
    }

    public void Save(ShortcutConfig config) =>
        _appDataStore.WriteTextAtomic(FileName, JsonSerializer.Serialize(config, JsonOptions));

    /// <summary>
    /// The detected tools the user has not removed, then the user's own shortcuts, each with its
    /// saved "open with Game Mode" tick.
    /// </summary>
    public static List<ShortcutItem> Merge(IEnumerable<ShortcutItem> detected, ShortcutConfig config)
    {
        var hidden = new HashSet<string>(config.HiddenCatalogueIds, StringComparer.OrdinalIgnoreCase);
        var merged = detected.Where(d => !hidden.Contains(d.Id)).Concat(config.CustomShortcuts).ToList();
        foreach (var item in merged)
        {
            if (config.OpenWithGameMode.TryGetValue(item.Id, out bool open)) item.OpenWithGameMode = open;
        }
        return merged;
    }
}
