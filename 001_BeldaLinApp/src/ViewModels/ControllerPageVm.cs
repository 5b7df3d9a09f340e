using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using System.Windows.Threading;
using BeldaLin.Core.Controller;

namespace BeldaLin.App.ViewModels;

/// <summary>
/// The Controller page: a friendly Xbox controller drawn from <see cref="PadState"/> (ADR-0010). It
/// gets the <see cref="PadVisual"/> from the already-tested <see cref="PadVisualMapper"/>, so it keeps
/// no state and owns no paint logic. Its only job here is to poll at <see cref="PollMs"/>, switch
/// between the connected pads, and fire the rumble test.
///
/// <para>The one rule this file stands or falls by: <b>single source of truth</b> — it reads
/// <see cref="PadState"/> and nothing else. XInput is never called from the app, and no controller
/// logic is duplicated in it.</para>
/// </summary>
public sealed class ControllerPageVm : ViewModelBase, IDisposable
{
    /// <summary>Steady-state poll period (ADR-0010).</summary>
    public const int PollMs = 16;

    /// <summary>Idle re-scan period while no pad is connected.</summary>
    public const int IdleScanMs = 1_000;

    // Rescan the 4 slots only this often while a pad is connected. 60 × PollMs ≈ 1 s.
    private const int TicksPerRescan = 60;

    // About a third of 65535: enough to feel it, firm enough to read as a rumble.
    private const ushort RumbleStrength = 20000;
    /// <summary>
    /// Paired with RumbleStrength: a quarter-second buzz that the scheduled callback in TestRumble
    /// switches off again.
    /// </summary>
    private static readonly TimeSpan RumbleLength = TimeSpan.FromMilliseconds(250);

    private readonly IGamepadReader _reader;
    /// <summary>
    /// Injected so tests can feed the drift detectors a fake time; the default reads a stopwatch
    /// started when this instance is built.
    /// </summary>
    private readonly Func<TimeSpan> _clock;
    /// <summary>
    /// Injected so tests can fire the rumble stop by hand; the default is a one-shot dispatcher
    /// timer.
    /// </summary>
    private readonly Action<TimeSpan, Action> _schedule;

    // The poll timer, and what "should it be running?" is decided from.
    private readonly DispatcherTimer? _timer;
    /// <summary>
    /// Counts ticks since polling last resumed; Tick rescans the slots whenever this is a multiple
    /// of TicksPerRescan, so it starts at 0 to rescan on the first tick.
    /// </summary>
    private int _ticks;
    private bool _pageVisible;
    /// <summary>
    /// Starts true: the window is taken as shown until the view says otherwise, so page selection
    /// alone is enough to start polling.
    /// </summary>
    private bool _windowVisible = true;
    private bool _asleep;

    // Rumble needs wall-clock timing, which frame ticks do not give under load.
    private bool _rumbling;
    /// <summary>
    /// Generation stamp for the pending rumble stop. A stop scheduled by an older TestRumble sees a
    /// changed value and does nothing, so it cannot cut short a newer rumble.
    /// </summary>
    private int _rumbleGen;

    public ControllerPageVm(IGamepadReader reader, bool live,
        Func<TimeSpan>? clock = null, Action<TimeSpan, Action>? schedule = null)
    {
        _reader = reader;
        var stopwatch = Stopwatch.StartNew();
        // The stopwatch is captured by the lambda, so every call reads time since construction,
        // not since the call.
        _clock = clock ?? (() => stopwatch.Elapsed);
        _schedule = schedule ?? DefaultSchedule;

        for (var i = 0; i < reader.SlotCount; i++) _allChips.Add(new SlotChipVm(i));

        SelectSlotCommand = new RelayCommand(o =>
        {
            if (o is int i) SelectSlot(i);
        });
        TestRumbleCommand = new RelayCommand(_ => TestRumble());

        // Without live there is no timer at all; _timer stays null and UpdateTimer and
        // IsTimerRunning treat that as not running.
        if (!live) return; // tests drive Tick()/ApplyState directly, with no thread at all

        // Starts at the idle period; UpdateTimer switches it to PollMs once a pad is connected.
        // The timer is created stopped and only Reevaluate starts it.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(IdleScanMs) };
        _timer.Tick += (_, _) => Tick();
    }

    private static void DefaultSchedule(TimeSpan delay, Action action)
    {
        var t = new DispatcherTimer { Interval = delay };
        t.Tick += (_, _) =>
        {
            // Stop before running the action so the timer fires exactly once, even if the action
            // throws or takes longer than the delay.
            t.Stop();
            action();
        };
        t.Start();
    }

    // ---- visibility & sleep gating ---------------------------------------------

