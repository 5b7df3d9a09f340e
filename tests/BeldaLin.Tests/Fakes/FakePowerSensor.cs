/*
 * Each read returns the CPU or GPU watts the test last set, or null until one is set.
 */
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Tests.Fakes;

public sealed class FakePowerSensor : IPowerSensor
{
    public double? CpuWatts { get; set; }
    public double? GpuWatts { get; set; }
    public double? ReadCpuPackageWatts() => CpuWatts;
    public double? ReadGpuWatts() => GpuWatts;
}
