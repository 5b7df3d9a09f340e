using BeldaLin.Core.SystemMonitor;

namespace BeldaLin.Tests.Fakes;

/// <summary>
/// Start and Stop only flip Running, and Dispose also clears it. Each Sample adds one to Samples
/// and returns Next, which starts as an EmptySampler snapshot.
/// </summary>
public sealed class FakeSystemSampler : ISystemSampler
{
    public bool Running { get; private set; }
    public int Samples { get; private set; }
    public SystemSnapshot Next { get; set; } = new EmptySampler().Sample();
    public void Start() => Running = true;
    public void Stop() => Running = false;
    public void Dispose() => Running = false;
    public SystemSnapshot Sample() { Samples++; return Next; }
}