    /// <summary>True only while the Controller page is the selected nav page.</summary>
    public bool PageVisible
    {
        get => _pageVisible;
        set
        {
            // The equality guard keeps a repeated set from resetting _ticks and forcing an extra
            // poll.
            if (_pageVisible == value) return;
            _pageVisible = value;
            Reevaluate();
        }
    }

    /// <summary>True while the window is shown (not minimised, not in the tray).</summary>
    public bool WindowVisible
    {
        get => _windowVisible;
        set
        {
            if (_windowVisible == value) return;
            _windowVisible = value;
            Reevaluate();
        }
    }

    /// <summary>True while hidden to tray with background monitoring OFF.</summary>
    public bool Asleep
    {
        get => _asleep;
        set
        {
            if (_asleep == value) return;
            _asleep = value;
            Reevaluate();
        }
    }

    /// <summary>True while the Controller page is the selected nav page AND the window is visible AND the app is not asleep. This is the genuine invariant; IsTimerRunning mirrors it.</summary>
    public bool ShouldPoll => _pageVisible && _windowVisible && !_asleep;

    /// <summary>True while polling is active; mirrors <see cref="ShouldPoll"/>.</summary>
    public bool IsTimerRunning => _timer?.IsEnabled ?? false;

    /// <summary>
    /// Called on every gating change. Turning on polls at once, with a full rescan, so the page
    /// does not show stale state for a whole interval; turning off also silences any rumble in
    /// progress.
    /// </summary>
    private void Reevaluate()
    {
        if (ShouldPoll)
        {
            _ticks = 0;
            Tick();
            UpdateTimer();
        }
        else
        {
            _timer?.Stop();
            StopRumbleNow();
        }
    }

    private void UpdateTimer()
    {
        if (_timer is null) return;
        // 16 ms while a pad answers, 1 s while only scanning for one, so an empty page costs about
        // one slot scan per second.
        _timer.Interval = TimeSpan.FromMilliseconds(IsConnected ? PollMs : IdleScanMs);
        // Only ever starts the timer; stopping is left to Reevaluate and Dispose.
        if (ShouldPoll && !_timer.IsEnabled) _timer.Start();
    }

    // ---- bound state ------------------------------------------------------------

    private PadVisual _visual = PadVisual.Idle;

    /// <summary>The drawing instruction the Controller page is bound to.</summary>
    public PadVisual Visual
    {
        get => _visual;
        private set => SetProperty(ref _visual, value);
    }

    /// <summary>The selected controller slot, or -1 when none; read by tests.</summary>
    public int SelectedSlot => _selectedSlot;

    /// <summary>All four slots; <see cref="ConnectedSlots"/> borrows from these.</summary>
    private readonly List<SlotChipVm> _allChips = [];

    /// <summary>The connected pads — the Controller page header shows these as chips and selects/deselects between them.</summary>
    public ObservableCollection<SlotChipVm> ConnectedSlots { get; } = [];

    private bool _isConnected;

    /// <summary>True while a pad answers on the selected slot.</summary>
    public bool IsConnected
    {
        get => _isConnected;
        private set
        {
            // Dependent properties are raised only when the value really changed, so a steady
            // connection raises nothing per tick.
            if (!SetProperty(ref _isConnected, value)) return;
            OnPropertyChanged(nameof(NoController));
            OnPropertyChanged(nameof(StatusText));
        }
    }

    /// <summary>True while no pad is connected; the Controller page shows this instead of the dimmed-pad illustration.</summary>
    public bool NoController => !_isConnected;

    // Two or more connected pads — the source of truth for whether the conflict banner shows.
    public bool HasSeveralPads => ConnectedSlots.Count > 1;

    private string _batteryText = "";

    /// <summary>Battery line of the selected pad; empty when unknown.</summary>
    public string BatteryText
    {
        get => _batteryText;
        private set
        {
            if (SetProperty(ref _batteryText, value)) OnPropertyChanged(nameof(StatusText));
        }
    }

    /// <summary>Single-line subtitle for the Controller page header: "No controller" when not connected, otherwise "Controller {n}" (1-based number of the selected slot) joined by "·" with a named battery line when known.</summary>
    public string StatusText
    {
        get
        {
            // SlotNumber clamps -1 to 0, but this early return means the clamp is never seen while
            // disconnected.
            if (!_isConnected) return "No controller";
            return _batteryText.Length > 0
                ? $"Controller {SlotNumber} · {_batteryText}"
                : $"Controller {SlotNumber}";
        }
    }

    /// <summary>1-based number of the selected slot, as shown to the user.</summary>
    private int SlotNumber => Math.Max(_selectedSlot, 0) + 1;

    private string _leftText = "x 0.00   y 0.00";

