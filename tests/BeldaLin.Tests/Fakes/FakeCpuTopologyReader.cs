using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Models;

namespace BeldaLin.Tests.Fakes;

/// <summary>The CPU layout the test sets; by default four cores with no L3 groups.</summary>
public sealed class FakeCpuTopologyReader : ICpuTopologyReader
{
    public CpuTopology Topology { get; set; } = new("Test CPU", "AMD", 4, 4,
        Enumerable.Range(0, 4).Select(c => new CoreInfo(c, new[] { c }, false, 0)).ToList(), Array.Empty<CacheGroup>());
    public CpuTopology Read() => Topology;
}
