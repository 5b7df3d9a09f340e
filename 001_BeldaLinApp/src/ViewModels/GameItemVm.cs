/*
 * Holds one game entry's bindable state. The IsExcluded, HasCustomProfile and IsRunning setters
 * also raise change notices for the text and flag properties computed from them, so bound views
 * stay current. The three commands start null and are assigned from outside.
 */
namespace BeldaLin.App.ViewModels;

using System.Windows.Input;

public class GameItemVm : ViewModelBase
{
    private string _exeName = string.Empty;
    private string _displayName = string.Empty;
    private bool _isExcluded;
    private bool _hasCustomProfile;
    private string _profileSummary = "Current settings";
    private bool _isRunning;

    public ICommand? ExcludeCommand { get; set; }
    public ICommand? SaveProfileCommand { get; set; }
    public ICommand? ClearProfileCommand { get; set; }

    public string ExeName { get => _exeName; set => SetProperty(ref _exeName, value); }
    public string DisplayName { get => _displayName; set => SetProperty(ref _displayName, value); }
    public bool IsExcluded
    {
        get => _isExcluded;
        set
        {
            // ExcludeButtonText and StatusText are both computed from IsExcluded, so their notices
            // are raised here. Without this, bindings would keep showing stale text.
            if (SetProperty(ref _isExcluded, value))
            {
                OnPropertyChanged(nameof(ExcludeButtonText));
                OnPropertyChanged(nameof(StatusText));
            }
        }
    }
    public bool HasCustomProfile
    {
        get => _hasCustomProfile;
        set
        {
            if (SetProperty(ref _hasCustomProfile, value))
                OnPropertyChanged(nameof(CanClearProfile));
        }
    }
    /// <summary>
    /// This has no backing field, so its change notice comes from the HasCustomProfile setter.
    /// </summary>
    public bool CanClearProfile => HasCustomProfile;
    public string ProfileSummary { get => _profileSummary; set => SetProperty(ref _profileSummary, value); }
    public bool IsRunning
    {
        get => _isRunning;
        set { if (SetProperty(ref _isRunning, value)) OnPropertyChanged(nameof(StatusText)); }
    }

    public string ExcludeButtonText => IsExcluded ? "Include" : "Exclude";
    /// <summary>
    /// Running takes priority over Excluded. For example, IsRunning true and IsExcluded true gives
    /// "Running".
    /// </summary>
    public string StatusText => IsRunning ? "Running" : (IsExcluded ? "Excluded" : "Ready");
}