    public string LeftStickText
    {
        get => _leftText;
        private set => SetProperty(ref _leftText, value);
    }

    private string _rightText = "x 0.00   y 0.00";

    public string RightStickText
    {
        get => _rightText;
        private set => SetProperty(ref _rightText, value);
    }

    private DriftState _leftState;
    private DriftState _rightState;

    /// <summary>
    /// Each stick has its own detector with its own history; both are reset whenever the slot
    /// changes or the pad drops, so one pad's rest position never counts against another.
    /// </summary>
    private readonly StickDriftDetector _leftDrift = new(0.12, 0.04, 3);
    private readonly StickDriftDetector _rightDrift = new(0.12, 0.04, 3);

    /// <summary>Per-stick drift verdict; read by tests.</summary>
    public DriftState LeftDriftState
    {
        get => _leftState;
        private set
        {
            if (SetProperty(ref _leftState, value)) OnDriftChanged();
        }
    }

    /// <summary>Per-stick drift verdict; read by tests.</summary>
    public DriftState RightDriftState
    {
        get => _rightState;
        private set
        {
            if (SetProperty(ref _rightState, value)) OnDriftChanged();
        }
    }

    /// <summary>True if the left stick rests off centre (Driftish).</summary>
    public bool LeftPossibleDrift => _leftState == DriftState.Driftish;

    /// <summary>True if the right stick rests off centre (Driftish).</summary>
    public bool RightPossibleDrift => _rightState == DriftState.Driftish;

    /// <summary>True if either stick shows drift; Controller page shows the banner on this.</summary>
    public bool HasDriftWarning => LeftPossibleDrift || RightPossibleDrift;

    /// <summary>The banner text. In the codebase so tests can check it without a window.</summary>
    public string DriftWarningText => (LeftPossibleDrift, RightPossibleDrift) switch
    {
        (true, true) => "Possible drift: both sticks rest off-centre. Try cleaning around them, or check the pad in your game's deadzone settings.",
        (true, false) => "Possible drift: the left stick rests off-centre. Try cleaning around it, or raise its deadzone in your game.",
        (false, true) => "Possible drift: the right stick rests off-centre. Try cleaning around it, or raise its deadzone in your game.",
        _ => "",
    };

    private void OnDriftChanged()
    {
        OnPropertyChanged(nameof(LeftPossibleDrift));
        OnPropertyChanged(nameof(RightPossibleDrift));
        OnPropertyChanged(nameof(HasDriftWarning));
        OnPropertyChanged(nameof(DriftWarningText));
    }
    public ICommand SelectSlotCommand { get; }

    public ICommand TestRumbleCommand { get; }

    // ---- polling -----------------------------------------------------------------

    /// <summary>One poll. The timer calls this; tests call it directly.</summary>
    public void Tick()
    {
        // Guards direct calls, such as from tests or a tick already queued when the timer was
        // stopped.
        if (!ShouldPoll) return;

        // A slot can appear or vanish any time; rescan now and then.
        if (_ticks++ % TicksPerRescan == 0 || _selectedSlot < 0) RefreshSlots();

        if (_selectedSlot < 0)
        {
            ApplyState(PadState.Disconnected);
            UpdateTimer();
            return;
        }

        var s = _reader.Read(_selectedSlot);
        // A read failing on the selected slot triggers an immediate rescan rather than waiting up
        // to 59 ticks, so pulling one of several pads switches to another in the same tick.
        if (!s.Connected)
        {
            // The pad was pulled: look for another slot.
            RefreshSlots();
            s = _selectedSlot >= 0 ? _reader.Read(_selectedSlot) : PadState.Disconnected;
        }

        ApplyState(s);
        UpdateTimer();
    }

    /// <summary>
    /// Apply a <see cref="PadState"/> to the bound properties. Public so the tests can drive it;
    /// mapping it through <see cref="PadVisualMapper"/>, which is where the
    /// single source of truth is enforced.
    /// </summary>
    public void ApplyState(PadState s)
    {
        // Set before the early return below, so NoController and StatusText update even for a
        // disconnected state.
        IsConnected = s.Connected;

        var visual = PadVisualMapper.Map(s);
        // Skips the set when the mapped visual equals the current one, so an idle pad does not
        // notify 60 times a second.
        if (!visual.Equals(_visual)) Visual = visual;

        if (!s.Connected)
        {
            _leftDrift.Reset();
            _rightDrift.Reset();
            // Detectors and verdicts are cleared together; a reconnect starts the drift check from
            // scratch and the banner hides at once.
            LeftDriftState = RightDriftState = DriftState.Inconclusive;
            LeftStickText = RightStickText = Format(default);
            return;
        }

        // One clock read serves both sticks, so both detectors see the same timestamp for this
        // poll.
        var now = _clock();
        LeftStickText = Format(visual.LeftStick);
        RightStickText = Format(visual.RightStick);
        LeftDriftState = _leftDrift.Update(visual.LeftStick, now).State;
        RightDriftState = _rightDrift.Update(visual.RightStick, now).State;
    }

