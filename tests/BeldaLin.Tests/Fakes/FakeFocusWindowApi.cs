/*
 * Answers window queries from a dictionary of handle to process id and class, and records each
 * handle brought to the front.
 */
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Tests.Fakes;

public sealed class FakeFocusWindowApi : IFocusWindowApi
{
    public Dictionary<nint, (int Pid, string Class)> Windows { get; } = new();
    public FocusKeys Keys { get; set; }
    public List<nint> Foregrounded { get; } = new();

    public bool WindowExists(nint hwnd) => Windows.ContainsKey(hwnd);
    /// <summary>
    /// Windows never report as minimized.
    /// </summary>
    public bool IsMinimized(nint hwnd) => false;
    /// <summary>
    /// An unknown handle reads process id 0 and an empty class.
    /// </summary>
    public int GetWindowProcessId(nint hwnd) => Windows.TryGetValue(hwnd, out var w) ? w.Pid : 0;
    public string GetWindowClass(nint hwnd) => Windows.TryGetValue(hwnd, out var w) ? w.Class : string.Empty;
    /// <summary>
    /// Every call is recorded, including repeats, and always succeeds.
    /// </summary>
    public bool SetForeground(nint hwnd) { Foregrounded.Add(hwnd); return true; }
    public FocusKeys SampleKeys() => Keys;
}
