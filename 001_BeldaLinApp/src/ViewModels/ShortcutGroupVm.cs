/*
 * A named category holding an observable list of shortcut rows; the list instance itself is never
 * replaced.
 */
using System.Collections.ObjectModel;

namespace BeldaLin.App.ViewModels;

public class ShortcutGroupVm : ViewModelBase
{
    public ObservableCollection<ShortcutItemVm> Items { get; } = new();

    public string Category { get => _category; set => SetProperty(ref _category, value); }
    private string _category = string.Empty;
}
