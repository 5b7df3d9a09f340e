using System;
using System.Threading;
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.Beta;

/// <summary>
/// Wires the GPU-adaptive downshift machine to a real power plan: while the lobby toggle is
/// on and the user is in a low-power plan, sustained low GPU load downshifts to Balanced,
/// and the original plan is restored when GPU load climbs back. The original plan is
/// recorded and restored only if it isn't already Balanced.
/// </summary>
public sealed class LobbyPowerCoordinator : IDisposable
{
    /// <summary>
    /// The built-in Windows Balanced scheme GUID; all comparisons against it ignore case.
    /// </summary>
    public const string BalancedGuid = "381b4222-f694-41f0-9685-ff5bb260df2e";

    private readonly IGpuLoadReader _gpu;
    private readonly IPowerControl _power;
    private readonly IMonotonicClock _clock;
    private readonly LobbyDownshiftMachine _machine;
    private readonly bool _useTimer;
    private readonly object _gate = new();

    private Timer? _timer;
    private string? _originalPlan;
    private bool _running;

    public LobbyPowerCoordinator(IGpuLoadReader gpu, IPowerControl power, IMonotonicClock clock,
        LobbyDownshiftMachine? machine = null, bool useTimer = true)
    {
        _gpu = gpu; _power = power; _clock = clock;
        _machine = machine ?? new LobbyDownshiftMachine();
        _useTimer = useTimer;
    }

    public bool Enabled { get; set; }
    public bool IsDownshifted => _machine.IsDownshifted;
    public string? OriginalPlan => _originalPlan;

    public void Start()
    {
        lock (_gate)
        {
            if (_running) return;
            _running = true;
            _machine.Reset();
            // Open failures are swallowed so the coordinator still runs and ReadPercent failures
            // become null samples.
            try { _gpu.Open(); } catch { /* absent GPU is fine */ }
            if (_useTimer)
            {
                _timer = new Timer(_ => Tick(), null, 1000, 1000);
            }
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            if (!_running) return;
            _running = false;
            _timer?.Dispose(); _timer = null;
            // Restore runs before the machine reset, while _originalPlan is still known.
            RestoreIfNeeded();
            _machine.Reset();
            try { _gpu.Close(); } catch { }
        }
    }

    /// <summary>One sampling pass. Public so tests can drive it deterministically.</summary>
    public void Tick()
    {
        lock (_gate)
        {
            // Re-check after acquiring the lock: the background timer can have a Tick queued
            // behind us (or already running one) when Stop/Dispose ran. Without this guard a
            // stale Tick would call SetActiveScheme on a coordinator that has been shut down -
            // which surfaces as an unhandled exception on the thread-pool timer callback,
            // hard-crashing the process. (Its RestoreOriginal branch was already guarded by
            // RestoreIfNeeded's own re-check.)
            if (!_running) return;
            if (!Enabled)
            {
                // Toggling off while downshifted restores the original plan.
                if (_machine.IsDownshifted || _originalPlan is not null)
                {
                    RestoreIfNeeded();
                    _machine.Reset();
                }
                return;
            }

            double? gpu;
            // A failed read counts as no sample, which the machine treats as no action and leaves
            // any hold timer untouched.
            try { gpu = _gpu.ReadPercent(); } catch { gpu = null; }

            var action = _machine.Update(gpu, _clock.Seconds);
            try
            {
                if (action == DownshiftAction.DownshiftToBalanced)
                {
                    var active = _power.GetActiveSchemeGuid();
                    // Recording Balanced as the original would make a later restore a no-op, so
                    // the downshift is abandoned instead.
                    if (string.Equals(active, BalancedGuid, StringComparison.OrdinalIgnoreCase))
                    {
                        // Already on Balanced; nothing to record or restore.
                        _machine.Reset();
                        return;
                    }
                    // The original plan is recorded before switching so a failed SetActiveScheme
                    // leaves it for the catch to clear.
                    _originalPlan = active;
                    _power.SetActiveScheme(BalancedGuid);
                }
                else if (action == DownshiftAction.RestoreOriginal)
                {
                    RestoreIfNeeded();
                }
            }
            catch
            {
                // Service flakiness is never allowed to take down the lobby.
                _machine.Reset();
                // Clearing the record after a failure means the plan is never restored to
                // something captured mid-error.
                _originalPlan = null;
            }
        }
    }

    private void RestoreIfNeeded()
    {
        var p = _originalPlan;
        if (p is null) return;
        // Cleared before the attempt, so a failing restore is tried only once.
        _originalPlan = null;
        try
        {
            // The original is reapplied only if the machine is still on Balanced; if the user
            // picked another plan meanwhile, that choice is kept.
            if (string.Equals(_power.GetActiveSchemeGuid(), BalancedGuid, StringComparison.OrdinalIgnoreCase))
                _power.SetActiveScheme(p);
        }
        catch { }
    }

    /// <summary>
    /// Disposing is the same as stopping, so the downshifted plan is restored on dispose too.
    /// </summary>
    public void Dispose() => Stop();
}
