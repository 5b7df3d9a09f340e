/*
 * GPU load that returns whatever Percent holds, null by default; opening and closing do nothing.
 */
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Tests.Fakes;

public sealed class FakeGpuLoadReader : IGpuLoadReader
{
    public double? Percent { get; set; }
    public void Open() { }
    public void Close() { }
    public double? ReadPercent() => Percent;
}
