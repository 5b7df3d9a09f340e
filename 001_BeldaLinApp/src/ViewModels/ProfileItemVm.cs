/*
 * Two profile list items. SavedProfileVm is fixed once initialised, while ProfileItemVm raises
 * change notification when Name changes. Both show their name through ToString.
 */
namespace BeldaLin.App.ViewModels;

public sealed class SavedProfileVm
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Summary { get; init; } = string.Empty;
    public override string ToString() => Name;
}

public sealed class ProfileItemVm : ViewModelBase
{
    public string Id { get; init; } = string.Empty;
    /// <summary>
    /// SetProperty stores the new value and notifies bindings, so a renamed profile updates the
    /// views bound to it.
    /// </summary>
    public string Name { get => _name; set => SetProperty(ref _name, value); }
    private string _name = string.Empty;
    public override string ToString() => Name;
}
