/*
 * Memory status the test sets, by default two sizes of 16 GiB and 8 GiB.
 */
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Tests.Fakes;

public sealed class FakeMemoryQuery : IMemoryQuery
{
    public MemoryStatus Status { get; set; } = new(16UL << 30, 8UL << 30);
    public MemoryStatus GetMemoryStatus() => Status;
}
