namespace BeldaLin.Core.Abstractions;

/// <summary>
/// Keys read off the keyboard state sample.
/// </summary>
[Flags]
public enum FocusKeys
{
    /// <summary>
    /// Each key is its own bit, so several held keys combine into one value; None means nothing
    /// relevant is held.
    /// </summary>
    None = 0,
    Alt = 1 << 0,
    Tab = 1 << 1,
    Win = 1 << 2,
    Ctrl = 1 << 3,
    /// <summary>
    /// New keys must take the next unused bit to avoid overlapping existing ones.
    /// </summary>
    Esc = 1 << 4,
}

/// <summary>
/// Injected seam over the Win32 window and key queries.
/// </summary>
public interface IFocusWindowApi
{
    /// <summary>Whether `hwnd` still identifies a real window.</summary>
    bool WindowExists(nint hwnd);

    /// <summary>Whether the window is currently iconified/minimized.</summary>
    bool IsMinimized(nint hwnd);

    /// <summary>The process id that owns the window, or 0 if the lookup fails.</summary>
    int GetWindowProcessId(nint hwnd);

    /// <summary>The class-name text of the window.</summary>
    string GetWindowClass(nint hwnd);

    /// <summary>Bring the saved window to the foreground.</summary>
    bool SetForeground(nint hwnd);

    /// <summary>Read the current keyboard state.</summary>
    FocusKeys SampleKeys();
}
