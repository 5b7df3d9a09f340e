using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Models;

namespace BeldaLin.Tests.Fakes;

public sealed class FakeProcessLister : IProcessLister
{
    public List<RunningProcess> Processes { get; } = new();
    public IReadOnlyList<RunningProcess> List(
        Func<string, int, bool>? canOpen = null,
        Func<IReadOnlyList<RunningProcess>, ISet<int>>? neverOpen = null) => Processes.ToList();
}
