/*
 * Runs a library scan in the background after startup and again on a fixed interval, and refreshes
 * news after every scan the library reports. Start waits a delay, 15 seconds by default, runs a
 * one-shot startup scan, then creates a 30-minute recheck timer whether or not the scan succeeded,
 * unless cancellation or disposal came first. Dispose cancels the token source and tears down the
 * timer under a lock, and the same lock and the disposed flag stop a late Start from creating a
 * timer afterwards.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using BeldaLin.Core.Companion.Library;

namespace BeldaLin.Core.Companion;

public class CompanionStartup : IDisposable
{
    public static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(15);
    public static readonly TimeSpan RecheckEvery = TimeSpan.FromMinutes(30);

    private readonly LibraryService _library;
    private readonly NewsRefresher _news;
    private int _started;
    private int _startupScanDone;
    private CancellationTokenSource? _cts;
    private Timer? _timer;
    // Dispose() cancels then disposes the timer; Start() can be in flight concurrently.
    private readonly object _timerLock = new();
    private bool _disposed;

    public CompanionStartup(LibraryService library, NewsRefresher news)
    {
        _library = library ?? throw new ArgumentNullException(nameof(library));
        _news = news ?? throw new ArgumentNullException(nameof(news));

        // Any library scan (startup, recheck, or manual rescan) → refresh news once.
        _library.Scanned += OnScanned;
    }

    /// <summary>Begin background startup scan + periodic recheck (idempotent).</summary>
    public void Start(TimeSpan? delay = null)
    {
        // Only the first call gets past this exchange; later calls return at once.
        if (Interlocked.Exchange(ref _started, 1) != 0)
            return;

        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(delay ?? StartupDelay, ct);
                await RunStartupScanAsync(ct);
            }
            catch
            {
                // best-effort background work
            }
            finally
            {
                // Runs in finally so a failed startup scan still schedules rechecks; a cancelled
                // delay is turned away inside StartRecheckTimer.
                StartRecheckTimer(ct);
            }
        }, ct);
    }

    private void StartRecheckTimer(CancellationToken ct)
    {
        lock (_timerLock)
        {
            if (_disposed || ct.IsCancellationRequested || _timer is not null)
                return;

            // Timer callback stays sync; the recheck is fire-and-forget.
            _timer = new Timer(
                _ => _ = RecheckAsync(ct),
                state: null,
                dueTime: RecheckEvery,
                period: RecheckEvery);
        }
    }

    /// <summary>One-shot startup scan (exposed for tests).</summary>
    public async Task RunStartupScanAsync(CancellationToken ct = default)
    {
        // This flag is separate from the one in Start, so a direct call and the Start path
        // together still scan only once.
        if (Interlocked.Exchange(ref _startupScanDone, 1) != 0)
            return;

        // The scan is told whether the library currently holds no games.
        var libraryEmpty = _library.AllGames.Count == 0;

        await _library.ScanAsync(libraryEmpty, ct);
    }

    public async Task RecheckAsync(CancellationToken ct = default)
    {
        try
        {
            await _library.ScanAsync(_library.AllGames.Count == 0, ct);
        }
        catch
        {
            // best-effort
        }
    }

    /// <summary>
    /// Called for every scan, including manual rescans. It returns at once; the news refresh runs
    /// on the thread pool and its failures are swallowed.
    /// </summary>
    private void OnScanned()
    {
        _ = Task.Run(async () =>
        {
            try
            {
                await _news.RefreshNowAsync();
            }
            catch
            {
                // best-effort (not signed in / offline / etc.)
            }
        });
    }

    public void Dispose()
    {
        _library.Scanned -= OnScanned;
        lock (_timerLock)
        {
            if (_disposed)
                return;
            _disposed = true;
            _cts?.Cancel();
            _timer?.Dispose();
            _timer = null;
        }
    }
}
