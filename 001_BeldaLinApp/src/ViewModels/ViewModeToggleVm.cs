/*
 * Keeps one display mode string that is always passed through ViewModes.Normalize. Setting Mode
 * raises the three mode flags and hands the new value to an optional save callback.
 */
using System;
using System.Windows.Input;
using BeldaLin.Core.Companion;

namespace BeldaLin.App.ViewModels;

public class ViewModeToggleVm : ViewModelBase
{
    private readonly Action<string>? _save;
    private string _mode;

    public ViewModeToggleVm(string? initialMode, Action<string>? save = null, string fallback = "list")
    {
        _mode = ViewModes.Normalize(initialMode, fallback);
        _save = save;
        // A parameter that is null or not a string sets the current mode again, which changes
        // nothing.
        SetModeCommand = new RelayCommand(p => Mode = (p as string) ?? _mode, null);
    }

    public ICommand SetModeCommand { get; }

    public string Mode
    {
        get => _mode;
        set
        {
            // The current mode is given to Normalize as the fallback value.
            var normalized = ViewModes.Normalize(value, _mode);
            // Flags and save run only when the normalized value actually differs.
            if (!SetProperty(ref _mode, normalized))
            {
                return;
            }

            OnPropertyChanged(nameof(IsGrid));
            OnPropertyChanged(nameof(IsList));
            OnPropertyChanged(nameof(IsCompact));
            try
            {
                // Exceptions from saving are swallowed, so the new mode still applies on screen.
                _save?.Invoke(normalized);
            }
            catch
            {
            }
        }
    }

    public bool IsGrid => _mode == "grid";

    public bool IsList => _mode == "list";

    public bool IsCompact => _mode == "compact";
}
