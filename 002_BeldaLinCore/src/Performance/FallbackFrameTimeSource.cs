namespace BeldaLin.Core.Performance;

using BeldaLin.Core.Abstractions;
using BeldaLin.Core.SystemMonitor;

/// <summary>
/// FrameTimeSource con failover:
/// el primario (PresentMon, ETW) se usa cuando está disponible; si no arranca
/// (proceso desaparece, ETW rechazado por una sesión preexistente), arranca el
/// fallback sobre la MISMA lista de PIDs. Puro — primario y fallback se inyectan.
/// </summary>
public sealed class FallbackFrameTimeSource : IFrameTimeSource, IDisposable
{
    /// <summary>
    /// Least time between gate rechecks during Drain.
    /// </summary>
    private const double GateRecheckIntervalSeconds = 3;

    private readonly object _lock = new();
    private readonly IFrameTimeSource _primary;
    private readonly IFrameTimeSource _fallback;
    private IFrameTimeSource _active;
    private bool _blocked;
    private string? _blockedReason;
    private bool _running;
    private DateTime _lastGateCheck = DateTime.MinValue;

    /// <summary>
    /// Gate evaluado en <see cref="Start"/> y cada ≥3 s
    /// durante Drain — si bloquea, la captura se detiene y la fuente queda inerte.
    /// null = sin gate (tests puros).
    /// </summary>
    public Func<GateDecision>? Gate { get; set; }

    /// <summary>Decisión vigente del gate (null sin gate) — consumida por los consumidores de FrameTimeSource.</summary>
    public bool IsBlocked { get { lock (_lock) return _blocked; } }

    public FallbackFrameTimeSource(IFrameTimeSource primary, IFrameTimeSource fallback)
    {
        _primary = primary ?? throw new ArgumentNullException(nameof(primary));
        _fallback = fallback ?? throw new ArgumentNullException(nameof(fallback));
        // The first pick is only a guess; Start chooses again on each call.
        _active = _primary.IsAvailable ? _primary : _fallback;
    }

    public bool IsAvailable { get { lock (_lock) return !_blocked && _active.IsAvailable; } }
    public string? ErrorMessage { get { lock (_lock) return _blocked ? _blockedReason : _active.ErrorMessage; } }
    public CaptureStatus Status { get { lock (_lock) return _blocked ? CaptureStatus.NotStarted : _active.Status; } }

    /// <summary>Seam de diagnóstico: fuente activa actual.</summary>
    public IFrameTimeSource ActiveSource { get { lock (_lock) return _active; } }
    public IFrameTimeSource Primary => _primary;
    public IFrameTimeSource Fallback => _fallback;

    /// <summary>Forwarding al primario ETW.</summary>
    public string? DetectedGameExe
    {
        get { lock (_lock) return (_primary as PresentMonFrameTimeSource)?.DetectedGameExe; }
        set { lock (_lock) if (_primary is PresentMonFrameTimeSource p) p.DetectedGameExe = value; }
    }

    public void Start(IReadOnlySet<int> targetPids)
    {
        lock (_lock)
        {
            // Each Start clears any earlier block, so a blocked source can recover by being
            // started again.
            _blocked = false; _blockedReason = null;
            var decision = Gate?.Invoke() ?? GateDecision.Allow;
            _lastGateCheck = DateTime.UtcNow;
            if (decision != GateDecision.Allow)
            {
                // Bloqueado — contrato inerte (cero trazas, IsAvailable false).
                StopActive();
                _blocked = true; _blockedReason = PresentMonGate.Reason(decision);
                _running = false;
                return;
            }
            _running = true;
            if (_primary.IsAvailable)
            {
                _active = _primary;
                _primary.Start(targetPids);
                // The primary can accept Start yet fail its session; that also counts as a failed
                // start.
                if (!_primary.IsAvailable || _primary.Status == CaptureStatus.SessionFailed)
                {
                    // Falló el arranque del primario → fallback sobre la misma lista.
                    try { _primary.Stop(); } catch { }
                    _active = _fallback;
                    _fallback.Start(targetPids);
                }
            }
            else
            {
                _active = _fallback;
                _fallback.Start(targetPids);
            }
        }
    }

    public void Stop()
    {
        lock (_lock) { _running = false; StopActive(); }
    }

    private void StopActive() { try { _active.Stop(); } catch { } }

    public IReadOnlyList<double> Drain()
    {
        lock (_lock)
        {
            // Blocked stays inert: it stops again and yields no samples until the next Start.
            if (_blocked) { StopActive(); return Array.Empty<double>(); }
            // Re-evaluación periódica (cada ≥3 s) durante el drenado.
            if (_running && Gate != null && DateTime.UtcNow - _lastGateCheck >= TimeSpan.FromSeconds(GateRecheckIntervalSeconds))
            {
                _lastGateCheck = DateTime.UtcNow;
                // A refusal here stops capture but does not set _blocked, so IsAvailable and
                // Status keep reporting the active source.
                if (Gate() != GateDecision.Allow)
                {
                    try { _active.Stop(); } catch { }
                    _running = false;
                }
            }
            // Still drains after a stop in the same call, so samples already buffered are
            // returned.
            return _active.Drain();
        }
    }

    public void Dispose()
    {
        // Both sources are disposed, not only the active one; the gate is not consulted.
        lock (_lock) { _primary.Dispose(); _fallback.Dispose(); }
    }
}
