/*
 * Backs the main window's diagnostics and upkeep panels: GPU driver change detection with a
 * shader-cache banner, a network latency test, MSI device mode apply and undo, a startup item
 * audit, maintenance settings, tweak and overlay scans, and saved display profiles. Most actions
 * follow one pattern: return early when services are missing, the action is already busy or
 * IsBlockedWhileGaming is set; raise a busy flag; do the work, often inside Task.Run; reload the
 * matching list; and clear the flag in finally. The list loaders check whether they are on the WPF
 * dispatcher thread and marshal their collection updates onto it when they are not, because
 * refresh commands call them from Task.Run. Display profile actions share a lazily built
 * DisplayProfileService. They also share one countdown timer, which ends a pending change when the
 * user keeps or reverts it or when the service reports it done.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using BeldaLin.Core.GameMode;
using BeldaLin.Core.Checks;
using BeldaLin.Core.Startup;
using BeldaLin.Core.Display;
using BeldaLin.App.Tray;

namespace BeldaLin.App.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// The manual flag only decides whether an "up to date" status is written, so background checks
    /// stay silent when nothing changed. This method only ever shows the banner; hiding it is left
    /// to the clean and dismiss actions.
    /// </summary>
    public async Task CheckDriverUpdatesAsync(bool manual = false)
    {
        if (_services == null) return;

        // Skip check while gaming
        if (IsBlockedWhileGaming) return;

        // The flag is reset in finally, so a thrown check cannot leave the busy indicator stuck
        // on.
        IsDriverCheckBusy = true;
        try
        {
            var result = await _services.DriverUpdateChecker.CheckDriversAsync();

            // Remember the latest scan so the acknowledgement records the
            // right driver set.
            _latestDetectedDrivers = result.CurrentDrivers;

            // Clearing and refilling keeps the same ObservableCollection instance, so anything
            // bound to DetectedDrivers receives change notifications rather than needing a new
            // reference.
            DetectedDrivers.Clear();
            foreach (var d in result.CurrentDrivers)
                DetectedDrivers.Add(d);

            // When nothing changed and the check was automatic, DriverCheckStatusText keeps
            // whatever it showed before.
            if (result.HasChanged)
            {
                IsDriverUpdateBannerVisible = true;
                DriverUpdateBannerText = "GPU driver changed — clean shader caches?";
                DriverCheckStatusText = "GPU driver changed — clean shader caches recommended.";
            }
            else if (manual)
            {
                DriverCheckStatusText = "GPU drivers are up to date.";
            }
        }
        catch (Exception ex)
        {
            // A failed check is only logged: the banner state, the status text and the cached
            // driver set keep their previous values.
            Log("Warn", $"Driver update check failed: {ex.Message}");
        }
        finally
        {
            IsDriverCheckBusy = false;
        }
    }

    /// <summary>
    /// If no scan has run yet, _latestDetectedDrivers is null and nothing is acknowledged, but the
    /// banner is still hidden and the cleanup still runs.
    /// </summary>
    private async Task ExecuteCleanDriverShadersAsync()
    {
        // Record the acknowledgement up front so a re-scan doesn't show
        // the banner again for the same driver set.
        if (_latestDetectedDrivers != null && _services != null)
            _services.DriverUpdateChecker.AcknowledgeCurrentDrivers(_latestDetectedDrivers);

        IsDriverUpdateBannerVisible = false;
        await ExecuteCleanAfterDriverUpdateAsync();
    }

    /// <summary>
    /// Hides the banner without cleaning, and acknowledges the same driver set the clean path
    /// would.
    /// </summary>
    private void ExecuteDismissDriverUpdateBanner()
    {
        // Still record the acknowledgement: the user has seen this driver
        // set and chosen to keep the cache.
        if (_latestDetectedDrivers != null && _services != null)
            _services.DriverUpdateChecker.AcknowledgeCurrentDrivers(_latestDetectedDrivers);
        IsDriverUpdateBannerVisible = false;
    }

    private async Task ExecuteStartNetworkTestAsync()
    {
        // The IsNetworkTesting guard stops a second run from replacing _networkCts while the first
        // run still uses it.
        if (_services == null || IsNetworkTesting || IsBlockedWhileGaming) return;

        IsNetworkTesting = true;
        // A fresh token source is made for each run, and ExecuteCancelNetworkTest cancels that
        // one.
        _networkCts = new System.Threading.CancellationTokenSource();
        NetworkTestProgressText = "Starting network test...";
        NetworkTestProgressPercent = 0;

        // Progress<T> captures the synchronization context of the thread that creates it and posts
        // each report there. Reports raised by the tester on another thread therefore update these
        // bound properties on the UI thread.
        var progress = new System.Progress<NetworkTestProgress>(p =>
        {
            NetworkTestProgressText = p.PhaseText;
            NetworkTestProgressPercent = p.PercentComplete;
        });

        try
        {
            var result = await _services.NetworkTester.RunTestAsync(progress, _networkCts.Token);
            // A blocked result only changes the progress text. Figures from an earlier successful
            // run, and HasNetworkTestResult, are left in place.
            if (!result.IsBlocked)
            {
                HasNetworkTestResult = true;
                // F1 rounds to one decimal, so an average of 12.345 ms reads "12.3 ms avg". F0
                // drops decimals from the loss percentage, so 0.4 reads "0%".
                NetworkGatewayLatency = $"{result.GatewayBaseline.AverageRttMs:F1} ms avg, {result.GatewayBaseline.JitterMs:F1} ms jitter ({result.GatewayBaseline.PacketLossPercent:F0}% loss)";
                NetworkInternetLatency = $"{result.InternetBaseline.AverageRttMs:F1} ms avg, {result.InternetBaseline.JitterMs:F1} ms jitter ({result.InternetBaseline.PacketLossPercent:F0}% loss)";
                NetworkLoadedLatency = $"{result.InternetLoaded.AverageRttMs:F1} ms avg ({result.InternetLoaded.PacketLossPercent:F0}% loss)";
                NetworkBufferbloat = $"+{result.AddedLatencyMs:F1} ms added under load";
                NetworkGrade = result.Grade.ToString();
                NetworkDiagnosis = result.Diagnosis;
                // Bytes are divided by 1,048,576. For example, 52,428,800 bytes becomes "50.0 MB
                // downloaded in …".
                NetworkDownloadedText = $"{(result.BytesDownloaded / (1024.0 * 1024.0)):F1} MB downloaded in {result.Elapsed.TotalSeconds:F1} s";
                NetworkTestProgressText = "Test complete";
            }
            else
            {
                NetworkTestProgressText = result.BlockedReason ?? "Blocked while gaming";
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is caught before the general handler so that it reads as a cancel
            // rather than a failure.
            NetworkTestProgressText = "Network test cancelled.";
        }
        catch (Exception ex)
        {
            NetworkTestProgressText = $"Network test failed: {ex.Message}";
        }
        finally
        {
            // The source is disposed and nulled so that a later cancel click reaches a null field
            // and does nothing.
            IsNetworkTesting = false;
            _networkCts?.Dispose();
            _networkCts = null;
        }
    }

    private void ExecuteCancelNetworkTest()
    {
        // Does nothing when no test is running, because _networkCts is null between runs.
        _networkCts?.Cancel();
    }

    public void AttachMsiModeService(MsiModeService service)
    {
        // A null service throws at once. A valid service fills the device list straight away.
        _msiModeService = service ?? throw new ArgumentNullException(nameof(service));
        LoadMsiDevices();
    }

    public void LoadMsiDevices()
    {
        // Reads through the MsiModeService property. When it yields null, the list is left
        // untouched.
        var service = MsiModeService;
        if (service == null) return;

        try
        {
            // The device list and the backup flag are both read on the calling thread, before any
            // dispatcher hop. Only the collection work runs on the UI thread.
            var items = service.GetDevices(AdvancedMode);
            var backupExists = service.HasBackup;

            if (Application.Current?.Dispatcher != null &&
                !Application.Current.Dispatcher.CheckAccess())
            {
                // Invoke is synchronous, so the collection is fully rebuilt before IsMsiListEmpty
                // is set below.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    MsiDevices.Clear();
                    foreach (var item in items)
                        MsiDevices.Add(new MsiDeviceItemVm(item));
                    HasMsiBackup = backupExists;
                });
            }
            else
            {
                MsiDevices.Clear();
                foreach (var item in items)
                    MsiDevices.Add(new MsiDeviceItemVm(item));
                HasMsiBackup = backupExists;
            }
            // Derived from the raw item count, so zero returned devices marks the list as empty.
            IsMsiListEmpty = items.Count == 0;
        }
        catch (Exception ex)
        {
            // On failure the previous device list, backup flag and empty flag stay as they were.
            Log("Warn", $"Failed to load MSI devices: {ex.Message}");
        }
    }

    public async Task ExecuteApplyMsiAsync()
    {
        var service = MsiModeService;
        if (service == null || IsMsiBusy || IsBlockedWhileGaming) return;

        // Only ticked rows count. With none ticked, the method reports this and returns without
        // setting the busy flag.
        var selectedIds = MsiDevices.Where(d => d.IsSelected).Select(d => d.InstanceId).ToList();
        if (selectedIds.Count == 0)
        {
            MsiStatusText = "No devices ticked.";
            return;
        }

        IsMsiBusy = true;
        try
        {
            // AdvancedMode is copied into a local before Task.Run, so the background work uses the
            // value at click time and does not read the view-model property off the UI thread.
            var adv = AdvancedMode;
            var result = await Task.Run(() => service.Apply(selectedIds, adv));

            // Reloading rebuilds every row, which clears the ticks and refreshes HasMsiBackup so
            // the list matches what Apply changed.
            LoadMsiDevices();
            MsiStatusText = result.StatusMessage;
        }
        catch (Exception ex)
        {
            Log("Error", $"MSI apply failed: {ex.Message}");
            MsiStatusText = $"Error: {ex.Message}";
        }
        finally
        {
            IsMsiBusy = false;
        }
    }

    public async Task ExecuteUndoMsiAsync()
    {
        var service = MsiModeService;
        // Undo is only attempted when HasMsiBackup was true at the last load.
        if (service == null || IsMsiBusy || IsBlockedWhileGaming || !HasMsiBackup) return;

        IsMsiBusy = true;
        try
        {
            var result = await Task.Run(() => service.Undo());

            LoadMsiDevices();
            MsiStatusText = result.StatusMessage;
        }
        catch (Exception ex)
        {
            Log("Error", $"MSI undo failed: {ex.Message}");
            MsiStatusText = $"Error: {ex.Message}";
        }
        finally
        {
            IsMsiBusy = false;
        }
    }

    public void LoadStartupItems()
    {
        if (_services == null) return;
        try
        {
            // Items are read on the calling thread. ExecuteRefreshStartupAsync calls this from
            // Task.Run, which is why the UI update below may need the dispatcher.
            var items = _services.StartupAuditService.GetStartupItems();
            Action updateUi = () =>
            {
                StartupItems.Clear();
                int enabledCount = 0;
                int disabledCount = 0;
                int protectedCount = 0;

                // Descending on IsEnabled puts enabled items first, because true sorts after
                // false. Names then sort case-insensitively within each group, so enabled "b" and
                // "c" with a disabled "A" give b, c, A.
                foreach (var item in items.OrderByDescending(i => i.IsEnabled).ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase))
                {
                    var itemVm = new StartupItemVm(item);
                    // Each row gets its own command capturing that row. CanExecute combines the
                    // row's CanToggle with the page-wide gaming and busy flags.
                    itemVm.ToggleCommand = new RelayCommand(async () => await ExecuteToggleStartupItemAsync(itemVm), () => itemVm.CanToggle && !IsBlockedWhileGaming && !IsStartupBusy);
                    StartupItems.Add(itemVm);

                    // The three counts do not overlap: a protected item counts only as protected,
                    // whether or not it is enabled. This keeps enabled, disabled and protected
                    // summing to the total.
                    if (item.IsProtected)
                    {
                        protectedCount++;
                    }
                    else if (item.IsEnabled)
                    {
                        enabledCount++;
                    }
                    else
                    {
                        disabledCount++;
                    }
                }

                TotalStartupCount = items.Count;
                EnabledStartupCount = enabledCount;
                DisabledStartupCount = disabledCount;
                ProtectedStartupCount = protectedCount;
                StartupStatusText = $"Audit complete: {items.Count} items found ({enabledCount} enabled, {disabledCount} disabled, {protectedCount} protected).";
            };

            if (Application.Current?.Dispatcher != null && !Application.Current.Dispatcher.CheckAccess())
            {
                Application.Current.Dispatcher.Invoke(updateUi);
            }
            else
            {
                updateUi();
            }
        }
        catch (Exception ex)
        {
            // A failure only updates the status text. The counters are not reset.
            StartupStatusText = $"Error auditing startup items: {ex.Message}";
        }
    }

    private async Task ExecuteRefreshStartupAsync()
    {
        // There is no gaming check here. The busy flag still disables every row's toggle command
        // while the audit runs.
        IsStartupBusy = true;
        try
        {
            await Task.Run(() => LoadStartupItems());
        }
        finally
        {
            IsStartupBusy = false;
        }
    }

    private async Task ExecuteToggleStartupItemAsync(StartupItemVm itemVm)
    {
        // The command's CanExecute conditions are checked again here, since the state can change
        // between the button being enabled and the click.
        if (_services == null || itemVm == null || !itemVm.CanToggle || IsBlockedWhileGaming) return;

        IsStartupBusy = true;
        try
        {
            await Task.Run(() =>
            {
                // The direction comes from the row's IsEnabled as of the last load. An enabled row
                // is disabled, and any other row is enabled.
                if (itemVm.IsEnabled)
                {
                    _services.StartupAuditService.Disable(itemVm.Model);
                }
                else
                {
                    _services.StartupAuditService.Enable(itemVm.Model);
                }
            });

            // LoadStartupItems handles its own dispatcher marshalling, so it can be called from
            // whatever thread this continuation resumes on.
            LoadStartupItems(); // refresh list
        }
        catch (Exception ex)
        {
            Log("Error", $"Failed to toggle startup item '{itemVm.Name}': {ex.Message}");
        }
        finally
        {
            IsStartupBusy = false;
        }
    }

    private void LoadMaintenanceSettings()
    {
        // Assigning the backing fields and raising notifications by hand bypasses the two property
        // setters. Whatever those setters do on change therefore does not run during a load.
        if (_services == null) return;
        try
        {
            var settings = _services.MaintenanceScheduler.LoadSettings();
            _isMaintenanceEnabled = settings.IsEnabled;
            _includeBrowserCacheInMaintenance = settings.IncludeBrowserCache;
            OnPropertyChanged(nameof(IsMaintenanceEnabled));
            OnPropertyChanged(nameof(IncludeBrowserCacheInMaintenance));

            if (settings.LastRunUtc.HasValue)
            {
                var local = settings.LastRunUtc.Value.ToLocalTime();
                // The UTC time is shown in local time, in 24-hour form with minutes precision.
                MaintenanceLastRunText = local.ToString("yyyy-MM-dd HH:mm");
            }
            else
            {
                MaintenanceLastRunText = "Never";
            }

            // A blank or whitespace-only summary is treated the same as no summary.
            MaintenanceLastSummaryText = !string.IsNullOrWhiteSpace(settings.LastSummary) ? settings.LastSummary : "No previous maintenance runs recorded.";
        }
        catch { }
    }

    private void SaveMaintenanceSettings()
    {
        if (_services == null) return;
        try
        {
            // Current settings are loaded first and only the two user flags are overwritten.
            // Fields this view model does not edit, such as LastRunUtc and LastSummary, are saved
            // back unchanged.
            var settings = _services.MaintenanceScheduler.LoadSettings();
            settings.IsEnabled = IsMaintenanceEnabled;
            settings.IncludeBrowserCache = IncludeBrowserCacheInMaintenance;
            _services.MaintenanceScheduler.SaveSettings(settings);
        }
        catch { }
    }

    private async Task ExecuteRunMaintenanceNowAsync()
    {
        if (_services == null || IsBlockedWhileGaming) return;

        IsMaintenanceBusy = true;
        try
        {
            Log("Info", "Starting manual maintenance run...");
            var result = await _services.MaintenanceScheduler.RunMaintenanceAsync(true);
            // Reloads settings so the panel shows the last-run time and summary written by this
            // run.
            LoadMaintenanceSettings(); // refresh last run time & summary

            if (result.Success)
            {
                Log("Info", $"Maintenance completed: {result.Summary}");
            }
            else
            {
                Log("Warn", $"Maintenance: {result.Summary}");
            }
        }
        catch (Exception ex)
        {
            Log("Error", $"Maintenance failed: {ex.Message}");
        }
        finally
        {
            IsMaintenanceBusy = false;
        }
    }

    private async Task CheckHourlyMaintenanceAsync()
    {
        if (_services == null || IsBlockedWhileGaming) return;
        try
        {
            // A null result means nothing was due. The displayed settings are only reloaded when a
            // run actually happened.
            var result = await _services.MaintenanceScheduler.CheckAndRunIfDueAsync();
            if (result != null)
            {
                // Refreshed if ran
                LoadMaintenanceSettings();
            }
        }
        catch (Exception ex)
        {
            Log("Error", $"Scheduled maintenance error: {ex.Message}");
        }
    }

    public void PopulateAllCatalogueTweaks()
    {
        AllCatalogueTweaks.Clear();
        // Without services, a fresh TweakCatalogue supplies the list, so the catalogue view can
        // fill before services exist.
        var tweaks = _services?.TweakCatalogue?.Tweaks ?? new BeldaLin.Core.Tweaks.TweakCatalogue().Tweaks;
        foreach (var tweak in tweaks)
        {
            AllCatalogueTweaks.Add(tweak);
        }
    }

    public void LoadTweaksAndOverlays()
    {
        if (_services == null) return;
        try
        {
            // Both detections run on the calling thread. ExecuteScanTweaksAndOverlaysAsync calls
            // this from Task.Run, and the dispatcher branch below covers that case.
            var statuses = _services.TweakDetector.DetectAll();
            var runningStates = _services.OverlayDetector.DetectAll();

            Action updateUi = () =>
            {
                PlaceboTweaks.Clear();
                int detectedCount = 0;
                foreach (var status in statuses)
                {
                    var vm = new TweakItemVm(status);
                    // Each row's commands capture that row. Restore and put-back are disabled
                    // while gaming or while another tweak operation is running.
                    vm.RestoreDefaultCommand = new RelayCommand(async () => await ExecuteRestoreTweakDefaultAsync(vm), () => vm.CanRestoreDefault && !IsBlockedWhileGaming && !IsTweaksBusy);
                    vm.PutBackCommand = new RelayCommand(async () => await ExecutePutBackTweakAsync(vm), () => vm.CanPutBack && !IsBlockedWhileGaming && !IsTweaksBusy);
                    vm.OpenSourceCommand = new RelayCommand(() => OpenShortcut(vm.SourceUrl));
                    PlaceboTweaks.Add(vm);
                    if (status.IsDetected) detectedCount++;
                }

                Overlays.Clear();
                int runningCount = 0;
                foreach (var ov in runningStates)
                {
                    Overlays.Add(new OverlayItemVm(ov));
                    if (ov.IsRunning) runningCount++;
                }

                // TweaksPage is built only after both collections are refilled, so it sees the
                // complete lists.
                TweaksPage = TweaksPageState.Build(PlaceboTweaks, Overlays);

                // The total counts every status returned, including the ones that are not
                // detected.
                TotalTweaksCount = statuses.Count;
                DetectedTweaksCount = detectedCount;
                RunningOverlaysCount = runningCount;
                TweaksStatusText = "Scan complete";
            };

            if (Application.Current?.Dispatcher != null && !Application.Current.Dispatcher.CheckAccess())
            {
                Application.Current.Dispatcher.Invoke(updateUi);
            }
            else
            {
                updateUi();
            }
        }
        catch (Exception ex)
        {
            // A failure only updates the status text. The counters and TweaksPage are not reset.
            TweaksStatusText = $"Error scanning tweaks and overlays: {ex.Message}";
        }
    }

    private async Task ExecuteScanTweaksAndOverlaysAsync()
    {
        IsTweaksBusy = true;
        try
        {
            await Task.Run(() => LoadTweaksAndOverlays());
        }
        finally
        {
            IsTweaksBusy = false;
        }
    }

    private async Task ExecuteRestoreTweakDefaultAsync(TweakItemVm itemVm)
    {
        if (_services == null || itemVm == null || !itemVm.CanRestoreDefault || IsBlockedWhileGaming) return;

        IsTweaksBusy = true;
        try
        {
            // The row is identified to the undo service by Id alone. The statuses are rescanned
            // afterwards, so CanRestoreDefault and CanPutBack reflect the result.
            await Task.Run(() => _services.TweakUndo.RestoreDefault(itemVm.Id));
            LoadTweaksAndOverlays(); // Refresh statuses
        }
        catch (Exception ex)
        {
            Log("Error", $"Failed to restore default for '{itemVm.Title}': {ex.Message}");
        }
        finally
        {
            IsTweaksBusy = false;
        }
    }

    private async Task ExecutePutBackTweakAsync(TweakItemVm itemVm)
    {
        if (_services == null || itemVm == null || !itemVm.CanPutBack || IsBlockedWhileGaming) return;

        IsTweaksBusy = true;
        try
        {
            // Mirrors the restore path, but calls PutBack for the row's Id.
            await Task.Run(() => _services.TweakUndo.PutBack(itemVm.Id));
            LoadTweaksAndOverlays(); // Refresh statuses
        }
        catch (Exception ex)
        {
            Log("Error", $"Failed to put back '{itemVm.Title}': {ex.Message}");
        }
        finally
        {
            IsTweaksBusy = false;
        }
    }

    // ===== Saved display profiles =====
    // A saved profile is the resolution, refresh rate and HDR answers kept
    // under a name. Applying one starts a pending change that goes back
    // unless the user keeps it.

    public ObservableCollection<SavedProfileVm> SavedProfiles { get; } = new();

    public DisplayProfileService? DisplayProfiles
    {
        get
        {
            // Built on the first read after _services exists, and stays null before that. The
            // game-mode-or-busy check is passed as a delegate, so the service can read the current
            // state rather than a value fixed at construction.
            if (_displayProfileService == null && _services != null)
            {
                _displayProfileService = new DisplayProfileService(
                    _services.DisplayControl,
                    new DisplayProfileStore(_services.AppDataStore),
                    new DispatcherRevertTimer(),
                    _services.RealLogSink,
                    () => IsGameModeOn || IsBusy,
                    _services.AppDataStore);
                // Runs after the field is assigned, because RefreshSavedProfiles reads
                // _displayProfileService directly and returns early when it is null.
                RefreshSavedProfiles();
            }
            return _displayProfileService;
        }
    }

    public SavedProfileVm? SelectedSavedProfile
    {
        get => _selectedSavedProfile;
        set
        {
            // Only an actual change seeds the rename box with the selected name. Clearing the
            // selection empties the box.
            if (SetProperty(ref _selectedSavedProfile, value))
            {
                RenameText = value?.Name ?? string.Empty;
                OnPropertyChanged(nameof(HasSelectedProfile));
            }
        }
    }

    public bool HasSelectedProfile => _selectedSavedProfile != null;

    public string NewProfileName
    {
        get => _newProfileName;
        set => SetProperty(ref _newProfileName, value);
    }

    public string RenameText
    {
        get => _renameText;
        set => SetProperty(ref _renameText, value);
    }

    public string ProfileStatus
    {
        get => _profileStatus;
        set => SetProperty(ref _profileStatus, value);
    }

    public bool HasPendingChange
    {
        get => _hasPendingChange;
        private set => SetProperty(ref _hasPendingChange, value);
    }

    public string PendingText
    {
        get => _pendingText;
        private set => SetProperty(ref _pendingText, value);
    }

    public ICommand SaveCurrentProfileCommand =>
        _saveCurrentProfileCommand ??= new RelayCommand(SaveCurrentProfile, () => !IsBusy && !IsGameModeOn);

    public ICommand RenameDisplayProfileCommand =>
        _renameDisplayProfileCommand ??= new RelayCommand(RenameSelectedProfile, () => HasSelectedProfile);

    public ICommand DeleteDisplayProfileCommand =>
        _deleteDisplayProfileCommand ??= new RelayCommand(DeleteSelectedProfile, () => HasSelectedProfile);

    public ICommand ApplyProfileCommand =>
        _applyProfileCommand ??= new RelayCommand(
            () => { if (_selectedSavedProfile != null) ApplyProfileById(_selectedSavedProfile.Id); },
            () => HasSelectedProfile && !IsBusy && !IsGameModeOn && !HasPendingChange);

    public ICommand UseProfileForGameModeCommand =>
        _useProfileForGameModeCommand ??= new RelayCommand(UseSelectedForGameMode, () => HasSelectedProfile && !IsGameModeOn);

    public ICommand KeepChangeCommand =>
        _keepChangeCommand ??= new RelayCommand(() => FinishPending(keep: true));

    public ICommand RevertChangeCommand =>
        _revertChangeCommand ??= new RelayCommand(() => FinishPending(keep: false));

    private void RefreshSavedProfiles()
    {
        var service = _displayProfileService;
        if (service == null) return;
        // The selection is remembered by Id, not by object, because every row is recreated. A
        // profile that no longer exists ends up unselected.
        var selectedId = _selectedSavedProfile?.Id;
        SavedProfiles.Clear();
        foreach (var profile in service.Store.Profiles)
        {
            var summary = string.Join("   ", profile.Displays.Select(d =>
            {
                // A blank friendly name falls back to the device name. An Hdr value of null adds
                // no HDR part, so one display reads, for example, "Screen: 2560 x 1440 @ 144 Hz,
                // HDR on". Displays are separated by three spaces.
                var name = string.IsNullOrWhiteSpace(d.FriendlyName) ? d.DeviceName : d.FriendlyName!;
                var hdr = d.Hdr == true ? ", HDR on" : d.Hdr == false ? ", HDR off" : "";
                return $"{name}: {d.Mode.Width} x {d.Mode.Height} @ {d.Mode.RefreshHz} Hz{hdr}";
            }));
            SavedProfiles.Add(new SavedProfileVm
            {
                Id = profile.Id,
                Name = profile.Name,
                Summary = summary
            });
        }
        // This goes through the property setter, so RenameText is also reset to the restored
        // profile's name.
        SelectedSavedProfile = SavedProfiles.FirstOrDefault(p => p.Id == selectedId);
    }

    private void SaveCurrentProfile()
    {
        var service = DisplayProfiles;
        if (service == null) return;
        try
        {
            var snapshot = service.CaptureCurrent();
            // A null result means the store rejected the name or the snapshot. The reason it gives
            // is shown, and the typed name is kept for correction.
            var added = service.Store.Add(NewProfileName, snapshot, out var reason);
            if (added == null)
            {
                ProfileStatus = reason ?? "Could not save.";
                return;
            }
            NewProfileName = string.Empty;
            RefreshSavedProfiles();
            // The new profile is selected by its Id, because the refresh restores only the
            // previous selection.
            SelectedSavedProfile = SavedProfiles.FirstOrDefault(p => p.Id == added.Id);
            ProfileStatus = $"Saved \"{added.Name}\".";
        }
        catch (Exception ex)
        {
            Log("Warn", $"Saving display profile failed: {ex.Message}");
            ProfileStatus = "Could not save the profile.";
        }
    }

    private void RenameSelectedProfile()
    {
        var service = DisplayProfiles;
        var selected = _selectedSavedProfile;
        if (service == null || selected == null) return;
        // On failure, the selection and the typed text stay as they are so the user can correct
        // them.
        if (service.Store.Rename(selected.Id, RenameText, out var reason))
        {
            RefreshSavedProfiles();
            SelectedSavedProfile = SavedProfiles.FirstOrDefault(p => p.Id == selected.Id);
            ProfileStatus = "Renamed.";
        }
        else
        {
            ProfileStatus = reason ?? "Could not rename.";
        }
    }

    private void DeleteSelectedProfile()
    {
        var service = DisplayProfiles;
        var selected = _selectedSavedProfile;
        if (service == null || selected == null) return;
        // When the delete fails, the status text is not changed.
        if (service.Store.Delete(selected.Id))
        {
            // Clearing the selection first means the refresh looks for a null Id and finds
            // nothing. It also empties RenameText.
            SelectedSavedProfile = null;
            RefreshSavedProfiles();
            ProfileStatus = $"Deleted \"{selected.Name}\".";
        }
    }

    /// <summary>Apply a saved profile through the pending change screen.</summary>
    public DisplayApplyResult ApplyProfileById(string id)
    {
        // An unknown Id returns a failure result without touching ProfileStatus. Found profiles
        // always refresh the displays, whether or not the apply succeeded.
        var service = DisplayProfiles;
        var profile = service?.Store.Get(id);
        if (service == null || profile == null)
            return new DisplayApplyResult { Success = false, Message = "Profile not found." };

        var result = service.ApplyManual(profile);
        ProfileStatus = result.Message;
        if (result.Success && result.Pending != null)
            BeginPending(result.Pending);
        RefreshDisplaysAfterChange();
        return result;
    }

    private void BeginPending(PendingDisplayChange pending)
    {
        HasPendingChange = true;
        // The end time is fixed once, and every tick recomputes the seconds left from it, so late
        // ticks do not make the countdown drift.
        _countdownEnd = DateTime.UtcNow + pending.Timeout;
        UpdateCountdownText(pending);
        // Any earlier timer is stopped before being replaced, so two timers never tick for one
        // prompt.
        _countdownTimer?.Stop();
        _countdownTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _countdownTimer.Tick += (_, _) =>
        {
            // This branch handles a pending change that the service finished without a keep or
            // revert click. A click goes through FinishPending, which stops this timer first.
            if (pending.IsDone)
            {
                ProfileStatus = pending.RevertFailures.Count > 0
                    ? "Couldn't change back " + string.Join(", ", pending.RevertFailures)
                    : "No answer, so the old display settings came back.";
                EndPending();
            }
            else
            {
                UpdateCountdownText(pending);
            }
        };
        _countdownTimer.Start();
    }

    private void UpdateCountdownText(PendingDisplayChange pending)
    {
        // Rounds up and clamps at zero. With 4.2 s left the text says 5 s, and once the end time
        // has passed it says 0 s, never a negative number.
        var seconds = Math.Max(0, (int)Math.Ceiling((_countdownEnd - DateTime.UtcNow).TotalSeconds));
        PendingText = $"Keep these settings? \"{pending.ProfileName}\" goes back in {seconds} s.";
    }

    private void FinishPending(bool keep)
    {
        var pending = _displayProfileService?.Pending;
        if (pending != null)
        {
            // Confirm or Revert is called before the status is built, because the revert failures
            // are only known after Revert has run.
            if (keep) pending.Confirm();
            else pending.Revert();
            ProfileStatus = keep
                ? "Kept."
                : pending.RevertFailures.Count > 0
                    ? "Couldn't change back " + string.Join(", ", pending.RevertFailures)
                    : "Changed back.";
        }
        // Runs even when there was no pending change, so the prompt and timer are always cleared.
        EndPending();
    }

    /// <summary>Revert a pending display change before switching away from it.</summary>
    public void RevertPendingDisplayChange()
    {
        var pending = _displayProfileService?.Pending;
        // Only reverts a change that is still open. The countdown is not stopped here; the next
        // timer tick sees IsDone and closes the prompt.
        if (pending != null && !pending.IsDone)
            pending.Revert();
    }

    /// <summary>
    /// Startup safety net: if the app died mid change, put the old resolution and
    /// refresh rate back from the record it kept on disk.
    /// </summary>
    private void RevertStaleDisplayChange()
    {
        try
        {
            // RevertStaleOnStartup returns the displays it could not restore. A null result, when
            // services are unavailable, fails the pattern check and shows nothing.
            var failed = DisplayProfiles?.RevertStaleOnStartup();
            if (failed is { Count: > 0 })
                ProfileStatus = "Couldn't change back " + string.Join(", ", failed);
        }
        catch { }
    }

    private void EndPending()
    {
        // The timer is nulled as well as stopped, so BeginPending and later calls see no old
        // timer.
        _countdownTimer?.Stop();
        _countdownTimer = null;
        HasPendingChange = false;
        PendingText = string.Empty;
        // The displays are refreshed so the shown modes match the final state after keep, revert
        // or timeout.
        RefreshDisplaysAfterChange();
    }
}
