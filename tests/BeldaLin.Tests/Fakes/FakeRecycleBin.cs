/*
 * Query reports the preset size and count; Empty sets both to zero and reports success.
 */
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Tests.Fakes;

public sealed class FakeRecycleBin : IRecycleBin
{
    public long SizeBytes { get; set; }
    public long ItemCount { get; set; }
    public (long SizeBytes, long ItemCount)? Query() => (SizeBytes, ItemCount);
    public bool Empty() { SizeBytes = 0; ItemCount = 0; return true; }
}