    /// <summary>Format a stick position as fixed-point "x +0.00   y +0.00".</summary>
    private static string Format(StickPoint p) =>
        string.Create(CultureInfo.InvariantCulture, $"x {p.X:+0.00;-0.00;0.00}   y {p.Y:+0.00;-0.00;0.00}");

    // ---- slots ---------------------------------------------------------------------

    private int _selectedSlot = -1;

    private void RefreshSlots()
    {
        // Every slot is read once per rescan, so a rescan costs SlotCount reads.
        var connected = new List<int>();
        for (var i = 0; i < _reader.SlotCount; i++)
            if (_reader.Read(i).Connected) connected.Add(i);

        // Keep the slot we were showing if it is still there; otherwise take the first one.
        if (!connected.Contains(_selectedSlot))
            SelectInternal(connected.Count > 0 ? connected[0] : -1);

        // The collection is rebuilt only when the connected set or its order changed, so the chip
        // row does not flicker on every rescan.
        if (ConnectedSlots.Count != connected.Count ||
            !ConnectedSlots.Select(c => c.Index).SequenceEqual(connected))
        {
            ConnectedSlots.Clear();
            // The chips are the shared instances from _allChips, so a chip keeps its IsSelected
            // state and binding across rebuilds.
            foreach (var i in connected) ConnectedSlots.Add(_allChips[i]);
            OnPropertyChanged(nameof(HasSeveralPads));
        }

        foreach (var c in _allChips) c.IsSelected = c.Index == _selectedSlot;

        BatteryText = _selectedSlot >= 0 ? _reader.ReadBattery(_selectedSlot).Text : "";
    }

    /// <summary>Show the pad on slot <paramref name="index"/>. Ignored if no pad answers there.</summary>
    public void SelectSlot(int index)
    {
        // Out-of-range indices, the current slot and (next line) slots with no pad are all no-ops,
        // so the command can be bound to any chip without checks.
        if (index < 0 || index >= _reader.SlotCount || index == _selectedSlot) return;
        if (!_reader.Read(index).Connected) return;

        SelectInternal(index);

        foreach (var c in _allChips) c.IsSelected = c.Index == _selectedSlot;
        BatteryText = _reader.ReadBattery(index).Text;
    }

    /// <summary>Sets the slot without touching the chips. Divorcing the chip collection from the selected slot is what makes the chips updatable at all.</summary>
    private void SelectInternal(int index)
    {
        // A rumble is per slot, and we are about to show a different one.
        StopRumbleNow();
        // Set after StopRumbleNow so the rumble is switched off on the slot it was running on, not
        // on the new one.
        _selectedSlot = index;
        _leftDrift.Reset();
        _rightDrift.Reset();
        OnPropertyChanged(nameof(SelectedSlot));
        OnPropertyChanged(nameof(StatusText));
    }

    // ---- rumble ---------------------------------------------------------------------

    /// <summary>Buzz the selected pad for a quarter of a second. Ignored while already buzzing or with no pad.</summary>
    public void TestRumble()
    {
        // Ignored while gated off, so a rumble cannot start on a page that will never see the stop
        // from Reevaluate.
        if (_selectedSlot < 0 || _rumbling || !ShouldPoll) return;

        _rumbling = true;
        // Slot and generation are captured now; the callback switches off the slot it started even
        // if the selection has since moved.
        var slot = _selectedSlot;
        var gen = ++_rumbleGen;

        _reader.SetRumble(slot, RumbleStrength, RumbleStrength);
        _schedule(RumbleLength, () =>
        {
            // Superseded when gating stopped the rumble early (StopRumbleNow bumps _rumbleGen).
            if (_rumbling && gen == _rumbleGen)
            {
                _reader.SetRumble(slot, 0, 0);
                _rumbling = false;
            }
        });
    }

    private void StopRumbleNow()
    {
        if (!_rumbling) return;
        // Bumping the generation voids the scheduled stop, which would otherwise also clear a
        // rumble started after this one.
        _rumbleGen++;
        _rumbling = false;
        if (_selectedSlot >= 0) _reader.SetRumble(_selectedSlot, 0, 0);
    }

    public void Dispose()
    {
        // Stops polling and silences any rumble; a scheduled stop that fires later finds _rumbling
        // false and does nothing.
        _timer?.Stop();
        StopRumbleNow();
    }
}
