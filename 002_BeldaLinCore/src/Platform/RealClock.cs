using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.Platform;

/// <summary>
/// IClock backed by the system clock.
/// </summary>
public sealed class RealClock : IClock
{
    public DateTime UtcNow => DateTime.UtcNow;
}
