/*
 * Wraps the user32 and kernel32 calls the Focus Lock relies on. They read whether a window exists,
 * whether it is minimised, its owning process and its class, move a window to the foreground, and
 * poll the window-switching keys. Only SetForeground changes anything, and it joins input queues
 * just for its own call.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.Beta.Platform;

/// <summary>IFocusWindowApi over user32: window state, owner and class, foreground and keys.</summary>
[SupportedOSPlatform("windows")]
public sealed class RealFocusWindowApi : IFocusWindowApi
{
    /// <summary>
    /// Virtual-key codes for Tab, Ctrl, Alt (VK_MENU), Esc and the left and right Win keys.
    /// </summary>
    private const int VkTab = 0x09, VkControl = 0x11, VkMenu = 0x12, VkEscape = 0x1B, VkLWin = 0x5B, VkRWin = 0x5C;

    [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)] private static extern bool IsWindow(nint hwnd);
    [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)] private static extern bool IsIconic(nint hwnd);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassNameW(nint hwnd, StringBuilder name, int max);
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)] private static extern bool SetForegroundWindow(nint hwnd);
    [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)] private static extern bool BringWindowToTop(nint hwnd);
    [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)] private static extern bool AttachThreadInput(uint attach, uint attachTo, [MarshalAs(UnmanagedType.Bool)] bool on);
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vk);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();

    /// <summary>
    /// A zero handle answers false without calling IsWindow.
    /// </summary>
    public bool WindowExists(nint hwnd) => hwnd != nint.Zero && IsWindow(hwnd);

    public bool IsMinimized(nint hwnd) => IsIconic(hwnd);

    /// <summary>
    /// A zero thread id means the window could not be read, and 0 is reported as the process id.
    /// </summary>
    public int GetWindowProcessId(nint hwnd) => GetWindowThreadProcessId(hwnd, out uint pid) == 0 ? 0 : (int)pid;

    public string GetWindowClass(nint hwnd)
    {
        var name = new StringBuilder(256);
        // A failed call gives an empty string, which matches none of FocusRules' shell classes.
        return GetClassNameW(hwnd, name, name.Capacity) > 0 ? name.ToString() : string.Empty;
    }

    /// <summary>
    /// Windows lets only the foreground thread hand focus on, so this thread joins the current
    /// foreground thread's input for the call.
    /// </summary>
    public bool SetForeground(nint hwnd)
    {
        uint own = GetCurrentThreadId();
        uint foreground = GetWindowThreadProcessId(GetForegroundWindow(), out _);
        // Input is joined only when a foreground thread exists and is not this one.
        bool attached = foreground != 0 && foreground != own && AttachThreadInput(own, foreground, true);
        try
        {
            // The window is raised first; the result is SetForegroundWindow's.
            BringWindowToTop(hwnd);
            return SetForegroundWindow(hwnd);
        }
        finally
        {
            // Detaching in finally keeps the queues joined only for this call, even if a call
            // throws.
            if (attached) AttachThreadInput(own, foreground, false);
        }
    }

    /// <summary>Keys held now or pressed since the previous call.</summary>
    public FocusKeys SampleKeys()
    {
        FocusKeys keys = FocusKeys.None;
        if (Pressed(VkMenu)) keys |= FocusKeys.Alt;
        if (Pressed(VkTab)) keys |= FocusKeys.Tab;
        // Both Win keys are polled on every sample, because the bitwise | does not short-circuit.
        if (Pressed(VkLWin) | Pressed(VkRWin)) keys |= FocusKeys.Win;
        if (Pressed(VkControl)) keys |= FocusKeys.Ctrl;
        if (Pressed(VkEscape)) keys |= FocusKeys.Esc;
        return keys;
    }

    /// <summary>
    /// Bit 0x8000 means the key is down now, and bit 0x0001 means it was pressed since the previous
    /// poll, so an Alt tapped between samples still counts.
    /// </summary>
    private static bool Pressed(int vk) => (GetAsyncKeyState(vk) & 0x8001) != 0;
}
