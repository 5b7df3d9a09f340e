using BeldaLin.Core.Abstractions;

namespace BeldaLin.Tests.Fakes;

/// <summary>Start times of the running watcher-image processes, by PID.</summary>
public sealed class FakeProcessStartTimeQuery : IProcessStartTimeQuery
{
    public Dictionary<int, DateTime> Running { get; } = new();
    public DateTime? GetStartTimeUtc(int pid) => Running.TryGetValue(pid, out var t) ? t : null;
}
