using System.Text.Json;
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.GameMode;

/// <summary>
/// Named selection profiles — "Default" / "Gaming" / "Warzone" — under the per-user data root:
/// an <c>index.json</c> lists them (insertion order, Default always first and undeletable) and names the active
/// one, and each profile body is <c>profiles\&lt;id&gt;.json</c>. The active config lives at <c>config.json</c>
/// as the full <see cref="GameModeConfig"/>, so anything that still reads just that file (CLI, diagnostics) is
/// unaffected. On startup the bodies are seeded from it and the active one applied.
/// </summary>
public sealed class SelectionProfileStore
{
    public const string DefaultId = "default";
    public const string DefaultName = "Default";
    public const int MaxNameLength = 40;

    private const string IndexFile = "profiles\\index.json";
    private const string Folder = "profiles";

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    private readonly IAppDataStore _store;
    private readonly ConfigStore _active;
    private readonly ILogSink? _log;
    private readonly TimeSpan _retryDelay;
    private SelectionProfileIndex _index = new();

    public SelectionProfileStore(IAppDataStore store, ConfigStore activeConfig, ILogSink? log = null, TimeSpan? retryDelay = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _active = activeConfig ?? throw new ArgumentNullException(nameof(activeConfig));
        _log = log;
        _retryDelay = retryDelay ?? TimeSpan.FromMilliseconds(60);
    }

    public IReadOnlyList<SelectionProfileInfo> Profiles => _index.Profiles;

    public string ActiveId => _index.ActiveId;

    /// <summary>The active profile's metadata.</summary>
    public SelectionProfileInfo Active => _index.Profiles.First(p => p.Id == _index.ActiveId);

    /// <summary>
    /// Brings the index into existence. A good index is kept; a missing one is started (from the active config if
    /// there is one, otherwise with shipped defaults); an unreadable one is rebuilt from the profile files that
    /// exist. A half-built set gets its missing "Default" created.
    /// </summary>
    public void EnsureInitialised(bool configJsonExists)
    {
        var (state, loaded) = ReadIndex();
        // A loaded index without a Default entry is not kept as-is; it falls through to the
        // rebuild below, which re-adds Default.
        if (state == IndexState.Ok && loaded is not null && loaded.Profiles.Any(p => p.Id == DefaultId))
        {
            _index = loaded;
            // An active id pointing at a profile missing from the list drops back to Default
            // rather than leaving Active throwing on First.
            if (!_index.Profiles.Any(p => p.Id == _index.ActiveId))
            {
                _index.ActiveId = DefaultId;
            }

            // Re-copy the active body into config.json so a crash between SetActive's two writes
            // heals here; a missing or unreadable body leaves config.json alone.
            var seeded = TryLoad(_index.ActiveId);
            if (seeded is not null)
            {
                _active.Save(seeded);
            }

            return;
        }

        var onDisk = ListProfileIds();
        if (onDisk.Count > 0)
        {
            // Only an index that existed but could not be read is worth a warning; a missing one
            // with profile files present is rebuilt silently.
            if (state != IndexState.Missing)
            {
                _log?.Log("Warn", "Profiles: the profile index could not be read; rebuilt it from the profile files. No profile was changed.");
            }

            // A readable index is passed along only to carry its active choice; that branch is
            // reached when it lacked Default.
            RebuildIndex(onDisk, state == IndexState.Ok ? loaded : null);
            return;
        }

        // Fresh install (or a wasted index with nothing to rebuild from): migrate the single config as Default.
        var current = configJsonExists ? _active.Load() : new GameModeConfig();
        // Default is the only profile and the ActiveId default is relied on to name it.
        _index = new SelectionProfileIndex();
        _index.Profiles.Add(new SelectionProfileInfo { Id = DefaultId, Name = DefaultName });
        WriteProfile(DefaultId, DefaultName, current);
        WriteIndex();
    }

    /// <summary>The stored config for a profile; an empty one if its file is gone or unreadable.</summary>
    public GameModeConfig LoadConfig(string id) => TryLoad(id) ?? new GameModeConfig();

    /// <summary>
    /// The Save button: write the edited config into the ACTIVE profile's file and keep <c>config.json</c> in step
    /// (the game watcher reads that second copy).
    /// </summary>
    public void SaveActive(GameModeConfig config)
    {
        var active = Active;
        WriteProfile(active.Id, active.Name, config);
        _active.Save(config);
    }

    /// <summary>
    /// Switch the active profile and make its stored config the live one (<c>config.json</c>), which the game
    /// watcher re-reads. The index is written first, so a crash between the two writes is recovered by
    /// <see cref="EnsureInitialised"/> restoring <c>config.json</c> from the active profile. Returns the config the
    /// editor should now show.
    /// </summary>
    public GameModeConfig SetActive(string id)
    {
        // Throws before touching the index, so an unknown id leaves the active profile and
        // config.json unchanged.
        if (_index.Profiles.All(p => p.Id != id))
        {
            throw new ArgumentException("No profile '" + id + "'.", nameof(id));
        }

        // Index first, then config.json: if the second write is lost, the next EnsureInitialised
        // copies the active body back.
        _index.ActiveId = id;
        WriteIndex();
        var config = LoadConfig(id);
        _active.Save(config);
        return config;
    }

