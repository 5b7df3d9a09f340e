using BeldaLin.Core.Abstractions;

namespace BeldaLin.Tests.Fakes;

/// <summary>Timer requests held in memory; the finest held one is in force.</summary>
public sealed class FakeTimerResolution : ITimerResolution
{
    public List<uint> Held { get; } = new();
    public uint Current => Held.Count > 0 ? Held.Min() : 156250;
    public TimerResolutionInfo Query() => new(156250, 5000, Current);
    public uint Request(uint resolution) { Held.Add(resolution); return Current; }
    public uint Release(uint resolution) { Held.Remove(resolution); return Current; }
    public void KeepHonouredWhenMinimized() { }
}
