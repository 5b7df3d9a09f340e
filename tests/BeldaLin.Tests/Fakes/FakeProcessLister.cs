using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Models;

namespace BeldaLin.Tests.Fakes;

/// <summary>
/// Lists the live processes of a FakeProcessControl; a row the caller may not open comes back
/// without path and start time, as the real lister leaves it.
/// </summary>
public sealed class FakeProcessLister(FakeProcessControl control) : IProcessLister
{
    public IReadOnlyList<RunningProcess> List(Func<string, int, bool>? canOpen = null,
        Func<IReadOnlyList<RunningProcess>, ISet<int>>? neverOpen = null)
    {
        var live = control.Procs.Values.Where(p => p.Alive).Select(p => p.Row).ToList();
        var never = neverOpen?.Invoke(live.Select(Unopened).ToList()) ?? new HashSet<int>();
        return live.Select(p => (canOpen?.Invoke(p.Name, p.Pid) ?? true) && !never.Contains(p.Pid) ? p : Unopened(p)).ToList();
    }

    private static RunningProcess Unopened(RunningProcess p) => p with { Path = "", StartTime = null };
}
