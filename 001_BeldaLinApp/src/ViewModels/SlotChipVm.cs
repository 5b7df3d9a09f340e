/*
 * A selectable chip whose label is its zero-based index plus one.
 */
using System.Globalization;

namespace BeldaLin.App.ViewModels;

/// <summary>One numbered, selectable chip.</summary>
public sealed class SlotChipVm : ViewModelBase
{
    public SlotChipVm(int index) => Index = index;

    public int Index { get; }
    /// <summary>
    /// Index 0 shows as "1", formatted with the invariant culture.
    /// </summary>
    public string Label => (Index + 1).ToString(CultureInfo.InvariantCulture);

    private bool _isSelected;
    public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }
}
