/*
 * Enumerates all top-level windows and keeps the largest one owned by any of the given process
 * ids. The result is zero when no window qualifies.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Interop;

namespace BeldaLin.Core.Beta.Platform;

/// <summary>
/// IGameWindowFinder over EnumWindows: the largest visible, unowned top-level window of the
/// game's processes.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RealGameWindowFinder : IGameWindowFinder
{
    private const uint GwOwner = 4;

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect { public int Left, Top, Right, Bottom; }

    [DllImport("user32.dll")] private static extern nint GetWindow(nint hwnd, uint command);
    [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)] private static extern bool GetWindowRect(nint hwnd, out Rect rect);

    public nint FindMainWindow(IReadOnlyCollection<int> pids)
    {
        // Duplicate ids collapse, and the lookup per window stays fast.
        var wanted = new HashSet<int>(pids);
        nint best = nint.Zero;
        long bestArea = 0;
        NativeMethods.EnumWindows((hwnd, _) =>
        {
            // Hidden and owned windows are skipped; returning true keeps the enumeration going.
            if (!NativeMethods.IsWindowVisible(hwnd) || GetWindow(hwnd, GwOwner) != nint.Zero) return true;
            NativeMethods.GetWindowThreadProcessId(hwnd, out uint pid);
            if (!wanted.Contains((int)pid) || !GetWindowRect(hwnd, out Rect r)) return true;
            // The product is taken in long, e.g. 2560 × 1440 gives 3,686,400, and a window with
            // zero area never beats the starting 0.
            long area = (long)(r.Right - r.Left) * (r.Bottom - r.Top);
            // Strictly greater, so the first of equally sized windows wins.
            if (area > bestArea) { bestArea = area; best = hwnd; }
            return true;
        }, nint.Zero);
        return best;
    }
}
