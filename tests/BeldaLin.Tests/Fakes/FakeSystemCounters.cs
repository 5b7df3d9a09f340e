/*
 * Read returns the reading the test last set; Open and Close do nothing.
 */
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Tests.Fakes;

public sealed class FakeSystemCounters : ISystemCounters
{
    public SystemCounterReading Reading { get; set; }
    public void Open() { }
    public void Close() { }
    public SystemCounterReading Read() => Reading;
}
