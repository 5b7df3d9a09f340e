namespace BeldaLin.Core.Scan;

/// <summary>
/// Lets one scan run at a time, and the startup scan at most once.
/// </summary>
public sealed class ScanRunGate
{
    private int _running;
    private int _startupClaimed;

    public bool IsRunning => Volatile.Read(ref _running) != 0;

    /// <summary>Runs the scan unless one is running; false when refused.</summary>
    public async Task<bool> TryRunAsync(Func<Task> scan)
    {
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0) return false;
        try { await scan(); }
        finally { Volatile.Write(ref _running, 0); }
        return true;
    }

    /// <summary>
    /// The first call runs the startup scan, or, when a scan already runs, lets that one stand for
    /// it; later calls do nothing.
    /// </summary>
    public Task RunStartupOnceAsync(Func<Task> scan) =>
        Interlocked.Exchange(ref _startupClaimed, 1) == 0 ? TryRunAsync(scan) : Task.CompletedTask;
}
