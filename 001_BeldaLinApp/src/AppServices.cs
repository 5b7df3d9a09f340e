/*
 * Builds the application's whole service graph by hand in one constructor, which makes this class
 * the container every view model reads its services from. Field initializers create the basic
 * system wrappers first, then the constructor builds the remaining services in dependency order:
 * library folders and the game index first, then the protection policy and Game Mode engine, then
 * monitoring, checks, maintenance and the companion services. Where two services need each other,
 * lambdas that read a property only when called, or a property set after both exist, close the
 * loop. Several events are subscribed and several services started inside the constructor, so
 * background work begins as soon as the object exists. One shared AppDataStore, GameWatcher and
 * GameActivity give most services the same persisted state and the same view of whether a game is
 * running.
 */
using BeldaLin.App.ViewModels.Beta;
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Audio;
using BeldaLin.Core.Beta.Platform;
using BeldaLin.Core.Catalogue;
using BeldaLin.Core.Checks;
using BeldaLin.Core.Cleaner;
using BeldaLin.Core.Companion;
using BeldaLin.Core.Companion.Account;
using BeldaLin.Core.Companion.Drivers;
using BeldaLin.Core.Companion.Library;
using BeldaLin.Core.Companion.PatchNotes;
using BeldaLin.Core.Companion.PlayLinks;
using BeldaLin.Core.Companion.Updates;
using BeldaLin.Core.GameMode;
using BeldaLin.Core.Games;
using BeldaLin.Core.Health;
using BeldaLin.Core.Models;
using BeldaLin.Core.Overlays;
using BeldaLin.Core.Performance;
using BeldaLin.Core.Platform;
using BeldaLin.Core.Protection;
using BeldaLin.Core.Scan;
using BeldaLin.Core.Shortcuts;
using BeldaLin.Core.Sleep;
using BeldaLin.Core.Startup;
using BeldaLin.Core.SystemMonitor;
using BeldaLin.Core.Tweaks;
using BeldaLin.Core.Watch;
using System;
using System.Collections.Generic;

