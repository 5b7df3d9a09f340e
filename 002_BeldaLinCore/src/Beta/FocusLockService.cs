using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Models;
using BeldaLin.Core.Protection;

namespace BeldaLin.Core.Beta;

/// <summary>
/// The Focus Lock service: while enabled, it watches every foreground change and snaps focus
/// back to the game when something unintended — not a protected app, not the user — stole it.
/// It is the only place that wires the seams: <see cref="IForegroundHook"/>, the window API,
/// the process list, the policy, the clock. All the <i>decisions</i> live in
/// <see cref="FocusRules"/> and <see cref="KeyIntentTracker"/>.
/// </summary>
public sealed class FocusLockService : IDisposable
{
    /// <summary>
    /// The event list is capped at this many entries; Record drops the oldest ones past it.
    /// </summary>
    private const int MaxLog = 500;

    private readonly IForegroundHook _hook;
    private readonly IFocusWindowApi _api;
    private readonly IProcessLister _lister;
    private readonly ProtectionPolicy _policy;
    private readonly IClock _clock;
    private readonly ILogSink? _log;
    private readonly int _ownPid;
    private readonly int _sampleMs;
    private readonly SnapBackLimiter _limiter;

    private readonly KeyIntentTracker _keys = new();
    private readonly List<FocusEvent> _events = new();
    private readonly object _gate = new();
    private Timer? _sampler;   // lives in a background service that never ticks a dispatcher
    private nint _game = nint.Zero;
    private int _gamePid;
    private bool _enabled;

    public FocusLockService(
        IForegroundHook hook, IFocusWindowApi api, IProcessLister lister,
        ProtectionPolicy policy, IClock clock, int ownPid,
        ILogSink? log = null, int sampleIntervalMs = 40, SnapBackLimiter? limiter = null)
    {
        _hook = hook;
        _api = api;
        _lister = lister;
        _policy = policy;
        _clock = clock;
        _ownPid = ownPid;
        _log = log;
        _sampleMs = sampleIntervalMs;
        _limiter = limiter ?? new SnapBackLimiter();
    }

    /// <summary>Is the lock currently on?</summary>
    public bool IsEnabled => _enabled;

    /// <summary>What the service did, newest last — for the page's event list.</summary>
    public IReadOnlyList<FocusEvent> Events
    {
        get { lock (_gate) return _events.ToArray(); }
    }

    /// <summary>Fires for every logged event; the page lifts onto its dispatcher.</summary>
    public event Action<FocusEvent>? EventLogged;

    /// <summary>Fires on every foreground change (game focused-or-not) so the page can show state.</summary>
    public event Action<nint, bool>? ForegroundChanged;

    /// <summary>Start watching <paramref name="gameWindowHandle"/>'s focus. Returns false when
    /// Windows refuses the hook.</summary>
    public bool Enable(nint gameWindowHandle)
    {
        if (gameWindowHandle == nint.Zero || !_api.WindowExists(gameWindowHandle))
        {
            Record("-", "NotEnabled", "Game window not found.");
            return false;
        }

        lock (_gate)
        {
            // Re-enabling while on tears down the old hook and sampler first, so only one is ever
            // live.
            if (_enabled) Disable();
            _game = gameWindowHandle;
            _gamePid = _api.GetWindowProcessId(gameWindowHandle);
            _limiter.Reset();
        }

        // The hook starts outside the gate, so its callback can Record without taking the gate
        // while Enable still holds it.
        if (!_hook.Start(OnForeground))
        {
            Record("-", "NotEnabled", "Windows refused the foreground hook.");
            return false;
        }

        // Set only after the hook starts, so a refused hook leaves the lock off and Handle ignores
        // every callback.
        _enabled = true;
        // A sample interval of zero or less runs no timer; keys are then sampled only inside
        // Handle or by a direct call.
        if (_sampleMs > 0)
            _sampler = new Timer(_ => SampleKeys(), null, _sampleMs, _sampleMs);
        Record("-", "Enabled", "Focus Lock on.");
        return true;
    }

