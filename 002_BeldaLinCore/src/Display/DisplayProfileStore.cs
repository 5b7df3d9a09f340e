/*
 * Keeps saved display profiles in memory and mirrors them to one JSON file through the app data
 * store. The constructor loads the file at once. Each successful Add, Rename or Delete changes the
 * list and then rewrites the whole file. Names are trimmed and checked before any change, and
 * targets are copied on the way in, so later edits by the caller don't reach saved entries.
 */
using System.Text.Json;
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.GameMode;

namespace BeldaLin.Core.Display;

/// <summary>
/// Saved display setups. The file is <c>display-profiles.json</c> in the local
/// data folder.
/// </summary>
public sealed class DisplayProfileStore
{
    public const string FileName = "display-profiles.json";
    public const int MaxNameLength = 40;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private readonly IAppDataStore _store;
    private readonly List<SavedDisplayProfile> _profiles = new();

    public DisplayProfileStore(IAppDataStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        // Load runs here so Profiles is already filled before any caller reads it.
        Load();
    }

    public IReadOnlyList<SavedDisplayProfile> Profiles => _profiles;

    public SavedDisplayProfile? Get(string id) =>
        _profiles.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.Ordinal));

    public void Load()
    {
        // Clearing first means a reload that finds a blank file, or one with no profiles array,
        // ends with an empty list rather than the old one.
        _profiles.Clear();
        try
        {
            var text = _store.ReadText(FileName);
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }
            var file = JsonSerializer.Deserialize<DisplayProfileFile>(text, JsonOptions);
            if (file?.Profiles == null)
            {
                return;
            }
            foreach (var p in file.Profiles)
            {
                // Entries without an id or a name are dropped, since Get finds profiles by id and
                // ValidateName compares names.
                if (p == null || string.IsNullOrWhiteSpace(p.Id) || string.IsNullOrWhiteSpace(p.Name))
                {
                    continue;
                }
                // A profile saved without a displays array gets an empty list, so callers can
                // count and loop over it without null checks.
                p.Displays ??= new List<DisplayTarget>();
                _profiles.Add(p);
            }
        }
        catch (JsonException)
        {
            // A damaged file gives an empty list rather than crashing.
        }
    }

    /// <summary>Reason a name cannot be saved, or null when it can.</summary>
    public string? ValidateName(string? name, string? ignoreId = null)
    {
        var n = (name ?? string.Empty).Trim();
        if (n.Length == 0)
        {
            return "Type a name first.";
        }
        if (n.Length > MaxNameLength)
        {
            return $"Use {MaxNameLength} characters or fewer.";
        }
        // ignoreId lets Rename keep a profile's own name in another case. For example, renaming
        // "Desk" to "desk" passes because the only match is that same profile.
        if (_profiles.Any(p =>
            p.Id != ignoreId && string.Equals(p.Name, n, StringComparison.OrdinalIgnoreCase)))
        {
            return "A profile with that name already exists.";
        }
        return null;
    }

    public SavedDisplayProfile? Add(string name, IEnumerable<DisplayTarget> displays, out string? error)
    {
        error = ValidateName(name);
        if (error != null)
        {
            return null;
        }

        var profile = new SavedDisplayProfile
        {
            Name = name.Trim(),
            Displays = displays.Select(Clone).ToList()
        };
        // This check comes after the name check, so an empty monitor list is reported only once
        // the name is valid. Nothing is added or written in that case.
        if (profile.Displays.Count == 0)
        {
            error = "No monitors found to save.";
            return null;
        }
        _profiles.Add(profile);
        Save();
        return profile;
    }

    public bool Rename(string id, string? name, out string? error)
    {
        var profile = Get(id);
        if (profile == null)
        {
            error = "Profile not found.";
            return false;
        }
        error = ValidateName(name, id);
        if (error != null)
        {
            return false;
        }
        // ValidateName returned null just above, so name is not null or blank here.
        profile.Name = name!.Trim();
        Save();
        return true;
    }

    public bool Delete(string id)
    {
        var profile = Get(id);
        if (profile == null)
        {
            return false;
        }
        _profiles.Remove(profile);
        Save();
        return true;
    }

    private void Save()
    {
        // The file always holds the full current list, not just the changed entry.
        var file = new DisplayProfileFile { Profiles = _profiles };
        _store.WriteTextAtomic(FileName, JsonSerializer.Serialize(file, JsonOptions));
    }

    /// <summary>
    /// Mode is rebuilt as a new DisplayMode, so editing the copy's mode never touches the source
    /// target.
    /// </summary>
    internal static DisplayTarget Clone(DisplayTarget t) => new()
    {
        DeviceName = t.DeviceName,
        FriendlyName = t.FriendlyName,
        MonitorId = t.MonitorId,
        Mode = new Models.DisplayMode(t.Mode.Width, t.Mode.Height, t.Mode.RefreshHz,
            t.Mode.BitsPerPixel, t.Mode.Orientation),
        Hdr = t.Hdr
    };
}
