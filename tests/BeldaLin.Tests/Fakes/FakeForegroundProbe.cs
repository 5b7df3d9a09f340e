/*
 * Reports the foreground window the test sets, and counts only its process as having a visible
 * window.
 */
using BeldaLin.Core.Sleep;

namespace BeldaLin.Tests.Fakes;

public sealed class FakeForegroundProbe : IForegroundProbe
{
    public ForegroundWindowInfo? Current { get; set; }
    /// <summary>
    /// With Current unset this returns null despite the `!`.
    /// </summary>
    public ForegroundWindowInfo Get() => Current!;
    public bool HasVisibleWindow(int pid) => Current?.Pid == pid;
}
