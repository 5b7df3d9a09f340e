/*
 * Reads foreground window data through user32 calls. Get returns the pid, executable name, window
 * and monitor rectangles and a caption flag, or null when any read fails, when the window is
 * hidden or minimised, or when the name cannot be resolved. HasVisibleWindow enumerates top-level
 * windows to find a visible, unminimised window of a given process. Names come from a
 * ProcessNameCache built over the snapshot's Snapshot method, so consecutive calls for the same
 * pid reuse the resolved name.
 */
using System;
using System.Runtime.InteropServices;
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.Sleep;

/// <summary>
/// Reads the current foreground window: owning pid, process name, window and monitor
/// bounds, and whether the window has a caption.
/// </summary>
public sealed class RealForegroundProbe : IForegroundProbe
{
    // ---- P/Invoke ----

    private delegate bool EnumWindowsProc(nint h, nint lParam);

    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc cb, nint lParam);
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint h);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint h);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint h, out uint pid);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint h, out Rect r);
    [DllImport("user32.dll")] private static extern nint MonitorFromWindow(nint h, uint flags);
    [DllImport("user32.dll")] private static extern bool GetMonitorInfo(nint m, ref MonitorInfo mi);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] private static extern nint GetWindowLongPtr(nint h, int index);

    private struct Rect { public int Left, Top, Right, Bottom; }
    private struct MonitorInfo { public int Size; public Rect Monitor, Work; public uint Flags; }

    private const int GwlStyle = -16;
    private const long WsCaption = 0x00C00000;
    private const uint MonitorDefaultToNearest = 2;

    private readonly ProcessNameCache _names;

    public RealForegroundProbe(IProcessSnapshot snapshot)
        => _names = new ProcessNameCache(snapshot.Snapshot);

    /// <summary>
    /// Whether any visible, non-minimised top-level window of <paramref name="pid"/>
    /// of at least 50x50 exists.
    /// </summary>
    public bool HasVisibleWindow(int pid)
    {
        var found = false;
        // The callback returns true to keep enumerating and false to stop at the first matching
        // window, which it reports through the captured found flag.
        EnumWindows((nint h, nint _) =>
        {
            GetWindowThreadProcessId(h, out var owner);
            if ((int)owner != pid) return true;
            if (!IsWindowVisible(h) || IsIconic(h)) return true;
            // Windows narrower or shorter than 50 pixels are skipped, so a 40x200 window does not
            // count as visible.
            if (!GetWindowRect(h, out var r) || r.Right - r.Left < 50 || r.Bottom - r.Top < 50)
                return true;
            found = true;
            return false;
        }, System.IntPtr.Zero);
        return found;
    }

    public ForegroundWindowInfo? Get()
    {
        var h = GetForegroundWindow();
        if (h == System.IntPtr.Zero) return null;

        if (!IsWindowVisible(h) || IsIconic(h)) return null;

        GetWindowThreadProcessId(h, out var pid);
        var intPid = (int)pid;
        // A zero pid is treated as having no usable owner, so the window is ignored.
        if (intPid == 0) return null;

        if (!GetWindowRect(h, out var wr)) return null;
        // The nearest-monitor flag still maps a window that lies off every screen to one monitor,
        // and GetMonitorInfo needs Size set to the struct size before it fills the struct.
        var mon = MonitorFromWindow(h, MonitorDefaultToNearest);
        var mi = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
        if (mon == System.IntPtr.Zero || !GetMonitorInfo(mon, ref mi)) return null;

        var exe = _names.Resolve(intPid);
        if (exe == null) return null; // pid gone between the reads — nothing to act on

        // The caption mask has two bits, so the equality compare reports a caption only when both
        // are set, unlike a nonzero test.
        var style = GetWindowLongPtr(h, GwlStyle).ToInt64();

        return new ForegroundWindowInfo(
            intPid, exe,
            new ScreenRect(wr.Left, wr.Top, wr.Right, wr.Bottom),
            new ScreenRect(mi.Monitor.Left, mi.Monitor.Top, mi.Monitor.Right, mi.Monitor.Bottom),
            (style & WsCaption) == WsCaption);
    }
}
