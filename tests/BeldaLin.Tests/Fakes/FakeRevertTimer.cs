/*
 * Start stores each callback with a fresh handle and returns that handle, ignoring the delay.
 * Elapse fires every stored callback whose handle is not disposed and marks that handle disposed
 * first, so a second Elapse does not fire it again.
 */
using BeldaLin.Core.Display;

namespace BeldaLin.Tests.Fakes;

/// <summary>Countdowns that end only when a test calls Elapse; a disposed one never fires.</summary>
public sealed class FakeRevertTimer : IRevertTimer
{
    private readonly List<(Action OnElapsed, Handle Handle)> _started = new();

    public IDisposable Start(TimeSpan delay, Action onElapsed)
    {
        var handle = new Handle();
        _started.Add((onElapsed, handle));
        return handle;
    }

    public void Elapse()
    {
        foreach (var (onElapsed, handle) in _started.ToList())
            if (!handle.Disposed) { handle.Disposed = true; onElapsed(); }
    }

    private sealed class Handle : IDisposable
    {
        public bool Disposed { get; set; }
        public void Dispose() => Disposed = true;
    }
}
