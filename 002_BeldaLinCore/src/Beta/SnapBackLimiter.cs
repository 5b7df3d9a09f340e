namespace BeldaLin.Core.Beta;

/// <summary>
/// Caps how often the Focus Lock snaps focus back from one app: at most
/// <c>maxSnaps</c> within <c>window</c>, so an app that keeps grabbing focus is not fought forever.
/// </summary>
public sealed class SnapBackLimiter
{
    private readonly int _maxSnaps;
    private readonly TimeSpan _window;
    private readonly Dictionary<string, Queue<DateTime>> _snaps = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _gate = new();

    public SnapBackLimiter(int maxSnaps = 3, TimeSpan? window = null)
    {
        _maxSnaps = maxSnaps;
        _window = window ?? TimeSpan.FromSeconds(30);
    }

    public void Reset()
    {
        lock (_gate) _snaps.Clear();
    }

    /// <summary>True, and counted, when <paramref name="key"/> still has a snap-back left.</summary>
    public bool TryAcquire(string key, DateTime nowUtc)
    {
        lock (_gate)
        {
            if (!_snaps.TryGetValue(key, out var times)) _snaps[key] = times = new Queue<DateTime>();
            while (times.Count > 0 && nowUtc - times.Peek() > _window) times.Dequeue();
            if (times.Count >= _maxSnaps) return false;
            times.Enqueue(nowUtc);
            return true;
        }
    }
}
