/*
 * Wraps a StartupItem for binding. Every display property reads the current model, so Update only
 * swaps the model and raises a single empty-name PropertyChanged, which WPF treats as all
 * properties changed. Status text and button visibility come from three model flags, and
 * protection takes priority over toggleability. ToggleCommand is assigned from outside.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using BeldaLin.Core.Startup;

namespace BeldaLin.App.ViewModels;

/// <summary>
/// View model for a StartupItem entry.
/// </summary>
public class StartupItemVm : INotifyPropertyChanged
{
    private StartupItem _item;

    public StartupItem Model => _item;

    public string Id => _item.Id;
    public string Name => _item.Name;
    public string Command => _item.Command;
    public string FilePath => _item.FilePath;
    public string LocationName => _item.LocationName;
    public bool IsEnabled => _item.IsEnabled;
    public bool IsProtected => _item.IsProtected;
    public string ProtectionReason => _item.ProtectionReason;
    public bool CanToggle => _item.CanToggle;
    public StartupImpact Impact => _item.Impact;
    public string ImpactDetail => _item.ImpactDetail;

    public string ImpactText =>
        _item.Impact switch
        {
            StartupImpact.High => "High (estimated)",
            StartupImpact.Medium => "Medium (estimated)",
            StartupImpact.Low => "Low (estimated)",
            _ => "Unknown (estimated)"
        };

    public string StatusText
    {
        get
        {
            // Order matters: a protected item reads "Left alone" even when it could be toggled or
            // is enabled.
            if (_item.IsProtected)
                return "Left alone";
            if (!_item.CanToggle)
                return "List only";
            return _item.IsEnabled ? "Enabled" : "Disabled";
        }
    }

    public string ActionButtonText => _item.IsEnabled ? "Disable" : "Enable";

    /// <summary>
    /// A protected item is neither actionable nor list-only, so at most one of these two is true;
    /// e.g. CanToggle false on an unprotected item shows the list-only state.
    /// </summary>
    public bool IsActionButtonVisible => _item.CanToggle && !_item.IsProtected;

    public bool IsListOnly => !_item.CanToggle && !_item.IsProtected;

    public ICommand? ToggleCommand { get; set; }

    public StartupItemVm(StartupItem item)
    {
        _item = item;
    }

    public void Update(StartupItem item)
    {
        _item = item;
        OnPropertyChanged(string.Empty); // Refresh all bindings
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