    /// <summary>Create a profile from the given config (or a blank one), store it, and return its metadata.</summary>
    public SelectionProfileInfo Create(string name, GameModeConfig? from = null)
    {
        // A name that cleans to nothing becomes "New profile", then gets a numeric suffix if
        // taken.
        var info = new SelectionProfileInfo { Id = NewId(), Name = UniqueName(CleanName(name) ?? "New profile") };
        _index.Profiles.Add(info);
        // The source config is cloned so the new profile never shares list objects with the
        // caller's config.
        WriteProfile(info.Id, info.Name, from is null ? new GameModeConfig() : Clone(from));
        WriteIndex();
        return info;
    }

    /// <summary>A copy of a profile (its stored config) under an unused name.</summary>
    public SelectionProfileInfo Duplicate(string id)
    {
        // Throws InvalidOperationException from First for an unknown id, unlike Rename and Delete.
        var source = _index.Profiles.First(p => p.Id == id);
        // "Work copy" then "Work copy 2" and so on, via UniqueName in Create.
        return Create(source.Name + " copy", LoadConfig(id));
    }

    /// <summary>Rename a profile; <b>Default keeps its name</b>. A blank name is ignored.</summary>
    public void Rename(string id, string newName)
    {
        if (id == DefaultId)
        {
            return;
        }

        var info = _index.Profiles.FirstOrDefault(p => p.Id == id) ?? throw new ArgumentException("No profile '" + id + "'.", nameof(id));
        var cleaned = CleanName(newName);
        if (cleaned is null)
        {
            return;
        }

        // The body is rewritten too, because RebuildIndex takes names from the profile files.
        info.Name = UniqueName(cleaned, except: id);
        WriteProfile(id, info.Name, LoadConfig(id));
        WriteIndex();
    }

    /// <summary>
    /// Remove a profile.  "Default" is undeletable; its file is removed and, if it was the active one, the active
    /// profile drops back to Default (loading it into <c>config.json</c>).
    /// </summary>
    public bool Delete(string id)
    {
        if (id == DefaultId)
        {
            return false;
        }

        var info = _index.Profiles.FirstOrDefault(p => p.Id == id);
        if (info is null)
        {
            return false;
        }

        _index.Profiles.Remove(info);
        // The file goes before the index write; a crash in between leaves an index entry whose
        // LoadConfig returns an empty config.
        _store.Delete(FileFor(id));
        if (_index.ActiveId == id)
        {
            // SetActive writes the index itself, so only the non-active branch needs its own
            // WriteIndex.
            SetActive(DefaultId);
        }
        else
        {
            WriteIndex();
        }

        return true;
    }

    /// <summary>A display name with control characters removed, trimmed and capped; null when nothing usable remains.</summary>
    public static string? CleanName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        var cleaned = new string(name.Where(c => !char.IsControl(c)).ToArray()).Trim();
        if (cleaned.Length == 0)
        {
            return null;
        }

