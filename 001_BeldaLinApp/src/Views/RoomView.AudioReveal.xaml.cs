/*
 * Reveal sets the room to its current pose, shows the audio layer and back button, and resets the
 * layer's opacity, fading it in only when go is set. It then starts the panel and focuses the back
 * button. Landed clears the room's busy flag before revealing. AudioExit runs the way out: once
 * the fade completes, it removes the console and heads home, either animated (with busy held until
 * Arrived) or instantly. Arrived then restores the room's state and focus.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using BeldaLin.App.ViewModels;

namespace BeldaLin.App.Views;

public partial class RoomView : UserControl
{
    private sealed partial class ce
    {
        internal void Reveal()
        {
            ajc.SetTransform(ajc.CurrentPose());
            ajc.AudioLayer.IsHitTestVisible = true;
            ajc.AudioLayer.Visibility = Visibility.Visible;
            ajc.BackButton.Visibility = Visibility.Visible;
            // Glass settles over the dash: the fade only covers opacity, never
            // wall size, even if it's interrupted midway.
            ajc.AudioLayer.BeginAnimation(UIElement.OpacityProperty, null);
            ajc.AudioLayer.Opacity = 1;
            // With FillBehavior.Stop the fade lets go of the property at its end, so the local
            // value of 1 shows even if the fade is cut short.
            if (go)
                ajc.AudioLayer.BeginAnimation(UIElement.OpacityProperty,
                    new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200)) { FillBehavior = FillBehavior.Stop });
            panel.Start();
            ajc.BackButton.Focus();
        }

        internal void Landed()
        {
            ajc._busy = false;
            Reveal();
        }
    }

    private sealed class AudioExit
    {
        public RoomView room;
        public bool animated;

        internal void RemoveConsole()
        {
            room._audioPanel?.Stop();
            if (room._audioView != null)
                room.AudioLayer.Children.Remove(room._audioView);
            room._audioView = null;
            room._audioPanel = null;
            // Dropping any opacity animation here keeps a half-finished fade from carrying into
            // the layer's next showing.
            room.AudioLayer.BeginAnimation(UIElement.OpacityProperty, null);
            room.AudioLayer.Visibility = Visibility.Collapsed;
            room._audioOpen = false;
        }

        internal void GoHome()
        {
            if (animated)
            {
                room._busy = true;
                room.IdleHome(true);
                // Arrived is passed as the callback, and it clears the busy flag set just above.
                room.AnimateTo(CameraPose.Home, Arrived);
                return;
            }
            room.IdleHome(false);
            room.SetTransform(CameraPose.Home);
            Arrived();
        }

        internal void Arrived()
        {
            room._busy = false;
            room._zoomed = false;
            room.SyncHueSlider();
            room._uncover = false;
            room.SetHotspotsEnabled(true);
            room.RefreshDashboard();
            room.SyncAmbient();
            (room._origin ?? room._buttons[0]).Focus();
        }

        internal void OnFadeCompleted(object sender, EventArgs e)
        {
            // Clears busy before GoHome, which sets it again on the animated path.
            room._busy = false;
            RemoveConsole();
            GoHome();
        }
    }
}