namespace BeldaLin.App
{
    /// <summary>
    /// Final manual-DI object graph. Every view model receives this container as a single
    /// parameter (the composition root).
    /// </summary>
    public class AppServices
    {
        /// <summary>
        /// Field initializers run before the constructor body, so every property given one here
        /// already exists when the constructor starts passing them to the services below.
        /// </summary>
        public RealProcessLister ProcessLister { get; } = new RealProcessLister();
        public RealProcessSnapshot ProcessSnapshot { get; } = new RealProcessSnapshot();
        public RealServiceQuery ServiceQuery { get; } = new RealServiceQuery();
        public RealServiceControl ServiceControl { get; } = new RealServiceControl();
        /// <summary>
        /// Has no initializer because it needs the protection policy and the game PID check, which
        /// only exist partway through the constructor.
        /// </summary>
        public RealProcessControl ProcessControl { get; }
        public RealPowerQuery PowerQuery { get; } = new RealPowerQuery();
        public RealPowerSettingsQuery PowerSettingsQuery { get; } = new RealPowerSettingsQuery();
        public RealPowerControl PowerControl { get; } = new RealPowerControl();
        public RealProcessStarter ProcessStarter { get; } = new RealProcessStarter();
        /// <summary>
        /// This single instance is handed to every store and service below that persists data, so
        /// they all read and write through the same object.
        /// </summary>
        public RealAppDataStore AppDataStore { get; } = new RealAppDataStore(null);
        public RealClock Clock { get; } = new RealClock();
        /// <summary>
        /// Kept apart from LogSink so the constructor's optional factory can wrap this sink;
        /// services built below receive LogSink, not this property.
        /// </summary>
        public RealLogSink RealLogSink { get; } = new RealLogSink(null);
        public RealFileSystem FileSystem { get; } = new RealFileSystem();
        public RealRegistry Registry { get; } = new RealRegistry();
        public RealDisplayControl DisplayControl { get; } = new RealDisplayControl();
        public CpuTopologyReader CpuTopologyReader { get; } = new CpuTopologyReader();
        public GameLibraryLocator GameLibraryLocator { get; }
        public GameExeIndex GameExeIndex { get; }
        public GameWatcher GameWatcher { get; }
        public GameActivity GameActivity { get; }
        public GamingSleepService GamingSleep { get; }
        public GameGuard GameGuard { get; }
        public ProtectionPolicy Policy { get; }
        public ScanService ScanService { get; }
        public ConfigStore ConfigStore { get; }
        public GameModeEngine Engine { get; }
        public ITimerResolution TimerResolution { get; }
        public IPowerSettings PowerSettings { get; }
        public IAudioDefaults AudioDefaults { get; }
        public IAudioLevels AudioLevels { get; }
        public AudioProfileStore AudioProfiles { get; }
        public HealthFixer HealthFixer { get; }
        public ILogSink LogSink { get; }
        public GamingToolsCatalogue ToolsCatalogue { get; }
        public RealStartMenuIndex StartMenuIndex { get; }
        public ShortcutDetector ShortcutDetector { get; }
        public ShortcutStore ShortcutStore { get; }
        public RealCleanerFileSystem CleanerFileSystem { get; }
        public RealRecycleBin RecycleBin { get; }
        public CleanerCatalogue CleanerCatalogue { get; }
        public CleanerService CleanerService { get; }
        public ProfileStore ProfileStore { get; }
        public AutoGameMode AutoGameMode { get; }
        public IFrameTimeSource FrameTimeSource { get; }
        public MonitoringHub Monitoring { get; }
        public PresentMonFrameTimeSource PresentMonFrameTimeSource { get; }
        public RealEtwFrameTimeSource EtwFrameTimeSource { get; }
        public RealPerfCounters PerfCounters { get; }
        public ThermalSampler ThermalSampler { get; }
        public SessionRecorder SessionRecorder { get; }
        public WatcherLauncher WatcherLauncher { get; }
        public RealWmiQuery WmiQuery { get; }
        public RealMemoryQuery MemoryQuery { get; }
        public RealVideoMemoryQuery VideoMemoryQuery { get; }
        public RealDriveSpaceQuery DriveSpaceQuery { get; }
        public RealPinger Pinger { get; }
        public RealHttpLoad HttpLoad { get; }
        public RealGatewayFinder GatewayFinder { get; }
        public PreGameChecker PreGameChecker { get; }
        public DriveHealthChecker DriveHealthChecker { get; }
        public DriverUpdateChecker DriverUpdateChecker { get; }
        public IPcPartsProvider PcPartsProvider { get; }
        public NetworkTester NetworkTester { get; }
        public RealMsiRegistry MsiRegistry { get; }
        public RealDeviceList DeviceList { get; }
        public MsiModeService MsiModeService { get; }
        public RealStartupSource StartupSource { get; }
        public StartupUndoStore StartupUndoStore { get; }
        public StartupAuditService StartupAuditService { get; }
        public MaintenanceScheduler MaintenanceScheduler { get; }
        public TweakCatalogue TweakCatalogue { get; }
        public TweakUndoStore TweakUndoStore { get; }
        public TweakDetector TweakDetector { get; }
        public TweakUndo TweakUndo { get; }
        public OverlayDetector OverlayDetector { get; }
        public RealHttpText HttpText { get; }
        public RealHttpFetcher HttpFetcher { get; }
        public OnlineSafeList OnlineSafeList { get; }
        public RealImageFetcher ImageFetcher { get; }
        public DpapiSecretProtector SecretProtector { get; }
        public CompanionSettingsStore CompanionSettingsStore { get; }
        public SiteApi SiteApi { get; }
        public SteamArt SteamArt { get; }
        public PatchNotesService PatchNotes { get; }
        public LibraryService LibraryService { get; }
        public PlayRecorder PlayRecorder { get; }
        public NewsRefresher NewsRefresher { get; }
        public CompanionStartup CompanionStartup { get; }
        public CompanionProcessDetector CompanionProcessDetector { get; }
        public UpdateDetector UpdateDetector { get; }
        public HardwareScanner HardwareScanner { get; }
        public SystemFactsCollector SystemFactsCollector { get; }
        public SignInFlow SignInFlow { get; }
        public AccountActions AccountActions { get; }
        public ImportFromCompanion ImportFromCompanion { get; }
        public SyncService SyncService { get; }
        public PhoneQrService PhoneQrService { get; }
        public ProtocolRegistration ProtocolRegistration { get; }
        public PlayLinkHandler PlayLinkHandler { get; }
        /// <summary>
        /// Assigned last in the constructor, although a GameStopped handler subscribed earlier
        /// already refers to it.
        /// </summary>
        public BetaLabServices BetaLab { get; }

