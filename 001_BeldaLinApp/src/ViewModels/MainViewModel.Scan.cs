/*
 * Holds bindable state and handlers for the main WPF view model: an A/B lab harness that flips one
 * chosen setting on a timer, page state for startup items, tweaks and maintenance, the scan run,
 * health fixes, and program and service filters and presets. A scan goes through `_scanGate`, runs
 * three parts at once, applies the `ScanResult` on the UI thread and then reloads startup, tweak,
 * overlay and MSI device data. `IsBusy` is shared with other work: a scan sets and clears it only
 * if it was free when the scan began. Any change to program modes or service ticks recomputes
 * counters, preset text and the filtered views.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Catalogue;
using BeldaLin.Core.Health;
using BeldaLin.Core.Lab;
using BeldaLin.Core.Models;
using BeldaLin.Core.Platform;
using BeldaLin.Core.Scan;
using BeldaLin.Core.Startup;
using BeldaLin.Core.Tweaks;

namespace BeldaLin.App.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Maps the plain enum to the matching entry in `LabAbSettingChoices`. The setter ignores a
    /// value with no matching entry, and the getter returns the enum default when nothing is
    /// selected.
    /// </summary>
    public AbSetting SelectedAbSetting
    {
        get => _selectedLabAbSetting?.Setting ?? default;
        set
        {
            var choice = LabAbSettingChoices.FirstOrDefault(c => c.Setting == value);
            if (choice != null) SelectedLabAbSetting = choice;
        }
    }
    /// <summary>
    /// Clamped to at least 1, so 0 or -5 is stored as 1. This keeps the interval passed to the
    /// harness tick positive.
    /// </summary>
    public int LabAbIntervalMinutes { get => _labAbIntervalMinutes; set => SetProperty(ref _labAbIntervalMinutes, Math.Max(1, value)); }
    public bool IsLabAbEnabled
    {
        get => _isLabAbEnabled;
        set
        {
            // Turning the harness off stops any run first, so the last result is captured before
            // the status text is rebuilt.
            if (SetProperty(ref _isLabAbEnabled, value))
            {
                if (!value) StopLabAbHarness();
                UpdateLabAbStatusText();
            }
        }
    }
    public string LabAbStatusText { get => _labAbStatusText; set => SetProperty(ref _labAbStatusText, value); }
    public string LabAbResultText
    {
        get => _labAbResultText;
        // `HasLabAbResult` is derived from this field, so its change is raised here.
        set { if (SetProperty(ref _labAbResultText, value)) OnPropertyChanged(nameof(HasLabAbResult)); }
    }
    public bool HasLabAbResult => !string.IsNullOrEmpty(_labAbResultText);
    public string WatcherCostText { get => _watcherCostText; set => SetProperty(ref _watcherCostText, value); }
    public ICommand? UseWindowsGameModePresetCommand { get; set; }

    /// <summary>
    /// The ring timer ticks every 500 ms only when the window is visible and the ring is awake;
    /// otherwise it slows to 2000 ms. Visibility is also passed on to the monitor and the
    /// controller.
    /// </summary>
    public void SetWindowVisible(bool visible)
    {
        _windowVisible = visible;
        if (_ringTimer != null) _ringTimer.Interval = TimeSpan.FromMilliseconds(visible && !_ringAsleep ? 500 : 2000);
        Monitor.WindowVisible = visible;
        Controller.WindowVisible = visible;
    }

    /// <summary>
    /// Builds the coordinator lazily and returns null until services exist. Its factory makes a
    /// `StepAbSwitch` for the setting under test, and warnings go to the log sink at "Warn" level.
    /// </summary>
    private LabAbCoordinator? GetLabAb()
    {
        if (_services == null) return null;
        return _labAb ??= new LabAbCoordinator(
            _services.Engine,
            setting => new StepAbSwitch(setting, _services.Engine, _services.TimerResolution, _services.Registry,
                                        _services.PowerSettings, _services.LogSink),
            m => _services.LogSink.Log("Warn", m));
    }
    private void TickLabAbHarness()
    {
        var lab = GetLabAb();
        if (lab == null || _services == null) return;
        // The coordinator receives the time, the enabled flag, the setting, the interval and
        // whether the engine, a game and frame ownership are active, and it decides whether to
        // flip sides.
        lab.Tick(_services.Clock.UtcNow, IsLabAbEnabled, SelectedAbSetting,
                 TimeSpan.FromMinutes(LabAbIntervalMinutes), _services.Engine.IsActive,
                 _services.GameWatcher.IsGameRunning, _watcherOwnsFrames);
        // Result text is copied only when the coordinator has one, so an earlier result stays on
        // screen between runs.
        if (lab.ResultText != null) LabAbResultText = lab.ResultText;
        UpdateLabAbStatusText();
    }
    private void StopLabAbHarness()
    {
        if (_services == null) return;
        // Reads `_labAb` directly instead of calling `GetLabAb`, so stopping never creates a
        // coordinator that was never used.
        var lab = _labAb;
        if (lab == null) return;
        lab.Stop(_services.Clock.UtcNow);
        if (lab.ResultText != null) LabAbResultText = lab.ResultText;
    }
    private void UpdateLabAbStatusText()
    {
        var lab = _labAb?.Harness;
        // The status text has a fixed priority: a running harness first, then a coordinator
        // notice, then the armed text, then off.
        if (lab != null && lab.IsRunning) LabAbStatusText = $"Testing {AbSettings.Label(SelectedAbSetting)} — Side {lab.CurrentSide} ({lab.Flips} flips, every {LabAbIntervalMinutes} min)";
        else if (IsLabAbEnabled && _labAb?.Notice != null) LabAbStatusText = _labAb.Notice;
        else if (IsLabAbEnabled) LabAbStatusText = $"Armed for {AbSettings.Label(SelectedAbSetting)} (flips every {LabAbIntervalMinutes} min while Game Mode is ON in a game)";
        else LabAbStatusText = "A/B auto-flip is OFF";
    }
    private void RefreshWatcherCost()
    {
        if (_services == null) return;
        // The positional pattern matches only when both CPU and memory values are present. For
        // example, 12.34 and 40.06 give "Watcher cost: 12.3% CPU, 40.1 MB"; any other result shows
        // "not running".
        var cost = _services.WatcherLauncher.ReadWatcherCost();
        WatcherCostText = cost is ({ } cpu, { } mb) ? $"Watcher cost: {cpu:0.0}% CPU, {mb:0.0} MB" : "Watcher cost: not running";
    }

    public ObservableCollection<StartupItemVm> StartupItems { get; } =
        new ObservableCollection<StartupItemVm>();

    public bool IsStartupBusy
    {
        get
        {
            return _isStartupBusy;
        }
        set
        {
            // Commands re-check whether they can run whenever the busy flag actually changes. The
            // tweaks and maintenance busy flags below follow the same rule.
            if (SetProperty(ref _isStartupBusy, value))
            {
                InvalidateCommands();
            }
        }
    }

    public int TotalStartupCount
    {
        get
        {
            return _totalStartupCount;
        }
        set
        {
            SetProperty(ref _totalStartupCount, value);
        }
    }

    public int EnabledStartupCount
    {
        get
        {
            return _enabledStartupCount;
        }
        set
        {
            SetProperty(ref _enabledStartupCount, value);
        }
    }

    public int DisabledStartupCount
    {
        get
        {
            return _disabledStartupCount;
        }
        set
        {
            SetProperty(ref _disabledStartupCount, value);
        }
    }

    public int ProtectedStartupCount
    {
        get
        {
            return _protectedStartupCount;
        }
        set
        {
            SetProperty(ref _protectedStartupCount, value);
        }
    }

    public string StartupStatusText
    {
        get
        {
            return _startupStatusText;
        }
        set
        {
            SetProperty(ref _startupStatusText, value);
        }
    }

    public ICommand? RefreshStartupCommand { get; set; }

    public ICommand? ToggleStartupItemCommand { get; set; }

    public ObservableCollection<TweakItemVm> PlaceboTweaks { get; } =
        new ObservableCollection<TweakItemVm>();

    public ObservableCollection<TweakDefinition> AllCatalogueTweaks { get; } =
        new ObservableCollection<TweakDefinition>();

    public ObservableCollection<OverlayItemVm> Overlays { get; } =
        new ObservableCollection<OverlayItemVm>();

    public TweaksPageState TweaksPage
    {
        get
        {
            return _tweaksPage;
        }
        set
        {
            SetProperty(ref _tweaksPage, value);
        }
    }

    public bool IsTweaksBusy
    {
        get
        {
            return _isTweaksBusy;
        }
        set
        {
            if (SetProperty(ref _isTweaksBusy, value))
            {
                InvalidateCommands();
            }
        }
    }

    public int DetectedTweaksCount
    {
        get
        {
            return _detectedTweaksCount;
        }
        set
        {
            SetProperty(ref _detectedTweaksCount, value);
        }
    }

    public int TotalTweaksCount
    {
        get
        {
            return _totalTweaksCount;
        }
        set
        {
            SetProperty(ref _totalTweaksCount, value);
        }
    }

    public int RunningOverlaysCount
    {
        get
        {
            return _runningOverlaysCount;
        }
        set
        {
            SetProperty(ref _runningOverlaysCount, value);
        }
    }

    public string TweaksStatusText
    {
        get
        {
            return _tweaksStatusText;
        }
        set
        {
            SetProperty(ref _tweaksStatusText, value);
        }
    }

    public ICommand? ScanTweaksAndOverlaysCommand { get; set; }

    public ICommand? RestoreTweakDefaultCommand { get; set; }

    public ICommand? PutBackTweakCommand { get; set; }

    public ICommand? OpenTweakSourceCommand { get; set; }

    public bool IsMaintenanceEnabled
    {
        get => _isMaintenanceEnabled;
        // Maintenance settings are saved only when the value really changes, not on every set.
        set { if (SetProperty(ref _isMaintenanceEnabled, value)) SaveMaintenanceSettings(); }
    }

    public bool IncludeBrowserCacheInMaintenance
    {
        get => _includeBrowserCacheInMaintenance;
        set { if (SetProperty(ref _includeBrowserCacheInMaintenance, value)) SaveMaintenanceSettings(); }
    }

    public string MaintenanceLastRunText
    {
        get => _maintenanceLastRunText;
        set => SetProperty(ref _maintenanceLastRunText, value);
    }

    public string MaintenanceLastSummaryText
    {
        get => _maintenanceLastSummaryText;
        set => SetProperty(ref _maintenanceLastSummaryText, value);
    }

    public bool IsMaintenanceBusy
    {
        get => _isMaintenanceBusy;
        set { if (SetProperty(ref _isMaintenanceBusy, value)) InvalidateCommands(); }
    }

    public ICommand? RunMaintenanceNowCommand { get; set; }

    public ICommand? OpenHidusbfCommand { get; private set; }

    /// <summary>
    /// Opens the link through the shell. A failure is logged as a warning and not thrown to the
    /// caller.
    /// </summary>
    public void OpenHidusbf()
    {
        try
        {
            Log("Info", "Opening: " + HidusbfGitHubUrl);
            Process.Start(new ProcessStartInfo(HidusbfGitHubUrl) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log("Warn", $"Could not open {HidusbfGitHubUrl}: " + ex.Message);
        }
    }

    private void ValidateCageCores()
    {
        // Uses the cached logical processor count when it is known, and
        // `Environment.ProcessorCount` when it is 0.
        int cap = _logicalProcessorCount > 0
            ? _logicalProcessorCount
            : Environment.ProcessorCount;

        if (CageCalculator.TryParseCores(_cageCoresText, cap, out var mask))
        {
            // The mask is shown as eight hex digits, so cores 0 and 2 (mask 5) read "0x00000005".
            // When parsing fails, the previous mask text is kept and only the note changes.
            CageMaskText = $"0x{mask:X8}";
            CageNote = string.Empty;
        }
        else
        {
            CageNote = $"Invalid cores";
        }
    }

    public ScanRunGate ScanGate => _scanGate;

    public bool IsScanning
    {
        get => _isScanning;
        private set => SetProperty(ref _isScanning, value);
    }

    public bool StartupScanActive
    {
        get => _startupScanActive;
        private set => SetProperty(ref _startupScanActive, value);
    }

    public string ScanStepText { get => _scanStepText; private set => SetProperty(ref _scanStepText, value); }

    public SystemFacts? SystemFacts
    {
        get => _systemFacts;
        private set
        {
            // The monitor is given the facts only when they change.
            if (SetProperty(ref _systemFacts, value)) { Monitor.SetFacts(value); }
        }
    }

    /// <summary>
    /// Lets the UI show the startup scan state before the scan task starts, but only when a scan
    /// service exists.
    /// </summary>
    public void ExpectStartupScan() => StartupScanActive = ScanService != null;

    public async Task RunStartupScanAsync()
    {
        if (ScanService == null) { StartupScanActive = false; return; }
        StartupScanActive = true;
        // The flag is cleared in `finally`, so a failed scan does not leave it set.
        // `ScanCoreAsync` may already have cleared it when a scan runs past its time cap.
        try { await _scanGate.RunStartupOnceAsync(ScanCoreAsync); }
        finally { StartupScanActive = false; }
    }

    public async Task ExecuteScanAsync()
    {
        if (ScanService == null)
            return;

        // This check only picks the message to show. `TryRunAsync` returning false covers a scan
        // that starts between this check and the call.
        if (_scanGate.IsRunning)
        {
            StatusText = "Already scanning…";
            return;
        }

        // When other work holds `IsBusy`, the request is dropped without a message.
        if (IsBusy)
            return;

        if (!await _scanGate.TryRunAsync(ScanCoreAsync))
            StatusText = "Already scanning…";
    }
    private async Task ScanCoreAsync()
    {
        var scanService = ScanService;
        if (scanService == null) return;

        var clock = Stopwatch.StartNew();
        var progress = ScanProgress.ForStartup();
        // Label changes may be raised off the UI thread, so they are queued onto the dispatcher.
        progress.LabelChanged += label => OnUi(() => ScanStepText = label);
        ScanStepText = progress.CurrentLabel;
        // `tookBusy` records whether this scan took `IsBusy`, so a busy state set by someone else
        // is never cleared here.
        bool tookBusy = !IsBusy;
        if (tookBusy) IsBusy = true;
        IsScanning = true;

        // Clears `tookBusy` so it runs at most once, whether it is reached from the time-cap
        // branch or from `finally`.
        void ReleaseBusy()
        {
            if (!tookBusy) return;
            tookBusy = false;
            IsBusy = false;
        }

        try
        {
            // The three parts start together and are awaited as one task. A part whose start
            // returns a `ScanResult` binds to the overload that applies that result.
            var tScan = RunScanAsync("Finding games…", () => scanService.BeginScan(progress));
            var tStartup = RunScanAsync("Checking apps and launchers…", () => scanService.BeginStartupScan(progress));
            var tDevices = RunScanAsync("Reading hardware…", () => scanService.BeginDevicesScan());
            var all = Task.WhenAll(tScan, tStartup, tDevices);

            // When `ScanCap` passes first, the UI is released (startup flag off, busy cleared),
            // but the scan keeps going and is still awaited below.
            if (await Task.WhenAny(all, Task.Delay(ScanCap)) != all)
            {
                Log("Warn", $"Scan is taking longer than {ScanCap.TotalSeconds:0}s; continuing in the background.");
                StartupScanActive = false;
                ReleaseBusy();
            }
            // Rethrows the first part's failure into the catch. The reloads below then run only
            // after every part has succeeded.
            await all;

            HasScan = true;
            LastScanAt = DateTime.Now;
            // Driver update checking is started without being awaited, so the loads below do not
            // wait for it.
            CheckDriverUpdatesAsync(false);
            LoadStartupItems();
            LoadTweaksAndOverlays();
            LoadMsiDevices();
            Log("Info", $"Scan finished in {clock.ElapsedMilliseconds} ms.");
        }
        catch (Exception ex)
        {
            Log("Error", "Scan failed: " + ex.Message);
        }
        finally
        {
            IsScanning = false;
            ReleaseBusy();
        }
    }

    /// <summary>Starts one part of the scan and awaits it; the label names the part in the log.</summary>
    private async Task RunScanAsync(string label, Func<Task> start)
    {
        var clock = Stopwatch.StartNew();
        await start();
        Log("Info", $"{label} done in {clock.ElapsedMilliseconds} ms.");
    }

    /// <summary>The part that yields the scan result, which is applied on the UI thread.</summary>
    private async Task RunScanAsync(string label, Func<Task<ScanResult>> start)
    {
        // The lambda assigns `result` before the awaited call returns, so it is set by the time it
        // is applied. The `null!` only satisfies the compiler.
        ScanResult result = null!;
        await RunScanAsync(label, async () => { result = await start(); });
        // The result is applied synchronously on the UI thread, so this part does not finish, and
        // the scan's follow-up loads do not run, until the result is in place.
        OnUiSync(() => ApplyScanResult(result));
    }

    /// <summary>
    /// Runs the action inline when there is no dispatcher or the caller is already on the UI
    /// thread; otherwise it blocks until the dispatcher has run it.
    /// </summary>
    private static void OnUiSync(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess()) { action(); return; }
        dispatcher.Invoke(action);
    }
    /// <summary>
    /// Same dispatcher rules as `OnUiSync`, but it queues the action with `BeginInvoke` and returns
    /// without waiting.
    /// </summary>
    private static void OnUi(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess()) { action(); return; }
        dispatcher.BeginInvoke((Delegate)action, System.Array.Empty<object>());
    }

    /// <summary>
    /// The match is exact and case-sensitive. Any other name, including "gamedvr", gives null.
    /// </summary>
    private static string? GetKnownFixId(string name) =>
        name switch
        {
            "GameDVR" => "GameDVR",
            "HAGS" => "HAGS",
            "USB selective suspend" => "UsbSelectiveSuspend",
            "PCIe link state power management" => "PcieLinkState",
            _ => null
        };

    private async Task ExecuteFixAsync(HealthCheckVm item)
    {
        // Does nothing without services, without a fix id, or while busy, so a fix cannot start
        // during a scan.
        if (_services == null || string.IsNullOrEmpty(item.FixId) || IsBusy)
            return;

        var desc = HealthFixer.GetFixDescription(item.FixId);
        var result = MessageBox.Show(
            $"{item.Name}: {desc}. You can undo this. Continue?",
            "Confirm Health Fix",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes)
            return;

        // A rescan after the fix refreshes the health rows so their state matches the system. Undo
        // below does the same.
        _services.HealthFixer.Fix(item.FixId);
        await ExecuteScanAsync();
    }

    private async Task ExecuteUndoAsync(HealthCheckVm item)
    {
        if (_services == null || string.IsNullOrEmpty(item.FixId) || IsBusy)
            return;

        var result = MessageBox.Show(
            $"{item.Name}: Restore previous settings? Continue?",
            "Confirm Undo",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes)
            return;

        _services.HealthFixer.Undo(item.FixId);
        await ExecuteScanAsync();
    }

    /// <summary>
    /// Only rows in "Ignore" mode are filtered; rows in any other mode are always shown. The search
    /// is trimmed and case-insensitive over name, publisher and path, so "  steam " matches a path
    /// that contains "Steam".
    /// </summary>
    private bool FilterProgram(object item)
    {
        if (item is not ProcessItemVm p) return false;
        if (!string.Equals(p.Mode, "Ignore", StringComparison.OrdinalIgnoreCase)) return true;

        if (HideMicrosoft && p.IsMicrosoft) return false;
        if (HideSystem && p.IsSystem) return false;
        if (HideProtected && (p.IsLocked || p.IsProtected)) return false;

        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            var f = SearchText.Trim();
            var hit = p.Name.Contains(f, StringComparison.OrdinalIgnoreCase) ||
                      (!string.IsNullOrEmpty(p.Publisher) && p.Publisher.Contains(f, StringComparison.OrdinalIgnoreCase)) ||
                      (!string.IsNullOrEmpty(p.Path) && p.Path.Contains(f, StringComparison.OrdinalIgnoreCase));
            if (!hit) return false;
        }

        return true;
    }

    /// <summary>
    /// Modes are counted case-insensitively, and "Ignore" rows count only toward the total.
    /// </summary>
    public void UpdateProgramsCounter()
    {
        var all = Programs.Count;
        var close = Programs.Count(p => string.Equals(p.Mode, "Close", StringComparison.OrdinalIgnoreCase));
        var freeze = Programs.Count(p => string.Equals(p.Mode, "Freeze", StringComparison.OrdinalIgnoreCase));
        var cage = Programs.Count(p => string.Equals(p.Mode, "Cage", StringComparison.OrdinalIgnoreCase));
        ProgramsCounterText = $"{all} programs running · {close} will close · {freeze} will freeze · {cage} caged while Game Mode is on";
    }

    private bool FilterService(object item)
    {
        if (item is not ServiceItemVm s) return false;
        // A ticked row stays visible even when a filter or search would hide it, so a selection
        // never drops out of view.
        if (s.IsTicked) return true; // ticked rows are always shown

        if (HideLocked && s.IsLocked) return false;
        if (ServicesHideMicrosoft && s.IsMicrosoft) return false;
        // With preset-only on, a blank tier or "None" hides the row.
        if (ShowOnlyPresetServices && (string.IsNullOrWhiteSpace(s.Tier) || string.Equals(s.Tier, "None", StringComparison.OrdinalIgnoreCase))) return false;

        // The services search box wins when it has text; otherwise the global search text is used.
        var f = !string.IsNullOrWhiteSpace(ServicesSearchText) ? ServicesSearchText.Trim() : SearchText.Trim();
        if (!string.IsNullOrEmpty(f))
        {
            var hit = s.Name.Contains(f, StringComparison.OrdinalIgnoreCase) ||
                      (!string.IsNullOrEmpty(s.DisplayName) && s.DisplayName.Contains(f, StringComparison.OrdinalIgnoreCase)) ||
                      (!string.IsNullOrEmpty(s.WhatBreaks) && s.WhatBreaks.Contains(f, StringComparison.OrdinalIgnoreCase));
            if (!hit) return false;
        }

        return true;
    }

    public void ApplyPresetSafe()
    {
        ApplyPreset(ServicePreset.Safe);
    }

    public void ApplyPresetBalanced()
    {
        ApplyPreset(ServicePreset.Balanced);
    }

    public void ApplyPresetExtreme()
    {
        if (!ConfirmExtremePreset()) return;
        ApplyPreset(ServicePreset.Extreme);
    }

    private bool ConfirmExtremePreset()
    {
        // With no main window to show a prompt, or when the prompt throws, this returns true and
        // the preset is applied.
        if (System.Windows.Application.Current?.MainWindow == null) return true;
        try
        {
            var r = System.Windows.MessageBox.Show(
                "Extreme stops services some people use, such as Bluetooth, printing and remote desktop. They restart when Game Mode turns off.",
                "Confirm Extreme Preset",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning);
            return r == System.Windows.MessageBoxResult.Yes;
        }
        catch { return true; }
    }

    private void ApplyPreset(ServicePreset preset)
    {
        var names = ServicePresetsCatalogue.Default.NamesFor(preset);
        foreach (var s in Services)
        {
            // Locked rows are always unticked, whatever the preset lists.
            if (s.IsLocked) { s.IsTicked = false; continue; }
            // A name matches either as it stands or in its normalized form from the catalogue.
            bool shouldTick = names.Contains(s.Name) || names.Contains(ServicePresetsCatalogue.NormalizeName(s.Name));
            s.IsTicked = shouldTick;
        }
        // Counters, preset text and the filtered view are refreshed after the loop, once for all
        // rows.
        UpdateServicesCounter();
        UpdateSelectedPresetText();
        RefreshServicesView();
    }

    public void ClearServiceSelection()
    {
        foreach (var s in Services) s.IsTicked = false;
        UpdateServicesCounter();
        UpdateSelectedPresetText();
        RefreshServicesView();
    }

    public void UpdateServicesCounter()
    {
        var all = Services.Count;
        var selected = Services.Count(s => s.IsTicked);
        ServicesCounterText = $"{all} services running · {selected} will stop while Game Mode is on";
    }

    public void UpdateSelectedPresetText()
    {
        // A preset name is shown only when the ticked set equals exactly the unlocked services
        // present that belong to that preset.
        var selected = Services.Where(s => s.IsTicked).Select(s => s.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);

        var safeSet = ServicePresetsCatalogue.Default.NamesFor(ServicePreset.Safe);
        var safeMatch = Services
            .Where(s => !s.IsLocked && (safeSet.Contains(s.Name) || safeSet.Contains(ServicePresetsCatalogue.NormalizeName(s.Name))))
            .Select(s => s.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);

        var balancedSet = ServicePresetsCatalogue.Default.NamesFor(ServicePreset.Balanced);
        var balancedMatch = Services
            .Where(s => !s.IsLocked && (balancedSet.Contains(s.Name) || balancedSet.Contains(ServicePresetsCatalogue.NormalizeName(s.Name))))
            .Select(s => s.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);

        var extremeSet = ServicePresetsCatalogue.Default.NamesFor(ServicePreset.Extreme);
        var extremeMatch = Services
            .Where(s => !s.IsLocked && (extremeSet.Contains(s.Name) || extremeSet.Contains(ServicePresetsCatalogue.NormalizeName(s.Name))))
            .Select(s => s.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Empty matches are skipped, so an empty selection reads "Custom". If two presets match
        // the same set, the first one checked (Safe, then Balanced, then Extreme) wins. For
        // example, if Safe matches {A, B}, ticking A and B gives "Safe", and also ticking C gives
        // "Custom".
        if (safeMatch.Count > 0 && selected.SetEquals(safeMatch)) SelectedPresetText = "Safe";
        else if (balancedMatch.Count > 0 && selected.SetEquals(balancedMatch)) SelectedPresetText = "Balanced";
        else if (extremeMatch.Count > 0 && selected.SetEquals(extremeMatch)) SelectedPresetText = "Extreme";
        else SelectedPresetText = "Custom";
    }

    /// <summary>
    /// The row is not used; every tick change recomputes everything from all services.
    /// </summary>
    public void OnServiceTickedChanged(ServiceItemVm row)
    {
        UpdateServicesCounter();
        UpdateSelectedPresetText();
        RefreshServicesView();
    }

    public void ApplySuggestions()
    {
        foreach (var p in Programs)
        {
            // Locked rows and rows with no suggestion are left as they are.
            if (p.IsLocked || string.IsNullOrEmpty(p.SuggestedBucket)) continue;

            var bucket = p.SuggestedBucket!.Trim();
            // "Cage" is applied only to eligible rows, so a suggestion never cages a row that
            // cannot be caged.
            if (string.Equals(bucket, "Cage", StringComparison.OrdinalIgnoreCase))
            {
                if (p.CageEligible)
                    p.Mode = "Cage";
                continue;
            }

            // The trimmed suggestion is stored with its own casing; the mode checks elsewhere
            // compare case-insensitively. Any other suggestion value is ignored.
            if (string.Equals(bucket, "Close", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(bucket, "Freeze", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(bucket, "Ignore", StringComparison.OrdinalIgnoreCase))
                p.Mode = bucket;
        }
    }

    private void OnProgramModeChanged(ProcessItemVm row)
    {
        UpdateProgramsCounter();
        RefreshProgramsView();
        UpdateCageApps(row);
    }

    private void UpdateCageApps(ProcessItemVm row)
    {
        // `CageApps` holds rows that are caged or eligible for caging, and the `Contains` check
        // keeps each row in it once.
        if (string.Equals(row.Mode, "Cage", StringComparison.OrdinalIgnoreCase) || row.CageEligible)
        {
            if (!CageApps.Contains(row))
                CageApps.Add(row);
        }
        else
        {
            CageApps.Remove(row);
        }
    }

    private bool ConfirmRowWarning(ProcessItemVm row, string newMode)
    {
        // Same fallback as the Extreme preset prompt: with no window, or if the prompt throws, the
        // change is allowed.
        if (Application.Current?.MainWindow == null) return true;
        try
        {
            var r = MessageBox.Show(
                $"{row.Name}: {row.Warning}\n\nDo you want to set mode to {newMode}?",
                "Warning",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            return r == MessageBoxResult.Yes;
        }
        catch { return true; }
    }

    private void ApplyScanResult(ScanResult result)
    {
        // Auto-save is suppressed while scan results are applied, so loading data does not trigger
        // saves.
        WithoutAutoSave(() => ApplyScanResultCore(result));
    }
}
