using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace BeldaLin.App.Views;

public partial class TrayFlyoutWindow : Window
{
    /// <summary>
    /// MinValue until the first hide, so any elapsed-time check against it passes on first use.
    /// </summary>
    public DateTime LastHiddenUtc { get; private set; } = DateTime.MinValue;

    public TrayFlyoutWindow()
    {
        InitializeComponent();
        // Clicking anywhere outside the flyout dismisses it.
        Deactivated += (_, _) => HideFlyout();
    }

    public void HideFlyout()
    {
        if (!IsVisible)
        {
            return;
        }
        // Stamped only on a real hide, so repeat calls while hidden leave the time unchanged.
        LastHiddenUtc = DateTime.UtcNow;
        Hide();
    }

    /// <summary>
    /// Both inputs are physical screen pixels; the window is placed in device-independent pixels.
    /// </summary>
    public void ShowNear(System.Drawing.Point cursorPx, System.Drawing.Rectangle workAreaPx)
    {
        // Park the window off-screen and show it first, so it has a size and the
        // DPI of a monitor; then place it.
        Left = -20000;
        Top = -20000;
        Show();
        UpdateLayout();

        // Physical pixels -> device-independent pixels on whichever monitor the window now lives on.
        var toDevice = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
        // The matrix falls back to identity when no source exists, treating pixels as DIPs.
        Point physical(double x, double y) => toDevice.Transform(new Point(x, y));

        var anchor = physical(cursorPx.X, cursorPx.Y);
        var area = new[] { physical(workAreaPx.Left, workAreaPx.Top), physical(workAreaPx.Right, workAreaPx.Bottom) };

        var w = ActualWidth;
        var h = ActualHeight;
        var x = anchor.X - w / 2;
        // Centred above the cursor with an 8 DIP gap; at 96 DPI a cursor of (800,1040) and a
        // 300x200 window gives (650,832).
        var y = anchor.Y - h - 8;
        if (y < area[0].Y)
        {
            // Taskbar at top of screen
            y = anchor.Y + 8;
        }
        // Clamp inside the work area with a 4 DIP margin; max wins, so a window wider than the
        // area pins to its left edge.
        Left = Math.Max(area[0].X + 4, Math.Min(x, area[1].X - w - 4));
        Top = Math.Max(area[0].Y + 4, Math.Min(y, area[1].Y - h - 4));
        Activate();
        Focus();
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            HideFlyout();
        }
    }
}
