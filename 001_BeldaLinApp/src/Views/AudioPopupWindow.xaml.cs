using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BeldaLin.App.ViewModels;

namespace BeldaLin.App.Views;

/// <summary>
/// V1.6: the "Audio controls" launch — a borderless window hosting the
/// half-screen <see cref="AudioPanel"/> bound to <see cref="AudioPopupVm"/>;
/// close is a chip inside the panel. The VM knows nothing about Window (it
/// raises actions; this host executes them).
/// </summary>
public partial class AudioPopupWindow : Window
{
    private bool _closing;

    /// <summary>
    /// The panel's hooks are wired here, so the panel never needs to know this window.
    /// </summary>
    public AudioPopupWindow(AudioPopupVm vm)
    {
        InitializeComponent();
        DataContext = vm;
        // Cap at the work area, but keep at least the floor the popup was sized for.
        MaxHeight = Math.Max(420, Math.Min(MaxHeight, SystemParameters.WorkArea.Height - 20));
        Closed += (_, _) => Panel.Stop();

        // Light-dismiss: click-away / Esc closes.
        Deactivated += (_, _) => CloseOnce();
        Panel.CloseRequested += (_, _) => CloseOnce();
        Panel.HeaderDragRequested += (_, _) =>
        {
            try { DragMove(); }
            catch (InvalidOperationException) { } // button released, no drag
        };
    }

    /// <summary>Stop the refresh ticker (idempotent) without closing the window.</summary>
    public void StopTimer() => Panel.Stop();

    /// <summary>
    /// The _closing flag makes Close run once even when Esc, the close chip and deactivation all
    /// fire.
    /// </summary>
    private void CloseOnce()
    {
        if (_closing) return;
        _closing = true;
        // The ticker stops before Close so no refresh runs against a closing window.
        Panel.Stop();
        try { Close(); }
        catch (InvalidOperationException) { } // close already in progress
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        e.Handled = true;
        CloseOnce();
    }

    /// <summary>The executable's associated icon, or null (fail-soft).</summary>
    public static ImageSource? IconFor(string exePath)
    {
        try
        {
            // The using disposes the GDI icon; the frozen bitmap copy stays valid.
            using var icon = System.Drawing.Icon.ExtractAssociatedIcon(exePath);
            if (icon == null) return null;
            var src = Imaging.CreateBitmapSourceFromHIcon(
                icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            // Frozen so it can be shared across threads and bindings.
            src.Freeze();
            return src;
        }
        catch { return null; }
    }
}
