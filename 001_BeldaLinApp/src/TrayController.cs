using System.IO;
using System.Windows;
using BeldaLin.App.ViewModels;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;
using BeldaLin.App.Views;

namespace BeldaLin.App;

/// <summary>
/// The hub's system-tray controller (icon + context menu + quick flyout).
/// Exit while Game Mode is active first brings the window to the front, then
/// closes it.
/// </summary>
public sealed class TrayController : IDisposable
{
    private readonly MainWindow _window;
    private readonly MainViewModel _vm;
    private readonly TrayFlyoutVm _flyoutVm;
    private readonly Forms.NotifyIcon _icon;
    private readonly Forms.ToolStripMenuItem _toggleItem;
    private readonly Forms.ToolStripMenuItem _scanItem;
    private TrayFlyoutWindow? _flyout;
    private bool _disposed;

    public TrayController(MainWindow window, MainViewModel vm)
    {
        _window = window;
        _vm = vm;
        _flyoutVm = new TrayFlyoutVm(vm, OpenMain, OpenSettings, Exit);

        var menu = new Forms.ContextMenuStrip();
        _scanItem = new Forms.ToolStripMenuItem(_flyoutVm.LastScanText) { Enabled = false };
        _toggleItem = new Forms.ToolStripMenuItem(_flyoutVm.ToggleLabel);
        // Checks CanExecute first because a context-menu item has no command binding to disable
        // it.
        _toggleItem.Click += (_, _) =>
        {
            if (_flyoutVm.ToggleGameModeCommand.CanExecute(null))
                _flyoutVm.ToggleGameModeCommand.Execute(null);
        };
        menu.Items.Add(_toggleItem);
        menu.Items.Add(_scanItem);
        menu.Items.Add(new Forms.ToolStripSeparator());

        // V1.5 — Display profiles submenu.
        var displayItem = new Forms.ToolStripMenuItem("Display profiles");
        menu.Items.Add(displayItem);
        menu.Items.Add(new Forms.ToolStripSeparator());

        menu.Items.Add("Open AldaBex Hub", null, (_, _) => OpenMain());
        menu.Items.Add("Settings", null, (_, _) => OpenSettings());
        menu.Items.Add("Exit", null, (_, _) => Exit());
        // Labels and the profiles submenu are refreshed on every open because Game Mode, busy
        // state and connected displays can change while the menu is closed.
        menu.Opening += (_, _) =>
        {
            _toggleItem.Text = _flyoutVm.ToggleLabel;
            _scanItem.Text = _flyoutVm.LastScanText;
            RebuildDisplayMenu(displayItem);
        };

        _icon = new Forms.NotifyIcon
        {
            Text = "AldaBex Hub",
            Icon = LoadIcon(),
            ContextMenuStrip = menu,
            Visible = true,
        };
        // Only the left button opens the flyout; the right button is left to the ContextMenuStrip.
        _icon.MouseUp += (_, e) =>
        {
            if (e.Button == Forms.MouseButtons.Left) ToggleFlyout();
        };
    }

    /// <summary>V1.5: the profiles submenu (valid set, active one checked, click applies
    /// the profile and brings the window to the front on the Display page, whose Keep/Revert
    /// prompt holds the change).</summary>
    private void RebuildDisplayMenu(Forms.ToolStripMenuItem root)
    {
        // Cleared first so a failure below leaves an empty, disabled submenu, never stale entries.
        root.DropDownItems.Clear();
        try
        {
            var svc = _vm.DisplayProfiles;
            var dc = _vm.AppServices?.DisplayControl;
            // Services that are not ready disable the submenu instead of throwing.
            if (svc == null || dc == null) { root.Enabled = false; return; }
            var menu = BeldaLin.Core.Display.DisplayTrayMenuBuilder.Build(
                svc.Store.Profiles, dc.ListDisplays(), _vm.IsGameModeOn, _vm.IsBusy);
            root.Enabled = menu.Enabled;
            foreach (var item in menu.Items)
            {
                // Copied into a local so each click handler captures its own profile id.
                var id = item.ProfileId;
                var mi = new Forms.ToolStripMenuItem(item.Text) { Checked = item.IsChecked, Enabled = item.Enabled };
                if (id != null)
                    mi.Click += (_, _) =>
                    {
                        // A failed apply is swallowed so a menu click never crashes the tray.
                        try { _vm.ApplyProfileById(id); _window.GoTo("Display"); _window.ShowAndFront(); } catch { }
                    };
                root.DropDownItems.Add(mi);
            }
        }
        catch { root.Enabled = false; }
    }

    /// <summary>The branded ICO from the packaged resource; fail-soft → the system icon.</summary>
    private static Drawing.Icon LoadIcon()
    {
        try
        {
            var info = System.Windows.Application.GetResourceStream(
                new Uri("pack://application:,,,/Assets/BeldaLin.ico", UriKind.Absolute));
            // GetResourceStream returns null when the resource is absent; we then fall through to
            // the system icon.
            if (info != null)
                using (Stream s = info.Stream)
                {
                    return new Drawing.Icon(s);
                }
        }
        catch { // fail-soft → the system icon
            }

        return Drawing.SystemIcons.Application;
    }

    private void ToggleFlyout()
    {
        // The flyout window is created lazily on first use and reused afterwards.
        _flyout ??= new TrayFlyoutWindow { DataContext = _flyoutVm };
        if (_flyout.IsVisible)
        {
            _flyout.HideFlyout();
            return;
        }

        // The popup also closes on a click on the tray icon (Deactivate); that click
        // must not reopen it — it would cost the user two clicks to open the flyout.
        if ((DateTime.UtcNow - _flyout.LastHiddenUtc).TotalMilliseconds < 300) return;

        var cursor = Forms.Cursor.Position;
        var screen = Forms.Screen.FromPoint(cursor).WorkingArea;
        _flyout.ShowNear(new Drawing.Point(cursor.X, cursor.Y), screen);
    }

    private void OpenMain()
    {
        _flyout?.HideFlyout();
        _window.ShowAndFront();
    }

    private void OpenSettings()
    {
        _flyout?.HideFlyout();
        _window.OpenSettings();
    }

    private void Exit()
    {
        _flyout?.HideFlyout();
        // While optimized, closing only hides, so the window is shown first to let the user see
        // the prompt.
        if (_vm.IsGameModeOn) _window.ShowAndFront(); // respect "close hides while optimized"
        _window.Close();
    }

    public void Dispose()
    {
        // A second Dispose is a no-op.
        if (_disposed) return;
        _disposed = true;
        // The icon is hidden before disposal so it does not linger in the notification area.
        try { _icon.Visible = false; _icon.Dispose(); } catch { }
        try { _flyout?.Close(); } catch { }
    }
}
