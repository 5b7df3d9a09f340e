using System;
using System.Threading;
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.Sleep;

/// <summary>
/// Decides whether the machine is in a gaming session: a known game is running, the
/// foreground window is fullscreen, or the foreground process keeps GPU/CPU load high.
/// Polls every <see cref="PollInterval"/>, wakes <see cref="ExitDelaySeconds"/> after the
/// last trigger, and fails closed (wakes, releases the load sampler) after
/// <see cref="MaxConsecutiveFailures"/> consecutive failed evaluations.
/// </summary>
public sealed class GamingSleepService : IDisposable
{
    /// <summary>
    /// Three failed ticks at this interval means about 7.5 seconds of failure before the service
    /// forces itself awake.
    /// </summary>
    public static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(2500);
    private const double NearFullscreen = 0.90;
    public const double ExitDelaySeconds = 15;
    public const int MaxConsecutiveFailures = 3;
    public const double LoadGapSeconds = 5;

    private readonly IForegroundProbe _foreground;
    private readonly ILoadProbe _load;
    private readonly IMonotonicClock _clock;
    private readonly Func<KnownGameState> _knownGame;
    private readonly int _hubPid;

    private readonly object _gate = new();
    /// <summary>
    /// _tickLock serialises whole ticks against Stop, while _gate only guards state; Changed is
    /// always raised outside _gate so handlers can read the properties without deadlocking.
    /// </summary>
    private readonly object _tickLock = new();
    private Timer? _timer;

    private bool _asleep;
    private string? _gameName;
    private SleepReason _reason;
    private long _seq;
    private int _failures;

    private double? _falseSince;

    private int _loadPid;
    private double? _loadStart;
    private double _lastHigh;

    /// <summary>
    /// Reason and owning pid of the current sleep trigger.
    /// </summary>
    private int _triggerPid;
    private SleepReason _triggerReason;

    public bool Enabled { get; set; } = true;
    public SleepSensitivity Sensitivity { get; set; } = SleepSensitivity.Normal;

    public GamingSleepService(
        IForegroundProbe foreground,
        ILoadProbe load,
        IMonotonicClock clock,
        Func<KnownGameState> knownGame,
        int hubPid)
    {
        _foreground = foreground;
        _load = load;
        _clock = clock;
        _knownGame = knownGame;
        _hubPid = hubPid;
    }

    public bool IsAsleep { get { lock (_gate) return _asleep; } }
    public string? GameName { get { lock (_gate) return _gameName; } }
    public SleepReason Reason { get { lock (_gate) return _reason; } }
    public SleepState State { get { lock (_gate) return new SleepState(_asleep, _gameName, _reason, _seq); } }
    public event Action<SleepState>? Changed;

    /// <summary>
    /// ??= makes repeated Start calls keep the single existing timer.
    /// </summary>
    public void Start() { lock (_gate) _timer ??= new Timer(_ => SafeTick(), null, PollInterval, PollInterval); }

    /// <summary>
    /// Stop polling, drop any sleep state and release the load sampler.
    /// Waits out an in-flight <see cref="Tick"/> through <c>_tickLock</c>, and raises a
    /// final <see cref="Changed"/> if the service was asleep.
    /// </summary>
    public void Stop()
    {
        // Taking _tickLock first makes Stop wait for a running tick, so no tick can put the
        // service back to sleep after the state is cleared here.
        lock (_tickLock)
        {
            lock (_gate)
            {
                _timer?.Dispose();
                _timer = null;
            }

            SleepState? gone = null;
            lock (_gate)
            {
                var wasAsleep = _asleep;
                ForceWake();
                // The sequence number grows on every emitted change, so listeners can drop
                // out-of-order events.
                if (wasAsleep) gone = new SleepState(false, null, SleepReason.None, ++_seq);
            }
            try { _load.Release(); } catch { }

            if (gone is { } s) Changed?.Invoke(s);
        }
    }

    /// <summary>
    /// Timer-thread entry point. Never propagates.
    /// </summary>
    private void SafeTick() { try { Tick(); } catch { } }

    /// <summary>
    /// One evaluation cycle: poll probes, apply the rules, emit <see cref="Changed"/>
    /// only on an actual state transition. Re-entrant calls are dropped.
    /// </summary>
    public void Tick()
    {
        // Timer callbacks can overlap when a tick outlasts the interval; the overlapping one is
        // skipped rather than queued.
        if (!System.Threading.Monitor.TryEnter(_tickLock)) return;
        try
        {
            SleepState? changed = null;
            lock (_gate)
            {
                // Seq is fixed at 0 in both snapshots so the comparison sees only asleep, name and
                // reason.
                var before = new SleepState(_asleep, _gameName, _reason, 0);
                try
                {
                    Evaluate();
                    // Any successful evaluation resets the failure count, so only consecutive
                    // failures lead to a forced wake.
                    _failures = 0;
                }
                catch
                {
                    if (++_failures >= MaxConsecutiveFailures)
                    {
                        ForceWake();
                        try { _load.Release(); } catch { }
                    }
                }

                var after = new SleepState(_asleep, _gameName, _reason, 0);
                if (after != before) changed = after with { Seq = ++_seq };
            }

            if (changed is { } s) Changed?.Invoke(s);
        }
        finally { System.Threading.Monitor.Exit(_tickLock); }
    }

