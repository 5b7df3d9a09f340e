/*
 * Exposes one drive-space check result as bindable card values, converting byte counts to
 * gigabytes.
 */
using BeldaLin.Core.Checks;

namespace BeldaLin.App.ViewModels;

/// <summary>Drive-space card for the pre-game check.</summary>
public class PreGameDriveVm : ViewModelBase
{
    public DriveCheckItem Item { get; }

    public PreGameDriveVm(DriveCheckItem item)
    {
        Item = item;
    }

    public string DriveRoot => Item.DriveRoot;
    /// <summary>
    /// Divides by 1024³, so 536,870,912,000 bytes shows as 500.
    /// </summary>
    public double FreeGb => Item.FreeBytes / (1024.0 * 1024 * 1024);
    public double TotalGb => Item.TotalBytes / (1024.0 * 1024 * 1024);
    public double FreePercent => Item.FreePercent;
    public bool IsWarning => Item.Status == CheckStatus.Warning;
    /// <summary>
    /// Any status other than Warning shows as PASS.
    /// </summary>
    public string StatusText => Item.Status == CheckStatus.Warning ? "WARN" : "PASS";
    public string Summary => Item.Summary;
}
