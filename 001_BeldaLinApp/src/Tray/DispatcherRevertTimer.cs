/*
 * Adapts a WPF DispatcherTimer to the display revert-timer interface. Each Start call creates its
 * own timer, which raises the callback once on the dispatcher thread, and returns a handle whose
 * disposal stops the timer and cancels the pending callback.
 */
using System.Windows.Controls;
using System.Windows.Threading;
using WfContextMenuStrip = System.Windows.Forms.ContextMenuStrip;
using WfNotifyIcon = System.Windows.Forms.NotifyIcon;
using WfScreen = System.Windows.Forms.Screen;
using WfSeparator = System.Windows.Forms.ToolStripSeparator;
using WfToolStripItem = System.Windows.Forms.ToolStripItem;
using WfToolStripMenuItem = System.Windows.Forms.ToolStripMenuItem;
using BeldaLin.App.ViewModels;
using BeldaLin.Core.Companion;
using BeldaLin.Core.GameMode;

namespace BeldaLin.App.Tray;

/// <summary>DispatcherTimer adapter for the display revert timer.</summary>
public sealed class DispatcherRevertTimer : BeldaLin.Core.Display.IRevertTimer
{
    public IDisposable Start(TimeSpan delay, Action onElapsed)
    {
        var timer = new DispatcherTimer { Interval = delay };
        // Stopping inside Tick makes the timer fire once, since a DispatcherTimer otherwise
        // repeats every interval.
        timer.Tick += (_, _) => { timer.Stop(); onElapsed(); };
        timer.Start();
        return new Stopper(timer);
    }

    private sealed class Stopper : IDisposable
    {
        private readonly DispatcherTimer _t;
        public Stopper(DispatcherTimer t) { _t = t; }
        public void Dispose() { _t.Stop(); }
    }
}
