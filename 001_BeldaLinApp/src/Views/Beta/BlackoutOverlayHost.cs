/*
 * Covers chosen monitors with black topmost windows. Cover closes any earlier overlays and opens
 * one window per bound. SetOpacity, SetVisible and CloseAll act on the windows in the list. Every
 * call is marshalled onto the dispatcher with a synchronous Invoke, and exceptions are logged
 * instead of thrown.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using BeldaLin.Core.Abstractions;

namespace BeldaLin.App.Views.Beta;

/// <summary>
/// The blackout's overlays: one borderless black topmost window per covered monitor, placed in
/// screen pixels. Calls may come from any thread; the windows live on the UI dispatcher.
/// </summary>
public sealed class BlackoutOverlayHost : IBlackoutOverlayHost
{
    /// <summary>
    /// The Win32 SWP_NOACTIVATE flag and the HWND_TOPMOST insert-after handle used by SetWindowPos.
    /// </summary>
    private const uint SwpNoActivate = 0x0010;
    private static readonly IntPtr HwndTopmost = new(-1);

    private readonly Dispatcher? _dispatcher;
    private readonly ILogSink _log;
    private readonly List<Window> _windows = new();

    /// <param name="dispatcher">The UI dispatcher; null takes the application's.</param>
    public BlackoutOverlayHost(Dispatcher? dispatcher, ILogSink log)
    {
        _dispatcher = dispatcher;
        _log = log;
    }

    public void Cover(IReadOnlyList<CoverBounds> monitors, double opacity) => OnUi(() =>
    {
        // Replaces rather than adds, so repeated Cover calls never stack windows.
        CloseWindows();
        foreach (var m in monitors)
        {
            var w = new Window
            {
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                AllowsTransparency = true,
                Background = Brushes.Black,
                Opacity = opacity,
                ShowInTaskbar = false,
                ShowActivated = false,
                Topmost = true,
                Title = "Blackout " + m.DeviceName,
            };
            // Creates the native handle before Show so it exists for SetWindowPos.
            var hwnd = new WindowInteropHelper(w).EnsureHandle();
            w.Show();
            // Places the window by raw screen pixels, bypassing WPF's DPI-scaled Left and Top, and
            // keeps it topmost without taking focus.
            SetWindowPos(hwnd, HwndTopmost, m.Left, m.Top, m.Width, m.Height, SwpNoActivate);
            _windows.Add(w);
        }
    });

    public void SetOpacity(double opacity) => OnUi(() =>
    {
        foreach (var w in _windows) w.Opacity = opacity;
    });

    public void SetVisible(bool visible) => OnUi(() =>
    {
        foreach (var w in _windows) w.Visibility = visible ? Visibility.Visible : Visibility.Hidden;
    });

    public void CloseAll() => OnUi(CloseWindows);

    private void CloseWindows()
    {
        foreach (var w in _windows) w.Close();
        _windows.Clear();
    }

    private void OnUi(Action action)
    {
        // An explicit dispatcher wins. Otherwise the application's is used at call time.
        var dispatcher = _dispatcher ?? Application.Current?.Dispatcher;
        // With no dispatcher, or once shutdown has begun, the call is dropped silently.
        if (dispatcher == null || dispatcher.HasShutdownStarted) return;
        try
        {
            // Invoke blocks the caller until the action runs. Called on the UI thread, it runs at
            // once.
            dispatcher.Invoke(action);
        }
        catch (Exception ex)
        {
            // Failures are only logged, so a caller never sees an overlay error.
            _log.Log("Warn", $"Blackout overlay: {ex.Message}");
        }
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);
}
