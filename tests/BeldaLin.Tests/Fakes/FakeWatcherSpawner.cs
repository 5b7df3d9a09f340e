using BeldaLin.Core.Watch;

namespace BeldaLin.Tests.Fakes;

/// <summary>Hands out NextPid for each start (null: the start fails).</summary>
public sealed class FakeWatcherSpawner : IWatcherSpawner
{
    public int? NextPid { get; set; } = 4242;
    public int Starts { get; private set; }
    public int? Start() { Starts++; return NextPid; }
}