    public void Disable()
    {
        // Safe to call twice or before Enable: only a live lock is torn down and logged.
        if (!_enabled) return;
        _enabled = false;
        _sampler?.Dispose();
        _sampler = null;
        _hook.Stop();
        Record("-", "Disabled", "Focus Lock off.");
    }

    public void Dispose()
    {
        Disable();
        _hook.Dispose();
    }

    /// <summary>Sample the keyboard (Alt/Win down since last time). Driven by the timer; also
    /// callable from tests.</summary>
    public void SampleKeys()
    {
        try { _keys.Sample(_api.SampleKeys(), _clock.UtcNow); }
        catch { /* a probe failure is not the lock's problem */ }
    }

    /// <summary>The hook callback. Also directly callable from tests.</summary>
    public void OnForeground(nint hwnd)
    {
        // Runs on the hook's callback path, so nothing thrown here may escape; it becomes an Error
        // event.
        try { Handle(hwnd); }
        catch (Exception ex) { Record("-", "Error", ex.Message); }
    }

    private void Handle(nint hwnd)
    {
        if (!_enabled) return;
        // Read once so the equality event and the snap-back below use the same handle even if
        // Enable swaps it meanwhile.
        nint game = _game;

        ForegroundChanged?.Invoke(hwnd, hwnd == game);
        if (hwnd == game) return;   // focus is back with the game — nothing to do

        // Sample the keyboard FIRST so a window opened on a Win+R still reads as intended.
        DateTime now = _clock.UtcNow;
        // Must run before _keys.Recent(now) below, or a keypress made just ahead of this change
        // would not yet be counted.
        SampleKeys();

        int pid = _api.GetWindowProcessId(hwnd);
        string cls = _api.GetWindowClass(hwnd);
        RunningProcess? proc = Resolve(pid);

        bool isProtected = false;
        if (proc is not null)
            isProtected = _policy.IsProtected(proc, out _);

        var input = new FocusInput(game, hwnd, _api.WindowExists(game), _api.IsMinimized(game),
            _keys.Recent(now), _gamePid, pid, _ownPid,
            ProcessName: proc?.Name, ProcessIsProtected: isProtected, WindowClass: cls);

        FocusDecision d = FocusRules.Decide(input);
        string name = proc?.Name ?? "(unknown)";

        if (d.Action == FocusAction.Allowed)
        {
            Record(name, "Allowed", d.Reason.ToString());
            return;
        }

        // Snap-back — but never an infinite fight. Key the limiter on the stolen app so several
        // oscillating windows can't reset each other.
        string key = proc?.Path ?? name;
        // Keyed by executable path, falling back to the display name, so each stealing app gets
        // its own budget.
        if (!_limiter.TryAcquire(key, now))
        {
            Record(name, "Gave up", "Snap-back limit reached for this app; not fighting it.");
            return;
        }

        bool ok = _api.SetForeground(game);
        Record(name,
            ok ? "Snapped back" : "Snap-back failed",
            ok ? "Focus returned to the game." : "Windows refused SetForegroundWindow.");
    }

    /// <summary>Resolve a window's owner in the same modeless process list everything else uses —
    /// so "is this a protected app" has exactly one definition in the codebase.</summary>
    private RunningProcess? Resolve(int pid)
    {
        if (pid <= 0) return null;
        try
        {
            // Any lister failure or unknown pid yields null, which makes the window count as
            // unprotected with an "(unknown)" name.
            return _lister.List(canOpen: (_, _) => false, null)
                .FirstOrDefault(p => p.Pid == pid);
        }
        catch { return null; }
    }

    private void Record(string process, string action, string detail)
    {
        var ev = new FocusEvent(_clock.UtcNow, process, action, detail);
        lock (_gate)
        {
            _events.Add(ev);
            // Trims from the front, keeping the newest MaxLog entries in time order.
            if (_events.Count > MaxLog)
                _events.RemoveRange(0, _events.Count - MaxLog);
        }

        try { _log?.Log("INFO", $"FocusLock {action}: {process} {detail}"); }
        catch { /* a full disk must not wedge the lock from the Windows message pump */ }

        try { EventLogged?.Invoke(ev); }
        catch { /* a failed refresh is never worth more than a skipped one */ }
    }
}
