using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.Performance;

/// <summary>
/// A capture of the game's presents: Start on the game's PIDs, Drain the present timestamps (ms)
/// gathered since the last call, Stop at the game's end.
/// </summary>
public interface IFrameTimeSource : IDisposable
{
    bool IsAvailable { get; }
    /// <summary>Why the source can't capture, or null.</summary>
    string? ErrorMessage { get; }
    CaptureStatus Status { get; }
    void Start(IReadOnlySet<int> targetPids);
    void Stop();
    IReadOnlyList<double> Drain();
}
