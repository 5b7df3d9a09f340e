/*
 * Samples system counters every 250 ms into a 240-slot ring buffer, which holds 60 seconds of
 * history. Each sample also takes the latest top-process, page-fault, ping and worst-frame
 * readings. When a sample's worst frame passes the hitch threshold, the samples around that moment
 * are turned into a forensic report. Start resets all state and creates the timers; with useTimers
 * false, the caller must drive SampleOnce and PowerTick itself. Frame times and ping results
 * arrive from other threads under their own locks, and each sample consumes them. Reports are
 * capped at 50 and announced through ReportCreated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Models;

namespace BeldaLin.Core.Beta;

public sealed class TelemetryEngineService : IDisposable
{
    public const int SampleIntervalMs = 250;
    public const int PowerIntervalMs = 2000;
    public const int BufferSeconds = 60;
    /// <summary>
    /// Must equal BufferSeconds divided by the sample interval (60 s / 250 ms = 240), so change the
    /// three constants together.
    /// </summary>
    public const int BufferCapacity = 240;
    /// <summary>
    /// A sample whose worst frame exceeds this triggers an automatic report and is what
    /// AnalyzeLastHitch looks for.
    /// </summary>
    public const double HitchFrameMs = 40;
    public const int MaxReports = 50;
    /// <summary>
    /// Since ticks start at 0, process sampling runs on ticks 0, 8, 16… (every 2 s) and pings on
    /// ticks 4, 12, 20…, so the two slower jobs never share a tick.
    /// </summary>
    private const int ProcessEveryTicks = 8;
    private const int PingEveryTicks = 8;
    private const int PingOffsetTicks = 4;
    /// <summary>
    /// Minimum gap between automatic reports, measured on the monotonic clock so wall-clock changes
    /// cannot skip or repeat reports.
    /// </summary>
    private const double AutoReportCooldownSeconds = 10;
    /// <summary>
    /// A report covers the samples from 6 s before to 1 s after the hitch, about 28 samples at the
    /// 250 ms interval.
    /// </summary>
    private const double WindowBeforeSeconds = 6;
    private const double WindowAfterSeconds = 1;

    private readonly ISystemCounters _counters;
    private readonly IProcessCpuSampler _procs;
    private readonly IPinger _pinger;
    private readonly IPowerSensor _power;
    private readonly IClock _clock;
    private readonly IMonotonicClock _mono;
    private readonly Func<string, int, bool> _isExcluded;
    private readonly bool _useTimers;

    private readonly TelemetryRingBuffer<TelemetrySample> _buffer = new(BufferCapacity);
    private readonly SessionHeat _heat = new();
    private readonly LinkedList<ForensicReport> _reports = new();
    private readonly object _gate = new();
    private readonly object _frameGate = new();
    private readonly object _pingGate = new();

    private System.Threading.Timer? _sampleTimer;
    private System.Threading.Timer? _powerTimer;
    private CancellationTokenSource? _cts;
    private int _tick;
    /// <summary>
    /// 0/1 re-entrancy flag that SampleOnce claims with Interlocked.Exchange.
    /// </summary>
    private int _busy;
    private bool _running;
    private bool _pingInFlight;

    private float _frameMaxSinceLast;
    /// <summary>
    /// -1 means no successful ping yet, or the last probe was lost.
    /// </summary>
    private float _pingMs = -1;
    private float _jitterMs;
    private bool _pingLost;
    private float _lastGoodPing = -1;
    private string? _topName;
    private float _topCpu;
    private string? _pagerName;
    private float _pagerRate;

    /// <summary>
    /// Negative infinity lets the first hitch after Start pass the cooldown check.
    /// </summary>
    private double _lastAutoReportSeconds = double.NegativeInfinity;

    public TelemetryEngineService(
        ISystemCounters counters, IProcessCpuSampler procs, IPinger pinger,
        IPowerSensor power, IClock clock, IMonotonicClock mono,
        Func<string, int, bool>? isExcluded = null, bool useTimers = true)
    {
        _counters = counters; _procs = procs; _pinger = pinger; _power = power;
        _clock = clock; _mono = mono;
        // With no predicate no process counts as excluded, whatever SampleTopConsumer makes of
        // that.
        _isExcluded = isExcluded ?? ((_, _) => false);
        _useTimers = useTimers;
    }

    public event EventHandler<ForensicReport>? ReportCreated;

    public bool IsRunning => _running;
    public SessionHeat Heat => _heat;
    public int SampleCount => _buffer.Count;

    public IReadOnlyList<ForensicReport> Reports
    {
        // Returns a copy taken under the lock, so callers can enumerate it while the sampler keeps
        // appending.
        get { lock (_gate) return new List<ForensicReport>(_reports); }
    }

    public void Start()
    {
        lock (_gate)
        {
            // A second Start while running does nothing and keeps the existing buffer and reports.
            if (_running) return;
            _running = true;
            _tick = 0;
            _buffer.Clear();
            _heat.Reset();
            _pingMs = -1; _jitterMs = 0; _pingLost = false; _lastGoodPing = -1;
            _topName = null; _topCpu = 0; _pagerName = null; _pagerRate = 0;
            _frameMaxSinceLast = 0;
            _lastAutoReportSeconds = double.NegativeInfinity;
            _cts = new CancellationTokenSource();

            // Failures to open are ignored; later Read failures in SampleOnce then leave those
            // readings at zero.
            try { _counters.Open(); } catch { }
            try { _procs.Open(); } catch { }

            if (_useTimers)
            {
                // The due time equals the period, so the first sample comes 250 ms after Start and
                // the first power reading after 2 s.
                _sampleTimer = new System.Threading.Timer(_ => SampleOnce(), null, SampleIntervalMs, SampleIntervalMs);
                _powerTimer = new System.Threading.Timer(_ => PowerTick(), null, PowerIntervalMs, PowerIntervalMs);
            }
        }
    }

    public void Stop()
    {
        CancellationTokenSource? cts;
        lock (_gate)
        {
            if (!_running) return;
            _running = false;
            // Disposing the timers stops new callbacks, but a callback already running may still
            // finish.
            _sampleTimer?.Dispose(); _powerTimer?.Dispose();
            _sampleTimer = _powerTimer = null;
            cts = _cts; _cts = null;
            try { _counters.Close(); } catch { }
            try { _procs.Close(); } catch { }
        }
        // Cancelling after the lock is released keeps cancellation callbacks from running while
        // _gate is held; a pending ping then ends without recording a result.
        try { cts?.Cancel(); } catch { }
        cts?.Dispose();
    }

    public void Dispose() => Stop();

    public void ReportFrameTime(double ms)
    {
        // Frames reported while stopped, NaN values and non-positive values are dropped.
        if (!_running || double.IsNaN(ms) || ms <= 0) return;
        // Only the worst frame since the last sample is kept; reports of 16, 55 and 17 ms leave
        // 55.
        lock (_frameGate) { if (ms > _frameMaxSinceLast) _frameMaxSinceLast = (float)ms; }
    }

    public void ReportFrameTimes(IEnumerable<double> frameTimesMs)
    {
        foreach (var ms in frameTimesMs) ReportFrameTime(ms);
    }

    public void RecordPingResult(PingResult result)
    {
        lock (_pingGate)
        {
            if (!result.Success)
            {
                // A lost probe keeps _lastGoodPing and _jitterMs, so the next success measures its
                // jitter against the last good round trip.
                _pingLost = true;
                _pingMs = -1;
                return;
            }
            float rtt = result.RoundTripTimeMs;
            if (_lastGoodPing >= 0)
            {
                float diff = Math.Abs(rtt - _lastGoodPing);
                // Exponential average with weight one half; with last 20 ms, new 30 ms and jitter
                // 4, the jitter becomes 4·0.5 + 10·0.5 = 7.
                _jitterMs = _jitterMs * 0.5f + diff * 0.5f;
            }
            _lastGoodPing = rtt;
            _pingMs = rtt;
            _pingLost = false;
        }
    }

    public void SampleOnce()
    {
        if (!_running) return;
        if (Interlocked.Exchange(ref _busy, 1) == 1) return; // an overlapping Timer tick is skipped
        try
        {
            // A plain increment is enough because the _busy guard lets only one SampleOnce run at
            // a time.
            int tick = _tick++;

            SystemCounterReading r = default;
            try { r = _counters.Read(); } catch { /* counters unavailable: keep zeros */ }

            // On the other ticks, the previous process and pager values are copied into each
            // sample unchanged.
            if (tick % ProcessEveryTicks == 0)
            {
                try
                {
                    var top = _procs.SampleTopConsumer(_isExcluded);
                    _topName = top?.Name;
                    _topCpu = (float)(top?.CpuPercent ?? 0);
                    var pager = _procs.LastTopPager;
                    _pagerName = pager?.Name;
                    _pagerRate = (float)(pager?.FaultsPerSec ?? 0);
                }
                catch { _topName = null; _topCpu = 0; _pagerName = null; _pagerRate = 0; }
            }

            if (tick % PingEveryTicks == PingOffsetTicks) StartPing();

            float frameMax;
            // Reading and resetting in one locked step means a frame reported in between lands in
            // exactly one sample.
            lock (_frameGate) { frameMax = _frameMaxSinceLast; _frameMaxSinceLast = 0; }

            var sample = new TelemetrySample
            {
                UtcTicks = _clock.UtcNow.Ticks,
                MaxCoreCpu = (float)(r.MaxCoreCpuPercent ?? 0),
                ContextSwitchesPerSec = (float)(r.ContextSwitchesPerSec ?? 0),
                DiskBusyPercent = (float)(r.DiskBusyPercent ?? 0),
                DiskQueue = (float)(r.DiskQueueLength ?? 0),
                PagesPerSec = (float)(r.PagesPerSec ?? 0),
                FrameMs = frameMax
            };
            lock (_pingGate)
            {
                sample.PingMs = _pingMs;
                sample.JitterMs = _jitterMs;
                sample.PingLost = _pingLost;
            }
            sample.TopProcess = _topName;
            sample.TopProcessCpu = _topCpu;
            sample.TopPager = _pagerName;
            sample.TopPagerFaultsPerSec = _pagerRate;

            _buffer.Add(sample);

            if (frameMax > HitchFrameMs)
            {
                double now = _mono.Seconds;
                // Hitches inside the cooldown are still stored in the buffer, but they produce no
                // report.
                if (now - _lastAutoReportSeconds >= AutoReportCooldownSeconds)
                {
                    _lastAutoReportSeconds = now;
                    // Runs on the sampling thread, so ReportCreated handlers also run there.
                    Analyze(sample.UtcTicks, frameMax);
                }
            }
        }
        catch
        {
            // never let the timer callback throw
        }
        finally
        {
            // Releases the re-entrancy guard even if sampling threw, so later ticks are not
            // skipped forever.
            Volatile.Write(ref _busy, 0);
        }
    }

    public void PowerTick()
    {
        if (!_running) return;
        double? pkg = null, gpu = null;
        try { pkg = _power.ReadCpuPackageWatts(); } catch { }
        try { gpu = _power.ReadGpuWatts(); } catch { }
        // _running is checked again under _gate so a Stop racing with the sensor reads cannot
        // update heat after the session has ended.
        lock (_gate) { if (_running) _heat.Update(pkg, gpu, _mono.Seconds); }
    }

    public ForensicReport? AnalyzeLastHitch()
    {
        var snap = _buffer.Snapshot();
        if (snap.Length == 0) return null;
        // If no sample in the buffer is a hitch, the newest sample is used as the reference time
        // and the frame stays null.
        long hitch = snap[^1].UtcTicks;
        double? frame = null;
        // The scan runs from newest to oldest, so the most recent hitch wins.
        for (int i = snap.Length - 1; i >= 0; i--)
        {
            if (snap[i].FrameMs > HitchFrameMs) { hitch = snap[i].UtcTicks; frame = snap[i].FrameMs; break; }
        }
        return Analyze(hitch, frame, snap);
    }

    private ForensicReport Analyze(long hitchTicks, double? frameMs, TelemetrySample[]? snap = null)
    {
        // The automatic path has no snapshot yet, so it takes a fresh one that already includes
        // the triggering sample.
        snap ??= _buffer.Snapshot();
        long from = hitchTicks - TimeSpan.FromSeconds(WindowBeforeSeconds).Ticks;
        long to = hitchTicks + TimeSpan.FromSeconds(WindowAfterSeconds).Ticks;
        var window = new List<TelemetrySample>();
        foreach (var s in snap) if (s.UtcTicks >= from && s.UtcTicks <= to) window.Add(s);

        // The translator receives local time; the window bounds above stay in UTC ticks.
        var hitchLocal = new DateTime(hitchTicks, DateTimeKind.Utc).ToLocalTime();
        var report = ForensicTranslator.Translate(window, hitchLocal, frameMs);

        lock (_gate)
        {
            // The oldest report is dropped once more than MaxReports are held.
            _reports.AddLast(report);
            while (_reports.Count > MaxReports) _reports.RemoveFirst();
        }
        // Exceptions thrown by a handler are swallowed; the report is still stored and returned.
        try { ReportCreated?.Invoke(this, report); } catch { }
        return report;
    }

    private void StartPing()
    {
        CancellationToken ct;
        lock (_pingGate)
        {
            // At most one ping is in flight at a time, and none starts after Stop has cleared
            // _cts.
            if (_pingInFlight || _cts == null) return;
            _pingInFlight = true;
            ct = _cts.Token;
        }
        // Fire-and-forget; PingAsync handles its own exceptions.
        _ = PingAsync(ct);
    }

    private async Task PingAsync(CancellationToken ct)
    {
        try
        {
            // Cancellation from Stop ends up in the OperationCanceledException catch, so stopping
            // does not record a lost ping; any other failure counts as lost.
            var r = await _pinger.PingAsync("1.1.1.1", 1000, ct).ConfigureAwait(false);
            RecordPingResult(r);
        }
        catch (OperationCanceledException) { }
        catch { RecordPingResult(new PingResult(false, 0, "error")); }
        finally
        {
            // Cleared in finally so the next ping tick can start a new probe whatever the outcome.
            lock (_pingGate) { _pingInFlight = false; }
        }
    }
}
