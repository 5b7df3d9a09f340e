using System.Text.Json;
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.GameMode;

/// <summary>
/// The Game Mode restore file (<c>restore.json</c>) in the app data folder. Its presence means Game
/// Mode is on. A file that can't be read is moved aside, so it never keeps Game Mode "on" for good,
/// and a notice is left for <see cref="TakeCorruptNotice"/>.
/// </summary>
public sealed class RestoreStore
{
    public const string FileName = "restore.json";

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    private readonly IAppDataStore _store;
    private readonly IClock _clock;
    private readonly object _lock = new();
    private string? _corruptNotice;

    public RestoreStore(IAppDataStore store, IClock clock)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    public bool Exists()
    {
        lock (_lock) return _store.Exists(FileName);
    }

    /// <summary>The saved state, or null when there is none or it can't be read.</summary>
    public RestoreState? Load()
    {
        lock (_lock)
        {
            var text = _store.ReadText(FileName);
            if (text is null) return null;
            try
            {
                var state = JsonSerializer.Deserialize<RestoreState>(text, JsonOptions);
                if (state is not null) return state;
            }
            catch (JsonException)
            {
            }

            var aside = $"restore.corrupt-{_clock.UtcNow:yyyyMMddHHmmss}.json";
            _store.Move(FileName, aside);
            _corruptNotice = $"The Game Mode restore file could not be read; it was kept as {aside} and nothing was restored from it.";
            return null;
        }
    }

    public void Save(RestoreState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        lock (_lock) _store.WriteTextAtomic(FileName, JsonSerializer.Serialize(state, JsonOptions));
    }

    public void Delete()
    {
        lock (_lock) _store.Delete(FileName);
    }

    /// <summary>
    /// Loads the saved state, lets <paramref name="mutate"/> change it and saves it when it returns
    /// true. False when there is no state or nothing was saved.
    /// </summary>
    public bool Update(Func<RestoreState, bool> mutate)
    {
        lock (_lock)
        {
            var state = Load();
            if (state is null || !mutate(state)) return false;
            Save(state);
            return true;
        }
    }

    /// <summary>The notice about a restore file that could not be read, once; null when there is none.</summary>
    public string? TakeCorruptNotice()
    {
        lock (_lock)
        {
            var notice = _corruptNotice;
            _corruptNotice = null;
            return notice;
        }
    }
}
