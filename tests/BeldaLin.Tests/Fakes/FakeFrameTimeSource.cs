/*
 * Frame capture that records the process ids it was started with and hands out the presents the
 * test queued.
 */
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Performance;

namespace BeldaLin.Tests.Fakes;

/// <summary>A frame source whose presents the test supplies; Start fails when told to.</summary>
public sealed class FakeFrameTimeSource : IFrameTimeSource
{
    public bool IsAvailable { get; set; } = true;
    public string? ErrorMessage { get; set; }
    public CaptureStatus Status { get; set; }
    public bool FailOnStart { get; set; }
    public bool Running { get; private set; }
    public IReadOnlySet<int>? StartedWith { get; private set; }
    public List<double> Presents { get; } = new();

    /// <summary>
    /// A failed start sets the SessionFailed status and leaves Running false; a good one sets
    /// Recording.
    /// </summary>
    public void Start(IReadOnlySet<int> targetPids)
    {
        StartedWith = targetPids;
        Status = FailOnStart ? CaptureStatus.SessionFailed : CaptureStatus.Recording;
        Running = !FailOnStart;
    }

    public void Stop() => Running = false;

    /// <summary>
    /// Returns the queued presents and empties the list, so each one is handed out once.
    /// </summary>
    public IReadOnlyList<double> Drain()
    {
        var drained = Presents.ToArray();
        Presents.Clear();
        return drained;
    }

    public void Dispose() => Running = false;
}
