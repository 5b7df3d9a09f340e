namespace BeldaLin.Core.Abstractions;

/// <summary>
/// A clock that never jumps with the wall clock.
/// </summary>
public interface IMonotonicClock
{
    /// <summary>Seconds since an arbitrary fixed point.</summary>
    double Seconds { get; }
}
