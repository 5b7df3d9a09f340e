namespace BeldaLin.Core.Abstractions;

/// <summary>
/// The system timer resolution, in 100-nanosecond units.
/// </summary>
public interface ITimerResolution
{
    TimerResolutionInfo Query();
    /// <summary>Requests a resolution and returns the one granted.</summary>
    uint Request(uint resolution);
    /// <summary>Releases an earlier request and returns the resolution now in force.</summary>
    uint Release(uint resolution);
    /// <summary>Keeps the request honoured while the program's window is minimised.</summary>
    void KeepHonouredWhenMinimized();
}