        // A name cut at 40 may end in a space, hence TrimEnd; the result can be shorter than 40.
        return cleaned.Length <= MaxNameLength ? cleaned : cleaned[..MaxNameLength].TrimEnd();
    }

    /// <summary>A copy by value, not a shared reference, so later edits to one profile cannot reach into another.</summary>
    public static GameModeConfig Clone(GameModeConfig c)
        => JsonSerializer.Deserialize<GameModeConfig>(JsonSerializer.Serialize(c, JsonOptions), JsonOptions) ?? new GameModeConfig();

    /// <summary>
    /// "Name", "Name 2", "Name 3", … until unused (case-insensitive). The base is cut to 36 characters to leave
    /// room for the suffix. <paramref name="except"/> is the profile being renamed, so renaming to its own name — or to
    /// differing only in case — is not "taken".
    /// </summary>
    private string UniqueName(string name, string? except = null)
    {
        // Comparing by id skips the profile being renamed; with no except every profile counts,
        // since no id is null.
        bool Taken(string n) => _index.Profiles.Any(p => p.Id != except
            && string.Equals(p.Name, n, StringComparison.OrdinalIgnoreCase));

        if (!Taken(name))
        {
            return name;
        }

        for (var i = 2; ; i++)
        {
            // 36 characters plus a space and a one-digit suffix stays within 40; from suffix 10
            // on, the name can exceed MaxNameLength.
            var candidate = $"{(name.Length > 36 ? name[..36] : name)} {i}";
            if (!Taken(candidate))
            {
                return candidate;
            }
        }
    }

    /// <summary>
    /// Ten hex characters of a GUID, used both as the index key and the file name.
    /// </summary>
    private static string NewId() => Guid.NewGuid().ToString("N")[..10];

    private enum IndexState
    {
        Missing,
        Ok,
        Unreadable,
    }

    /// <summary>The index, retrying a few times so a transient sharing violation does not demote a good index to a rebuild.</summary>
    private (IndexState State, SelectionProfileIndex? Index) ReadIndex()
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                var text = _store.ReadText(IndexFile);
                if (text is null)
                {
                    return (IndexState.Missing, null);
                }

                // An empty or whitespace file counts as unreadable, not missing, so the rebuild
                // logs a warning.
                if (string.IsNullOrWhiteSpace(text))
                {
                    return (IndexState.Unreadable, null);
                }

                var index = JsonSerializer.Deserialize<SelectionProfileIndex>(text, JsonOptions);
                return index is null ? (IndexState.Unreadable, null) : (IndexState.Ok, index);
            }
            catch (JsonException)
            {
                return (IndexState.Unreadable, null);
            }
            catch (Exception) when (attempt < 3)
            {
                if (_retryDelay > TimeSpan.Zero)
                {
                    System.Threading.Thread.Sleep(_retryDelay);
                }
            }
            catch (Exception)
            {
                return (IndexState.Unreadable, null);
            }
        }
    }

    /// <summary>The ids of the profile files present.</summary>
    private List<string> ListProfileIds()
    {
        try
        {
            // Backslashes become slashes so Path.GetFileName finds the name whichever separator
            // the store returns.
            return _store.ListFiles(Folder)
                .Select(f => Path.GetFileName(f.Replace('\\', '/')))
                .Where(n => n.EndsWith(".json", StringComparison.OrdinalIgnoreCase) && !string.Equals(n, "index.json", StringComparison.OrdinalIgnoreCase))
                .Select(n => n[..^".json".Length])
                .ToList();
        }
        catch
        {
            // An unlistable folder is treated like an empty one, which leads EnsureInitialised to
            // the fresh-install path.
            return new List<string>();
        }
    }

    /// <summary>
    /// Rebuilds the index from the profile files that exist. Carries the old active choice when it is still there,
    /// then loads the active profile into <c>config.json</c> — because a new active id with the config from the
    /// OLD profile is the mismatch <see cref="EnsureInitialised"/> would otherwise have to infer around on the next
    /// launch.
    /// </summary>
    private void RebuildIndex(List<string> ids, SelectionProfileIndex? previous)
    {
        var rebuilt = new SelectionProfileIndex { ActiveId = previous?.ActiveId ?? DefaultId };
        foreach (var id in ids)
        {
            // "Default" names itself Default. Every OTHER name comes from the file, falling back to the id.
            var name = id == DefaultId ? DefaultName : id;
            try
            {
                var text = _store.ReadText(FileFor(id));
                var file = string.IsNullOrWhiteSpace(text) ? null : JsonSerializer.Deserialize<SelectionProfileFile>(text!, JsonOptions);
                if (!string.IsNullOrWhiteSpace(file?.Name))
                {
                    // Default's name is forced even if its file says otherwise, keeping it fixed
                    // as Rename does.
                    name = id == DefaultId ? DefaultName : file!.Name!;
                }
            }
            catch
            {
                // Keep the fallback name.
            }

            rebuilt.Profiles.Add(new SelectionProfileInfo { Id = id, Name = name });
        }

        if (rebuilt.Profiles.All(p => p.Id != DefaultId))
        {
            // Inserted at index 0 so Default stays first, as the index promises.
            rebuilt.Profiles.Insert(0, new SelectionProfileInfo { Id = DefaultId, Name = DefaultName });
            // Written with an empty config, so a missing Default is recreated blank rather than
            // copied from config.json.
            WriteProfile(DefaultId, DefaultName, new GameModeConfig());
        }

        if (rebuilt.Profiles.All(p => p.Id != rebuilt.ActiveId))
        {
            rebuilt.ActiveId = DefaultId;
        }

        _index = rebuilt;
        WriteIndex();

        var seeded = TryLoad(_index.ActiveId);
        if (seeded is not null)
        {
            _active.Save(seeded);
        }
    }

    private void WriteIndex() => _store.WriteTextAtomic(IndexFile, JsonSerializer.Serialize(_index, JsonOptions));

    private void WriteProfile(string id, string name, GameModeConfig cfg)
        => _store.WriteTextAtomic(FileFor(id), JsonSerializer.Serialize(new SelectionProfileFile { Id = id, Name = name, Config = cfg }, JsonOptions));

    private static string FileFor(string id) => Folder + "\\" + id + ".json";

    private GameModeConfig? TryLoad(string id)
    {
        try
        {
            var text = _store.ReadText(FileFor(id));
            return string.IsNullOrWhiteSpace(text) ? null : JsonSerializer.Deserialize<SelectionProfileFile>(text!, JsonOptions)?.Config;
        }
        catch
        {
            return null;
        }
    }
}
