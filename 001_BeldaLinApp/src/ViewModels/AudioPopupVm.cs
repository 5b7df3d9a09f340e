/*
 * Backs the volume popup. It reads and writes Windows audio state through IAudioDefaults and
 * IAudioLevels, and keeps profiles in an AudioProfileStore. Refresh loads the active device lists,
 * the current console defaults, their levels and the output's per-app sessions into bound
 * properties, and user edits to those properties are sent back through the same interfaces. The
 * _quiet counter, raised by RunQuiet, keeps the two directions apart: setters only write to
 * Windows when it is zero, so Refresh and profile reloads can set bound values without echoing
 * them. The constructor runs Refresh and then ReloadProfiles, and applying a profile ends with
 * another Refresh.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Audio;

namespace BeldaLin.App.ViewModels;

/// <summary>
/// The volume popup: pick the output (speakers) and input (microphone),
/// set master level / mute, per-app levels and audio profiles.
/// </summary>
public sealed class AudioPopupVm : ViewModelBase
{
    private readonly IAudioDefaults _defaults;
    private readonly IAudioLevels _levels;
    private readonly AudioProfileStore _profiles;
    /// <summary>
    /// Maps an app's executable path to the icon shown on its session row; the constructor turns a
    /// null argument into a function that always returns null.
    /// </summary>
    private readonly Func<string, ImageSource?> _iconFor;

    /// <summary>
    /// Non-zero while we programmatically set bound values, so the
    /// PropertyChanged handlers don't echo them straight back into Windows.
    /// </summary>
    private int _quiet;

    public ObservableCollection<AudioEndpoint> Outputs { get; } = new();
    public ObservableCollection<AudioEndpoint> Mics { get; } = new();
    public ObservableCollection<AudioSessionVm> Sessions { get; } = new();
    public ObservableCollection<AudioProfileItemVm> Profiles { get; } = new();

    private AudioProfileItemVm? _selectedProfile;
    private AudioProfileItemVm? _gamingProfile;
    private AudioEndpoint? _output;
    private AudioEndpoint? _mic;
    private double _master;
    private bool _muted;
    private double _micLevel;
    private bool _micMuted;
    /// <summary>
    /// Id of the output device that level and session calls are sent to; Refresh sets it to the
    /// current console default, and a user pick in SelectedOutput replaces it.
    /// </summary>
    private string? _outputId;
    private string? _micId;
    private bool _hasOutput;
    private bool _hasMic;
    private string _status = string.Empty;
    private string _profileName = string.Empty;

    /// <summary>
    /// True while the user is dragging a slider. Refresh leaves the levels
    /// alone while this is set, so its own echoes can't fight the drag.
    /// </summary>
    public bool UserInteracting { get; set; }

    public ICommand SaveProfileCommand { get; }
    public ICommand RenameProfileCommand { get; }
    public ICommand DeleteProfileCommand { get; }
    public ICommand ApplyProfileCommand { get; }
    public ICommand OpenWindowsSoundCommand { get; }

    /// <summary>
    /// Neither property notifies on its own; RefreshSessions raises both after it rebuilds the
    /// rows, which is the only place the count changes.
    /// </summary>
    public bool HasSessions => Sessions.Count > 0;
    public bool HasNoSessions => Sessions.Count == 0;

    public bool HasOutput
    {
        get => _hasOutput;
        private set => SetProperty(ref _hasOutput, value);
    }

    public bool HasMic
    {
        get => _hasMic;
        private set => SetProperty(ref _hasMic, value);
    }

    public string Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    public string ProfileName
    {
        get => _profileName;
        set => SetProperty(ref _profileName, value);
    }

    public AudioProfileItemVm? SelectedProfile
    {
        get => _selectedProfile;
        set
        {
            if (!SetProperty(ref _selectedProfile, value)) return;
            // RelayCommand relies on the manager to re-evaluate CanExecute.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// The profile to switch to while Game Mode is ON (null = Game Mode leaves
    /// your audio alone).
    /// </summary>
    public AudioProfileItemVm? GamingProfile
    {
        get => _gamingProfile;
        set
        {
            // Programmatic re-selection (after a profile list reload) must not
            // write the file back -- only a real user pick persists.
            if (_quiet > 0) { SetProperty(ref _gamingProfile, value); return; }
            // Only a real change persists: picking the already selected profile returns here
            // without touching the store or the status text.
            if (!SetProperty(ref _gamingProfile, value)) return;

            _profiles.SetGamingProfile(value?.Profile.Id);
            Status = value == null
                ? "Game Mode will leave your audio alone."
                : "Game Mode ON will apply '" + value.Name + "'; OFF puts your audio back.";
        }
    }

    public AudioEndpoint? SelectedOutput
    {
        get => _output;
        set
        {
            if (!SetProperty(ref _output, value)) return;
            // SetProperty has already stored the value, so a programmatic assignment from Refresh
            // still moves the bound selection without making the device the Windows default.
            if (_quiet > 0 || value == null) return;    // programmatic, not a user pick

            SetDefaultEverywhere(value, "output");
            _outputId = value.Id;
            // The new device has its own volume and mute, so they are read back under RunQuiet;
            // this updates the sliders without the setters writing those same values back to
            // Windows.
            RunQuiet(ReadLevels);
        }
    }

    public AudioEndpoint? SelectedMic
    {
        get => _mic;
        set
        {
            if (!SetProperty(ref _mic, value)) return;
            if (_quiet > 0 || value == null) return;

            SetDefaultEverywhere(value, "mic");
            _micId = value.Id;
            RunQuiet(ReadLevels);
        }
    }

    public double MasterVolume
    {
        get => _master;
        set
        {
            // Input is clamped before it is stored, so 150 becomes 100 and is sent as 1.0f, while
            // 57 is sent as 0.57f.
            if (!SetProperty(ref _master, Math.Clamp(value, 0, 100))) return;
            OnPropertyChanged(nameof(MasterText));

            if (_quiet == 0 && _outputId != null)
                _levels.SetVolume(_outputId, (float)(_master / 100.0));
        }
    }

    public bool Muted
    {
        get => _muted;
        set
        {
            if (!SetProperty(ref _muted, value)) return;
            // Writes only when the change comes from the user and an output is known; a null
            // _outputId leaves the checkbox changed locally.
            if (_quiet == 0 && _outputId != null) _levels.SetMuted(_outputId, value);
        }
    }

    public double MicLevel
    {
        get => _micLevel;
        set
        {
            if (!SetProperty(ref _micLevel, Math.Clamp(value, 0, 100))) return;
            OnPropertyChanged(nameof(MicText));

            if (_quiet == 0 && _micId != null)
                _levels.SetVolume(_micId, (float)(_micLevel / 100.0));
        }
    }

    public bool MicMuted
    {
        get => _micMuted;
        set
        {
            if (!SetProperty(ref _micMuted, value)) return;
            if (_quiet == 0 && _micId != null) _levels.SetMuted(_micId, value);
        }
    }

    /// <summary>
    /// The "0" format rounds to a whole number, so a slider at 57.6 shows "58%".
    /// </summary>
    public string MasterText => $"{_master:0}%";
    public string MicText => $"{_micLevel:0}%";

    public AudioPopupVm(IAudioDefaults defaults, IAudioLevels levels,
                        AudioProfileStore profiles, Func<string, ImageSource?>? iconFor = null,
                        Action? openWindowsSound = null)
    {
        _defaults = defaults;
        _levels = levels;
        _profiles = profiles;
        // A missing icon lookup becomes a function that always returns null, so session rows are
        // built without icons.
        _iconFor = iconFor ?? (_ => null);

        SaveProfileCommand = new RelayCommand(SaveProfile);
        RenameProfileCommand = new RelayCommand(RenameProfile, () => _selectedProfile != null);
        DeleteProfileCommand = new RelayCommand(DeleteProfile, () => _selectedProfile != null);
        ApplyProfileCommand = new RelayCommand(ApplySelectedProfile, () => _selectedProfile != null);
        // If no action was supplied, the command still runs but does nothing.
        OpenWindowsSoundCommand = new RelayCommand(() => openWindowsSound?.Invoke());

        // Refresh runs first so the device lists and levels exist before the profile list is
        // loaded.
        Refresh();
        ReloadProfiles();
    }

    internal void RunQuiet(Action a)
    {
        // A counter rather than a flag, so nested RunQuiet calls, such as ReadLevels inside
        // Refresh, stay quiet until the outermost one finishes; the finally block lowers it even
        // if the action throws.
        _quiet++;
        try { a(); }
        finally { _quiet--; }
    }

    private void SetDefaultEverywhere(AudioEndpoint device, string label)
    {
        var ok = true;
        foreach (var role in new[] { AudioRole.Console, AudioRole.Multimedia, AudioRole.Communications })
            ok &= _defaults.SetDefault(device.Id, role);

        Status = ok ? $"Default {label}: {device.Name}"
                    : $"Windows did not accept the new {label} device.";
    }

    /// <summary>
    /// Same as SetDefaultEverywhere, but the results are ignored and no status is set;
    /// ApplySelectedProfile writes one combined status instead.
    /// </summary>
    private void SetDefaultRoles(string id)
    {
        foreach (var role in new[] { AudioRole.Console, AudioRole.Multimedia, AudioRole.Communications })
            _defaults.SetDefault(id, role);
    }

    /// <summary>Called by an AudioSessionVm when its slider moves.</summary>
    internal void UserSetSession(AudioSessionVm row, float? volume, bool? muted)
    {
        // A null volume or muted argument leaves that part of the session unchanged.
        if (_quiet > 0 || _outputId == null) return;

        if (volume.HasValue) _levels.SetSessionVolume(_outputId, row.Key, volume.Value);
        if (muted.HasValue) _levels.SetSessionMuted(_outputId, row.Key, muted.Value);
    }

    private void ReadLevels()
    {
        if (_outputId != null)
        {
            var l = _levels.GetLevel(_outputId);
            if (l != null)
            {
                // The device reports a 0 to 1 scalar, so 0.573 becomes 57.3 and rounds to 57.
                // RunQuiet is always active here, so the setter does not send the value back.
                MasterVolume = Math.Round(l.Volume * 100f);
                Muted = l.Muted;
            }
        }

        if (_micId != null)
        {
            var l = _levels.GetLevel(_micId);
            if (l != null)
            {
                MicLevel = Math.Round(l.Volume * 100f);
                MicMuted = l.Muted;
            }
        }
    }

    public void Refresh()
    {
        RunQuiet(() =>
        {
            SyncDevices(Outputs, _defaults.ListActive(AudioFlow.Render));
            SyncDevices(Mics, _defaults.ListActive(AudioFlow.Capture));

            _outputId = _defaults.GetDefaultId(AudioFlow.Render, AudioRole.Console);
            _micId = _defaults.GetDefaultId(AudioFlow.Capture, AudioRole.Console);

            SelectedOutput = Outputs.FirstOrDefault(e => e.Id == _outputId);
            SelectedMic = Mics.FirstOrDefault(e => e.Id == _micId);

            // Both checks are needed: the default id can be known while the device is absent from
            // the active list, and then the section shows as unavailable.
            HasOutput = _outputId != null && SelectedOutput != null;
            HasMic = _micId != null && SelectedMic != null;

            // Don't rip a slider out from under the user mid-drag.
            if (!UserInteracting) ReadLevels();

            RefreshSessions();
        });
    }

    /// <summary>
    /// Update the device list only when it changed, so the slider and the
    /// picked mic don't blink while things are going on.
    /// </summary>
    private static void SyncDevices(ObservableCollection<AudioEndpoint> target,
                                    System.Collections.Generic.IReadOnlyList<AudioEndpoint> fresh)
    {
        // Only the id sequence is compared, so the same devices in the same order keep their
        // existing entries and the bound selection is not reset.
        if (target.Select(e => e.Id).SequenceEqual(fresh.Select(e => e.Id))) return;

        target.Clear();
        foreach (var e in fresh) target.Add(e);
    }

    private void RefreshSessions()
    {
        // Without an output there are no sessions, so the empty list clears any existing rows.
        var fresh = _outputId == null
            ? new System.Collections.Generic.List<AudioSessionInfo>()
            : _levels.ListSessions(_outputId).ToList();

        // Same apps, same order: update the rows in place instead of
        // rebuilding them as brand-new controls every tick.
        if (Sessions.Select(s => s.Key).SequenceEqual(fresh.Select(s => s.Key)))
        {
            // While a drag is in progress, rows are neither filled nor rebuilt; the next Refresh
            // after the drag brings them up to date.
            if (UserInteracting) return;
            for (var i = 0; i < fresh.Count; i++) Sessions[i].Fill(fresh[i]);
            return;
        }

        if (UserInteracting) return;        // don't swap rows out mid-drag

        Sessions.Clear();
        foreach (var s in fresh)
            Sessions.Add(new AudioSessionVm(this, s, s.ExePath == null ? null : _iconFor(s.ExePath)));

        OnPropertyChanged(nameof(HasSessions));
        OnPropertyChanged(nameof(HasNoSessions));
    }

    private void ReloadProfiles()
    {
        RunQuiet(() =>
        {
            // Both ids are captured before Clear because the rebuilt items are new instances and
            // can only be matched by Id. RunQuiet keeps the GamingProfile re-selection from
            // writing the store.
            var selected = _selectedProfile?.Profile.Id;
            var gaming = _profiles.GamingProfileId;
            Profiles.Clear();
            foreach (var p in _profiles.Profiles) Profiles.Add(new AudioProfileItemVm(p));

            SelectedProfile = Profiles.FirstOrDefault(p => p.Profile.Id == selected);
            GamingProfile = Profiles.FirstOrDefault(p => p.Profile.Id == gaming);
        });
        // Raised unconditionally because SelectedProfile only invalidates when its value changes,
        // and the command targets can change without that.
        CommandManager.InvalidateRequerySuggested();
    }

    private void SaveProfile()
    {
        var name = _profileName.Trim();
        if (name.Length == 0) { Status = "Type a name for the profile first."; return; }

        // The profile is captured from the current Windows audio state, not from the popup's
        // fields.
        var profile = AudioProfileStore.CaptureCurrent(name, _defaults, _levels);
        if (!_profiles.Add(profile))
        {
            Status = "Could not save the profile.";
            return;
        }

        ProfileName = string.Empty;
        ReloadProfiles();
        // The reload restores the earlier selection, so the new profile is picked explicitly by
        // its id.
        SelectedProfile = Profiles.FirstOrDefault(x => x.Profile.Id == profile.Id);
        Status = $"Saved '{name}' from your current audio.";
    }

    private void RenameProfile()
    {
        if (_selectedProfile == null) return;
        var name = _profileName.Trim();
        if (name.Length == 0) { Status = "Type the new name in the box, then Rename."; return; }

        var id = _selectedProfile.Profile.Id;
        // If the store refuses, nothing changes, including the status text and the name box.
        if (!_profiles.Rename(id, name)) return;

        ProfileName = string.Empty;
        ReloadProfiles();
        SelectedProfile = Profiles.FirstOrDefault(x => x.Profile.Id == id);
        Status = $"Renamed to '{name}'.";
    }

    private void DeleteProfile()
    {
        if (_selectedProfile == null) return;
        // The name is read before deleting because the reload cannot find the deleted id, which
        // leaves SelectedProfile null.
        var name = _selectedProfile.Name;
        if (!_profiles.Delete(_selectedProfile.Profile.Id)) return;

        ReloadProfiles();
        Status = $"Deleted '{name}'.";
    }

    private void ApplySelectedProfile()
    {
        var p = _selectedProfile?.Profile;
        if (p == null) return;

        var outputs = _defaults.ListActive(AudioFlow.Render);
        var mics = _defaults.ListActive(AudioFlow.Capture);
        var missing = new List<string>();

        // Recall if the device is plugged in; otherwise leave defaults alone.
        if (p.OutputId != null)
        {
            // A profile device is restored only if it is currently active; a stored device that is
            // not active is listed as missing and its levels are skipped.
            if (outputs.Any(e => e.Id == p.OutputId)) SetDefaultRoles(p.OutputId);
            else missing.Add("output device");
        }

        if (p.MicId != null)
        {
            if (mics.Any(e => e.Id == p.MicId)) SetDefaultRoles(p.MicId);
            else missing.Add("mic");
        }

        // A profile without a stored device applies its levels to the current default. For
        // example, an unplugged OutputId with a null MicId gives a null outId and the default mic,
        // and the status ends with "skipped missing output device".
        var outId = missing.Contains("output device") ? null : (p.OutputId ?? _defaults.GetDefaultId(AudioFlow.Render, AudioRole.Console));
        var micId = missing.Contains("mic") ? null : (p.MicId ?? _defaults.GetDefaultId(AudioFlow.Capture, AudioRole.Console));

        if (outId != null)
        {
            // Profile levels are passed to SetVolume exactly as stored, unlike the setters, which
            // divide the 0 to 100 slider value by 100.
            if (p.MasterVolume.HasValue) _levels.SetVolume(outId, p.MasterVolume.Value);
            if (p.Muted.HasValue) _levels.SetMuted(outId, p.Muted.Value);
        }

        if (micId != null)
        {
            if (p.MicLevel.HasValue) _levels.SetVolume(micId, p.MicLevel.Value);
            if (p.MicMuted.HasValue) _levels.SetMuted(micId, p.MicMuted.Value);
        }

        Status = missing.Count == 0
            ? $"Applied '{p.Name}'."
            : $"Applied '{p.Name}'; skipped missing {string.Join(" and ", missing)}.";
        // Refresh pulls the new defaults and levels back into the popup without writing them out
        // again.
        Refresh();
    }
}
