/*
 * Backs a WPF tab of opt-in tools that all run through one BetaLabServices bundle: a frame-time
 * recorder with hitch analysis and a hotkey, a lobby power-plan downshift, a focus lock with a
 * retry timer, a secondary-monitor blackout, a saved master profile of system settings,
 * shader-cache purging and a USB controller audit. Each toggle setter changes its service, updates
 * its status text, starts or stops the one-second UI timer and writes six values to a JSON
 * settings file. RestoreSavedToggles replays that file with saving suppressed. Slow work runs
 * through Task.Run or async service calls, and its results return through _post, which by default
 * marshals onto the WPF dispatcher. The host reports game start and stop, frame times and resting
 * state, and Dispose unhooks the service events and disposes the services.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Beta;

namespace BeldaLin.App.ViewModels.Beta;

/// <summary>
/// The Beta Lab tab. Every control here defaults to off and starts nothing until the user
/// turns it on.
/// </summary>
public sealed class BetaLabViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Name passed to the services' Store for both reading and atomically writing the toggles.
    /// </summary>
    public const string SettingsFileName = "beta-lab-settings.json";
    /// <summary>
    /// AddLog keeps Log at this size by dropping the oldest entries from the end.
    /// </summary>
    public const int MaxLogLines = 200;
    public const string HotkeyText = "Ctrl+Shift+F12";

    /// <summary>
    /// Null when built with the parameterless constructor; nearly every method then returns at
    /// once, so the toggles and service actions have no effect.
    /// </summary>
    private readonly BetaLabServices? _s;
    /// <summary>
    /// Evaluated on every read of IsPurgeBlocked, so its result can change without any
    /// notification; RefreshLive and RefreshBlocked raise PropertyChanged so bindings pick up the
    /// change.
    /// </summary>
    private readonly Func<bool> _isBlocked;
    /// <summary>
    /// An empty collection means no game is running; lobby start, focus attach and the retry timer
    /// all depend on it.
    /// </summary>
    private readonly Func<IReadOnlyCollection<int>> _gamePids;
    /// <summary>
    /// Every update coming from a worker thread, timer or service event goes through this before it
    /// touches bound properties or collections.
    /// </summary>
    private readonly Action<Action> _post;
    /// <summary>
    /// When false, neither the UI timer nor the focus retry timer is ever created, and state
    /// changes only through explicit calls.
    /// </summary>
    private readonly bool _useTimers;

    /// <summary>
    /// Not readonly, because SetHotkeyService can supply it after construction.
    /// </summary>
    private IHotkeyService? _hotkey;

    /// <summary>
    /// Ticks RefreshLive once a second while telemetry or lobby is on and the app is not resting;
    /// see UpdateUiTimer.
    /// </summary>
    private System.Threading.Timer? _uiTimer;
    /// <summary>
    /// Retries attaching the focus lock every two seconds until TryAttachGameWindow succeeds or the
    /// lock is turned off.
    /// </summary>
    private System.Threading.Timer? _retryTimer;

    /// <summary>
    /// True only inside RestoreSavedToggles, where it makes SaveSettings a no-op while the setters
    /// replay saved values.
    /// </summary>
    private bool _restoring;
    private bool _disposed;
    /// <summary>
    /// Makes OnPageShownAsync do its work only the first time.
    /// </summary>
    private bool _pageShown;

    private bool _telemetryEnabled;
    /// <summary>
    /// The user's choice. Whether the focus watcher actually runs is _s.Focus.IsEnabled, which also
    /// needs a game window.
    /// </summary>
    private bool _focusArmed;
    private bool _blackoutEnabled;
    private bool _lobbyEnabled;

    /// <summary>
    /// These busy flags are read by the command CanExecute lambdas and by CanPurge.
    /// </summary>
    private bool _shaderBusy;
    private bool _masterBusy;
    private bool _usbBusy;
    /// <summary>
    /// Set by SetResting; while true the UI timer is disposed.
    /// </summary>
    private bool _resting;

    /// <summary>
    /// Kept in the range 20 to 100 by OpacityPercent and LoadSettings.
    /// </summary>
    private int _opacityPercent = 100;
    private bool _autoRestore = true;
    private string _hotkeyStatus = $"Hotkey: {HotkeyText} (works while the Black Box is on)";
    private string _telemetryStatus = "Off. Nothing is recorded until you switch it on.";
    private string _causeSummary = "No stutter analysed yet.";
    private string _causeTime = string.Empty;
    private string _wattsText = "-";
    private string _whText = "-";
    private string _btuText = "-";
    private string _heatNote = "Starts with the Black Box switch.";
    private string _lobbyState = "Off";
    private string _focusStatus = "Off";
    private string _blackoutStatus = "Off";
    private string _gpuText = "GPU not checked yet";
    private string _driverBanner = string.Empty;
    private string _reclaimText = "-";
    private string _purgeResult = string.Empty;
    private string _masterStatus = string.Empty;
    private string _usbSummary = "Not scanned yet.";

    public ObservableCollection<ForensicLineVm> Log { get; } = new();
    public ObservableCollection<string> LatestCauses { get; } = new();
    public ObservableCollection<UsbGroupVm> UsbGroups { get; } = new();

    /// <summary>
    /// No services, purge never blocked, no games, actions run inline and no timers, so every
    /// service-backed member does nothing.
    /// </summary>
    public BetaLabViewModel()
        : this(null, () => false, () => Array.Empty<int>(), null, action => action(), false) { }

    public BetaLabViewModel(
        BetaLabServices? services,
        Func<bool> isBlocked,
        Func<IReadOnlyCollection<int>> gamePids,
        IHotkeyService? hotkey = null,
        Action<Action>? post = null,
        bool useTimers = true)
    {
        _s = services;
        _isBlocked = isBlocked;
        _gamePids = gamePids;
        _hotkey = hotkey;
        _useTimers = useTimers;
        // A null post falls back to DefaultPost, which marshals onto the application's dispatcher.
        _post = post ?? DefaultPost;

        // The order is fixed, and ApplySample addresses the badges by index 0 to 3. Each badge's
        // command enforces only its own kind through FixAsync.
        Badges = new[]
        {
            new MasterBadgeVm(MasterItemKind.Mouse, "Mouse 1:1", new RelayCommand(async () => await FixAsync(MasterItemKind.Mouse))),
            new MasterBadgeVm(MasterItemKind.Display, "Display Hz", new RelayCommand(async () => await FixAsync(MasterItemKind.Display))),
            new MasterBadgeVm(MasterItemKind.Audio, "Audio", new RelayCommand(async () => await FixAsync(MasterItemKind.Audio))),
            new MasterBadgeVm(MasterItemKind.PowerPlan, "Power Plan", new RelayCommand(async () => await FixAsync(MasterItemKind.PowerPlan))),
        };

        AnalyzeCommand = new RelayCommand(async () => await AnalyzeLastHitchAsync());
        // These three master commands share _masterBusy, so the UI disables all of them while any
        // master operation is running.
        CaptureMasterCommand = new RelayCommand(async () => await CaptureMasterAsync(), () => !_masterBusy);
        EnforceMasterCommand = new RelayCommand(async () => await EnforceMasterAsync(), () => !_masterBusy);
        RecheckMasterCommand = new RelayCommand(async () => await RefreshMasterAsync(), () => !_masterBusy);
        // Gated on CanPurge, which combines the busy flag, the blocked delegate and whether
        // services exist.
        PurgeShadersCommand = new RelayCommand(async () => await PurgeShadersAsync(), () => CanPurge);
        RefreshShadersCommand = new RelayCommand(async () => await RefreshShaderInfoAsync(), () => !_shaderBusy);
        ScanUsbCommand = new RelayCommand(async () => await ScanUsbAsync(), () => !_usbBusy);

        // Each subscription is removed in Dispose before the services are disposed.
        if (_s is not null)
        {
            _s.Telemetry.ReportCreated += OnReportCreated;
            _s.Focus.EventLogged += OnFocusEvent;
            _s.Focus.ForegroundChanged += OnForegroundChanged;
        }
    }

    #region Bound properties

    public MasterBadgeVm[] Badges { get; }

    public ICommand AnalyzeCommand { get; }
    public ICommand CaptureMasterCommand { get; }
    public ICommand EnforceMasterCommand { get; }
    public ICommand RecheckMasterCommand { get; }
    public ICommand PurgeShadersCommand { get; }
    public ICommand RefreshShadersCommand { get; }
    public ICommand ScanUsbCommand { get; }

    public string HotkeyHint => "Hotkey: " + HotkeyText;

    public string HotkeyStatus
    {
        get => _hotkeyStatus;
        private set => SetProperty(ref _hotkeyStatus, value);
    }
    public string TelemetryStatus
    {
        get => _telemetryStatus;
        private set => SetProperty(ref _telemetryStatus, value);
    }
    public string CauseSummary
    {
        get => _causeSummary;
        private set => SetProperty(ref _causeSummary, value);
    }
    public string CauseTime
    {
        get => _causeTime;
        private set => SetProperty(ref _causeTime, value);
    }
    public string WattsText
    {
        get => _wattsText;
        private set => SetProperty(ref _wattsText, value);
    }
    public string WhText
    {
        get => _whText;
        private set => SetProperty(ref _whText, value);
    }
    public string BtuText
    {
        get => _btuText;
        private set => SetProperty(ref _btuText, value);
    }
    public string HeatNote
    {
        get => _heatNote;
        private set => SetProperty(ref _heatNote, value);
    }
    public string LobbyState
    {
        get => _lobbyState;
        private set => SetProperty(ref _lobbyState, value);
    }
    public string FocusStatus
    {
        get => _focusStatus;
        private set => SetProperty(ref _focusStatus, value);
    }
    public string BlackoutStatus
    {
        get => _blackoutStatus;
        private set => SetProperty(ref _blackoutStatus, value);
    }
    public string GpuText
    {
        get => _gpuText;
        private set => SetProperty(ref _gpuText, value);
    }
    public string DriverBanner
    {
        get => _driverBanner;
        private set
        {
            // HasDriverBanner is derived from the same field, so it is announced only when the
            // banner text really changed.
            if (SetProperty(ref _driverBanner, value)) OnPropertyChanged(nameof(HasDriverBanner));
        }
    }
    public bool HasDriverBanner => !string.IsNullOrEmpty(_driverBanner);
    public string ReclaimText
    {
        get => _reclaimText;
        private set => SetProperty(ref _reclaimText, value);
    }
    public string PurgeResult
    {
        get => _purgeResult;
        private set => SetProperty(ref _purgeResult, value);
    }
    public string MasterStatus
    {
        get => _masterStatus;
        private set => SetProperty(ref _masterStatus, value);
    }
    public string UsbSummary
    {
        get => _usbSummary;
        private set => SetProperty(ref _usbSummary, value);
    }
    /// <summary>
    /// Not raised automatically; callers raise it after changing LatestCauses or CauseTime.
    /// </summary>
    public bool HasLatestCause => LatestCauses.Count > 0 || _causeTime.Length > 0;

    public bool IsPurgeBlocked => _isBlocked();
    public bool CanPurge => !_shaderBusy && !IsPurgeBlocked && _s is not null;

    /// <summary>
    /// Non-empty when auto-restore is wanted but the focus watcher is not running. The blackout's
    /// Alt+Tab reaction is fed only by the watcher's ForegroundChanged event, through
    /// OnForegroundChanged.
    /// </summary>
    public string BlackoutHint => _autoRestore && !(_s?.Focus.IsEnabled ?? false)
        ? "Auto-restore on Alt+Tab needs Focus Lock on and a game window found."
        : string.Empty;

    public bool TelemetryEnabled
    {
        get => _telemetryEnabled;
        set => SetTelemetry(value);
    }
    public bool FocusLockEnabled
    {
        get => _focusArmed;
        set => SetFocusLock(value);
    }
    public bool BlackoutEnabled
    {
        get => _blackoutEnabled;
        set => SetBlackout(value);
    }
    public bool LobbyEnabled
    {
        get => _lobbyEnabled;
        set => SetLobby(value);
    }

    public int OpacityPercent
    {
        get => _opacityPercent;
        set
        {
            // For example, 5 becomes 20 and 150 becomes 100, so the overlay can never be fully
            // transparent.
            int clamped = Math.Clamp(value, 20, 100);
            // SetProperty returns false for an unchanged value, which skips both the service call
            // and the save.
            if (!SetProperty(ref _opacityPercent, clamped)) return;
            // The service takes a fraction, so 75 becomes 0.75.
            _s?.Blackout.SetOpacity(clamped / 100.0);
            SaveSettings();
        }
    }

    public bool AutoRestoreOnAltTab
    {
        get => _autoRestore;
        set
        {
            if (!SetProperty(ref _autoRestore, value)) return;
            // Pushed straight to the blackout service so a running overlay picks it up without
            // being re-enabled.
            if (_s is not null) _s.Blackout.AutoRestoreOnAltTab = value;
            OnPropertyChanged(nameof(BlackoutHint));
            SaveSettings();
        }
    }

    #endregion

    /// <summary>
    /// Registers at once only if telemetry is already on; otherwise registration waits for
    /// SetTelemetry(true).
    /// </summary>
    public void SetHotkeyService(IHotkeyService hotkey)
    {
        _hotkey = hotkey;
        if (_telemetryEnabled) RegisterHotkey();
    }

    /// <summary>A fully populated tab for screenshots.</summary>
    public void ApplySample()
    {
        // Backing fields are set directly so that no setter runs: no service starts and nothing is
        // saved. OnPropertyChanged(string.Empty) then tells WPF that every property changed.
        _telemetryEnabled = true;
        _lobbyEnabled = true;
        _focusArmed = true;
        _blackoutEnabled = true;
        _opacityPercent = 75;
        OnPropertyChanged(string.Empty);

        TelemetryStatus = "Recording the last 60 seconds in memory.";
        HotkeyStatus = $"Hotkey {HotkeyText} is on.";
        CauseTime = "20:14:12";
        CauseSummary = "Stutter detected at 20:14:12. Caused by a background disk spike (Windows Search) and heavy memory paging to or from disk. Network ping was stable at 18 ms.";
        LatestCauses.Add("Disk busy 97% with a queue of 4");
        LatestCauses.Add("Heavy memory paging: 4800 pages per second, mostly Windows Search");
        WattsText = "312 W";
        WhText = "148.2 Wh";
        BtuText = "506 BTU";
        HeatNote = "CPU power not available on this PC - GPU only.";
        LobbyState = "On. Watching GPU load; Performance plan stays until the GPU idles.";
        FocusStatus = "Active. Background apps that grab focus are pushed back.";
        BlackoutStatus = "Covering 1 secondary monitor.";
        GpuText = "NVIDIA GeForce RTX 4070, driver 560.94";
        DriverBanner = "GPU driver changed (was 556.12, now 560.94). Purging old shaders can clear stutter after an update.";
        ReclaimText = "1.4 GB reclaimable";
        PurgeResult = "Freed 812 MB, removed 1,204 files, skipped 6 (in use).";
        MasterStatus = "Fixed 1, already locked 3, skipped 0, failed 0.";
        Badges[0].Apply(BadgeState.Locked, "Mouse acceleration is off.");
        Badges[1].Apply(BadgeState.Drift, "Display is at 60 Hz, saved 240 Hz.");
        Badges[2].Apply(BadgeState.Locked, "Headset and mic are the defaults.");
        Badges[3].Apply(BadgeState.Unknown, "No saved power plan.");
        UsbSummary = "1 controller(s) with contention. See the warnings below.";
        UsbGroups.Add(new UsbGroupVm(
            "USB Root Hub 1 (xHCI)",
            new[] { "Wireless gaming mouse receiver  (gaming input)", "4K webcam  (high bandwidth)" },
            "IRQ / Bandwidth Contention Warning: move the mouse receiver to a different port group."));
        UsbGroups.Add(new UsbGroupVm("USB Root Hub 2 (xHCI)", new[] { "Keyboard  (gaming input)" }, null));
        AddLog(new DateTime(2026, 1, 1, 20, 14, 12), "Stutter", "Disk spike and heavy memory paging.");
        AddLog(new DateTime(2026, 1, 1, 20, 21, 40), "Focus", "updater.exe: Snapped back - Focus returned to the game.");
        // LatestCauses.Add does not raise HasLatestCause, so it is raised here by hand.
        OnPropertyChanged(nameof(HasLatestCause));
    }

    /// <summary>Puts back the last session's on/off state without writing the settings file while doing so.</summary>
    public void RestoreSavedToggles()
    {
        if (_s is null) return;
        // Read before _restoring is set; LoadSettings returns defaults on any failure.
        BetaLabSettings saved = LoadSettings();
        _restoring = true;
        try
        {
            // Opacity and auto-restore are restored first, so a Blackout.Enable call triggered
            // below already receives the restored values.
            OpacityPercent = saved.OpacityPercent;
            AutoRestoreOnAltTab = saved.AutoRestoreOnAltTab;
            // Saved toggles can only switch features on, never off. If blackout finds no second
            // monitor, the file still keeps Blackout true, because no save happens here.
            if (saved.Telemetry) TelemetryEnabled = true;
            if (saved.Lobby) LobbyEnabled = true;
            if (saved.FocusLock) FocusLockEnabled = true;
            if (saved.Blackout) BlackoutEnabled = true;
        }
        finally { _restoring = false; }
    }

    public async Task OnPageShownAsync()
    {
        // One-shot guard; later page visits do not refresh the shader or master information again.
        if (_pageShown || _s is null) return;
        _pageShown = true;
        // Runs one after the other, so the GPU query finishes before the master profile check
        // starts.
        await RefreshShaderInfoAsync();
        await RefreshMasterAsync();
    }

    #region Telemetry

    /// <summary>
    /// Turns the Black Box recorder on or off, registers or releases the hotkey with it
    /// and saves the choice.
    /// </summary>
    private void SetTelemetry(bool on)
    {
        // Returning on an unchanged value prevents a double start or stop of the recorder.
        if (_s is null || _telemetryEnabled == on) return;
        _telemetryEnabled = on;
        if (on)
        {
            _s.Telemetry.Start();
            RegisterHotkey();
            TelemetryStatus = "Recording the last 60 seconds in memory.";
        }
        else
        {
            // A failed unregister is ignored so the recorder still stops.
            try { _hotkey?.Unregister(); } catch { }
            _s.Telemetry.Stop();
            TelemetryStatus = "Off. Nothing is recorded until you switch it on.";
            HotkeyStatus = $"Hotkey: {HotkeyText} (works while the Black Box is on)";
            HeatNote = "Starts with the Black Box switch.";
        }
        // The field was written directly, so the binding must be told.
        OnPropertyChanged(nameof(TelemetryEnabled));
        // The timer is updated before RefreshLive so the heat figures refresh immediately in
        // either state.
        UpdateUiTimer();
        RefreshLive();
        SaveSettings();
    }

    private void RegisterHotkey()
    {
        // Without a hotkey service, analysis is still available through AnalyzeCommand.
        if (_hotkey is null)
        {
            HotkeyStatus = $"Hotkey {HotkeyText} is not available here. Use the button.";
            return;
        }

        string? error;
        try
        {
            // Register returns null on success or an error text. The callback posts the analysis
            // to the UI context and discards its Task, so any errors are handled inside
            // AnalyzeLastHitchAsync.
            error = _hotkey.Register(() => _post(() => AnalyzeLastHitchAsync()));
        }
        catch (Exception ex)
        {
            // A thrown exception is reported the same way as a returned error text.
            error = ex.Message;
        }

        HotkeyStatus = error is null
            ? $"Hotkey {HotkeyText} is on."
            : $"Hotkey {HotkeyText} could not be registered: {error} Use the button instead.";
    }

    /// <summary>Passes frame times to the recorder while telemetry is on.</summary>
    public void OnFrameTimes(IReadOnlyList<double> frameTimesMs)
    {
        // Frames are dropped while telemetry is off, so the recorder receives nothing.
        if (_s is null || !_telemetryEnabled) return;
        _s.Telemetry.ReportFrameTimes(frameTimesMs);
    }

    /// <summary>
    /// Runs the correlation now. Called from the hotkey and the button; the analysis itself
    /// runs on a worker thread.
    /// </summary>
    public async Task AnalyzeLastHitchAsync()
    {
        if (_s is null) return;
        if (!_telemetryEnabled)
        {
            TelemetryStatus = "Switch the Black Box on first. It only records while it is on.";
            return;
        }

        try
        {
            // The result is checked only for null. CauseSummary and LatestCauses are filled only
            // in OnReportCreated (and in ApplySample), not here.
            ForensicReport? report = await Task.Run(() => _s.Telemetry.AnalyzeLastHitch());
            if (report is null) _post(() => TelemetryStatus = "Nothing recorded yet. Give it a few seconds.");
        }
        catch (Exception ex)
        {
            _post(() =>
            {
                TelemetryStatus = "Analysis failed: " + ex.Message;
                AddLog(DateTime.Now, "Error", "Analysis failed: " + ex.Message);
            });
        }
    }

    private void OnReportCreated(object? sender, ForensicReport report)
    {
        // Marshalled through _post because it clears and refills LatestCauses and adds to Log,
        // which are bound collections.
        _post(() =>
        {
            CauseSummary = report.Summary;
            // Same HH:mm:ss format as AddLog, so the summary time matches the log line added
            // below.
            CauseTime = report.LocalTime.ToString("HH:mm:ss", CultureInfo.CurrentCulture);
            LatestCauses.Clear();
            foreach (ForensicCause cause in report.Causes) LatestCauses.Add(cause.Text);
            OnPropertyChanged(nameof(HasLatestCause));
            AddLog(report.LocalTime, "Stutter", report.Summary);
        });
    }
    #endregion

    #region Live read

    /// <summary>One timer tick: heat, lobby state.</summary>
    public void RefreshLive()
    {
        if (_s is null) return;

        // The figures also stay live after telemetry is switched off, as long as watt-hours were
        // accumulated, so the session total remains visible.
        if (_telemetryEnabled || _s.Telemetry.Heat.WattHours > 0)
        {
            SessionHeat heat = _s.Telemetry.Heat;
            // CurrentWatts is nullable and shows "-" without a reading; 311.6 shows as "312 W".
            WattsText = heat.CurrentWatts is { } watts ? $"{watts:0} W" : "-";
            WhText = $"{heat.WattHours:0.0} Wh";
            BtuText = $"{heat.Btu:0} BTU";
            // HeatNote is rewritten only while recording; after switch-off the text set by
            // SetTelemetry stays.
            if (_telemetryEnabled) HeatNote = BuildHeatNote(heat.MissingSensors);
        }

        UpdateLobbyState();
        // IsPurgeBlocked comes from a delegate, so each tick announces it again in case a game
        // started or stopped.
        OnPropertyChanged(nameof(IsPurgeBlocked));
    }

    public static string BuildHeatNote(IReadOnlyList<string> missing)
    {
        // Zero missing sensors means both are measured, two or more means none are, and exactly
        // one is named by its prefix. For example, ["CPU package"] yields the GPU-only note.
        if (missing.Count == 0) return "CPU and GPU power are both measured.";
        if (missing.Count >= 2) return "No power sensor available on this PC, so heat cannot be measured.";
        return missing[0].StartsWith("CPU", StringComparison.OrdinalIgnoreCase)
            ? "CPU power not available on this PC - GPU only."
            : "GPU power not available on this PC - CPU only.";
    }
    #endregion

    #region Lobby

    private void SetLobby(bool on)
    {
        if (_s is null || _lobbyEnabled == on) return;
        _lobbyEnabled = on;
        // The service's Enabled flag follows the toggle either way. Start is called only if a game
        // is running; otherwise OnGameStarted starts the service later.
        _s.Lobby.Enabled = on;
        if (on)
        {
            if (_gamePids().Count > 0) _s.Lobby.Start();
        }
        else
        {
            _s.Lobby.Stop();
        }
        OnPropertyChanged(nameof(LobbyEnabled));
        UpdateUiTimer();
        UpdateLobbyState();
        SaveSettings();
    }

    private void UpdateLobbyState()
    {
        if (_s is null) return;
        // The order of checks matters: a downshift is reported even before the game list is
        // checked, and "Off" wins over everything.
        LobbyState = !_lobbyEnabled ? "Off"
            : _s.Lobby.IsDownshifted ? "Downshifted to Balanced (lobby detected). Snaps back when GPU load rises."
            : _gamePids().Count == 0 ? "On. Waiting for a game to start."
            : "On. Watching GPU load; Performance plan stays until the GPU idles.";
    }

    public void OnGameStarted()
    {
        if (_s is null) return;
        if (_lobbyEnabled) _s.Lobby.Start();
        // An armed focus lock tries to attach now that a game exists, and falls back to the retry
        // timer.
        if (_focusArmed) AttachOrWait();
        RefreshBlocked();
        UpdateLobbyState();
    }

    public void OnGameStopped()
    {
        if (_s is null) return;
        // The retry timer is stopped first so it cannot reattach while the watcher is being
        // disabled.
        StopRetry();
        // Stopped regardless of the toggle; Stop is also called when lobby was never started.
        _s.Lobby.Stop();
        if (_s.Focus.IsEnabled) _s.Focus.Disable();
        // _focusArmed is left as it is, so the next OnGameStarted attaches again without user
        // action.
        if (_focusArmed) FocusStatus = "Armed. Waiting for a game window.";
        RefreshBlocked();
        UpdateLobbyState();
        OnPropertyChanged(nameof(BlackoutHint));
    }

    public void RefreshBlocked()
    {
        OnPropertyChanged(nameof(IsPurgeBlocked));
        OnPropertyChanged(nameof(CanPurge));
        // Asks WPF to re-query command CanExecute, so PurgeShadersCommand reflects the new
        // CanPurge.
        CommandManager.InvalidateRequerySuggested();
    }
    #endregion

    #region Focus Lock

    private void SetFocusLock(bool on)
    {
        if (_s is null || _focusArmed == on) return;
        _focusArmed = on;
        if (on)
        {
            AttachOrWait();
        }
        else
        {
            // The retry is stopped before Disable so a pending tick cannot re-enable the watcher.
            StopRetry();
            _s.Focus.Disable();
            FocusStatus = "Off";
        }
        OnPropertyChanged(nameof(FocusLockEnabled));
        OnPropertyChanged(nameof(BlackoutHint));
        SaveSettings();
    }

    public bool TryAttachGameWindow()
    {
        // Returns false when not armed, and true right away when the watcher is already running,
        // which makes repeated retries cheap.
        if (_s is null || !_focusArmed) return false;
        if (_s.Focus.IsEnabled) return true;

        IReadOnlyCollection<int> pids = _gamePids();
        if (pids.Count == 0)
        {
            FocusStatus = "Armed. Waiting for a game to start.";
            return false;
        }

        // FindMainWindow returns zero while the game has no main window yet.
        nint hwnd = _s.WindowFinder.FindMainWindow(pids);
        if (hwnd == IntPtr.Zero)
        {
            FocusStatus = "Armed. Game is running, waiting for its window.";
            return false;
        }

        // On success the retry timer is stopped and BlackoutHint is re-announced, since it depends
        // on Focus.IsEnabled.
        if (_s.Focus.Enable(hwnd))
        {
            FocusStatus = "Active. Background apps that grab focus are pushed back.";
            StopRetry();
            OnPropertyChanged(nameof(BlackoutHint));
            return true;
        }

        // Stays armed; a running retry timer will call this again in two seconds.
        FocusStatus = "Windows would not start the focus watcher. Armed and will try again.";
        return false;
    }

    private void AttachOrWait()
    {
        if (TryAttachGameWindow()) return;
        // No timer is created without timers or while no game runs; OnGameStarted makes the next
        // attempt in that case.
        if (!_useTimers || _gamePids().Count == 0) return;
        // ??= keeps a single retry timer. The first tick comes after 2 s, then every 2 s. Ticks
        // arrive on the thread pool, so they post, then recheck _disposed and _focusArmed before
        // trying.
        _retryTimer ??= new System.Threading.Timer(_ => _post(() =>
        {
            if (!_disposed && _focusArmed) TryAttachGameWindow();
        }), null, 2000, 2000);
    }

    private void StopRetry()
    {
        // Dispose does not wait for a tick already in progress; that tick is stopped by the
        // _focusArmed and _disposed checks.
        _retryTimer?.Dispose();
        _retryTimer = null;
    }

    private void OnForegroundChanged(nint hwnd, bool isGame)
    {
        // The isGame flag goes to the blackout on the UI context; the window handle itself is not
        // used.
        _post(() => _s?.Blackout.OnForegroundChanged(isGame));
    }

    private void OnFocusEvent(FocusEvent e)
    {
        // A ProcessName of "-" logs only Detail; otherwise the line reads "name: action - detail".
        _post(() => AddLog(
            e.TimeUtc.ToLocalTime(),
            "Focus",
            e.ProcessName == "-" ? e.Detail : $"{e.ProcessName}: {e.Action} - {e.Detail}"));
    }
    #endregion

    #region Blackout

    private void SetBlackout(bool on)
    {
        if (_s is null || _blackoutEnabled == on) return;
        if (on)
        {
            // Enable returns the number of monitors covered, and the field is only set once that
            // number is known.
            int covered = _s.Blackout.Enable(_opacityPercent / 100.0, _autoRestore);
            // With zero monitors, _blackoutEnabled stays false. Raising PropertyChanged makes the
            // toggle the user just checked flip back to off, and nothing is saved.
            if (covered == 0)
            {
                BlackoutStatus = "No second monitor found, so there is nothing to black out.";
                OnPropertyChanged(nameof(BlackoutEnabled));
                return;
            }
            _blackoutEnabled = true;
            BlackoutStatus = covered == 1 ? "Covering 1 secondary monitor." : $"Covering {covered} secondary monitors.";
        }
        else
        {
            _blackoutEnabled = false;
            _s.Blackout.Disable();
            BlackoutStatus = "Off";
        }
        OnPropertyChanged(nameof(BlackoutEnabled));
        SaveSettings();
    }
    #endregion

    #region Master profile

    public async Task RefreshMasterAsync()
    {
        if (_s is null) return;
        // Disables the three master commands until the finally block runs, even if Check throws.
        SetMasterBusy(true);
        try
        {
            // Check runs on a worker thread; the badges are updated only through _post.
            IReadOnlyList<MasterItemCheck> checks = await Task.Run(() => _s.Master.Check());
            _post(() => ApplyChecks(checks));
        }
        catch (Exception ex)
        {
            MasterStatus = "Could not check the profile: " + ex.Message;
        }
        finally { SetMasterBusy(false); }
    }

    private void ApplyChecks(IReadOnlyList<MasterItemCheck> checks)
    {
        foreach (MasterBadgeVm badge in Badges)
        {
            // The first check of a badge's kind is used; a kind with no check becomes Unknown with
            // "No data.".
            MasterItemCheck? check = checks.FirstOrDefault(x => x.Kind == badge.Kind);
            if (check is null)
            {
                badge.Apply(BadgeState.Unknown, "No data.");
                continue;
            }
            // Any status other than Locked or Drift is shown as Unknown.
            BadgeState state = check.Status switch
            {
                MasterItemStatus.Locked => BadgeState.Locked,
                MasterItemStatus.Drift => BadgeState.Drift,
                _ => BadgeState.Unknown,
            };
            badge.Apply(state, check.Description);
        }
    }

    public async Task CaptureMasterAsync()
    {
        if (_s is null) return;
        SetMasterBusy(true);
        try
        {
            // After a capture the profile is checked again, so the badges compare against the
            // newly saved values.
            MasterCaptureResult result = await Task.Run(() => _s.Master.Capture());
            MasterStatus = result.Saved
                ? "Current settings saved as your Master Profile."
                : "Not saved: " + (result.Error ?? "unknown error");
            IReadOnlyList<MasterItemCheck> checks = await Task.Run(() => _s.Master.Check());
            _post(() => ApplyChecks(checks));
        }
        catch (Exception ex)
        {
            MasterStatus = "Capture failed: " + ex.Message;
        }
        finally { SetMasterBusy(false); }
    }

    public async Task EnforceMasterAsync()
    {
        // A null kind means enforce every item of the profile.
        await EnforceAsync(null);
    }

    private async Task FixAsync(MasterItemKind kind)
    {
        // Enforces only the badge's own kind, reached from that badge's command.
        await EnforceAsync(kind);
    }

    private async Task EnforceAsync(MasterItemKind? only)
    {
        if (_s is null) return;
        SetMasterBusy(true);
        try
        {
            // Enforce and the follow-up Check both run off the UI thread; their status and badge
            // results are applied together in one posted action.
            IReadOnlyList<MasterItemResult> results = await Task.Run(() => _s.Master.Enforce(only));
            IReadOnlyList<MasterItemCheck> checks = await Task.Run(() => _s.Master.Check());
            _post(() =>
            {
                MasterStatus = SummariseEnforce(results);
                ApplyChecks(checks);
            });
        }
        catch (Exception ex)
        {
            MasterStatus = "Enforce failed: " + ex.Message;
        }
        finally { SetMasterBusy(false); }
    }

    public static string SummariseEnforce(IReadOnlyList<MasterItemResult> results)
    {
        // For example, results Fixed, AlreadyLocked, AlreadyLocked and Failed (Audio, "device
        // busy") give "Fixed 1, already locked 2, skipped 0, failed 1. Audio: device busy".
        int applied = results.Count(r => r.Outcome == MasterEnforceOutcome.Fixed);
        int locked = results.Count(r => r.Outcome == MasterEnforceOutcome.AlreadyLocked);
        int skipped = results.Count(r => r.Outcome == MasterEnforceOutcome.Skipped);
        int failed = results.Count(r => r.Outcome == MasterEnforceOutcome.Failed);
        string summary = $"Fixed {applied}, already locked {locked}, skipped {skipped}, failed {failed}.";
        MasterItemResult? firstFailure = results.FirstOrDefault(r => r.Outcome == MasterEnforceOutcome.Failed);
        // Only the first failure's message is appended; further failures appear only in the count.
        return firstFailure is null ? summary : $"{summary} {firstFailure.Kind}: {firstFailure.Message}";
    }

    private void SetMasterBusy(bool busy)
    {
        // The flag is set at once, while the command re-query goes through _post so CanExecute is
        // read on the UI context.
        _masterBusy = busy;
        _post(CommandManager.InvalidateRequerySuggested);
    }
    #endregion

    #region Shader cache

    public async Task RefreshShaderInfoAsync()
    {
        if (_s is null) return;
        // Sets the busy flag and blocks purging while the cache is being measured; RefreshBlocked
        // announces the change.
        _shaderBusy = true;
        RefreshBlocked();
        try
        {
            // All four reads happen in one worker pass and come back as a named tuple.
            var info = await Task.Run(() =>
            {
                IReadOnlyList<GpuDriverInfo> drivers = _s.GpuQuery.GetGpuDrivers();
                bool changed = _s.Shader.IsDriverChanged();
                ShaderCacheState? recorded = _s.Shader.GetRecordedState();
                long reclaimable = _s.Shader.GetReclaimableBytes();
                return (Drivers: drivers, Changed: changed, Recorded: recorded, Reclaimable: reclaimable);
            });
            _post(() =>
            {
                // Only the first reported GPU is shown and used for the banner.
                GpuDriverInfo? gpu = info.Drivers.Count > 0 ? info.Drivers[0] : null;
                GpuText = gpu is null ? "No GPU driver found." : gpu.Name + ", driver " + gpu.DriverVersion;
                // The banner needs both a driver change and a detected GPU. A missing recorded
                // state shows the old version as "unknown".
                DriverBanner = info.Changed && gpu is not null
                    ? $"GPU driver changed (was {info.Recorded?.DriverVersion ?? "unknown"}, now {gpu.DriverVersion}). Purging old shaders can clear stutter after an update."
                    : string.Empty;
                ReclaimText = FormatBytes(info.Reclaimable) + " reclaimable";
            });
        }
        catch (Exception ex)
        {
            GpuText = "Could not read the GPU driver: " + ex.Message;
        }
        finally
        {
            // Cleared in finally so a failed read does not leave purging disabled.
            _shaderBusy = false;
            RefreshBlocked();
        }
    }

    public async Task PurgeShadersAsync()
    {
        if (_s is null) return;
        // Checked again at call time, because the public method can be called directly and the
        // blocked delegate can change after the last re-query.
        if (IsPurgeBlocked)
        {
            PurgeResult = "Purge is off while a game or Game Mode is running.";
            RefreshBlocked();
            return;
        }

        _shaderBusy = true;
        RefreshBlocked();
        try
        {
            // CancellationToken.None means a started purge cannot be cancelled from here.
            ShaderPurgeResult result = await _s.Shader.PurgeAsync(CancellationToken.None);
            PurgeResult = $"Freed {FormatBytes(result.BytesFreed)}, removed {result.FilesRemoved} files, skipped {result.FilesSkipped} (in use).";
            AddLog(DateTime.Now, "Shaders", PurgeResult);
        }
        catch (Exception ex)
        {
            PurgeResult = "Purge failed: " + ex.Message;
        }
        finally
        {
            _shaderBusy = false;
            RefreshBlocked();
        }
        // Runs after the busy flag has been cleared in finally, so the reclaimable figure and
        // banner are refreshed after the purge; RefreshShaderInfoAsync sets its own busy flag.
        await RefreshShaderInfoAsync();
    }

    /// <summary>
    /// Values below 1 MiB are shown in KB, below 1 GiB in MB, and otherwise in GB with two
    /// decimals. For example, 0 gives "0 KB", 1,500,000 gives "1.4 MB" and 1,503,238,553 gives "1.4
    /// GB".
    /// </summary>
    public static string FormatBytes(long bytes)
    {
        if (bytes < 1024L * 1024) return $"{bytes / 1024.0:0.#} KB";
        if (bytes < 1024L * 1024 * 1024) return $"{bytes / (1024.0 * 1024):0.#} MB";
        return $"{bytes / (1024.0 * 1024 * 1024):0.##} GB";
    }
    #endregion

    #region USB audit

    public async Task ScanUsbAsync()
    {
        if (_s is null) return;
        _usbBusy = true;
        // The busy flag disables ScanUsbCommand; the re-query is posted like the others.
        _post(CommandManager.InvalidateRequerySuggested);
        UsbSummary = "Scanning...";
        try
        {
            // Awaited without Task.Run; the audit service does its own async work.
            UsbAuditResult result = await _s.Usb.AuditAsync(CancellationToken.None);
            _post(() =>
            {
                UsbGroups.Clear();
                foreach (UsbHubGroup group in result.HubGroups)
                {
                    // Each device name gets a suffix for gaming-input or high-bandwidth classes,
                    // matching the lines ApplySample shows.
                    List<string> devices = group.AllDevices.Select(d => d.Classification switch
                    {
                        UsbDeviceClassification.GamingInput => d.RawDevice.Name + "  (gaming input)",
                        UsbDeviceClassification.HighBandwidth => d.RawDevice.Name + "  (high bandwidth)",
                        _ => d.RawDevice.Name,
                    }).ToList();
                    // Only a group with a conflict carries its warning; other groups pass null.
                    UsbGroups.Add(new UsbGroupVm(group.DisplayName, devices, group.HasConflict ? group.WarningMessage : null));
                }
                // Priority: no groups first, then the contention count, then the all-clear with
                // the number of groups.
                UsbSummary = result.HubGroups.Count == 0 ? "No USB devices found."
                    : result.HasConflict ? $"{result.ConflictingHubs.Count} controller(s) with contention. See the warnings below."
                    : $"{result.HubGroups.Count} controller(s), no contention found.";
            });
        }
        catch (Exception ex)
        {
            UsbSummary = "Scan failed: " + ex.Message;
        }
        finally
        {
            _usbBusy = false;
            _post(CommandManager.InvalidateRequerySuggested);
        }
    }
    #endregion

    #region Log, timers, settings and lifetime

    public void AddLog(DateTime local, string kind, string text)
    {
        // The newest line is inserted at index 0, and the trim loop removes items from the end, so
        // the oldest lines are dropped once the count passes MaxLogLines.
        Log.Insert(0, new ForensicLineVm(local.ToString("HH:mm:ss", CultureInfo.CurrentCulture), kind, text));
        while (Log.Count > MaxLogLines) Log.RemoveAt(Log.Count - 1);
    }

    public void SetResting(bool resting)
    {
        // Unchanged state returns early, so repeated calls do not rebuild the timer.
        if (_resting == resting) return;
        _resting = resting;
        UpdateUiTimer();
        // On resume the figures refresh at once rather than waiting up to a second for the next
        // tick.
        if (!resting && !_disposed) RefreshLive();
    }

    private void UpdateUiTimer()
    {
        // The timer is wanted only while telemetry or lobby is on and the app is not resting.
        bool wanted = (_telemetryEnabled || _lobbyEnabled) && !_resting;
        // Created only if not already running; the first tick comes after 1 s.
        if (wanted && _useTimers && _uiTimer is null)
        {
            _uiTimer = new System.Threading.Timer(_ => _post(() =>
            {
                if (!_disposed) RefreshLive();
            }), null, 1000, 1000);
            return;
        }
        // An already running timer is kept when still wanted; when wanted but timers are off,
        // nothing happens.
        if (!wanted)
        {
            _uiTimer?.Dispose();
            _uiTimer = null;
        }
    }

    private BetaLabSettings LoadSettings()
    {
        try
        {
            // Services or text that are null or blank lead to the defaults below.
            string? json = _s?.Store.ReadText(SettingsFileName);
            if (!string.IsNullOrWhiteSpace(json))
            {
                BetaLabSettings? settings = JsonSerializer.Deserialize<BetaLabSettings>(json);
                if (settings is not null)
                {
                    // The file can hold any number, so it is clamped the same way as the
                    // OpacityPercent setter.
                    settings.OpacityPercent = Math.Clamp(settings.OpacityPercent, 20, 100);
                    return settings;
                }
            }
        }
        catch { }
        // Any read or parse failure ends here with a fresh default settings object.
        return new BetaLabSettings();
    }

    private void SaveSettings()
    {
        // Suppressed during RestoreSavedToggles, so partially restored values are never written.
        if (_s is null || _restoring) return;
        try
        {
            // A full snapshot, so every save rewrites all six values together.
            var settings = new BetaLabSettings
            {
                Telemetry = _telemetryEnabled,
                FocusLock = _focusArmed,
                Blackout = _blackoutEnabled,
                Lobby = _lobbyEnabled,
                OpacityPercent = _opacityPercent,
                AutoRestoreOnAltTab = _autoRestore,
            };
            // Written indented and atomically; any exception is swallowed, so a failed save leaves
            // the toggles working but not persisted.
            _s.Store.WriteTextAtomic(SettingsFileName, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    public void Dispose()
    {
        // Idempotent; a second call does nothing.
        if (_disposed) return;
        _disposed = true;
        _uiTimer?.Dispose();
        _uiTimer = null;
        StopRetry();
        try { _hotkey?.Unregister(); } catch { }
        if (_s is not null)
        {
            // Handlers are removed before the services are disposed, so no late event reaches this
            // view model.
            _s.Telemetry.ReportCreated -= OnReportCreated;
            _s.Focus.EventLogged -= OnFocusEvent;
            _s.Focus.ForegroundChanged -= OnForegroundChanged;
            // The view model disposes the services, so they cannot be reused after this call.
            _s.Dispose();
        }
    }

    private static void DefaultPost(Action action)
    {
        Dispatcher? dispatcher = System.Windows.Application.Current?.Dispatcher;
        // Without a WPF application or dispatcher, or when already on the UI thread, the action
        // runs inline.
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
            return;
        }
        // From other threads the action is queued with BeginInvoke, and the caller does not wait
        // for it.
        dispatcher.BeginInvoke(action);
    }
    #endregion
}
