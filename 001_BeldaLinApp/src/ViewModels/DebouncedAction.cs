namespace BeldaLin.App.ViewModels;

/// <summary>
/// Runs an action once after a quiet delay: each Trigger restarts the one timer the factory makes,
/// and Flush runs a pending action at once.
/// </summary>
public sealed class DebouncedAction
{
    private readonly Action _action;
    private readonly TimeSpan _delay;
    private readonly Func<TimeSpan, Action, IDisposable> _timerFactory;
    private readonly object _gate = new();
    private IDisposable? _timer;
    private bool _pending;

    /// <param name="timerFactory">Starts a one-shot timer that calls the given callback after the delay.</param>
    public DebouncedAction(Action action, TimeSpan delay, Func<TimeSpan, Action, IDisposable> timerFactory)
    {
        _action = action;
        _delay = delay;
        _timerFactory = timerFactory;
    }

    public void Trigger()
    {
        lock (_gate)
        {
            _pending = true;
            _timer?.Dispose();
            _timer = _timerFactory(_delay, Fire);
        }
    }

    public void Flush()
    {
        lock (_gate)
        {
            _timer?.Dispose();
            _timer = null;
        }
        Fire();
    }

    private void Fire()
    {
        lock (_gate)
        {
            if (!_pending)
            {
                return;
            }
            _pending = false;
        }
        _action();
    }
}
