/*
 * Holds one app row for binding: its name, path, a reason text, memory in MB, a priority string
 * and an EcoQoS flag, plus a selection flag. Every setter raises change notification only when the
 * value actually differs.
 */
using System.Collections.ObjectModel;

namespace BeldaLin.App.ViewModels;

public class CageAppVm : ViewModelBase
{
    /// <summary>
    /// Each instance has its own copy of the three priority choices, and the default "Normal" is
    /// one of them.
    /// </summary>
    public ObservableCollection<string> PriorityOptions { get; } = new()
    {
        "Normal", "BelowNormal", "Idle"
    };

    private bool _isSelected;
    public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }

    private string _name = string.Empty;
    public string Name { get => _name; set => SetProperty(ref _name, value); }

    private string _path = string.Empty;
    public string Path { get => _path; set => SetProperty(ref _path, value); }

    private string _reason = string.Empty;
    public string Reason { get => _reason; set => SetProperty(ref _reason, value); }

    private double _memoryMB;
    public double MemoryMB { get => _memoryMB; set => SetProperty(ref _memoryMB, value); }

    private string _priority = "Normal";
    public string Priority { get => _priority; set => SetProperty(ref _priority, value); }

    private bool _ecoQoS = false;
    public bool EcoQoS { get => _ecoQoS; set => SetProperty(ref _ecoQoS, value); }
}
