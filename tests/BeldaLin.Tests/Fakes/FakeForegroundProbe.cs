using BeldaLin.Core.Sleep;

namespace BeldaLin.Tests.Fakes;

public sealed class FakeForegroundProbe : IForegroundProbe
{
    public ForegroundWindowInfo? Current { get; set; }
    /// <summary>Pids with a visible window besides the foreground one.</summary>
    public HashSet<int> VisiblePids { get; } = new();
    public ForegroundWindowInfo Get() => Current!;
    public bool HasVisibleWindow(int pid) => VisiblePids.Contains(pid) || Current?.Pid == pid;
}
