using System.Text.Json;
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.GameMode;

/// <summary>The active Game Mode config, <c>config.json</c> in the app data folder.</summary>
public sealed class ConfigStore
{
    public const string FileName = "config.json";

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    private readonly IAppDataStore _store;

    public ConfigStore(IAppDataStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    /// <summary>The saved config; an empty one when the file is missing or unreadable.</summary>
    public GameModeConfig Load()
    {
        try
        {
            var text = _store.ReadText(FileName);
            if (!string.IsNullOrWhiteSpace(text))
                return JsonSerializer.Deserialize<GameModeConfig>(text, JsonOptions) ?? new GameModeConfig();
        }
        catch (JsonException)
        {
        }
        return new GameModeConfig();
    }

    public void Save(GameModeConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        _store.WriteTextAtomic(FileName, JsonSerializer.Serialize(config, JsonOptions));
    }
}
