/*
 * Registers a system-wide Ctrl+Shift+F12 hotkey on a WPF window's handle and passes the matching
 * WM_HOTKEY message on to a callback. Register clears any earlier registration, makes sure the
 * handle exists, registers the hotkey, and then hooks the window's message source. Unregister
 * undoes those steps and clears the handle, source and callback that the two methods share.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using BeldaLin.App.ViewModels.Beta;

namespace BeldaLin.App.Views.Beta;

/// <summary>
/// The forensic hotkey (Ctrl+Shift+F12) registered with RegisterHotKey on a window's handle;
/// WM_HOTKEY arrives through that window's message hook.
/// </summary>
public sealed class WindowHotkey : IHotkeyService
{
    /// <summary>
    /// Used by RegisterHotKey, UnregisterHotKey and the wParam check in Hook, so all three must
    /// agree.
    /// </summary>
    private const int HotkeyId = 0xB1AB;
    private const int WmHotkey = 0x0312;
    private const uint ModControl = 0x0002;
    private const uint ModShift = 0x0004;
    /// <summary>
    /// With this flag, holding the keys down sends only one WM_HOTKEY.
    /// </summary>
    private const uint ModNoRepeat = 0x4000;
    private const uint VkF12 = 0x7B;

    private readonly Window _window;
    private HwndSource? _source;
    private IntPtr _handle;
    private Action? _onPressed;

    public WindowHotkey(Window window) => _window = window;

    /// <summary>Null when the hotkey is registered; otherwise the reason Windows gave.</summary>
    public string Register(Action onPressed)
    {
        // A second call to Register frees the earlier hotkey and hook before it registers again.
        Unregister();
        // Creates the window's handle if it has not been shown yet, so Register also works before
        // Show.
        var handle = new WindowInteropHelper(_window).EnsureHandle();
        if (!RegisterHotKey(handle, HotkeyId, ModControl | ModShift | ModNoRepeat, VkF12))
            return new Win32Exception(Marshal.GetLastWin32Error()).Message;
        // These fields are set only after RegisterHotKey succeeds, so a failed call leaves nothing
        // for Unregister to undo.
        _handle = handle;
        _onPressed = onPressed;
        _source = HwndSource.FromHwnd(handle);
        _source?.AddHook(Hook);
        // The caller reads null as "registered".
        return null!;
    }

    public void Unregister()
    {
        // A zero handle means nothing is registered, so repeated calls return here.
        if (_handle == IntPtr.Zero) return;
        _source?.RemoveHook(Hook);
        UnregisterHotKey(_handle, HotkeyId);
        _source = null;
        _handle = IntPtr.Zero;
        _onPressed = null;
    }

    private IntPtr Hook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WmHotkey && wParam.ToInt32() == HotkeyId)
        {
            // Marks the message as handled for WPF's hook chain.
            handled = true;
            _onPressed?.Invoke();
        }
        return IntPtr.Zero;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
}
