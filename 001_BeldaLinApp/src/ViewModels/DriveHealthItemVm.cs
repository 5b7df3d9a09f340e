/*
 * Wraps a DriveHealthItem for display, passing its text fields through unchanged and formatting
 * each optional reading with its unit, or "—" when the reading is absent.
 */
namespace BeldaLin.App.ViewModels;

using BeldaLin.Core.Checks;

public class DriveHealthItemVm : ViewModelBase
{
    public BeldaLin.Core.Checks.DriveHealthItem Item { get; }

    public DriveHealthItemVm(BeldaLin.Core.Checks.DriveHealthItem item)
    {
        Item = item;
    }

    public string DriveLetters => Item.DriveLetters;
    public string DiskNumber => Item.DiskNumber;
    public string FriendlyName => Item.FriendlyName;
    public string MediaType => Item.MediaType;
    public string HealthStatus => Item.HealthStatus;
    public string OperationalStatus => Item.OperationalStatus;
    public bool IsHealthy => Item.IsHealthy;

    /// <summary>
    /// F0 rounds to whole degrees, so 41.6 shows as "42 °C"; N0 adds digit grouping for hours and
    /// error counts.
    /// </summary>
    public string TemperatureText => Item.TemperatureCelsius.HasValue ? $"{Item.TemperatureCelsius:F0} °C" : "—";
    public string WearText => Item.WearPercent.HasValue ? $"{Item.WearPercent}%" : "—";
    public string PowerOnHoursText => Item.PowerOnHours.HasValue ? $"{Item.PowerOnHours:N0} h" : "—";
    public string ReadErrorsText => Item.ReadErrorsUncorrected.HasValue ? $"{Item.ReadErrorsUncorrected:N0}" : "—";
}
