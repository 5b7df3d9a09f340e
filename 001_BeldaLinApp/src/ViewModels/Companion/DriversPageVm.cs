/*
 * Shows the saved hardware inventory at construction, and ScanAsync replaces it with a fresh scan.
 * Each outcome is turned into a status line, and rows come from DriverLinks.BuildRows. Links open
 * only through the optional process starter, so without one every link command stays inactive.
 * IsScanning blocks overlapping scans and Forget, and re-queries WPF's commands whenever it
 * changes.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Companion;
using BeldaLin.Core.Companion.Drivers;

namespace BeldaLin.App.ViewModels.Companion;

/// <summary>
/// The drivers page: the hardware inventory read from Windows, one row per device with its
/// driver version and the vendor's driver page, a rescan, and the site's driver list.
/// </summary>
public class DriversPageVm : ViewModelBase
{
    private readonly HardwareScanner _scanner;
    private readonly CompanionSettingsStore _store;
    private readonly IProcessStarter? _processStarter;
    private bool _isScanning;
    private string _statusText = string.Empty;

    /// <summary>
    /// Rebuilt as a whole by ShowRows, never edited row by row.
    /// </summary>
    public ObservableCollection<DriverRow> Rows { get; } = new();

    public bool IsScanning
    {
        get => _isScanning;
        private set
        {
            // Re-query so Scan and Forget re-enable as soon as the scan ends.
            if (SetProperty(ref _isScanning, value)) CommandManager.InvalidateRequerySuggested();
        }
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    public ICommand ScanCommand { get; }
    public ICommand ForgetCommand { get; }
    /// <summary>Opens a row's <see cref="DriverRow.LinkUrl"/>, passed as the command parameter.</summary>
    public ICommand OpenLinkCommand { get; }
    public ICommand OpenSiteDriversCommand { get; }

    public DriversPageVm(HardwareScanner scanner, CompanionSettingsStore store, IProcessStarter? processStarter = null)
    {
        _scanner = scanner ?? throw new ArgumentNullException(nameof(scanner));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _processStarter = processStarter;

        ScanCommand = new RelayCommand(ScanAsync, () => !IsScanning);
        // Forget needs at least one row to clear.
        ForgetCommand = new RelayCommand(Forget, () => !IsScanning && Rows.Count > 0);
        // The parameter must be a string URL. Anything else leaves the command inactive.
        OpenLinkCommand = new RelayCommand(p => Open(p as string), p => _processStarter != null && p is string);
        OpenSiteDriversCommand = new RelayCommand(() =>
        {
            // Builds the site link from the saved settings, not from Rows, so it reflects the last
            // saved scan.
            var settings = _store.Load();
            Open(DriverLinks.BuildSiteDriversUrl(settings.SiteUrl, settings.HardwareDevices));
        }, () => _processStarter != null && Rows.Count > 0);

        // Shows the saved scan at once. The status line comes from the saved scan time, or "Not
        // scanned yet." when there is none.
        ShowRows(_scanner.LoadSaved());
        var scannedAt = _store.Load().HardwareScannedAt;
        StatusText = scannedAt is DateTime at
            ? "Scanned " + NewsPageVm.FormatRelativeTime(at.ToLocalTime()) + "."
            : "Not scanned yet.";
    }

    public async Task ScanAsync()
    {
        // Guards against a second scan when the method is called directly, bypassing the command.
        if (IsScanning) return;
        IsScanning = true;
        StatusText = "Reading your hardware…";
        try
        {
            var result = await _scanner.ScanAsync();
            // Refused and failed scans return early and keep the rows already shown. Every other
            // outcome falls through to show the result.
            switch (result.Outcome)
            {
                case ScanOutcome.RefusedGameRunning:
                    StatusText = "Paused while a game is running.";
                    return;
                case ScanOutcome.Failed:
                    StatusText = "Windows couldn't list the hardware. Try again later.";
                    return;
            }
            ShowRows(result.Devices);
            // A partial scan is still shown. The status line says it wasn't saved.
            StatusText = result.Partial
                ? "A game started during the scan, so this list is incomplete and wasn't saved."
                : "Scanned just now.";
        }
        finally
        {
            // Runs on every path, including the early returns and exceptions, so the commands come
            // back.
            IsScanning = false;
        }
    }

    private void Forget()
    {
        _scanner.Forget();
        // The rows and status are reset here, not reloaded from the scanner.
        Rows.Clear();
        StatusText = "Not scanned yet.";
    }

    private void ShowRows(System.Collections.Generic.IEnumerable<HardwareDevice> devices)
    {
        Rows.Clear();
        foreach (var row in DriverLinks.BuildRows(devices)) Rows.Add(row);
    }

    private void Open(string? url)
    {
        // Does nothing without a process starter.
        if (_processStarter != null) SafeLink.TryOpen(url, _processStarter);
    }
}
