/*
 * Restores and saves the main window's user preferences as JSON through the app data store, and
 * exposes the bindable state, commands and lists the window binds to. LoadUiSettings copies each
 * saved value into a backing field, pushes some of them into services (watcher launcher, monitor,
 * session recorder, online safe list, theme, rest settings) and then raises change notifications.
 * SaveUiSettings builds a UiSettings snapshot from the same fields and writes it back, so a field
 * added to one method usually needs adding to the other. Most properties are SetProperty wrappers;
 * the busy and backup flags also call InvalidateCommands so command enablement follows them, and a
 * few properties read from services when those exist. Both load and save catch every exception and
 * carry on with whatever state was already set.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using BeldaLin.App.Audio;
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Checks;
using BeldaLin.Core.Platform;

namespace BeldaLin.App.ViewModels
{
    /// <summary>Main window view model — runs the GameModeEngine behind the simple UI.</summary>
    public partial class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// Reads the settings file and applies it to fields, services and bindings. With no store
        /// or an empty file it skips straight to the safe-list, catalogue and welcome steps using
        /// the fields' current values. Because one try block covers everything, an exception at any
        /// step (bad JSON, a failing theme apply, a throwing service) silently skips every later
        /// step, including the welcome guide and the notifications at the end.
        /// </summary>
        private void LoadUiSettings()
        {
            try
            {
                // A null AppDataStore yields a null string here, which the whitespace check treats
                // like an empty file.
                var json = AppDataStore?.ReadText(UiSettingsFile);
                if (!string.IsNullOrWhiteSpace(json))
                {
                    // Deserialize returns null when the file holds the JSON literal null, hence
                    // the check below.
                    var s = JsonSerializer.Deserialize<UiSettings>(json);
                    if (s != null)
                    {
                        _soundEffectsEnabled = s.SoundEffects;
                        _soundPairId = GameModeSounds.NormalizeId(s.SoundPair);
                        _isSessionReportEnabled = s.SessionReport;
                        _useOnlineCheckedList = s.UseOnlineCheckedList;
                        _keepWatching = s.KeepWatching;
                        _hideMicrosoft = s.HideMicrosoft;
                        _hideSystem = s.HideSystem;
                        _hideProtected = s.HideProtected;
                        _servicesHideMicrosoft = s.ServicesHideMicrosoft;
                        _hideLocked = s.HideLocked;
                        _showOnlyPresetServices = s.ShowOnlyPresetServices;
                        // A missing search text becomes empty so the services filter never
                        // receives null.
                        _servicesSearchText = s.ServicesSearchText ?? string.Empty;
                        _advancedMode = s.AdvancedMode;
                        _welcomeShown = s.WelcomeShown;
                        _tutorialSeen = s.TutorialSeen;
                        _startCueSeen = s.StartCueSeen;
                        // RoomViewBeta is nullable in the file; when the value is absent the room
                        // view defaults to on rather than off.
                        _roomViewBeta = s.RoomViewBeta ?? true;
                        // Window size/position (restored as the window loads)
                        if (s.WinWidth > 0 && s.WinHeight > 0)
                            _savedWindow = new PixelRect(s.WinLeft, s.WinTop, s.WinWidth, s.WinHeight);
                        // The maximized flag is restored whether or not a rectangle was accepted
                        // above. A rectangle is only taken when width and height are both
                        // positive, which matches the zeros SaveUiSettings writes when no
                        // rectangle exists, so "no saved window" survives a save/load round trip.
                        _savedWindowMaximized = s.WinMaximized;
                        // RGB hue rotation (0 = plain theme colours; see RgbHue)
                        _rgbHueShift = RgbHue.Normalize(s.RgbHueShift);
                        // Raised right away because the hue is normalized first and the bound
                        // value may differ from what was stored.
                        OnPropertyChanged(nameof(RgbHueShift));
                        // Colour theme (preset + dark/light) — restored before pages build their brushes
                        _themePreset = string.IsNullOrWhiteSpace(s.ThemePreset) ? "cyber-blue" : s.ThemePreset;
                        // Only "Light" in any letter case selects light mode; null, "Dark" or any
                        // other text gives dark.
                        _isLightMode = string.Equals(s.ThemeMode, "Light", StringComparison.OrdinalIgnoreCase);
                        // Matches the preset id case-insensitively; an unknown id falls back to
                        // the first preset, and an empty preset list leaves the selection null.
                        _selectedThemePreset = ThemePresets.FirstOrDefault(p =>
                            string.Equals(p.Id, _themePreset, StringComparison.OrdinalIgnoreCase))
                            ?? ThemePresets.FirstOrDefault();
                        // Runs after preset, mode and hue fields are all set so the theme is built
                        // from the restored values in one pass.
                        ApplyCurrentTheme();
                        OnPropertyChanged(nameof(SelectedThemePreset));
                        OnPropertyChanged(nameof(ThemePreset));
                        OnPropertyChanged(nameof(IsLightMode));
                        // Watcher registration follows the saved setting
                        if (_services != null)
                            _services.WatcherLauncher.KeepWatching = s.KeepWatching;
                        // Monitoring during games (FPS + temperature) and FPS source
                        _monitorDuringGames = s.MonitorDuringGames;
                        // The monitor gets the same flag as the field so both agree before any
                        // game starts.
                        Monitor.KeepMonitoringDuringGames = s.MonitorDuringGames;
                        OnPropertyChanged(nameof(MonitorDuringGames));
                        // Parsing and then converting back to a label stores the canonical label,
                        // so an unrecognized saved string still ends up as whatever label Parse's
                        // result maps to.
                        _fpsSource = BeldaLin.Core.SystemMonitor.FpsSourceSetting.ToLabel(
                            BeldaLin.Core.SystemMonitor.FpsSourceSetting.Parse(s.FpsSource));
                        OnPropertyChanged(nameof(FpsSource));
                        OnPropertyChanged(nameof(FpsSourceHelp));
                        _restWhileGaming = s.RestWhileGaming;
                        // Any sensitivity not found in RestSensitivityOptions, including null,
                        // becomes "Normal"; ApplyRestSettings runs only after both rest fields are
                        // set.
                        _restSensitivity = RestSensitivityOptions.Contains(s.RestSensitivity)
                            ? s.RestSensitivity : "Normal";
                        ApplyRestSettings();
                        OnPropertyChanged(nameof(RestWhileGaming));
                        OnPropertyChanged(nameof(RestSensitivity));
                        // The keep-watching field was set near the top; its bindable property is
                        // only announced here.
                        OnPropertyChanged(nameof(KeepWatchingWhenClosed));
                        OnPropertyChanged(nameof(AdvancedMode));
                        OnPropertyChanged(nameof(HideMicrosoft));
                        OnPropertyChanged(nameof(HideSystem));
                        OnPropertyChanged(nameof(HideProtected));
                        OnPropertyChanged(nameof(ServicesHideMicrosoft));
                        // Both property names are raised so bindings on either one refresh after
                        // the services filter flags change.
                        OnPropertyChanged(nameof(HideMicrosoftServices));
                        OnPropertyChanged(nameof(HideLocked));
                        OnPropertyChanged(nameof(ServicesHideLocked));
                        OnPropertyChanged(nameof(ShowOnlyPresetServices));
                        OnPropertyChanged(nameof(ServicesShowOnlyPresets));
                        OnPropertyChanged(nameof(ServicesSearchText));
                        // The recorder receives the saved flag as well as the field, because
                        // IsSessionReportEnabled reads from the recorder whenever services exist.
                        if (_services != null)
                            _services.SessionRecorder.IsSessionReportEnabled = s.SessionReport;
                    }
                }
                // SafeList after parse — constructor only builds the VM
                if (OnlineSafeList != null)
                    OnlineSafeList.IsEnabled = _useOnlineCheckedList;
                // Runs on every load that reaches this point, with or without a settings file,
                // after the safe list's enabled flag has been applied.
                ScanService?.RebuildCatalogues();
                // Show the welcome guide until it has been seen, and only once per session.
                if (AppDataStore != null && !_welcomeShown && !_welcomeSeenThisRun)
                {
                    // Set before showing so a second load in the same run cannot open the guide
                    // again; the guide is only shown when a store exists and the saved
                    // WelcomeShown flag is false.
                    _welcomeSeenThisRun = true;
                    Welcome.Show();
                }
                // These notifications cover values that may come from the file or from defaults,
                // so they run outside the settings branch.
                OnPropertyChanged(nameof(RoomViewBeta));
                OnPropertyChanged(nameof(SoundEffectsEnabled));
                OnPropertyChanged(nameof(SoundPairId));
                OnPropertyChanged(nameof(SelectedSoundPair));
                OnPropertyChanged(nameof(UseOnlineCheckedList));
                OnPropertyChanged(nameof(IsSessionReportEnabled));
                OnPropertyChanged(nameof(SessionReportStatusText));
            }
            catch { /* no settings yet — defaults are fine */ }
        }

        /// <summary>
        /// Writes a snapshot of the current preference fields to the settings file; without a store
        /// nothing is written, and any failure while building or writing is ignored.
        /// </summary>
        private void SaveUiSettings()
        {
            try
            {
                var store = AppDataStore;
                if (store == null) return;
                var file = UiSettingsFile;
                // SessionReport is read through the property, so with services present the
                // recorder's value is saved rather than the field. A null _savedWindow is written
                // as zero left, top, width and height.
                var settings = new UiSettings
                {
                    SoundEffects = _soundEffectsEnabled,
                    SoundPair = _soundPairId,
                    SessionReport = IsSessionReportEnabled,
                    UseOnlineCheckedList = _useOnlineCheckedList,
                    KeepWatching = _keepWatching,
                    MonitorDuringGames = _monitorDuringGames,
                    FpsSource = _fpsSource,
                    RestWhileGaming = _restWhileGaming,
                    RestSensitivity = _restSensitivity,
                    HideMicrosoft = _hideMicrosoft,
                    HideSystem = _hideSystem,
                    HideProtected = _hideProtected,
                    ServicesHideMicrosoft = _servicesHideMicrosoft,
                    HideLocked = _hideLocked,
                    ShowOnlyPresetServices = _showOnlyPresetServices,
                    ServicesSearchText = _servicesSearchText,
                    AdvancedMode = _advancedMode,
                    ThemePreset = _themePreset,
                    ThemeMode = _isLightMode ? "Light" : "Dark",
                    WelcomeShown = _welcomeShown,
                    TutorialSeen = _tutorialSeen,
                    StartCueSeen = _startCueSeen,
                    RoomViewBeta = _roomViewBeta,
                    WinLeft = _savedWindow?.Left ?? 0,
                    WinTop = _savedWindow?.Top ?? 0,
                    WinWidth = _savedWindow?.Width ?? 0,
                    WinHeight = _savedWindow?.Height ?? 0,
                    WinMaximized = _savedWindowMaximized,
                    RgbHueShift = _rgbHueShift,
                };
                // The whole settings object is serialized to a single JSON document and handed to
                // the store's WriteTextAtomic.
                store.WriteTextAtomic(file, JsonSerializer.Serialize(settings));
            }
            catch { /* settings are best-effort */ }
        }

        #region Bindable state

        /// <summary>
        /// On a real change it refreshes IsBlockedWhileGaming (whose fallback reads this flag when
        /// services are missing) and command enablement. Turning Game Mode off also starts a PC
        /// Parts scan that was deferred while it was on; the call is not awaited.
        /// </summary>
        public bool IsGameModeOn
        {
            get => _isGameModeOn;
            set
            {
                if (SetProperty(ref _isGameModeOn, value))
                {
                    OnPropertyChanged(nameof(IsBlockedWhileGaming));
                    InvalidateCommands();
                    // A pending PC Parts scan starts as soon as Game Mode turns off.
                    if (!value && _pcPartsPending)
                        LoadPcPartsAsync();
                }
            }
        }

        /// <summary>
        /// Fixed text; nothing in this view model changes it.
        /// </summary>
        public string WindowTitle => "AldaBex Hub";

        /// <summary>True while scanning/statusing — disables buttons to avoid double-clicks.</summary>
        public bool IsBusy
        {
            get => _isBusy;
            // Every change re-evaluates commands, so buttons tied to the busy flag enable and
            // disable as it flips.
            set { if (SetProperty(ref _isBusy, value)) InvalidateCommands(); }
        }

        /// <summary>True once the first SCAN has been run.</summary>
        public bool HasScan
        {
            get => _hasScan;
            set => SetProperty(ref _hasScan, value);
        }

        /// <summary>When the last scan ran.</summary>
        public DateTime? LastScanAt
        {
            get => _lastScanAt;
            set => SetProperty(ref _lastScanAt, value);
        }

        public string CpuSummary
        {
            get => _cpuSummary;
            set => SetProperty(ref _cpuSummary, value);
        }

        public string ActivePowerPlan
        {
            get => _activePowerPlan;
            set => SetProperty(ref _activePowerPlan, value);
        }

        public int CagedCount
        {
            get => _cagedCount;
            set => SetProperty(ref _cagedCount, value);
        }

        public int FrozenCount
        {
            get => _frozenCount;
            set => SetProperty(ref _frozenCount, value);
        }

        public int ClosedCount
        {
            get => _closedCount;
            set => SetProperty(ref _closedCount, value);
        }

        public int ServicesStoppedCount
        {
            get => _servicesStoppedCount;
            set => SetProperty(ref _servicesStoppedCount, value);
        }

        public string CageCoresText
        {
            get => _cageCoresText;
            // Each changed value is validated immediately; setting the same text again skips
            // validation.
            set { if (SetProperty(ref _cageCoresText, value)) ValidateCageCores(); }
        }

        public string CageMaskText
        {
            get => _cageMaskText;
            set => SetProperty(ref _cageMaskText, value);
        }

        public string CageNote
        {
            get => _cageNote;
            set => SetProperty(ref _cageNote, value);
        }

        public bool CageEnabled
        {
            get => _cageEnabled;
            set => SetProperty(ref _cageEnabled, value);
        }

        public string SelectedPowerPlan
        {
            get => _selectedPowerPlan;
            set => SetProperty(ref _selectedPowerPlan, value);
        }

        public bool SwitchPowerPlan
        {
            get => _switchPowerPlan;
            set => SetProperty(ref _switchPowerPlan, value);
        }

        public bool TimerResolution
        {
            get => _timerResolution;
            set => SetProperty(ref _timerResolution, value);
        }

        public bool TweakUsbSuspend
        {
            get => _tweakUsbSuspend;
            set => SetProperty(ref _tweakUsbSuspend, value);
        }

        public bool TweakPcieLinkState
        {
            get => _tweakPcieLinkState;
            set => SetProperty(ref _tweakPcieLinkState, value);
        }

        public bool DisableWindowsGameMode
        {
            get => _disableWindowsGameMode;
            set => SetProperty(ref _disableWindowsGameMode, value);
        }

        public bool KeepCoresAwake
        {
            get => _keepCoresAwake;
            set => SetProperty(ref _keepCoresAwake, value);
        }

        public bool CpuFullSpeed
        {
            get => _cpuFullSpeed;
            set => SetProperty(ref _cpuFullSpeed, value);
        }

        /// <summary>Timer countdown/remaining text for the Game Mode tab banner.</summary>
        public string TimerText
        {
            get => _timerText;
            // HasTimerText is derived from the same field, so it is raised alongside any real
            // change.
            set { if (SetProperty(ref _timerText, value)) OnPropertyChanged(nameof(HasTimerText)); }
        }

        public bool HasTimerText => !string.IsNullOrEmpty(_timerText);

        /// <summary>
        /// With Game Mode off, no services, or a null engine timer text, the banner text becomes
        /// empty; otherwise the engine text is prefixed, e.g. "12:30" becomes "Timer: 12:30".
        /// </summary>
        private void RefreshTimerText()
        {
            var t = _isGameModeOn ? _services?.Engine.CurrentTimerText : null;
            TimerText = t == null ? string.Empty : "Timer: " + t;
        }

        #endregion

        #region Commands

    /// <summary>
    /// Commands start as null (the null! only silences the compiler) and stay null until assigned,
    /// so a binding evaluated before assignment receives null.
    /// </summary>
    public ICommand GameModeOnCommand { get; set; } = null!;

    public ICommand GameModeOffCommand { get; set; } = null!;

    public ICommand ToggleGameModeCommand { get; set; } = null!;

    public ICommand ScanCommand { get; set; } = null!;

    public ICommand SaveCommand { get; set; } = null!;

    public ICommand ApplySuggestionsCommand { get; set; } = null!;

    public ICommand AddFileShortcutCommand { get; set; } = null!;
    public ICommand AddUriShortcutCommand { get; set; } = null!;
    public ICommand RestoreDefaultShortcutsCommand { get; set; } = null!;
    public ICommand UseCurrentDisplaySetupCommand { get; set; } = null!;
    public ICommand ApplyPresetSafeCommand { get; set; } = null!;
    public ICommand ApplyPresetBalancedCommand { get; set; } = null!;
    public ICommand ApplyPresetExtremeCommand { get; set; } = null!;
    public ICommand ClearServiceSelectionCommand { get; set; } = null!;
    public ICommand ResetThemeCommand { get; set; } = null!;

    public ICommand OpenUrlCommand { get; set; } = null!;

        /// <summary>App version string for the About panel.</summary>
        public string AppVersion { get; }

        #endregion

        #region Lists

        public ObservableCollection<LogEntry> ActionLog { get; }

        public ObservableCollection<string> PowerPlans { get; }

        public ObservableCollection<ProcessItemVm> Programs { get; }

        /// <summary>
        /// Returns the same collection as Programs, not a copy.
        /// </summary>
        public ObservableCollection<ProcessItemVm> RunningPrograms => Programs;

        /// <summary>
        /// Created lazily on first access and the filter is attached only then. GetDefaultView
        /// returns the shared default view for Programs, so every binding that uses Programs'
        /// default view sees the same filtering.
        /// </summary>
        public ICollectionView ProgramsView
        {
            get
            {
                if (_programsView == null)
                {
                    _programsView = CollectionViewSource.GetDefaultView(Programs);
                    if (_programsView != null)
                    {
                        _programsView.Filter = new Predicate<object>(FilterProgram);
                    }
                }
                return _programsView;
            }
        }

        /// <summary>
        /// The same view object as ProgramsView, available under a second name.
        /// </summary>
        public ICollectionView FilteredPrograms => ProgramsView;

        public ObservableCollection<ProcessItemVm> CageApps { get; }

        public ObservableCollection<ProcessItemVm> CloseApps { get; }

        public ObservableCollection<ProcessItemVm> FreezeApps { get; }

        public ObservableCollection<ServiceItemVm> Services { get; }

        /// <summary>
        /// Same lazy pattern as ProgramsView: the shared default view of Services gets
        /// FilterService on first access.
        /// </summary>
        public ICollectionView ServicesView
        {
            get
            {
                if (_servicesView == null)
                {
                    _servicesView = CollectionViewSource.GetDefaultView(Services);
                    if (_servicesView != null)
                    {
                        _servicesView.Filter = new Predicate<object>(FilterService);
                    }
                }
                return _servicesView;
            }
        }

        /// <summary>
        /// The same view object as ServicesView under a second name.
        /// </summary>
        public ICollectionView FilteredServices => ServicesView;

        public ObservableCollection<HealthCheckVm> HealthChecks { get; }

        /// <summary>P5.9 — health checks grouped by category for the HOME signal panel.</summary>
        public ObservableCollection<HealthCategoryVm> HealthCategories { get; }

        /// <summary>P5.9 — one-line result-first summary above the panel.</summary>
        public string HealthSummaryText
        {
            get => _healthSummaryText;
            set => SetProperty(ref _healthSummaryText, value);
        }

        public ObservableCollection<ProtectedAppVm> ProtectedApps { get; }

        public ObservableCollection<ShortcutItemVm> Shortcuts { get; }

        public ObservableCollection<ShortcutGroupVm> ShortcutGroups { get; }

        public ObservableCollection<DisplayItemVm> Displays { get; }

        public ObservableCollection<CleanerItemVm> CleanerItems { get; }

        public ObservableCollection<GameItemVm> GameItems { get; }

        public ObservableCollection<int> CloseDelayOptions { get; }

        #endregion

        #region Cleaner state

        public bool IsCleanerBusy
        {
            get => _isCleanerBusy;
            // A change re-evaluates commands so cleaner actions follow the busy flag.
            set { if (SetProperty(ref _isCleanerBusy, value)) InvalidateCommands(); }
        }

        /// <summary>Drive cleanup stays blocked while a game / Game Mode is active.</summary>
        public bool IsBlockedWhileGaming => _services?.GameActivity.IsGameOrGameModeActive ?? IsGameModeOn;

        public bool IsDriverUpdateBannerVisible
        {
            get => _isDriverUpdateBannerVisible;
            set => SetProperty(ref _isDriverUpdateBannerVisible, value);
        }

        public string DriverUpdateBannerText
        {
            get => _driverUpdateBannerText;
            set => SetProperty(ref _driverUpdateBannerText, value);
        }

        public ICommand CleanDriverShadersCommand { get; set; } = null!;
        public ICommand DismissDriverUpdateBannerCommand { get; set; } = null!;

        #endregion

        #region Pre-Game Check state

        public bool HasPreGameCheck
        {
            get => _hasPreGameCheck;
            set => SetProperty(ref _hasPreGameCheck, value);
        }

        public bool IsPreGameCheckBusy
        {
            get => _isPreGameCheckBusy;
            set { if (SetProperty(ref _isPreGameCheckBusy, value)) InvalidateCommands(); }
        }

        public string PreGameSummaryText
        {
            get => _preGameSummaryText;
            set => SetProperty(ref _preGameSummaryText, value);
        }

        public bool PreGameOverallPassed
        {
            get => _preGameOverallPassed;
            set => SetProperty(ref _preGameOverallPassed, value);
        }

        public string PreGameRamText
        {
            get => _preGameRamText;
            set => SetProperty(ref _preGameRamText, value);
        }

        public bool IsPreGameRamWarning
        {
            get => _isPreGameRamWarning;
            set => SetProperty(ref _isPreGameRamWarning, value);
        }

        public string PreGameVramText
        {
            get => _preGameVramText;
            set => SetProperty(ref _preGameVramText, value);
        }

        public bool IsPreGameVramWarning
        {
            get => _isPreGameVramWarning;
            set => SetProperty(ref _isPreGameVramWarning, value);
        }

        public string PreGameCpuTempText
        {
            get => _preGameCpuTempText;
            set => SetProperty(ref _preGameCpuTempText, value);
        }

        public bool IsPreGameCpuTempWarning
        {
            get => _isPreGameCpuTempWarning;
            set => SetProperty(ref _isPreGameCpuTempWarning, value);
        }

        public string PreGameGpuTempText
        {
            get => _preGameGpuTempText;
            set => SetProperty(ref _preGameGpuTempText, value);
        }

        public ObservableCollection<PreGameDriveVm> PreGameDrives { get; }

        public ICommand RunPreGameCheckCommand { get; set; } = null!;

        #endregion

        #region Drive Health state

        public bool IsDriveHealthBusy
        {
            get => _isDriveHealthBusy;
            set { if (SetProperty(ref _isDriveHealthBusy, value)) InvalidateCommands(); }
        }

        /// <summary>blocked at Game Mode / background activity — nothing blank</summary>
        public bool IsDriveHealthBlocked
        {
            get => _isDriveHealthBlocked;
            set => SetProperty(ref _isDriveHealthBlocked, value);
        }

        public string DriveHealthBlockedReason
        {
            get => _driveHealthBlockedReason;
            set => SetProperty(ref _driveHealthBlockedReason, value);
        }

        public ObservableCollection<DriveHealthItemVm> DriveHealthItems { get; }

        public ICommand CheckDriveHealthCommand { get; set; } = null!;

        #endregion

        #region Driver Checker state

        public bool IsDriverCheckBusy
        {
            get => _isDriverCheckBusy;
            set { if (SetProperty(ref _isDriverCheckBusy, value)) InvalidateCommands(); }
        }

        public string DriverCheckStatusText
        {
            get => _driverCheckStatusText;
            set => SetProperty(ref _driverCheckStatusText, value);
        }

        public ObservableCollection<GpuDriverSeen> DetectedDrivers { get; }

        public ICommand CheckDriversNowCommand { get; set; } = null!;

        #endregion

        #region Internet Speed Check state

        public bool IsNetworkTesting
        {
            get => _isNetworkTesting;
            set { if (SetProperty(ref _isNetworkTesting, value)) InvalidateCommands(); }
        }

        /// <summary>Progress line shown while a check runs ("Downloading (3 of 5)…").</summary>
        public string NetworkTestProgressText
        {
            get => _networkTestProgressText;
            set => SetProperty(ref _networkTestProgressText, value);
        }

        /// <summary>Download progress 0–100 for the progress bar.</summary>
        public int NetworkTestProgressPercent
        {
            get => _networkTestProgressPercent;
            set => SetProperty(ref _networkTestProgressPercent, value);
        }

        public bool HasNetworkTestResult
        {
            get => _hasNetworkTestResult;
            set => SetProperty(ref _hasNetworkTestResult, value);
        }

        public string NetworkGatewayLatency
        {
            get => _networkGatewayLatency;
            set => SetProperty(ref _networkGatewayLatency, value);
        }

        public string NetworkInternetLatency
        {
            get => _networkInternetLatency;
            set => SetProperty(ref _networkInternetLatency, value);
        }

        public string NetworkLoadedLatency
        {
            get => _networkLoadedLatency;
            set => SetProperty(ref _networkLoadedLatency, value);
        }

        /// <summary>Bufferbloat delta under load (ms above idle) — the key metric for gaming.</summary>
        public string NetworkBufferbloat
        {
            get => _networkBufferbloat;
            set => SetProperty(ref _networkBufferbloat, value);
        }

        public string NetworkGrade
        {
            get => _networkGrade;
            set => SetProperty(ref _networkGrade, value);
        }

        public string NetworkDiagnosis
        {
            get => _networkDiagnosis;
            set => SetProperty(ref _networkDiagnosis, value);
        }

        public string NetworkDownloadedText
        {
            get => _networkDownloadedText;
            set => SetProperty(ref _networkDownloadedText, value);
        }

        public ICommand StartNetworkTestCommand { get; set; } = null!;
        public ICommand CancelNetworkTestCommand { get; set; } = null!;

        #endregion

        #region MSI Mode card

        /// <summary>
        /// Prefers this view model's own service instance and falls back to the one from services;
        /// both missing gives null.
        /// </summary>
        private MsiModeService? MsiModeService => _msiModeService ?? _services?.MsiModeService;

        public ObservableCollection<MsiDeviceItemVm> MsiDevices { get; }

        /// <summary>Card intro text: what MSI mode is, and that changes need a restart.</summary>
        public string MsiExplanationText =>
            "Lets a device signal the CPU with messages instead of a shared line. Can lower input and frame-time latency on some PCs. Windows needs a restart for changes to apply. If a device stops working, use Undo and restart.";

        public bool IsMsiListEmpty
        {
            get => _isMsiListEmpty;
            // The setter is private, so only this view model decides whether the MSI list is
            // empty.
            private set => SetProperty(ref _isMsiListEmpty, value);
        }

        public bool IsMsiBusy
        {
            get => _isMsiBusy;
            set { if (SetProperty(ref _isMsiBusy, value)) InvalidateCommands(); }
        }

        public bool HasMsiBackup
        {
            get => _hasMsiBackup;
            // Commands are re-evaluated whenever the backup flag changes.
            set { if (SetProperty(ref _hasMsiBackup, value)) InvalidateCommands(); }
        }

        /// <summary>Last card action result (applied / restored / reason) — local only.</summary>
        public string MsiStatusText
        {
            get => _msiStatusText;
            // HasMsiStatusText reads the same field, so it is raised on any real change.
            set { if (SetProperty(ref _msiStatusText, value)) OnPropertyChanged(nameof(HasMsiStatusText)); }
        }

        public bool HasMsiStatusText => !string.IsNullOrEmpty(_msiStatusText);

        public ICommand ApplyMsiCommand { get; set; } = null!;
        public ICommand UndoMsiCommand { get; set; } = null!;

        #endregion

        #region Cleaner commands

        public ICommand MeasureCleanerCommand { get; set; } = null!;
        public ICommand CleanSelectedCommand { get; set; } = null!;
        public ICommand CleanAfterDriverUpdateCommand { get; set; } = null!;

        #endregion

        #region Shortcut / Display options

        public bool SwitchDisplayWithGameMode
        {
            get => _switchDisplayWithGameMode;
            set => SetProperty(ref _switchDisplayWithGameMode, value);
        }

        public int CloseDelayMs
        {
            get => _closeDelayMs;
            set => SetProperty(ref _closeDelayMs, value);
        }

        public string NewUriText
        {
            get => _newUriText;
            set => SetProperty(ref _newUriText, value);
        }

        /// <summary>Set by MainWindow to show explanation popup when toggle turns ON.</summary>
        public Action? ShowExplanationAction { get; set; }

        /// <summary>
        /// The getter reports false when services are missing. The setter does nothing without
        /// services or when the value already matches. The first enable in a run marks the
        /// explanation as shown, invokes the popup action and saves before IsEnabled changes, then
        /// the new value is applied and saved again.
        /// </summary>
        public bool IsAutoGameModeEnabled
        {
            get => _services?.AutoGameMode.IsEnabled ?? false;
            set
            {
                if (_services != null && _services.AutoGameMode.IsEnabled != value)
                {
                    if (value && !_explanationShown)
                    {
                        _explanationShown = true;
                        ShowExplanationAction?.Invoke();
                        SaveAutoSettings();
                    }
                    _services.AutoGameMode.IsEnabled = value;
                    SaveAutoSettings();
                    OnPropertyChanged(nameof(IsAutoGameModeEnabled));
                    OnPropertyChanged(nameof(AutoGameModeStatusText));
                }
            }
        }

        /// <summary>
        /// Recomputed from IsAutoGameModeEnabled on each read; the setter above raises it after
        /// every change.
        /// </summary>
        public string AutoGameModeStatusText =>
            IsAutoGameModeEnabled ? "Auto Game Mode is ON — detects running games" : "Auto Game Mode is OFF";

        /// <summary>
        /// The getter prefers the recorder's flag and uses the field only without services. The
        /// setter always updates the recorder, but notifications and the save run only when the
        /// field itself changes.
        /// </summary>
        public bool IsSessionReportEnabled
        {
            get => _services?.SessionRecorder.IsSessionReportEnabled ?? _isSessionReportEnabled;
            set
            {
                if (_services != null)
                    _services.SessionRecorder.IsSessionReportEnabled = value;
                if (SetProperty(ref _isSessionReportEnabled, value))
                {
                    OnPropertyChanged(nameof(SessionReportStatusText));
                    SaveUiSettings();
                }
            }
        }

        /// <summary>
        /// Recomputed on each read from IsSessionReportEnabled, so it follows the recorder's flag
        /// when services exist.
        /// </summary>
        public string SessionReportStatusText =>
            IsSessionReportEnabled
                ? "Session report is ON — frame times & thermal metrics recorded during gameplay"
                : "Session report is OFF — off by default";

        public string GamesCountSummary
        {
            get => _gamesCountSummary;
            set => SetProperty(ref _gamesCountSummary, value);
        }

        public ICommand AddGameExeCommand { get; set; } = null!;
        public ICommand RescanGamesCommand { get; set; } = null!;

        public ObservableCollection<LabAbSettingChoice> LabAbSettingChoices { get; }

        public ObservableCollection<int> LabAbIntervalMinutesChoices { get; }

        /// <summary>
        /// A null assignment is ignored, so the selection never returns to null through this
        /// setter; a real change also raises SelectedAbSetting.
        /// </summary>
        public LabAbSettingChoice SelectedLabAbSetting
        {
            get => _selectedLabAbSetting;
            set
            {
                if (value != null && SetProperty(ref _selectedLabAbSetting, value))
                    OnPropertyChanged(nameof(SelectedAbSetting));
            }
        }

        #endregion
    }
}
