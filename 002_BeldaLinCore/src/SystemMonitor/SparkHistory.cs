namespace BeldaLin.Core.SystemMonitor;

/// <summary>
/// Bounded FIFO of recent samples for inline sparklines. Pure data — no UI, no timer.
/// Capacity fixes the sample width (at 1 Hz, 60 = one minute of history).
/// </summary>
public sealed class SparkHistory
{
    public int Capacity { get; }
    private readonly Queue<double> _values = new();

    public SparkHistory(int capacity = 60)
    {
        // Zero would make every Add drop its own sample immediately, so it is rejected here.
        if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity));
        Capacity = capacity;
    }

    public int Count => _values.Count;

    /// <summary>Appends a sample, dropping the oldest once Capacity is exceeded. NaN → 0.</summary>
    public void Add(double value)
    {
        // NaN becomes 0 but infinities pass through unchanged.
        if (double.IsNaN(value)) value = 0; // never feed NaN to the renderer
        _values.Enqueue(value);
        while (_values.Count > Capacity) _values.Dequeue();
    }

    public void Clear() => _values.Clear();

    /// <summary>Snapshot oldest→newest, copied at the call so callers can iterate safely.</summary>
    public IReadOnlyList<double> ToList() => _values.ToArray();
}
