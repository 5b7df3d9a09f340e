/*
 * Groups health checks under one named category for display.
 */
namespace BeldaLin.App.ViewModels;

using System.Collections.ObjectModel;

public class HealthCategoryVm : ViewModelBase
{
    public string Name { get; set; } = string.Empty;
    public ObservableCollection<HealthCheckVm> Checks { get; } = [];
}
