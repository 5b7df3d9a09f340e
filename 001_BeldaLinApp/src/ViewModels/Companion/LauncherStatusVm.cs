using System;
using System.Threading.Tasks;

namespace BeldaLin.App.ViewModels.Companion;

/// <summary>One launcher in the library settings: found or not, its game count, and its on/off switch.</summary>
public class LauncherStatusVm : ViewModelBase
{
    private readonly Func<string, bool, Task>? _setEnabled;
    private bool _isEnabled;

    public string Key { get; }
    public string Label { get; }
    public bool IsFound { get; }
    public int GameCount { get; }

    public string StatusText => !IsEnabled ? "Off"
        : IsFound ? $"{GameCount} game{(GameCount == 1 ? "" : "s")}" : "Not found";

    /// <summary>Switching a launcher saves the setting and rescans (the page reloads when the library changes).</summary>
    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            if (!SetProperty(ref _isEnabled, value)) return;
            OnPropertyChanged(nameof(StatusText));
            _ = ApplyAsync(value);
        }
    }

    public LauncherStatusVm(string key, string label, bool isEnabled, bool isFound, int gameCount,
        Func<string, bool, Task>? setEnabled)
    {
        Key = key;
        Label = label;
        _isEnabled = isEnabled;
        IsFound = isFound;
        GameCount = gameCount;
        _setEnabled = setEnabled;
    }

    private async Task ApplyAsync(bool enabled)
    {
        try
        {
            if (_setEnabled != null) await _setEnabled(Key, enabled);
        }
        catch
        {
            // A failed save or rescan leaves the library as it was.
        }
    }
}
