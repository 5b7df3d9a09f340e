using BeldaLin.Core.SystemMonitor;

namespace BeldaLin.App.ViewModels;

/// <summary>
/// One monitored drive: label, used/free space and read/write rate from the last sample.
/// Updated in place each refresh so WPF never rebuilds the per-drive panel just because a sample arrived.
/// </summary>
public sealed class DriveRowVm : ViewModelBase
{
    public string Name { get; }
    private string _label = "";
    public string Label { get => _label; private set => SetProperty(ref _label, value); }
    private string _spaceText = "";
    public string SpaceText { get => _spaceText; private set => SetProperty(ref _spaceText, value); }
    private string _percentText = "";
    public string PercentText { get => _percentText; private set => SetProperty(ref _percentText, value); }
    private string _rateText = "";
    /// <summary>Live read/write per drive.</summary>
    public string RateText { get => _rateText; private set => SetProperty(ref _rateText, value); }
    private double _percent;
    /// <summary>Drive fullness (0–100).</summary>
    public double Percent { get => _percent; private set => SetProperty(ref _percent, value); }

    public DriveRowVm(string name)
    {
        Name = name;
    }

    /// <summary>
    /// Recomputes every text field from one sample; SetProperty raises a change only for values
    /// that differ.
    /// </summary>
    public void Update(DriveUsage d)
    {
        Label = string.IsNullOrWhiteSpace(d.Label) ? "" : d.Label;
        // Converts to double so that total minus used cannot wrap when used is greater than total.
        double used = d.UsedBytes, total = d.TotalBytes;
        SpaceText = $"{MonitorFormat.Bytes(used)} used · {MonitorFormat.Bytes(total - used)} free of {MonitorFormat.Bytes(total)}";
        // A missing percentage becomes 0 here for the bar, while the text below passes the missing
        // value through to the formatter.
        Percent = MonitorFormat.UsedPercent(used, total) ?? 0;
        PercentText = $"{MonitorFormat.Percent(MonitorFormat.UsedPercent(used, total))} full";
        // The final false is passed through to the shared formatter unchanged.
        RateText = MonitorFormat.ReadWriteText(d.ReadBytesPerSecond, d.WriteBytesPerSecond, false);
    }
}
