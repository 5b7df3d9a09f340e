/*
 * Holds bindable state for one health check row, along with replaceable Fix and Undo commands.
 * Every property raises a change notice through SetProperty.
 */
namespace BeldaLin.App.ViewModels;

using System.Windows.Input;

public class HealthCheckVm : ViewModelBase
{
    private string _name = string.Empty;
    private bool _isInfoOnly;
    private bool _isGood;
    private string _statusText = string.Empty;
    private string _explanation = string.Empty;
    private bool _canFix;
    private bool _canUndo;
    /// <summary>
    /// A check is filed under "Windows" until a caller sets another category.
    /// </summary>
    private string _category = "Windows";

    public string Name { get => _name; set => SetProperty(ref _name, value); }
    public string? FixId { get => _fixId; set => SetProperty(ref _fixId, value); }
    public bool IsInfoOnly { get => _isInfoOnly; set => SetProperty(ref _isInfoOnly, value); }
    public bool IsGood { get => _isGood; set => SetProperty(ref _isGood, value); }
    public string StatusText { get => _statusText; set => SetProperty(ref _statusText, value); }
    public string Explanation { get => _explanation; set => SetProperty(ref _explanation, value); }
    public bool CanFix { get => _canFix; set => SetProperty(ref _canFix, value); }
    public bool CanUndo { get => _canUndo; set => SetProperty(ref _canUndo, value); }
    public string Category { get => _category; set => SetProperty(ref _category, value); }

    /// <summary>
    /// Backing field for FixId. It starts null when no fix is assigned.
    /// </summary>
    private string? _fixId;

    /// <summary>
    /// The default commands do nothing, so bindings always get a non-null command until the owner
    /// assigns real ones.
    /// </summary>
    public ICommand FixCommand { get; set; } = new RelayCommand(() => { });
    public ICommand UndoCommand { get; set; } = new RelayCommand(() => { });
}
