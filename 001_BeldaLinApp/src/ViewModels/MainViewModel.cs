/*
 * Main window view model that holds app-wide state, settings and page children. The constructor
 * builds the collections, the child page view models and the commands, then runs the first loads.
 * Without services (preview) it stops there. With services it goes on to load displays, games and
 * maintenance, hooks autosave, subscribes to the game watcher and starts three dispatcher timers.
 * Most settings setters act only when SetProperty reports a real change, then push the value to a
 * service or view and call SaveUiSettings. The hue slider's writes are coalesced through a lazily
 * built debouncer, and the Start with Windows toggle runs off the UI thread and marshals its
 * result back.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;
using BeldaLin.App.ViewModels.Companion;
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Catalogue;
using BeldaLin.Core.Display;
using BeldaLin.Core.GameMode;
using BeldaLin.Core.Performance;
using BeldaLin.Core.Platform;
using BeldaLin.Core.Protection;
using BeldaLin.Core.Scan;
using System.Text.Json;
using BeldaLin.App.Themes;
using System.Windows.Media;
using BeldaLin.Core.Theming;
using WinForms = System.Windows.Forms;

namespace BeldaLin.App.ViewModels
{
    public partial class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// Null in preview mode. Every member that reaches a service checks this first and skips
        /// the work when it is null.
        /// </summary>
        private readonly AppServices? _services;
        /// <summary>
        /// Used by Policy only when there are no services. It is built in the constructor from an
        /// empty list, the current process id and 0.
        /// </summary>
        private readonly ProtectionPolicy _fallbackPolicy;
        private readonly Dictionary<string, string> _powerPlanGuids;
        private int _logicalProcessorCount;
        private string _statusText;
        private bool _isGameModeOn;
        private bool _isBusy;
        private bool _hasScan;
        private string _cpuSummary;
        private string _activePowerPlan;
        private int _cagedCount;
        private int _frozenCount;
        private int _closedCount;
        private int _servicesStoppedCount;
        private string _cageCoresText;
        private string _cageMaskText;
        private string _cageNote;
        private bool _cageEnabled;
        private string _selectedPowerPlan;
        private bool _switchPowerPlan;
        private PcParts _pcParts;

        /// <summary>
        /// Never yields null: the services' policy when services exist, otherwise the fallback
        /// built in the constructor.
        /// </summary>
        private ProtectionPolicy Policy => _services?.Policy ?? _fallbackPolicy;

        /// <summary>
        /// A preview instance (design time) gets no services. Otherwise the given services are
        /// used, or the real ones are built with a log sink that also fills the action log.
        /// </summary>
        public MainViewModel(bool preview, AppServices? services)
        {
            // Assigned before AppServices is constructed with MakeLogSink, so the collection is
            // already non-null while the services are being built.
            ActionLog = new ObservableCollection<LogEntry>();
            // Parsed as preview ? null : (services ?? new AppServices(...)). A preview instance
            // therefore ignores a non-null services argument, and a non-preview instance builds
            // real services only when none is passed.
            _services = preview ? null : services ?? new AppServices(MakeLogSink);
            // Fallback policy arguments: no names, this process's id, and 0.
            _fallbackPolicy = new ProtectionPolicy(Array.Empty<string>(), Environment.ProcessId, 0);
            _powerPlanGuids = new Dictionary<string, string>();
            AppVersion = typeof(MainViewModel).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
            _statusText = "STATUS: NORMAL DESKTOP";
            _saveButtonText = "Saved";
            // Seeds the close delay from a freshly constructed GameModeConfig, so the value
            // matches the config type's default before any saved setting is read.
            _closeDelayMs = new GameModeConfig().CloseDelayMs;

            PowerPlans = new ObservableCollection<string>();
            Programs = new ObservableCollection<ProcessItemVm>();
            CageApps = new ObservableCollection<ProcessItemVm>();
            CloseApps = new ObservableCollection<ProcessItemVm>();
            FreezeApps = new ObservableCollection<ProcessItemVm>();
            Services = new ObservableCollection<ServiceItemVm>();
            HealthChecks = new ObservableCollection<HealthCheckVm>();
            HealthCategories = new ObservableCollection<HealthCategoryVm>();
            ProtectedApps = new ObservableCollection<ProtectedAppVm>();
            Shortcuts = new ObservableCollection<ShortcutItemVm>();
            ShortcutGroups = new ObservableCollection<ShortcutGroupVm>();
            Displays = new ObservableCollection<DisplayItemVm>();
            CleanerItems = new ObservableCollection<CleanerItemVm>();
            GameItems = new ObservableCollection<GameItemVm>();
            // Close delay choices in milliseconds, from 0 up to 5000.
            CloseDelayOptions = new ObservableCollection<int> { 0, 250, 500, 1000, 2000, 5000 };
            PreGameDrives = new ObservableCollection<PreGameDriveVm>();
            DriveHealthItems = new ObservableCollection<DriveHealthItemVm>();
            DetectedDrivers = new ObservableCollection<BeldaLin.Core.Checks.GpuDriverSeen>();
            MsiDevices = new ObservableCollection<MsiDeviceItemVm>();
            // One choice per AbSetting enum value, labelled through AbSettings.Label, in enum
            // order.
            LabAbSettingChoices = new ObservableCollection<LabAbSettingChoice>(
                Enum.GetValues<BeldaLin.Core.Lab.AbSetting>().Select(s => new LabAbSettingChoice(s, BeldaLin.Core.Lab.AbSettings.Label(s))));
            LabAbIntervalMinutesChoices = new ObservableCollection<int> { 1, 2, 5, 10 };
            // Defaults to the first choice, so the indexer throws if AbSetting has no values. The
            // interval default of 2 is one of the listed minute options.
            _selectedLabAbSetting = LabAbSettingChoices[0];
            _labAbIntervalMinutes = 2;
            // Built once and never changed afterwards. SelectedThemePreset falls back to the first
            // entry when nothing is chosen.
            ThemePresets = ThemePalette.Presets.Select(p => new ThemePresetViewModel(p)).ToList();

            // Child view models. The companion pages get their services; a preview gets empty
            // pages, and none of the account or drivers pages, which need services.
            var s = _services;
            // Preview gets an EmptySampler with live set to false. With services the monitor
            // samples for real and also receives the monitoring sources.
            Monitor = s == null
                ? new PerformanceMonitorVm(new BeldaLin.Core.SystemMonitor.EmptySampler(), live: false)
                : new PerformanceMonitorVm(new BeldaLin.Core.SystemMonitor.RealSystemSampler(), live: true, s.Monitoring.Sources);
            // Lets this view model react to monitor property changes through
            // OnMonitorPropertyChanged.
            Monitor.PropertyChanged += OnMonitorPropertyChanged;
            // Reads a real gamepad either way, but live is true only when services exist.
            Controller = new ControllerPageVm(new BeldaLin.Core.Controller.RealGamepadReader(), live: s != null);
            Welcome = new WelcomeVm(this);
            Tutorial = new TutorialVm(this);
            // Every service argument becomes null in preview through the ?. chains. The last
            // argument is the IsRunning method group, or null when there are no services.
            NewsVm = new NewsPageVm(s?.NewsRefresher, s?.CompanionSettingsStore, s?.GameActivity, s?.ProcessStarter,
                s == null ? null : s.CompanionProcessDetector.IsRunning);
            LibraryVm = new LibraryPageVm(s?.LibraryService, s?.CompanionSettingsStore, s?.GameActivity, s?.ProcessStarter,
                NewsVm, s?.SteamArt, s?.PatchNotes);
            UpdatesVm = new UpdatesPageVm(s?.UpdateDetector, s?.NewsRefresher, s?.CompanionSettingsStore, s?.GameActivity, s?.ProcessStarter);
            // These two are assigned null despite their non-nullable declared types when there are
            // no services. Any code reading DriversVm or AccountVm in preview mode gets null.
            DriversVm = s == null ? null! : new DriversPageVm(s.HardwareScanner, s.CompanionSettingsStore, s.ProcessStarter);
            AccountVm = s == null ? null! : new AccountPageVm(s.CompanionSettingsStore, s.SignInFlow, s.AccountActions,
                s.ImportFromCompanion, s.SyncService, s.PhoneQrService, s.ProtocolRegistration);
            // With services, the lab receives two delegates, IsGameOrGameModeActive and
            // CurrentGamePids, so it can ask about game state later. Preview uses the
            // parameterless constructor.
            BetaLabVm = s == null
                ? new BeldaLin.App.ViewModels.Beta.BetaLabViewModel()
                : new BeldaLin.App.ViewModels.Beta.BetaLabViewModel(s.BetaLab, IsGameOrGameModeActive, CurrentGamePids);
            // Reads the stored shortcuts view mode from the companion settings, which is null in
            // preview. SaveShortcutsViewMode is the callback and "grid" is the third argument.
            ShortcutsView = new ViewModeToggleVm(s?.CompanionSettingsStore.Load().ShortcutsViewMode, SaveShortcutsViewMode, "grid");

            // The game mode, scan and many task commands pair an action with a CanX predicate.
            // Commands built without one, such as Save or the presets, are given no predicate
            // here.
            GameModeOnCommand = new RelayCommand(TurnGameModeOnAsync, CanTurnGameModeOn);
            GameModeOffCommand = new RelayCommand(TurnGameModeOffAsync, CanTurnGameModeOff);
            ToggleGameModeCommand = new RelayCommand(ToggleGameModeAsync, CanToggleGameMode);
            ScanCommand = new RelayCommand(StartScanAsync, CanStart);
            SaveCommand = new RelayCommand(ExecuteSave);
            ApplySuggestionsCommand = new RelayCommand(ApplySuggestions);
            AddFileShortcutCommand = new RelayCommand(AddFileShortcut);
            AddUriShortcutCommand = new RelayCommand(AddUriShortcut);
            RestoreDefaultShortcutsCommand = new RelayCommand(RestoreDefaultShortcuts);
            UseCurrentDisplaySetupCommand = new RelayCommand(ExecuteUseCurrentDisplaySetup);
            ApplyPresetSafeCommand = new RelayCommand(ApplyPresetSafe);
            ApplyPresetBalancedCommand = new RelayCommand(ApplyPresetBalanced);
            ApplyPresetExtremeCommand = new RelayCommand(ApplyPresetExtreme);
            ClearServiceSelectionCommand = new RelayCommand(ClearServiceSelection);
            ResetThemeCommand = new RelayCommand(ResetAppearance);
            OpenUrlCommand = new RelayCommand(OpenPrivacyPage);
            CleanDriverShadersCommand = new RelayCommand(CleanDriverShadersAsync, CanCleanDriverShaders);
            DismissDriverUpdateBannerCommand = new RelayCommand(ExecuteDismissDriverUpdateBanner);
            RunPreGameCheckCommand = new RelayCommand(RunPreGameCheckAsync, CanRunPreGameCheck);
            CheckDriveHealthCommand = new RelayCommand(CheckDriveHealthAsync, CanCheckDriveHealth);
            CheckDriversNowCommand = new RelayCommand(CheckDriverUpdatesManuallyAsync, CanCheckDriverUpdates);
            StartNetworkTestCommand = new RelayCommand(StartNetworkTestAsync, CanStartNetworkTest);
            CancelNetworkTestCommand = new RelayCommand(ExecuteCancelNetworkTest, CanStopNetworkTest);
            ApplyMsiCommand = new RelayCommand(ApplyMsiAsync, CanApplyMsi);
            UndoMsiCommand = new RelayCommand(UndoMsiAsync, CanUndoMsi);
            MeasureCleanerCommand = new RelayCommand(MeasureCleanerAsync, CanMeasureCleaner);
            CleanSelectedCommand = new RelayCommand(CleanSelectedAsync, CanCleanSelected);
            CleanAfterDriverUpdateCommand = new RelayCommand(CleanAfterDriverUpdateAsync, CanCleanAfterDriverUpdate);
            AddGameExeCommand = new RelayCommand(ExecuteAddGameExe);
            RescanGamesCommand = new RelayCommand(ExecuteRescanGames);
            RefreshStartupCommand = new RelayCommand(RefreshStartupAsync, CanRefreshStartup);
            ToggleStartupItemCommand = new RelayCommand(ToggleStartupItem, CanToggleStartupItem);
            ScanTweaksAndOverlaysCommand = new RelayCommand(ScanTweaksAndOverlaysAsync, CanScanTweaksAndOverlays);
            RestoreTweakDefaultCommand = new RelayCommand(RestoreTweakDefault, CanRestoreTweakDefault);
            PutBackTweakCommand = new RelayCommand(PutBackTweak, CanPutBackTweak);
            OpenTweakSourceCommand = new RelayCommand(OpenTweakSource);
            RunMaintenanceNowCommand = new RelayCommand(RunMaintenanceNowAsync, CanRunMaintenanceNow);
            OpenHidusbfCommand = new RelayCommand(OpenHidusbf);
            ShowWelcomeAgainCommand = new RelayCommand(ShowWelcome);
            PreviewSoundCommand = new RelayCommand(PreviewSound);
            ReplayTourCommand = new RelayCommand(StartTutorial);

            // First loads; autosave is hooked afterwards so they queue no save.
            LoadShortcuts();
            LoadCleanerJobs();
            PopulateAllCatalogueTweaks();
            LoadUiSettings();
            InitSelectionProfiles();
            UpdateLabAbStatusText();
            // Preview returns here. Displays, games, maintenance settings, PC parts, system facts,
            // autosave, watcher events and all three timers are skipped, and _ringTimer stays
            // null.
            if (s == null)
            {
                return;
            }

            // Restores whether the auto game mode explanation was already shown, from the profile
            // store.
            _explanationShown = s.ProfileStore.Load().AutoGameModeExplanationShown;
            // Displays are loaded from the stored config before RevertStaleDisplayChange runs, so
            // that call sees the loaded displays.
            LoadDisplays(s.ConfigStore.Load());
            RevertStaleDisplayChange();
            LoadGames();
            LoadMaintenanceSettings();
            // Both loads are started and discarded. The constructor does not wait for them, and
            // they complete later.
            _ = LoadPcPartsAsync();
            _ = LoadSystemFactsAsync();
            // The service-backed loads above also run before autosave is hooked, so none of them
            // queues a save.
            HookAutoSave();

            // Each watcher event has two handlers, which a multicast event invokes in subscription
            // order: the main handler, then the lab handler.
            s.GameWatcher.GameStarted += OnGameStarted;
            s.GameWatcher.GameStarted += OnLabGameStarted;
            s.GameWatcher.GameStopped += OnGameEnded;
            s.GameWatcher.GameStopped += OnLabGameStopped;
            // Frame times from the session recorder are routed to OnFrametimesReceived.
            s.SessionRecorder.FrameTimesSink = OnFrametimesReceived;

            // The game poll every 2 s, scheduled maintenance hourly, and the hero ring's live frames
            // (slow until the window shows; see SetWindowVisible and RestRing).
            var watcherTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            // The watcher and maintenance timers are local variables. Their Tick subscriptions are
            // their only link to this object, and nothing here stops them.
            watcherTimer.Tick += OnWatcherTimerTick;
            watcherTimer.Start();
            var maintenanceTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(1) };
            maintenanceTimer.Tick += OnMaintenanceTimerTick;
            maintenanceTimer.Start();
            // The ring timer is kept in a field so RestRing can change its interval. It starts at
            // the slow 2000 ms.
            _ringTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(2000) };
            _ringTimer.Tick += OnFrameTimerTick;
            _ringTimer.Start();
        }

        /// <summary>
        /// Exposes the shared services, or null for a preview instance.
        /// </summary>
        public AppServices? AppServices => _services;

        public NewsPageVm NewsVm { get; }

        public LibraryPageVm LibraryVm { get; }

        public ViewModeToggleVm ShortcutsView { get; private set; }
        public BeldaLin.App.ViewModels.Beta.BetaLabViewModel BetaLabVm { get; private set; }

        public UpdatesPageVm UpdatesVm { get; }

        public DriversPageVm DriversVm { get; }

        public AccountPageVm AccountVm { get; }

        public string StatusText
        {
            get => _statusText;
            set => SetProperty(ref _statusText, value);
        }

        public PcParts PcParts
        {
            get => _pcParts;
            set => SetProperty(ref _pcParts, value);
        }
        private const string UiSettingsFile = "ui-settings.json";

        /// <summary>
        /// ApplyLiveFrames multiplies stability by this to get the dash length of the ring arc.
        /// </summary>
        private const double RingDashUnits = 39.9;

        private bool _hasLiveFrames;
        private bool _ringJitter;
        /// <summary>
        /// ApplyLiveFrames replaces this with a new collection instead of mutating it, so
        /// SetProperty sees a new reference and raises a change.
        /// </summary>
        private DoubleCollection _ringDash = new DoubleCollection();
        private string _liveFramesText = string.Empty;

        public bool HasLiveFrames
        {
            get => _hasLiveFrames;
            private set => SetProperty(ref _hasLiveFrames, value);
        }

        public bool RingJitter
        {
            get => _ringJitter;
            private set => SetProperty(ref _ringJitter, value);
        }

        public DoubleCollection RingDash
        {
            get => _ringDash;
            private set => SetProperty(ref _ringDash, value);
        }

        public string LiveFramesText
        {
            get => _liveFramesText;
            private set => SetProperty(ref _liveFramesText, value);
        }

        private bool _soundEffectsEnabled;
        public bool SoundEffectsEnabled
        {
            get => _soundEffectsEnabled;
            set
            {
                // SetProperty returns true only when the value differs, so settings are written
                // only on a real change. The same pattern runs through the setters below.
                if (SetProperty(ref _soundEffectsEnabled, value))
                {
                    SaveUiSettings();
                }
            }
        }

        /// <summary>
        /// Starts at the catalogue's default pair id until saved settings are loaded.
        /// </summary>
        private string _soundPairId = BeldaLin.App.Audio.GameModeSounds.DefaultPairId;

        public string SoundPairId
        {
            get => _soundPairId;
            set
            {
                // The id is normalized before comparison, so assigning a value that normalizes to
                // the current id raises nothing and saves nothing. A change also notifies
                // SelectedSoundPair, which is derived from this id.
                var id = BeldaLin.App.Audio.GameModeSounds.NormalizeId(value);
                if (SetProperty(ref _soundPairId, id))
                {
                    OnPropertyChanged(nameof(SelectedSoundPair));
                    SaveUiSettings();
                }
            }
        }

        /// <summary>The whole pair catalogue, for the Settings picker.</summary>
        public IReadOnlyList<BeldaLin.App.Audio.SoundPair> SoundPairs
            => BeldaLin.App.Audio.GameModeSounds.Pairs;

        /// <summary>The chosen pair object, so the picker can bind to it.</summary>
        public BeldaLin.App.Audio.SoundPair SelectedSoundPair
        {
            // Needs _soundPairId to equal the Id of some pair in Pairs, otherwise First throws
            // InvalidOperationException.
            get => BeldaLin.App.Audio.GameModeSounds.Pairs
                .First(p => p.Id == _soundPairId);
            // A null from the picker is ignored, and a valid pair routes through SoundPairId so
            // normalization and saving apply.
            set { if (value != null) SoundPairId = value.Id; }
        }

        private double _rgbHueShift;

        /// <summary>
        /// Coalesces hue setting writes. The timer is created lazily.
        /// </summary>
        private DebouncedAction? _hueSave;

        /// <summary>
        /// Built on first use. The timer runs once after the delay because its period is
        /// InfiniteTimeSpan. Its callback runs on a pool thread, so it posts the save to the WPF
        /// dispatcher when an Application exists and otherwise calls it on that pool thread.
        /// </summary>
        private DebouncedAction HueSave => _hueSave ??= new DebouncedAction(
            SaveUiSettings,
            TimeSpan.FromMilliseconds(500),
            (delay, cb) => new System.Threading.Timer(
                _ =>
                {
                    var dispatcher = System.Windows.Application.Current?.Dispatcher;
                    if (dispatcher != null)
                    {
                        dispatcher.BeginInvoke(cb);
                    }
                    else
                    {
                        cb();
                    }
                },
                null,
                delay,
                System.Threading.Timeout.InfiniteTimeSpan));

        /// <summary>Write any coalesced RGB hue change now, before app exit.</summary>
        public void FlushPendingSettings()
        {
            // Without a prior hue change _hueSave is null and nothing happens. Any exception from
            // the flush is swallowed so shutdown continues.
            try
            {
                _hueSave?.Flush();
            }
            catch
            {
                // exit path best effort
            }
        }

        public double RgbHueShift
        {
            get => _rgbHueShift;
            set
            {
                // Normalizes, then rounds with Math.Round's default half-to-even rule, so 120.5
                // becomes 120 and 121.5 becomes 122.
                double h = System.Math.Round(RgbHue.Normalize(value));
                // The test uses the raw value, not the normalized one. So 359.7, and likewise any
                // raw input of 359.5 or more such as 400, stores 360 instead of what rounding the
                // normalized value would give.
                if (value >= 359.5)
                {
                    h = 360;
                }

                // Hue write is hot (slider drag). Coalesce the settings write so
                // the drag does one disk write per ~500 ms instead of per tick.
                if (SetProperty(ref _rgbHueShift, h))
                {
                    // Each change restarts the 500 ms debounce, so a drag ends in one
                    // SaveUiSettings call after movement pauses.
                    HueSave.Trigger();
                }
            }
        }

        private bool _roomViewBeta;
        public bool RoomViewBeta
        {
            get => _roomViewBeta;
            set
            {
                if (SetProperty(ref _roomViewBeta, value))
                {
                    SaveUiSettings();
                }
            }
        }

        /// <summary>
        /// Values given to AttachOnlineCheckedList. The getters below prefer these over the
        /// AppServices members and return null when neither exists.
        /// </summary>
        private IAppDataStore? _appDataStore;
        private OnlineSafeList? _onlineSafeList;
        private ScanService? _scanService;
        private Task? _onlineCheckedListTask;

        private IAppDataStore? AppDataStore => _appDataStore ?? AppServices?.AppDataStore;
        private OnlineSafeList? OnlineSafeList => _onlineSafeList ?? AppServices?.OnlineSafeList;
        private ScanService? ScanService => _scanService ?? AppServices?.ScanService;

        public Task? OnlineCheckedListTask => _onlineCheckedListTask;

        private bool _useOnlineCheckedList;
        public bool UseOnlineCheckedList
        {
            get => _useOnlineCheckedList;
            set
            {
                if (SetProperty(ref _useOnlineCheckedList, value))
                {
                    SaveUiSettings();
                    // The apply task is stored, not awaited, so a caller can await
                    // OnlineCheckedListTask to know when the catalogue rebuild and any rescan are
                    // done.
                    _onlineCheckedListTask = ApplyOnlineCheckedListSettingAsync(value);
                }
            }
        }

        /// <summary>
        /// The store and list are required and throw ArgumentNullException when null, while the
        /// scan service may be omitted. LoadUiSettings runs again afterwards.
        /// </summary>
        public void AttachOnlineCheckedList(
            IAppDataStore appDataStore,
            OnlineSafeList onlineSafeList,
            ScanService? scanService = null)
        {
            _appDataStore = appDataStore ?? throw new ArgumentNullException(nameof(appDataStore));
            _onlineSafeList = onlineSafeList ?? throw new ArgumentNullException(nameof(onlineSafeList));
            _scanService = scanService;
            LoadUiSettings();
        }

        /// <summary>
        /// Reads OnlineSafeList and ScanService once at the start. Turning the list off does one
        /// catalogue rebuild. Turning it on rebuilds, refreshes the online list, then rebuilds
        /// again with the refreshed data.
        /// </summary>
        private async Task ApplyOnlineCheckedListSettingAsync(bool enabled)
        {
            var onlineSafeList = OnlineSafeList;
            var scanService = ScanService;
            if (onlineSafeList != null) onlineSafeList.IsEnabled = enabled;
            scanService?.RebuildCatalogues();

            if (enabled && onlineSafeList != null)
            {
                await onlineSafeList.RefreshAsync();
                scanService?.RebuildCatalogues();
            }

            // Rescans only when a scan already exists, so the shown results pick up the changed
            // catalogues. With no earlier scan, none is started.
            if (HasScan)
            {
                await ExecuteScanAsync();
            }
        }

        /// <summary>
        /// A null stats object hides the live frames and clears the jitter flag and text.
        /// </summary>
        public void ApplyLiveFrames(LiveFrameStats? stats)
        {
            if (stats == null)
            {
                HasLiveFrames = false;
                RingJitter = false;
                LiveFramesText = string.Empty;
                return;
            }

            // Clamps to 0.04 to 1.0. Stability 0.3 gives a dash of 11.97 followed by a gap of 100,
            // and sets jitter because it is below 0.55. Stability 0 still draws 1.596, and 1.5
            // draws the full 39.9.
            double stable = Math.Clamp(stats.Stability, 0.04, 1.0);
            DoubleCollection arc = new DoubleCollection();
            arc.Add(stable * RingDashUnits);
            arc.Add(100);
            RingDash = arc;
            RingJitter = stats.Stability < 0.55;
            // F0 rounds both rates to whole numbers, for example "58 fps 1% low, 143 average".
            LiveFramesText = $"{stats.Low1PercentFps:F0} fps 1% low, {stats.AvgFps:F0} average";
            HasLiveFrames = true;
        }

        /// <summary>
        /// Window bounds and the maximised flag, remembered between launches.
        /// </summary>
        public (PixelRect? Bounds, bool Maximized) SavedWindow
            => (_savedWindow, _savedWindowMaximized);

        /// <summary>
        /// Stores the bounds and the maximised flag together and saves at once, so SavedWindow
        /// returns them after the next load.
        /// </summary>
        public void SaveWindow(PixelRect bounds, bool maximized)
        {
            _savedWindow = bounds;
            _savedWindowMaximized = maximized;
            SaveUiSettings();
        }

        public IReadOnlyList<ThemePresetViewModel> ThemePresets { get; }

        private bool _savedWindowMaximized;

        private ThemePresetViewModel? _selectedThemePreset;
        public ThemePresetViewModel SelectedThemePreset
        {
            // Falls back to the first preset. The null-forgiving operator hides that this is null
            // when ThemePresets is empty.
            get => _selectedThemePreset ?? ThemePresets.FirstOrDefault()!;
            set
            {
                // A null value is ignored. The backing field _themePreset is written directly, so
                // the ThemePreset setter's own apply and save logic does not run a second time.
                if (value != null && SetProperty(ref _selectedThemePreset, value))
                {
                    _themePreset = value.Id;
                    ApplyCurrentTheme();
                    SaveUiSettings();
                }
            }
        }

        private PixelRect? _savedWindow;

        private string _themePreset = ThemeManager.DefaultId;
        public string ThemePreset
        {
            get => _themePreset;
            set
            {
                // An id that matches a preset case-insensitively also moves SelectedThemePreset,
                // by writing its field and raising its change without running its setter. An
                // unknown id leaves the selection unchanged but is still applied and saved.
                if (SetProperty(ref _themePreset, value))
                {
                    var match = ThemePresets.FirstOrDefault(p =>
                        string.Equals(p.Id, value, System.StringComparison.OrdinalIgnoreCase));
                    if (match != null && !ReferenceEquals(_selectedThemePreset, match))
                    {
                        _selectedThemePreset = match;
                        OnPropertyChanged(nameof(SelectedThemePreset));
                    }
                    ApplyCurrentTheme();
                    SaveUiSettings();
                }
            }
        }

        private bool _isLightMode;
        public bool IsLightMode
        {
            get => _isLightMode;
            set
            {
                if (SetProperty(ref _isLightMode, value))
                {
                    ApplyCurrentTheme();
                    SaveUiSettings();
                    // IsDarkMode is derived from the light flag, so its change is raised by hand.
                    OnPropertyChanged(nameof(IsDarkMode));
                }
            }
        }

        public bool IsDarkMode
        {
            get => !_isLightMode;
            set
            {
                // Only true acts: it turns light mode off. Assigning false leaves the mode
                // unchanged, so dark-to-light switching has to go through IsLightMode.
                if (value && _isLightMode)
                {
                    IsLightMode = false;
                }
            }
        }

        private void ApplyCurrentTheme()
        {
            // Applies the stored preset id together with the light or dark mode, so a change to
            // either one reapplies both.
            ThemeManager.Apply(_themePreset, _isLightMode ? ThemeMode.Light : ThemeMode.Dark);
        }

        /// <summary>
        /// The three program filters start true until saved settings override them, and each change
        /// refreshes the programs view.
        /// </summary>
        private bool _hideMicrosoft = true;
        public bool HideMicrosoft
        {
            get => _hideMicrosoft;
            set
            {
                if (SetProperty(ref _hideMicrosoft, value))
                {
                    SaveUiSettings();
                    RefreshProgramsView();
                }
            }
        }

        private bool _hideSystem = true;
        public bool HideSystem
        {
            get => _hideSystem;
            set
            {
                if (SetProperty(ref _hideSystem, value))
                {
                    SaveUiSettings();
                    RefreshProgramsView();
                }
            }
        }

        private bool _hideProtected = true;
        public bool HideProtected
        {
            get => _hideProtected;
            set
            {
                if (SetProperty(ref _hideProtected, value))
                {
                    SaveUiSettings();
                    RefreshProgramsView();
                }
            }
        }

        private string _searchText = string.Empty;
        public string SearchText
        {
            get => _searchText;
            set
            {
                // One search box filters both views, so each change refreshes programs and
                // services.
                if (SetProperty(ref _searchText, value))
                {
                    RefreshProgramsView();
                    RefreshServicesView();
                }
            }
        }

        /// <summary>
        /// Does nothing until _programsView is assigned. A call from a non-UI thread is posted to
        /// the dispatcher and this call returns before the refresh runs.
        /// </summary>
        private void RefreshProgramsView()
        {
            if (_programsView == null)
            {
                return;
            }

            if (System.Windows.Application.Current?.Dispatcher != null
                && !System.Windows.Application.Current.Dispatcher.CheckAccess())
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    try { _programsView?.Refresh(); } catch { /* dispatcher may be shutting down */ }
                }));
                return;
            }

            try { _programsView.Refresh(); } catch { /* dispatcher may be shutting down */ }
        }

        private string _programsCounterText = string.Empty;
        public string ProgramsCounterText
        {
            get => _programsCounterText;
            private set => SetProperty(ref _programsCounterText, value);
        }

        /// <summary>Alias for close freeze counter; shares programs view state (same list, different name).</summary>
        public string CloseFreezeCounterText => ProgramsCounterText;

        private bool _servicesHideMicrosoft;
        public bool ServicesHideMicrosoft
        {
            get => _servicesHideMicrosoft;
            set
            {
                if (SetProperty(ref _servicesHideMicrosoft, value))
                {
                    SaveUiSettings();
                    RefreshServicesView();
                }
            }
        }

        /// <summary>
        /// Alias with no field of its own. Reads and writes pass through ServicesHideMicrosoft, so
        /// saving and refreshing happen there once. HideLocked and ShowOnlyPresetServices have
        /// aliases of the same kind below.
        /// </summary>
        public bool HideMicrosoftServices
        {
            get => ServicesHideMicrosoft;
            set => ServicesHideMicrosoft = value;
        }

        private bool _hideLocked = true;
        public bool HideLocked
        {
            get => _hideLocked;
            set
            {
                if (SetProperty(ref _hideLocked, value))
                {
                    SaveUiSettings();
                    RefreshServicesView();
                }
            }
        }

        public bool ServicesHideLocked
        {
            get => HideLocked;
            set => HideLocked = value;
        }

        private bool _showOnlyPresetServices;
        public bool ShowOnlyPresetServices
        {
            get => _showOnlyPresetServices;
            set
            {
                if (SetProperty(ref _showOnlyPresetServices, value))
                {
                    SaveUiSettings();
                    RefreshServicesView();
                }
            }
        }

        public bool ServicesShowOnlyPresets
        {
            get => ShowOnlyPresetServices;
            set => ShowOnlyPresetServices = value;
        }

        private string _servicesSearchText = string.Empty;
        public string ServicesSearchText
        {
            get => _servicesSearchText;
            set
            {
                if (SetProperty(ref _servicesSearchText, value))
                {
                    RefreshServicesView();
                }
            }
        }

        public void RefreshServicesView()
        {
            if (_servicesView == null)
            {
                return;
            }

            // CollectionViewSource.View must be touched on the dispatcher thread.
            // If called from a background thread, marshal the refresh back to
            // the UI thread rather than throwing.
            if (System.Windows.Application.Current?.Dispatcher != null
                && !System.Windows.Application.Current.Dispatcher.CheckAccess())
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    try { _servicesView?.Refresh(); } catch { /* dispatcher may be shutting down */ }
                }));
                return;
            }

            try { _servicesView.Refresh(); } catch { /* dispatcher may be shutting down */ }
        }

        private string _servicesCounterText = string.Empty;
        public string ServicesCounterText
        {
            get => _servicesCounterText;
            private set => SetProperty(ref _servicesCounterText, value);
        }

        private string _selectedPresetText = string.Empty;
        public string SelectedPresetText
        {
            get => _selectedPresetText;
            private set => SetProperty(ref _selectedPresetText, value);
        }

        public PerformanceMonitorVm Monitor { get; }

        public ControllerPageVm Controller { get; }

        private bool _monitorDuringGames;
        public bool MonitorDuringGames
        {
            get => _monitorDuringGames;
            set
            {
                if (SetProperty(ref _monitorDuringGames, value))
                {
                    // The monitor receives the new flag before the setting is saved.
                    Monitor.KeepMonitoringDuringGames = value;
                    SaveUiSettings();
                }
            }
        }

        private string _fpsSource = BeldaLin.Core.SystemMonitor.FpsSourceSetting.Default;

        /// <summary>How the Hub gets frame times.</summary>
        public IReadOnlyList<string> FpsSourceOptions => BeldaLin.Core.SystemMonitor.FpsSourceSetting.Labels;

        public string FpsSource
        {
            get => _fpsSource;
            set
            {
                // Only an exact entry of FpsSourceSetting.Labels is accepted. Null or any other
                // string is dropped with no notification.
                if (value == null || !BeldaLin.Core.SystemMonitor.FpsSourceSetting.Labels.Contains(value))
                {
                    return;
                }

                if (SetProperty(ref _fpsSource, value))
                {
                    OnPropertyChanged(nameof(FpsSourceHelp));
                    SaveUiSettings();

                    // Let the monitor pick up the new mode straight away.
                    _services?.Monitoring.ModeChanged();
                }
            }
        }

        /// <summary>What each mode actually does, in plain English.</summary>
        public string FpsSourceHelp => BeldaLin.Core.SystemMonitor.FpsSourceSetting.Parse(_fpsSource) switch
        {
            BeldaLin.Core.SystemMonitor.FpsSourceMode.MyToolsOnly =>
                "FPS is read only from tools you already run (RivaTuner/MSI Afterburner). The Hub never starts its own PresentMon.",
            BeldaLin.Core.SystemMonitor.FpsSourceMode.Off =>
                "No FPS at all: the Hub reads nothing and starts nothing for frame rates.",
            _ =>
                "Uses FPS from your own tools if one provides it. Only if none does, and only while a game runs, the Hub starts its bundled PresentMon, and stops it afterwards.",
        };

        public string MonitoringSourcesText
        {
            get
            {
                // Falls back to SensorReadings.Empty in preview or when the sources have no latest
                // reading, so the hint text shows until a source reports anything.
                var readings = _services?.Monitoring.Sources.Latest ?? BeldaLin.Core.SystemMonitor.SensorReadings.Empty;
                return readings.HasAnything
                    ? "Reading from: " + readings.Source
                    : "None seen yet. Start LibreHardwareMonitor (with its WMI option), then open the Performance page.";
            }
        }

        private bool _restWhileGaming = true;
        public bool RestWhileGaming
        {
            get => _restWhileGaming;
            set
            {
                if (SetProperty(ref _restWhileGaming, value))
                {
                    ApplyRestSettings();
                    SaveUiSettings();
                }
            }
        }

        public IReadOnlyList<string> RestSensitivityOptions => RestSensitivityList;

        private string _restSensitivity = BeldaLin.Core.Sleep.SleepThresholds.Default;
        public string RestSensitivity
        {
            get => _restSensitivity;
            set
            {
                // Null or a value not in the options list is ignored.
                if (value != null && RestSensitivityOptions.Contains(value) && SetProperty(ref _restSensitivity, value))
                {
                    ApplyRestSettings();
                    SaveUiSettings();
                }
            }
        }

        /// <summary>
        /// No-op in preview. Otherwise the enabled flag and the parsed sensitivity are both pushed
        /// to the gaming sleep service.
        /// </summary>
        private void ApplyRestSettings()
        {
            if (_services == null)
            {
                return;
            }

            _services.GamingSleep.Enabled = _restWhileGaming;
            _services.GamingSleep.Sensitivity = BeldaLin.Core.Sleep.SleepThresholds.Parse(_restSensitivity);
        }

        // Called from MainWindow when the Performance page leaves or returns to view.
        private bool _monitorAsleep;
        /// <summary>
        /// While asleep, the monitor is told a game is running even if none is, and the controller
        /// page sleeps too.
        /// </summary>
        public void RestMonitor(bool asleep)
        {
            _monitorAsleep = asleep;
            Controller.Asleep = asleep;
            UpdateMonitorGameFlag();
        }

        private bool _ringAsleep;
        /// <summary>Slows the hero-ring refresh when its page leaves view.</summary>
        public void RestRing(bool asleep)
        {
            // The ring refreshes every 500 ms only when the window is visible and the page is not
            // asleep, otherwise every 2000 ms. In preview the timer is null and only the flag is
            // stored.
            _ringAsleep = asleep;
            if (_ringTimer != null)
            {
                _ringTimer.Interval = TimeSpan.FromMilliseconds(_windowVisible && !asleep ? 500 : 2000);
            }
        }

        private void UpdateMonitorGameFlag()
        {
            // True if the watcher sees a game or the performance page is asleep. With no services
            // only the asleep flag counts.
            Monitor.GameRunning = (_services?.GameWatcher.IsGameRunning ?? false) || _monitorAsleep;
        }

        private bool _windowVisible;
        private bool _keepWatching;
        /// <summary>
        /// When services exist the value also goes to the watcher launcher, and it is saved either
        /// way.
        /// </summary>
        public bool KeepWatchingWhenClosed
        {
            get => _keepWatching;
            set
            {
                if (SetProperty(ref _keepWatching, value))
                {
                    if (_services != null)
                    {
                        _services.WatcherLauncher.KeepWatching = value;
                    }
                    SaveUiSettings();
                }
            }
        }

        private bool _advancedMode;
        public bool AdvancedMode
        {
            get => _advancedMode;
            set
            {
                if (SetProperty(ref _advancedMode, value))
                {
                    SaveUiSettings();
                    // Reloads the MSI device list whenever advanced mode flips.
                    LoadMsiDevices();
                }
            }
        }

        // --- Start with Windows ---
        private StartupSetting? _startupSetting;
        private bool _startWithWindows;
        private bool _startupBusy;
        private string _startWithWindowsText = "Off";

        public string StartWithWindowsText
        {
            get => _startWithWindowsText;
            private set => SetProperty(ref _startWithWindowsText, value);
        }

        public bool StartWithWindows
        {
            get => _startWithWindows;
            set
            {
                // Ignored before InitStartupSetting, while a change is in progress, or when the
                // value already matches. A toggle made during a pending change is dropped.
                if (_startupSetting == null || _startupBusy || _startWithWindows == value)
                {
                    return;
                }

                // The busy flag blocks further changes and also stops a pending InitStartupSetting
                // read from overwriting the result.
                _startupBusy = true;
                var setting = _startupSetting;
                // The setting is applied off the UI thread. The stored flag is taken from the
                // result's Ok value, not from the requested value, so a refused change shows
                // the real state.
                Task.Run(() => setting.Set(value)).ContinueWith(t =>
                {
                    // When the task fails, the flag keeps its old value. Busy is cleared and the
                    // change is raised either way, so a bound check box re-reads the real state.
                    System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (t.IsCompletedSuccessfully)
                        {
                            _startWithWindows = t.Result.Ok;
                            StartWithWindowsText = t.Result.Message;
                        }
                        _startupBusy = false;
                        OnPropertyChanged(nameof(StartWithWindows));
                    }));
                });
            }
        }

        public void InitStartupSetting(StartupSetting setting)
        {
            _startupSetting = setting;
            // The read runs on a pool thread. Its result is applied on the dispatcher only if it
            // succeeded and no Set is in progress, and Readable becomes the flag.
            Task.Run(setting.Read).ContinueWith(t =>
            {
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (t.IsCompletedSuccessfully && !_startupBusy)
                    {
                        _startWithWindows = t.Result.Readable;
                        StartWithWindowsText = t.Result.Message;
                        OnPropertyChanged(nameof(StartWithWindows));
                    }
                }));
            });
        }

        public WelcomeVm? Welcome { get; }

        /// <summary>Read the first-run welcome again from Settings.</summary>
        public System.Windows.Input.ICommand ShowWelcomeAgainCommand { get; }

        /// <summary>Play the selected chime once.</summary>
        public System.Windows.Input.ICommand PreviewSoundCommand { get; }

        private bool _welcomeShown;
        private bool _welcomeSeenThisRun;

        /// <summary>
        /// Saves on every call, unlike MarkStartCueSeen and MarkTutorialSeen, which return early
        /// once their flag is set.
        /// </summary>
        internal void MarkWelcomeShown()
        {
            _welcomeShown = true;
            SaveUiSettings();
        }

        public TutorialVm? Tutorial { get; }

        private bool _tutorialSeen;
        public bool TutorialSeen => _tutorialSeen;

        /// <summary>Re-open the welcome tutorial from Settings.</summary>
        public System.Windows.Input.ICommand ReplayTourCommand { get; }

        // True once the start cue has played.
        private bool _startCueSeen;
        public bool StartCueSeen => _startCueSeen;

        /// <summary>Called by the window when the start cue has been played.</summary>
        public void MarkStartCueSeen()
        {
            // Repeat calls return early, so the change is raised and saved only once per run.
            if (_startCueSeen)
            {
                return;
            }
            _startCueSeen = true;
            OnPropertyChanged(nameof(StartCueSeen));
            SaveUiSettings();
        }
        internal void MarkTutorialSeen()
        {
            if (_tutorialSeen)
            {
                return;
            }

            _tutorialSeen = true;
            SaveUiSettings();
        }

        private DateTime? _lastScanAt;
        private bool _timerResolution;
        private bool _tweakUsbSuspend;
        private bool _tweakPcieLinkState;
        private bool _disableWindowsGameMode;
        private bool _keepCoresAwake;
        private bool _cpuFullSpeed;
        private string _timerText;
        private System.ComponentModel.ICollectionView? _programsView;
        private System.ComponentModel.ICollectionView? _servicesView;
        private string _healthSummaryText;
        private bool _isCleanerBusy;
        private bool _isDriverUpdateBannerVisible;
        private string _driverUpdateBannerText;
        private IReadOnlyList<BeldaLin.Core.Checks.GpuDriverSeen> _latestDetectedDrivers;
        private bool _hasPreGameCheck;
        private bool _isPreGameCheckBusy;
        private string _preGameSummaryText;
        private bool _preGameOverallPassed;
        private string _preGameRamText;
        private bool _isPreGameRamWarning;
        private string _preGameVramText;
        private bool _isPreGameVramWarning;
        private string _preGameCpuTempText;
        private bool _isPreGameCpuTempWarning;
        private string _preGameGpuTempText;
        private bool _isDriveHealthBusy;
        private bool _isDriveHealthBlocked;
        private string _driveHealthBlockedReason;
        private bool _isDriverCheckBusy;
        private string _driverCheckStatusText;
        private System.Threading.CancellationTokenSource? _networkCts;
        private bool _isNetworkTesting;
        private string _networkTestProgressText;
        private int _networkTestProgressPercent;
        private bool _hasNetworkTestResult;
        private string _networkGatewayLatency;
        private string _networkInternetLatency;
        private string _networkLoadedLatency;
        private string _networkBufferbloat;
        private string _networkGrade;
        private string _networkDiagnosis;
        private string _networkDownloadedText;
        private BeldaLin.Core.Checks.MsiModeService? _msiModeService;
        private bool _isMsiListEmpty;
        private bool _isMsiBusy;
        private bool _hasMsiBackup;
        private string _msiStatusText;
        private bool _switchDisplayWithGameMode;
        /// <summary>
        /// Seeded in the constructor from the GameModeConfig default, in milliseconds.
        /// </summary>
        private int _closeDelayMs;
        private string _newUriText;
        /// <summary>
        /// Restored from the profile store in the constructor, only when services exist.
        /// </summary>
        private bool _explanationShown;
        private bool _isSessionReportEnabled;
        private string _gamesCountSummary;
        /// <summary>
        /// The constructor sets these to the first A/B setting choice and 2 minutes.
        /// </summary>
        private LabAbSettingChoice _selectedLabAbSetting;
        private int _labAbIntervalMinutes;
        private bool _isLabAbEnabled;
        private string _labAbStatusText;
        private string _labAbResultText;
        private string _watcherCostText;
        private BeldaLin.Core.Lab.LabAbCoordinator? _labAb;
        private bool _watcherOwnsFrames;
        /// <summary>
        /// Assigned only when services exist. It stays null in preview, and RestRing checks for
        /// that.
        /// </summary>
        private DispatcherTimer? _ringTimer;
        private bool _isStartupBusy;
        private int _totalStartupCount;
        private int _enabledStartupCount;
        private int _disabledStartupCount;
        private int _protectedStartupCount;
        private string _startupStatusText;
        private TweaksPageState _tweaksPage;
        private bool _isTweaksBusy;
        private int _detectedTweaksCount;
        private int _totalTweaksCount;
        private int _runningOverlaysCount;
        private string _tweaksStatusText;
        private bool _isMaintenanceEnabled;
        private bool _includeBrowserCacheInMaintenance;
        private string _maintenanceLastRunText;
        private string _maintenanceLastSummaryText;
        private bool _isMaintenanceBusy;
        private const string HidusbfGitHubUrl = "https://github.com/LordOfMice/hidusbf";
        private readonly ScanRunGate _scanGate = new();
        private bool _isScanning;
        private bool _startupScanActive;
        private string _scanStepText;
        private SystemFacts? _systemFacts;
        private bool _pcPartsPending;
        private bool _pcPartsLoading;
        private DisplayProfileService? _displayProfileService;
        private DispatcherTimer? _countdownTimer;
        private DateTime _countdownEnd;
        private SavedProfileVm? _selectedSavedProfile;
        private string _newProfileName;
        private string _renameText;
        private string _profileStatus;
        private bool _hasPendingChange;
        private string _pendingText;
        private System.Windows.Input.ICommand? _saveCurrentProfileCommand;
        private System.Windows.Input.ICommand? _renameDisplayProfileCommand;
        private System.Windows.Input.ICommand? _deleteDisplayProfileCommand;
        private System.Windows.Input.ICommand? _applyProfileCommand;
        private System.Windows.Input.ICommand? _useProfileForGameModeCommand;
        private System.Windows.Input.ICommand? _keepChangeCommand;
        private System.Windows.Input.ICommand? _revertChangeCommand;
        private BeldaLin.Core.GameMode.SelectionProfileStore? _selectionProfiles;
        private BeldaLin.Core.GameMode.AutoSaveGate? _autoSave;
        private ProfileItemVm? _selectedProfile;
        private bool _isRenamingProfile;
        private string _profileRenameText;
        /// <summary>
        /// Starts as "Saved" in the constructor.
        /// </summary>
        private string _saveButtonText;
    }
}
