/*
 * Turns one display's details and mode list into bindable resolution and refresh-rate choices. The
 * constructor fills the distinct "W x H" strings from AvailableModes and selects the current
 * resolution, or the first when it is not offered. Each change of SelectedResolution rebuilds
 * AvailableRefreshRates, so the rate list always follows the resolution. UseCurrentSetup puts the
 * choices back to the live mode, and GetTargetMode parses the two selected strings back into
 * numbers to build the mode to apply.
 */
using System.Collections.ObjectModel;
using System.Linq;
using BeldaLin.Core.Models;

namespace BeldaLin.App.ViewModels;

public class DisplayItemVm : ViewModelBase
{
    public string DeviceName { get; set; } = string.Empty;
    public string FriendlyName { get; set; } = string.Empty;
    public string MonitorId { get; set; } = string.Empty;
    public bool IsPrimary { get; set; }

    public DisplayMode CurrentMode { get; set; } = new();
    private string _currentModeText = string.Empty;
    public string CurrentModeText
    {
        get => _currentModeText;
        set => SetProperty(ref _currentModeText, value);
    }

    public List<DisplayMode> AvailableModes { get; set; } = new();

    public ObservableCollection<string> AvailableResolutions { get; } = new();

    private string _selectedResolution = string.Empty;
    public string SelectedResolution
    {
        get => _selectedResolution;
        set
        {
            // SetProperty reports a change only when the value differs, so assigning the same
            // resolution again keeps the current rate list and selection.
            if (SetProperty(ref _selectedResolution, value))
                UpdateRefreshRates();
        }
    }

    public ObservableCollection<string> AvailableRefreshRates { get; } = new();

    private string _selectedRefreshRate = string.Empty;
    public string SelectedRefreshRate
    {
        get => _selectedRefreshRate;
        set => SetProperty(ref _selectedRefreshRate, value);
    }

    public bool HdrSupported { get; set; }

    private bool _hdrEnabled;
    private bool _currentHdrEnabled;
    public bool HdrEnabled
    {
        get => _hdrEnabled;
        set => SetProperty(ref _hdrEnabled, value);
    }

    public DisplayItemVm() { }

    public DisplayItemVm(DisplayInfo info)
    {
        DeviceName = info.DeviceName;
        // A blank or whitespace friendly name falls back to the device name, so the label is never
        // empty when a device name is known.
        FriendlyName = string.IsNullOrWhiteSpace(info.FriendlyName) ? info.DeviceName : info.FriendlyName;
        MonitorId = info.MonitorId ?? string.Empty;
        IsPrimary = info.IsPrimary;
        CurrentMode = info.CurrentMode ?? new DisplayMode();
        AvailableModes = info.AvailableModes ?? [];
        HdrSupported = info.HdrSupported;
        HdrEnabled = info.HdrEnabled;
        _currentHdrEnabled = info.HdrEnabled;

        CurrentModeText = CurrentMode.Width > 0
            ? $"{CurrentMode.Width} x {CurrentMode.Height} @ {CurrentMode.RefreshHz} Hz"
            : "Unknown";

        var resolutions = AvailableModes.Select(m => $"{m.Width} x {m.Height}").Distinct().ToList();
        foreach (var res in resolutions)
            AvailableResolutions.Add(res);
        
        var currentRes = $"{CurrentMode.Width} x {CurrentMode.Height}";
        if (AvailableResolutions.Contains(currentRes))
        {
            SelectedResolution = currentRes;
        }
        else if (AvailableResolutions.Count > 0)
        {
            SelectedResolution = AvailableResolutions[0];
        }

        // By this point the SelectedResolution setter has filled the rate list and picked its
        // first rate; this swaps in the live rate when the chosen resolution offers it.
        var currentHz = $"{CurrentMode.RefreshHz} Hz";
        if (AvailableRefreshRates.Contains(currentHz))
        {
            SelectedRefreshRate = currentHz;
        }
    }

    private void UpdateRefreshRates()
    {
        AvailableRefreshRates.Clear();
        if (string.IsNullOrWhiteSpace(SelectedResolution)) return;

        // Splitting "1920 x 1080" on 'x' gives "1920 " and " 1080", which are trimmed before
        // parsing; text that fails to parse leaves the rate list empty.
        var parts = SelectedResolution.Split('x');
        if (parts.Length == 2 &&
            int.TryParse(parts[0].Trim(), out var w) &&
            int.TryParse(parts[1].Trim(), out var h))
        {
            var hzList = AvailableModes
                .Where(m => m.Width == w && m.Height == h)
                .Select(m => $"{m.RefreshHz} Hz")
                .Distinct()
                .ToList();

            foreach (var hz in hzList)
                AvailableRefreshRates.Add(hz);

            // A rate not offered at the new resolution is replaced by the first one offered, or by
            // an empty string when no mode matches.
            if (!AvailableRefreshRates.Contains(SelectedRefreshRate))
                SelectedRefreshRate = AvailableRefreshRates.FirstOrDefault() ?? string.Empty;
        }
    }

    public void UseCurrentSetup()
    {
        if (CurrentMode.Width > 0 && CurrentMode.Height > 0)
        {
            var curRes = $"{CurrentMode.Width} x {CurrentMode.Height}";
            if (AvailableResolutions.Contains(curRes))
            {
                SelectedResolution = curRes;
            }

            var curRate = $"{CurrentMode.RefreshHz} Hz";
            if (AvailableRefreshRates.Contains(curRate))
            {
                SelectedRefreshRate = curRate;
            }
        }
        if (HdrSupported)
        {
            // _currentHdrEnabled keeps the HDR state read at construction, so this undoes any
            // later toggle of HdrEnabled.
            HdrEnabled = CurrentMode != null && _currentHdrEnabled;
        }
    }

    public DisplayMode GetTargetMode()
    {
        var w = CurrentMode.Width;
        var h = CurrentMode.Height;
        var hz = CurrentMode.RefreshHz;

        if (!string.IsNullOrWhiteSpace(SelectedResolution))
        {
            var parts = SelectedResolution.Split('x');
            if (parts.Length == 2 &&
                int.TryParse(parts[0].Trim(), out var tw) &&
                int.TryParse(parts[1].Trim(), out var th))
            {
                w = tw;
                h = th;
            }
        }

        // "144 Hz" has "Hz" removed and is trimmed to parse as 144; unparsable text keeps the
        // current rate.
        if (!string.IsNullOrWhiteSpace(SelectedRefreshRate) &&
            int.TryParse(SelectedRefreshRate.Replace("Hz", "").Trim(), out var thz))
        {
            hz = thz;
        }

        // An exact match keeps that mode's own bit depth and orientation; otherwise, for example,
        // 2560 x 1440 at 144 Hz with no such mode yields a 32-bit mode with the current
        // orientation.
        var exact = AvailableModes.FirstOrDefault(m => m.Width == w && m.Height == h && m.RefreshHz == hz);
        if (exact != null)
            return new DisplayMode(exact.Width, exact.Height, exact.RefreshHz, exact.BitsPerPixel, exact.Orientation);

        return new DisplayMode(w, h, hz, 32, CurrentMode.Orientation);
    }
}
