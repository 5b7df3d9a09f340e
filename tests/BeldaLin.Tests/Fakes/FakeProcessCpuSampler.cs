/*
 * Every sample returns the preset Top, ignoring the exclusion filter; Open and Close do nothing.
 */
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Tests.Fakes;

public sealed class FakeProcessCpuSampler : IProcessCpuSampler
{
    public TopProcess? Top { get; set; }
    public void Open() { }
    public void Close() { }
    public TopProcess? SampleTopConsumer(Func<string, int, bool> isExcluded) => Top;
}
