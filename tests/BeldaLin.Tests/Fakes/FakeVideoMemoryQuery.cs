/*
 * Reports one preset adapter unless Adapter is set to null; the sizes are 8, 7, 1 and 6 GiB, since
 * n << 30 is n GiB.
 */
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Tests.Fakes;

public sealed class FakeVideoMemoryQuery : IVideoMemoryQuery
{
    public VideoMemoryStatus? Adapter { get; set; } = new("Test GPU", 8UL << 30, 7UL << 30, 1UL << 30, 6UL << 30);
    public VideoMemoryStatus? GetPrimaryGamingAdapter() => Adapter;
}
