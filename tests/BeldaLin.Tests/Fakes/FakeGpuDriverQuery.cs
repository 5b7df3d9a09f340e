using BeldaLin.Core.Abstractions;

namespace BeldaLin.Tests.Fakes;

/// <summary>The installed GPUs and driver versions the test sets.</summary>
public sealed class FakeGpuDriverQuery : IGpuDriverQuery
{
    public List<GpuDriverInfo> Drivers { get; } = new();
    public IReadOnlyList<GpuDriverInfo> GetGpuDrivers() => Drivers;
}