        /// <summary>
        /// Fires immediately before the saved config is read.
        /// </summary>
        public Action BeforeConfigRead { get; set; }

        /// <summary>
        /// Runs the BeforeConfigRead hook, when one is set, and then loads the config. AutoGameMode
        /// and SessionRecorder reach this method through lambdas, so the hook fires on every one of
        /// their reads, not just once.
        /// </summary>
        private GameModeConfig ReadSavedConfig()
        {
            BeforeConfigRead?.Invoke();
            return ConfigStore.Load();
        }

        /// <param name="logSinkFactory">
        /// Optional: wraps the real log sink. Production uses the default (the real sink itself);
        /// a test passes a factory that forwards to the real sink but records the calls.
        /// </param>
        public AppServices(Func<RealLogSink, ILogSink> logSinkFactory = null)
        {
            // Built first because the protection policy, the game exe index, the scan service and
            // the cleaner catalogue all need the launcher library folders it finds.
            GameLibraryLocator = new GameLibraryLocator(FileSystem, Registry, new RealSpecialFolders());

            // Both PIDs are read once and then reused by Policy, ScanService and the engine's
            // policy factory, so all of them see the same pair of values.
            int ownPid = Environment.ProcessId;
            int parentPid = ProcessHelper.GetParentProcessId(ownPid);

            IReadOnlyList<string> launcherFolders = GameLibraryLocator.FindLibraryFolders();
            // The policy gets the library folders found now; game exe names are added further
            // down, once the index has loaded them.
            Policy = new ProtectionPolicy(launcherFolders, ownPid, parentPid);

            GameExeIndex = new GameExeIndex(FileSystem, GameLibraryLocator, AppDataStore);
            ProfileStore = new ProfileStore(AppDataStore);
            // Exclusions must be set before LoadOrRebuild, or a rebuild could index exe names the
            // player excluded.
            GameExeIndex.SetExcludedExeNames(ProfileStore.GetExcludedExeNames());
            GameExeIndex.LoadOrRebuild();
            // A catalogue saved before the deep scan: re-run the scan once, at the first launch
            // on the new version (after the exclusions, which feed the scan).
            GameExeIndex.EnsureCurrentScanVersion();
            // Only runs after the index has loaded or rebuilt, so the policy gets the current
            // names rather than an empty set.
            Policy.SetGameExeNames(GameExeIndex.ExeNames);

            GameWatcher = new GameWatcher(ProcessSnapshot, GameExeIndex, Clock);

            // Needs GameWatcher, which is why the watcher is created just before it.
            GameGuard = new GameGuard(ProcessSnapshot, GameExeIndex, GameWatcher);
            // One shared PID cache serves the kill-switch's safety net (never-kill-a-live-game).
            GamePidCache gamePidCache = new GamePidCache(GameGuard);
            // Takes the cache's IsGameProcess method as a predicate, so each check goes through
            // the shared cache at the moment it is made.
            ProcessControl = new RealProcessControl(Policy, gamePidCache.IsGameProcess);

            // Companion: secret protection + settings store.
            SecretProtector = new DpapiSecretProtector();
            // Created early because CustomFolderScanner, much further down, also reads this store.
            CompanionSettingsStore = new CompanionSettingsStore(AppDataStore, SecretProtector);
            HttpFetcher = new RealHttpFetcher();

            // The online safe-to-stop list, layered over the bundled catalogue when enabled.
            OnlineSafeList = new OnlineSafeList(AppDataStore, HttpFetcher, Clock);

            // Must come after OnlineSafeList, GameGuard and the game index, because it takes all
            // three; the two catalogues are passed as null.
            ScanService = new ScanService(CpuTopologyReader, ProcessLister, ServiceQuery, PowerQuery,
                PowerSettingsQuery, Registry, FileSystem, knownAppsCatalogue: null, safeServicesCatalogue: null,
                gameLibraryLocator: GameLibraryLocator, ownPid: ownPid, parentPid: parentPid,
                gameExeIndex: GameExeIndex, processSnapshot: ProcessSnapshot,
                gameWatcher: GameWatcher, gameGuard: GameGuard, onlineSafeList: OnlineSafeList,
                healthProbe: new RealSystemHealthProbe(Registry, PowerSettingsQuery));

            ConfigStore = new ConfigStore(AppDataStore);
            // When no factory is given, LogSink is the real sink itself; when one is given, the
            // factory's wrapper is used. Nothing built before this line receives LogSink, so the
            // services that log are all created after it.
            LogSink = logSinkFactory is { } factory
                ? factory(RealLogSink)
                : RealLogSink;
            TimerResolution = new RealTimerResolution();
            PowerSettings = new RealPowerSettings();
            AudioDefaults = new RealAudioDefaults();
            AudioLevels = new RealAudioLevels();
            AudioProfiles = new AudioProfileStore(AppDataStore);

            // Unlike Policy, the factory builds a fresh ProtectionPolicy on each call, using the
            // library folders and game exe names current at that moment, with the same two PIDs.
            Engine = new GameModeEngine(ProcessLister, ServiceQuery, ServiceControl, ProcessControl,
                PowerControl, ProcessStarter, AppDataStore, Clock, LogSink,
                policyFactory: () =>
                {
                    var policy = new ProtectionPolicy(GameLibraryLocator.FindLibraryFolders(), ownPid, parentPid);
                    policy.SetGameExeNames(GameExeIndex.ExeNames);
                    return policy;
                },
                displayControl: DisplayControl,
                gameGuard: GameGuard,
                gameExeIndex: GameExeIndex,
                processSnapshot: ProcessSnapshot,
                gameWatcher: GameWatcher,
                timerResolution: TimerResolution,
                registry: Registry,
                powerSettings: PowerSettings);
            // The gaming audio profile is passed as a lambda, so the store is read when the engine
            // calls it, not now.
            Engine.ConfigureAudio(AudioDefaults, AudioLevels, () => AudioProfiles.GetGamingProfile());

            // At a game's end the Beta Lab's lobby stops before Auto Game Mode turns off: it puts
            // back the plan it saw at its downshift (Game Mode's), and then Game Mode restores the
            // player's. Its own handler, subscribed later, finds it stopped.
            GameWatcher.GameStopped += () => BetaLab.Lobby.Stop();
            // The lobby handler just above reads BetaLab only when GameStopped fires, so it does
            // not matter that the property is assigned at the end of this constructor.
            // AutoGameMode loads its config through ReadSavedConfig, which runs the
            // BeforeConfigRead hook on each load.
            AutoGameMode = new AutoGameMode(GameWatcher, Engine, ProfileStore,
                loadConfig: () => ReadSavedConfig(), gameGuard: GameGuard, log: LogSink);
            // The enabled flag is copied from the saved profile once, after construction.
            AutoGameMode.IsEnabled = ProfileStore.Load().AutoGameModeEnabled;

            // The lambda builds a new KnownGameState on each call, so the sleep service always
            // sees the watcher's current running flag and exe.
            GamingSleep = new GamingSleepService(
                new RealForegroundProbe(ProcessSnapshot),
                new RealLoadProbe(),
                new RealMonotonicClock(),
                () => new KnownGameState(GameWatcher.IsGameRunning, GameWatcher.CurrentGameExe),
                hubPid: Environment.ProcessId);

            // Combines GameWatcher with the engine's active flag, read at each call; this instance
            // goes to the cleaner, the checkers, the tweak undo and most companion services.
            GameActivity = new GameActivity(GameWatcher, () => Engine.IsActive);

            // Also active while a Gaming Sleep is in effect; used by the news refresher and
            // the update detector.
            GameActivity sleepAwareActivity = new GameActivity(
                () => GameWatcher.IsGameRunning || GamingSleep.IsAsleep,
                () => Engine.IsActive);

            HealthFixer = new HealthFixer(Registry, PowerControl, AppDataStore, LogSink);

            // One-time: delete the legacy PresentMon helpers left in the install folder by
            // earlier versions. Fire and forget; a failure just waits for the next launch.
            _ = System.Threading.Tasks.Task.Run(() =>
            {
                // The empty catch keeps any exception inside the background task, so a failed
                // cleanup never reaches the constructor or an unobserved task.
                try { LegacyPresentMonCleanup.RunOnce(AppDataStore.Folder); } catch { /* best effort */ }
            });

            ToolsCatalogue = new GamingToolsCatalogue();
            StartMenuIndex = new RealStartMenuIndex();
            ShortcutDetector = new ShortcutDetector(FileSystem, Registry, StartMenuIndex);
            ShortcutStore = new ShortcutStore(AppDataStore);

            CleanerFileSystem = new RealCleanerFileSystem();
            RecycleBin = new RealRecycleBin();

            CleanerCatalogue = new CleanerCatalogue(FileSystem, GameLibraryLocator);
            // Receives GameActivity, the game-aware activity instance, together with the process
            // snapshot.
            CleanerService = new CleanerService(CleanerFileSystem, RecycleBin, ProcessSnapshot,
                GameActivity, Clock, AppDataStore, LogSink);

            EtwFrameTimeSource = new RealEtwFrameTimeSource();
            // PresentMon first, ETW as the fallback source.
            PresentMonFrameTimeSource = new PresentMonFrameTimeSource(
                new RealProcessLauncher(), AppDataStore, new PresentMonLocator(), null, "BeldaLin");
            // The current game PIDs are passed as a lambda, so the hub reads the watcher's list
            // each time rather than copying it now.
            Monitoring = MonitoringHub.ForStore(AppDataStore, ProcessSnapshot, () => GameWatcher.CurrentGamePids);
            FrameTimeSource = new FallbackFrameTimeSource(PresentMonFrameTimeSource, EtwFrameTimeSource)
            {
                // Frame averaging is gated on whether we're actually gaming or recording a session.
                Gate = Monitoring.GateInputs(() => GameWatcher.IsGameRunning || GameWatcher.CurrentGamePids.Count > 0,
                    () => SessionRecorder != null
                          && (SessionRecorder.IsSessionReportEnabled || SessionRecorder.IsLiveTrackingEnabled)).Evaluate
            };

            PerfCounters = new RealPerfCounters();
            ThermalSampler = new ThermalSampler(PerfCounters, Clock);
            // Reads the saved config through ReadSavedConfig and checks Windows Game Mode through
            // IsWindowsGameModeOn, both at the time the recorder asks.
            SessionRecorder = new SessionRecorder(AppDataStore, FrameTimeSource, ThermalSampler,
                GameWatcher, Clock, () => ReadSavedConfig(), () => Engine.IsActive,
                isWindowsGameModeOnProvider: IsWindowsGameModeOn, log: LogSink);

            // SessionRecorder and WatcherLauncher depend on each other: the launcher is given a
            // lambda that stops the recorder's own recording before it starts its own watcher. The
            // recorder then gets its hand-off lambda afterwards, once the launcher exists.
            WatcherLauncher = new WatcherLauncher(
                new WatchPidFile(AppDataStore,
                    new RealProcessStartTimeQuery(ProcessSnapshot)),
                new RealWatcherSpawner(), AppDataStore, Clock,
                () => Engine.IsActive,
                () => GameWatcher.IsGameRunning && GameWatcher.CurrentGamePids.Count > 0,
                LogSink,
                onBeforeOwnWatcherStart: () => SessionRecorder.StopOwnRecording());
            // A recording that hands to a watcher owned by another process runs no PresentMon of
            // its own, so the stream is handed over first.
            SessionRecorder.FrameSourceOwnedElsewhere = () => WatcherLauncher.EnsureWatcher();

            WmiQuery = new RealWmiQuery();
            MemoryQuery = new RealMemoryQuery();
            VideoMemoryQuery = new RealVideoMemoryQuery();
            DriveSpaceQuery = new RealDriveSpaceQuery();
            Pinger = new RealPinger();
            HttpLoad = new RealHttpLoad();
            GatewayFinder = new RealGatewayFinder();

            PreGameChecker = new PreGameChecker(MemoryQuery, VideoMemoryQuery,
                DriveSpaceQuery, GameLibraryLocator, PerfCounters);
            DriveHealthChecker = new DriveHealthChecker(WmiQuery, GameLibraryLocator, GameActivity, FileSystem);
            DriverUpdateChecker = new DriverUpdateChecker(WmiQuery, AppDataStore, GameActivity);
            // The engine's active flag is passed as a lambda, so the provider sees its value at
            // the time it queries.
            PcPartsProvider = new RealPcPartsProvider(WmiQuery, isGameModeActive: () => Engine.IsActive);
            // Uses the shared GameActivity together with the pinger, the HTTP load and the gateway
            // finder created just above.
            NetworkTester = new NetworkTester(Pinger, HttpLoad, GatewayFinder, GameActivity, 200, 100);

            MsiRegistry = new RealMsiRegistry();
            DeviceList = new RealDeviceList(MsiRegistry);
            // The device list and the service share one MSI registry instance.
            MsiModeService = new MsiModeService(DeviceList, MsiRegistry, AppDataStore, LogSink, Clock);

            StartupSource = new RealStartupSource(Registry, FileSystem);
            StartupUndoStore = new StartupUndoStore(AppDataStore);
            // The audit service and the undo store it writes to both come from the shared
            // AppDataStore.
            StartupAuditService = new StartupAuditService(StartupSource, StartupUndoStore,
                GameActivity, Clock, LogSink);

            // Builds its own HealthChecker with a new system health probe; ScanService and
            // SystemFactsCollector each get a separate probe instance too.
            MaintenanceScheduler = new MaintenanceScheduler(CleanerService, CleanerCatalogue,
                new HealthChecker(Registry, PowerSettingsQuery,
                    new RealSystemHealthProbe(Registry, PowerSettingsQuery)),
                GameActivity, AppDataStore, Clock, LogSink);

            TweakCatalogue = new TweakCatalogue();
            TweakUndoStore = new TweakUndoStore(AppDataStore);
            TweakDetector = new TweakDetector(TweakCatalogue, Registry, TweakUndoStore);
            // The detector and the undo step share one TweakUndoStore, so both read the same undo
            // records.
            TweakUndo = new TweakUndo(TweakCatalogue, Registry, TweakUndoStore, GameActivity, LogSink);

            OverlayDetector = new OverlayDetector(ProcessSnapshot, Registry, FileSystem);

            HttpText = new RealHttpText();
            ImageFetcher = new RealImageFetcher();
            SiteApi = new SiteApi(HttpText);
            SteamArt = new SteamArt(AppDataStore, ImageFetcher, LogSink);
            PatchNotes = new PatchNotesService(ImageFetcher);

            // Each scanner reads the registry and/or the file system; the custom-folder scanner
            // also reads the companion settings store.
            ILauncherScanner[] scanners = new ILauncherScanner[]
            {
                new SteamScanner(Registry, FileSystem),
                new EpicScanner(Registry, FileSystem),
                new GogScanner(Registry),
                new BattleNetScanner(FileSystem, Registry),
                new RiotScanner(Registry, FileSystem),
                new UbisoftScanner(Registry, FileSystem),
                new EaScanner(Registry, FileSystem),
                new XboxScanner(Registry, FileSystem),
                new CustomFolderScanner(FileSystem, CompanionSettingsStore)
            };

            // Only the scanner array links the launchers to the library; the library service
            // itself gets no registry or file system.
            LibraryService = new LibraryService(AppDataStore, CompanionSettingsStore, GameActivity, scanners, LogSink);

            // Records the last-played time of a title when its game starts.
            PlayRecorder = new PlayRecorder(
                () => LibraryService.GetDetectedGames(),
                (title, at) => LibraryService.SetLastPlayedAsync(title, at));
            // Only the exe name is passed on; the PID that the watcher supplies is ignored here.
            GameWatcher.GameStarted += (exe, pid) => { PlayRecorder.OnGameStartedAsync(exe); };

            // Uses the sleep-aware activity, so a Gaming Sleep counts as activity for it, just as
            // a running game does.
            NewsRefresher = new NewsRefresher(SiteApi, AppDataStore, CompanionSettingsStore, sleepAwareActivity,
                () => LibraryService.GetDetectedGames());
            // Started during construction, before UpdateDetector and CompanionStartup, which both
            // receive this refresher.
            NewsRefresher.Start();

            UpdateDetector = new UpdateDetector(LibraryService, NewsRefresher,
                CompanionSettingsStore, sleepAwareActivity, Registry, FileSystem, LogSink);

            HardwareScanner = new HardwareScanner(WmiQuery, GameActivity, CompanionSettingsStore);

            // Ground truth for the settings export: power plan, OS build, refresh rates, etc.
            SystemFactsCollector = new SystemFactsCollector(new RealSystemHealthProbe(Registry, PowerSettingsQuery),
                new RealMonitorEnumerator(), WmiQuery, Registry, AppDataStore,
                games: () => LibraryService.AllGames);

            SignInFlow = new SignInFlow(SiteApi, CompanionSettingsStore, ProcessStarter, GameActivity, Clock);
            AccountActions = new AccountActions(CompanionSettingsStore);
            ImportFromCompanion = new ImportFromCompanion(new RealCompanionConfigSource(), SecretProtector,
                CompanionSettingsStore, onImported: () => LibraryService.ScanAsync(force: true));

            SyncService = new SyncService(SiteApi, CompanionSettingsStore,
                () => LibraryService.GetDetectedGames(), GameActivity, Clock);

            // Subscribed before SyncService.Start, so library changes from then on trigger an
            // automatic sync.
            LibraryService.Changed += () => { SyncService.AutoSyncAsync(); };
            SyncService.Start();

            PhoneQrService = new PhoneQrService(SiteApi, CompanionSettingsStore);

            ProtocolRegistration = new ProtocolRegistration(Registry, CompanionSettingsStore,
                exePath: () => Environment.ProcessPath ?? string.Empty);
            // Reads LibraryService.AllGames at each call, so links resolve against the current
            // library.
            PlayLinkHandler = new PlayLinkHandler(() => LibraryService.AllGames, ProcessStarter);

            CompanionProcessDetector = new CompanionProcessDetector(ProcessLister);
            CompanionStartup = new CompanionStartup(LibraryService, NewsRefresher);
            // Starts with the library service and news refresher that are already wired above.
            CompanionStartup.Start();

            // Assemble the Beta Lab dependency container once here; the module just reads it.
            BetaLab = BetaLabServices.CreateReal(AppDataStore, Policy, ProcessLister, Clock, PowerControl,
                PowerSettings, DisplayControl, CleanerFileSystem, Pinger, LogSink,
                new Views.Beta.BlackoutOverlayHost(null, LogSink));
        }

