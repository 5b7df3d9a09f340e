/*
 * Keeps the pid set from a build delegate for up to MaxAge (2 s) and rebuilds it lazily on the
 * first query after it expires. The clock is injectable and defaults to Environment.TickCount64
 * milliseconds. The GameGuard constructor builds from BuildDeniedPids.
 */
namespace BeldaLin.Core.Protection;

public sealed class GamePidCache
{
    public static readonly TimeSpan MaxAge = TimeSpan.FromSeconds(2);

    private readonly Func<ISet<int>> _build;
    private readonly Func<long> _nowMs;
    private ISet<int>? _pids;
    private long _builtAtMs;
    private readonly object _lock = new();

    public GamePidCache(Func<ISet<int>> build, Func<long>? nowMs = null)
    {
        _build = build ?? throw new ArgumentNullException(nameof(build));
        _nowMs = nowMs ?? (() => Environment.TickCount64);
    }

    public GamePidCache(GameGuard guard, Func<long>? nowMs = null)
        : this(() => (guard ?? throw new ArgumentNullException(nameof(guard))).BuildDeniedPids(), nowMs)
    {
    }

    public bool IsGameProcess(int pid)
    {
        lock (_lock)
        {
            var now = _nowMs();
            // Rebuilds on first use or at 2000 ms of age or more. For example, a set built at 1000
            // serves a query at 2999, and a query at 3000 rebuilds. The build runs inside the
            // lock, so concurrent callers wait. If it throws, the previous set and time are left
            // unchanged.
            if (_pids == null || (now - _builtAtMs) >= (long)MaxAge.TotalMilliseconds)
            {
                _pids = _build();
                _builtAtMs = now;
            }

            return _pids.Contains(pid);
        }
    }
}
