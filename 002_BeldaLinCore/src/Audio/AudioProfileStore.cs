/*
 * Keeps the saved audio profiles and the chosen gaming profile id in memory. They are loaded once
 * from the app data store when the object is built, and the whole file is written back after each
 * change. Every change edits _file first and then calls Save, so a false result means the write
 * failed while the in-memory change stays. All lookups go through Get, which compares ids
 * ordinally. CaptureCurrent touches no stored state; callers hand its result to Add.
 */
using System.Text.Json;
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.Audio;

/// <summary>
/// Saved audio profiles and the one Game Mode switches to. The file is <c>audio-profiles.json</c>
/// in the local data folder.
/// </summary>
public sealed class AudioProfileStore
{
    public const string FileName = "audio-profiles.json";

    /// <summary>
    /// Property names bind whatever their case when read; output is indented.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private readonly IAppDataStore _store;
    /// <summary>
    /// Starts empty, so a missing, blank or unparsable file leaves no profiles and no gaming
    /// choice; Load replaces it only after a successful parse.
    /// </summary>
    private AudioProfileFile _file = new();

    public AudioProfileStore(IAppDataStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        // Loading in the constructor makes the saved profiles visible from the first call.
        Load();
    }

    public IReadOnlyList<AudioProfile> Profiles => _file.Profiles;

    /// <summary>The profile Game Mode applies, or null when Game Mode leaves audio alone.</summary>
    public string? GamingProfileId => _file.GamingProfileId;

    public AudioProfile? GetGamingProfile() => Get(_file.GamingProfileId);

    public void SetGamingProfile(string? id)
    {
        // The id is resolved against the saved profiles, so an unknown id stores null rather than
        // a dangling id, e.g. SetGamingProfile("x") with no profile "x" clears the choice.
        _file.GamingProfileId = Get(id)?.Id;
        Save();
    }

    public bool Add(AudioProfile profile)
    {
        // A null profile, a blank name or an id already present returns false without saving.
        if (string.IsNullOrWhiteSpace(profile?.Name) || Get(profile.Id) != null) return false;
        _file.Profiles.Add(profile);
        return Save();
    }

    public bool Rename(string id, string name)
    {
        var profile = Get(id);
        if (profile == null || string.IsNullOrWhiteSpace(name)) return false;
        // Stored trimmed, so "  Raid " becomes "Raid".
        profile.Name = name.Trim();
        return Save();
    }

    /// <summary>Deleting the gaming profile also leaves Game Mode's audio alone from then on.</summary>
    public bool Delete(string id)
    {
        var profile = Get(id);
        if (profile == null) return false;
        _file.Profiles.Remove(profile);
        // Clearing the choice makes GetGamingProfile return null afterwards.
        if (_file.GamingProfileId == id) _file.GamingProfileId = null;
        return Save();
    }

    /// <summary>The current default output and mic (Console role) with their levels, under a name.</summary>
    public static AudioProfile CaptureCurrent(string name, IAudioDefaults defaults, IAudioLevels levels)
    {
        // Only the Console role's defaults are read.
        var outputId = defaults.GetDefaultId(AudioFlow.Render, AudioRole.Console);
        var micId = defaults.GetDefaultId(AudioFlow.Capture, AudioRole.Console);
        // Levels are read only when a device id came back; otherwise the level fields stay null.
        var output = string.IsNullOrEmpty(outputId) ? null : levels.GetLevel(outputId);
        var mic = string.IsNullOrEmpty(micId) ? null : levels.GetLevel(micId);
        return new AudioProfile
        {
            Name = name.Trim(),
            OutputId = string.IsNullOrEmpty(outputId) ? null : outputId,
            MicId = string.IsNullOrEmpty(micId) ? null : micId,
            MasterVolume = output?.Volume,
            Muted = output?.Muted,
            MicLevel = mic?.Volume,
            MicMuted = mic?.Muted,
        };
    }

    private AudioProfile? Get(string? id) =>
        id == null ? null : _file.Profiles.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.Ordinal));

    private void Load()
    {
        try
        {
            var text = _store.ReadText(FileName);
            // Blank text is treated like no file and keeps the empty default.
            var file = string.IsNullOrWhiteSpace(text) ? null : JsonSerializer.Deserialize<AudioProfileFile>(text, JsonOptions);
            if (file == null) return;
            // A missing list becomes empty, and null entries or entries without an id are dropped.
            file.Profiles = (file.Profiles ?? new()).Where(p => p != null && !string.IsNullOrWhiteSpace(p.Id)).ToList();
            // A gaming id that matches no remaining profile is cleared.
            if (file.Profiles.All(p => p.Id != file.GamingProfileId)) file.GamingProfileId = null;
            _file = file;
        }
        catch (JsonException)
        {
            // A damaged file gives an empty list rather than crashing.
        }
    }

    private bool Save()
    {
        try
        {
            _store.WriteTextAtomic(FileName, JsonSerializer.Serialize(_file, JsonOptions));
            return true;
        }
        catch (IOException)
        {
            // IO and access errors become false; other exceptions propagate to the caller.
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    private sealed class AudioProfileFile
    {
        public List<AudioProfile> Profiles { get; set; } = new();
        public string? GamingProfileId { get; set; }
    }
}
