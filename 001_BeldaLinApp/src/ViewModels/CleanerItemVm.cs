/*
 * Wraps a CleanerJob for a list row. Id, title, group label and description are read through the
 * job, while selection, size text and status are editable bound state.
 */
using BeldaLin.Core.Cleaner;

namespace BeldaLin.App.ViewModels;

public class CleanerItemVm : ViewModelBase
{
    public CleanerJob Job { get; }

    public string Id => Job.Id;
    public string Title => Job.Title;
    /// <summary>
    /// Three groups get spaced labels; any other group falls back to its enum name.
    /// </summary>
    public string GroupText => Job.Group switch
    {
        CleanerGroup.ShaderCache => "Shader Cache",
        CleanerGroup.DiskSpace => "Disk Space",
        CleanerGroup.BrowserCache => "Browser Cache",
        _ => Job.Group.ToString()
    };
    public string Description => Job.Description;

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    private string _sizeText = string.Empty;
    public string SizeText
    {
        get => _sizeText;
        set => SetProperty(ref _sizeText, value);
    }

    private string _status = "Ready";
    public string Status
    {
        get => _status;
        set => SetProperty(ref _status, value);
    }

    public CleanerItemVm(CleanerJob job, bool isSelected = false)
    {
        Job = job;
        // The backing field is set directly, so no change is raised for the starting value.
        _isSelected = isSelected;
    }
}
