/*
 * A selectable filter chip that reports its key to the owner when clicked.
 */
using System;
using System.Windows.Input;

namespace BeldaLin.App.ViewModels.Companion;

/// <summary>One launcher filter chip above the game list ("All", "Steam (12)" …).</summary>
public class LauncherFilterChipVm : ViewModelBase
{
    private bool _isSelected;

    public string Key { get; }
    public string Label { get; }
    public ICommand SelectCommand { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public LauncherFilterChipVm(string key, string label, bool isSelected, Action<string> select)
    {
        Key = key;
        Label = label;
        // Set through the field so no change event fires during construction.
        _isSelected = isSelected;
        // The click only reports Key. The chip does not set its own IsSelected.
        SelectCommand = new RelayCommand(() => select(Key));
    }

    public override string ToString() => Label;
}
