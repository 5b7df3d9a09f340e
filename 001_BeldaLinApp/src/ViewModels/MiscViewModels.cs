/*
 * Wraps core device and overlay data for binding. MsiDeviceItemVm copies an MSI device item once
 * and tracks the user's opt-in selection and the device's current MSI state. OverlayItemVm exposes
 * a replaceable OverlayInfo through derived labels and a status chip. A selection change invokes a
 * callback so an owner can react, and a state change raises extra notifications for the booleans
 * derived from it.
 */
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Checks;
using BeldaLin.Core.Overlays;

namespace BeldaLin.App.ViewModels;

public class MsiDeviceItemVm : ViewModelBase
{
    public string InstanceId { get; }
    public string FriendlyName { get; }
    public string Class { get; }
    public string DeviceType { get; }
    public MsiRecommendation Recommendation { get; }
    /// <summary>
    /// Any enum value not listed falls back to its own name.
    /// </summary>
    public string RecommendationText => Recommendation switch
    {
        MsiRecommendation.Recommended => "Recommended",
        MsiRecommendation.AlreadyOn => "Already on",
        MsiRecommendation.NotSupported => "Not supported",
        MsiRecommendation.NotRecommended => "Not recommended",
        _ => Recommendation.ToString()
    };
    public string Why { get; }
    public string NotRecommendedReason { get; }

    /// <summary>Fires whenever the device is opted in or out.</summary>
    public Action? OnSelectionChanged { get; set; }

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        // The callback runs only when SetProperty reports a real change, so setting the same value
        // twice notifies nothing.
        set { if (SetProperty(ref _isSelected, value)) OnSelectionChanged?.Invoke(); }
    }

    private MsiState _state;
    public MsiState State
    {
        get => _state;
        set
        {
            // IsOn, IsOff and IsNotSet are computed from _state, so without these extra
            // notifications bound views would keep showing the old state.
            if (SetProperty(ref _state, value))
            {
                OnPropertyChanged(nameof(IsOn));
                OnPropertyChanged(nameof(IsOff));
                OnPropertyChanged(nameof(IsNotSet));
            }
        }
    }

    private string _stateText;
    public string StateText
    {
        get => _stateText;
        set => SetProperty(ref _stateText, value);
    }

    public bool IsOn => _state == MsiState.On;
    public bool IsOff => _state == MsiState.Off;
    public bool IsNotSet => _state == MsiState.NotSet;

    /// <summary>
    /// Backing fields are assigned directly, so construction raises no change notifications and
    /// does not invoke OnSelectionChanged.
    /// </summary>
    public MsiDeviceItemVm(MsiDeviceItem item, bool isSelected = false)
    {
        InstanceId = item.InstanceId;
        FriendlyName = item.FriendlyName;
        Class = item.Class;
        DeviceType = item.DeviceType;
        Recommendation = item.Recommendation;
        Why = item.Why;
        NotRecommendedReason = item.NotRecommendedReason;
        _state = item.State;
        _stateText = item.StateText;
        _isSelected = isSelected;
    }
}

public class OverlayItemVm : System.ComponentModel.INotifyPropertyChanged
{
    private OverlayInfo _info;
    public OverlayInfo Model => _info;
    public string Name => _info.Name;
    public bool IsRunning => _info.IsRunning;
    public OverlayEnabledState EnabledState => _info.EnabledState;
    public string HowToTurnOff => _info.HowToTurnOff;
    public string StatusNote => _info.StatusNote;
    public bool HasStatusNote => !string.IsNullOrEmpty(_info.StatusNote);

    /// <summary>
    /// One curated status group instead of the raw running/enabled permutations.
    /// Not-enabled wins first, then running; "can't tell" applies only when neither holds
    /// and there is a status note.
    /// </summary>
    public OverlayChip Chip
    {
        get
        {
            // Example: EnabledState No with IsRunning true still yields NotRunning, because the
            // enabled check comes first.
            if (_info.EnabledState == OverlayEnabledState.No) return OverlayChip.NotRunning;
            if (_info.IsRunning) return OverlayChip.RunningNow;
            // Reached only when not running and EnabledState is not No. With a status note this
            // gives CantTell, and without one it gives NotRunning.
            return HasStatusNote ? OverlayChip.CantTell : OverlayChip.NotRunning;
        }
    }
    public string ChipText => Chip switch
    {
        OverlayChip.RunningNow => "Running now",
        OverlayChip.CantTell => "Can't tell",
        _ => "Not running"
    };

    /// <summary>Second line: the status note when the state can't be told, otherwise
    /// how to turn the overlay off.</summary>
    public string Hint => Chip == OverlayChip.CantTell && HasStatusNote ? _info.StatusNote! : HowToTurnOff;

    /// <summary>
    /// Unlike Chip, this ignores EnabledState. A running overlay whose EnabledState is No shows
    /// "Running" here while its chip reads "Not running".
    /// </summary>
    public string RunningText => _info.IsRunning ? "Running" : (HasStatusNote ? "Check app" : "Not running");
    public string EnabledText => _info.EnabledState switch
    {
        OverlayEnabledState.Yes => "Yes",
        OverlayEnabledState.No => "No",
        _ => "Unknown"
    };

    public OverlayItemVm(OverlayInfo info) => _info = info;

    /// <summary>
    /// Refreshes the row in place by swapping the model, so the bound row keeps its identity.
    /// </summary>
    public void Update(OverlayInfo info)
    {
        _info = info;
        // An empty property name tells bindings that every property changed. This is needed
        // because every property here is derived from _info.
        OnPropertyChanged(string.Empty);
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
}

/// <summary>One process detail row (Name / Value).</summary>
public sealed record MonitorProcRow(string Name, string Value);