        /// <summary>
        /// Reads the per-user Game Bar value. 1 gives true, an explicit 0 gives false, and a
        /// missing value gives null, which also gives true because null != 0 holds for a nullable
        /// int.
        /// </summary>
        private bool IsWindowsGameModeOn()
        {
            try
            {
                // Absent counts as ON: only an explicit 0 - the player having switched
                // Game Mode off - is a conflict.
                int? value = Registry.GetDword(
                    "HKCU", @"Software\Microsoft\GameBar", "AutoGameModeEnabled");
                return value != 0;
            }
            catch
            {
                // A failed registry read is treated like a missing value, so an error never
                // reports a conflict with Windows Game Mode.
                return true;
            }
        }

        private static IReadOnlyList<DetectedGame> LoadDetectedGames(IAppDataStore appDataStore)
        {
            try
            {
                if (appDataStore.Exists("library.json"))
                {
                    string text = appDataStore.ReadText("library.json");
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        List<DetectedGame>? games = System.Text.Json.JsonSerializer.Deserialize<List<DetectedGame>>(
                            text,
                            new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                        if (games != null && games.Count > 0)
                        {
                            return games;
                        }
                    }
                }
            }
            catch
            {
                // corrupt/missing file: start clean.
            }

            return Array.Empty<DetectedGame>();
        }
    }
}