    private void ForceWake()
    {
        _asleep = false; _gameName = null; _reason = SleepReason.None;
        _falseSince = null;
        _triggerPid = 0; _triggerReason = SleepReason.None;
        ResetLoad();
    }

    private void Evaluate()
    {
        var now = _clock.Seconds;

        // Disabling wakes at once, with no exit delay.
        if (!Enabled) { _load.Release(); ForceWake(); return; }

        var candidate = SleepReason.None;
        string? candidateName = null;
        int candidatePid = 0;

        // The reason owned by the foreground candidate itself.
        var candidateOwn = SleepReason.None;

        // 1. Known game.
        var known = _knownGame();
        if (known.Running)
        {
            candidate |= SleepReason.KnownGame;
            candidateName = SleepExclusions.DisplayName(known.Name);
        }

        var fg = _foreground.Get();

        // 1b. No foreground window, the hub's own window or an excluded process.
        if (fg == null || fg.Pid == _hubPid || SleepExclusions.IsExcluded(fg.ProcessName))
        {
            // Load tracking restarts whenever the foreground is not a candidate, so sustained load
            // has to be rebuilt from zero.
            _load.Release(); ResetLoad();
        }
        // 2. Fullscreen foreground window.
        else if (FullscreenRule.IsFullscreen(fg, 2))
        {
            candidate |= SleepReason.Fullscreen;
            candidateOwn = SleepReason.Fullscreen;
            candidatePid = fg!.Pid;
            candidateName ??= SleepExclusions.DisplayName(fg.ProcessName);
            _load.Release(); ResetLoad();
        }
        // 3. Sustained GPU/CPU load, only while no known game runs.
        else if (known.Running)
        {
            _load.Release(); ResetLoad();
        }
        else if (EvaluateLoad(fg!, now))
        {
            candidate |= SleepReason.Load;
            candidateOwn = SleepReason.Load;
            candidatePid = fg!.Pid;
            candidateName ??= SleepExclusions.DisplayName(fg.ProcessName);
        }

        // 4. Keep the current trigger while its window is foreground or still visible.
        if (candidateOwn == SleepReason.None && _asleep && _triggerPid != 0)
        {
            var fgPid = fg?.Pid;
            var triggerOnForeground = fgPid == _triggerPid;

            if (triggerOnForeground || _foreground.HasVisibleWindow(_triggerPid))
            {
                candidate |= _triggerReason;
                candidateOwn = _triggerReason;
                candidatePid = _triggerPid;
                candidateName ??= _gameName;
            }
        }

        if (candidate != SleepReason.None)
        {
            // Any trigger cancels a pending exit countdown.
            _falseSince = null; _asleep = true;
            _reason = candidate; _gameName = string.IsNullOrEmpty(candidateName) ? null : candidateName;
            _triggerPid = candidatePid; _triggerReason = candidateOwn;
            return;
        }

        if (_asleep)
        {
            // The countdown starts at the first tick without a trigger; for example, with no
            // trigger from 100 s, the service wakes on the first tick at or after 115 s.
            _falseSince ??= now;
            if (now - _falseSince.Value >= ExitDelaySeconds) ForceWake();
        }
    }

    /// <returns><c>true</c> once GPU or CPU has been over threshold continuously.</returns>
    private bool EvaluateLoad(ForegroundWindowInfo fg, double now)
    {
        // Samples are kept per process; a new foreground pid discards the previous process's
        // sustain window.
        if (fg.Pid != _loadPid)
        {
            _load.Release(); ResetLoad();
            _loadPid = fg.Pid;
        }

        var th = SleepThresholds.For(Sensitivity);
        var sample = _load.Read(fg.Pid, fg.ProcessName);
        var gpu = sample.GpuPercent ?? 0;
        var cpu = sample.CpuPercent ?? 0;

        var nearFull = FullscreenRule.CoverageRatio(fg) >= NearFullscreen;
        // Missing samples count as 0 %, so they never count toward high load.
        var high = gpu >= th.Gpu3D
                   || (nearFull && gpu >= th.GpuFullscreenish)
                   || (!SleepExclusions.IsCpuExempt(fg.ProcessName) && cpu >= th.CpuCore);

        if (high)
        {
            _lastHigh = now;
            _loadStart ??= now;
        }
        else if (_loadStart != null && now - _lastHigh > LoadGapSeconds)
        {
            _loadStart = null;
        }

        // Load counts only while currently high and high for at least SustainSeconds since
        // _loadStart.
        return high && _loadStart != null && now - _loadStart.Value >= th.SustainSeconds;
    }

    private void ResetLoad() { _loadStart = null; _loadPid = 0; }

    /// <summary>
    /// Final release path — see <see cref="Stop"/>.
    /// </summary>
    public void Dispose() { Stop(); }
}
