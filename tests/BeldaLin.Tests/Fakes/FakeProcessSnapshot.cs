/*
 * Snapshot returns a copy of Processes, so later test edits leave a snapshot already taken
 * unchanged.
 */
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Tests.Fakes;

public sealed class FakeProcessSnapshot : IProcessSnapshot
{
    public List<ProcSnap> Processes { get; } = new();
    public IReadOnlyList<ProcSnap> Snapshot() => Processes.ToList();
}
