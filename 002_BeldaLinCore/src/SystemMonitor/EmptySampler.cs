/*
 * Implements ISystemSampler with no monitoring: Start, Stop and Dispose do nothing, and Sample
 * always returns nulls and empty arrays.
 */
namespace BeldaLin.Core.SystemMonitor;

public sealed class EmptySampler : ISystemSampler
{
    public void Start() { }
    public void Stop() { }
    public void Dispose() { }
    public SystemSnapshot Sample() => new(null, Array.Empty<double>(), null, null, null, null, null, null, null, null, null, null, Array.Empty<ProcessUsage>(), Array.Empty<ProcessUsage>(), Array.Empty<DriveUsage>(), null, null);
}
