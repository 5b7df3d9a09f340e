using BeldaLin.Core.Sleep;

namespace BeldaLin.Tests.Fakes;

public sealed class FakeLoadProbe : ILoadProbe
{
    /// <summary>The load each pid reads; a pid not listed reads unknown.</summary>
    public Dictionary<int, LoadSample> Loads { get; } = new();
    public LoadSample Read(int pid, string processName) => Loads.GetValueOrDefault(pid, new LoadSample(null, null));
    public void Release() { }
}
