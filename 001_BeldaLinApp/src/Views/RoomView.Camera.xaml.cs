/*
 * Moves the room view's camera: it zooms the wall photo between poses through a scale and a shift
 * transform, either in one jump or by an eased animation, and keeps the photo centred when the
 * control resizes. Close backs out of the zoomed screen by fading the screen frame into the
 * dashboard layer, returning to CameraPose.Home, then resetting state in Settle; ShowScreen does
 * the opposite hand-over from wall to frame. The _zoomed and _busy flags gate Close and the resize
 * handler, so neither starts a new move while an animation is running.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using BeldaLin.Core;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using Brush = System.Windows.Media.Brush;
using Color = System.Windows.Media.Color;

namespace BeldaLin.App.Views;

public partial class RoomView : UserControl
{
    static readonly TimeSpan AudioHintEvery = TimeSpan.FromSeconds(6);
    static readonly Duration ZoomDuration = new(TimeSpan.FromMilliseconds(650));
    static readonly TimeSpan CrossFade = TimeSpan.FromMilliseconds(700);
    static readonly TimeSpan ToastTime = TimeSpan.FromSeconds(5);

    static readonly (double, double)[] QuadLit = { (663, 414), (1001, 413), (1001, 601), (665, 606) };
    static readonly (double, double)[] QuadRgb = { (662, 413), (1001, 413), (1001, 599), (664, 604) };

    public static readonly DependencyProperty IsLitProperty =
        DependencyProperty.RegisterAttached("IsLit", typeof(bool), typeof(RoomView), new FrameworkPropertyMetadata(false));
    /// <summary>
    /// Registered with Inherits, so a value set on a container reaches every descendant that does
    /// not set its own; the other three attached properties stay on the element they are set on.
    /// </summary>
    public static readonly DependencyProperty InMonitorProperty =
        DependencyProperty.RegisterAttached("InMonitor", typeof(bool), typeof(RoomView), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));
    public static readonly DependencyProperty IsLiveProperty =
        DependencyProperty.RegisterAttached("IsLive", typeof(bool), typeof(RoomView), new FrameworkPropertyMetadata(false));
    public static readonly DependencyProperty IsCalmProperty =
        DependencyProperty.RegisterAttached("IsCalm", typeof(bool), typeof(RoomView), new FrameworkPropertyMetadata(false));

    static readonly Brush DotReady = Freeze(new SolidColorBrush(Color.FromRgb(124, 242, 154)));
    static readonly Brush DotNeeded = Freeze(new SolidColorBrush(Color.FromRgb(255, 179, 92)));
    /// <summary>
    /// StateOn and StateOff are the very same brush instances as DotReady and DotNeeded, so on/off
    /// states and readiness dots share colours.
    /// </summary>
    static readonly Brush StateOn = DotReady;
    static readonly Brush StateOff = DotNeeded;

    static readonly Duration RestFadeIn = new(TimeSpan.FromMilliseconds(1200));
    static readonly Duration RestFadeOut = new(TimeSpan.FromMilliseconds(900));

    static readonly string[] HuePhotoUris =
    {
        "pack://application:,,,/BeldaLin;component/Assets/RoomPhoto/stage4-rgb.jpg",
        "pack://application:,,,/BeldaLin;component/Assets/RoomPhoto/stage4-rgb-a.jpg",
        "pack://application:,,,/BeldaLin;component/Assets/RoomPhoto/stage4-rgb-b.jpg",
    };

    static readonly Color[] CaseHuesBase =
    {
        Color.FromRgb(45, 212, 255),
        Color.FromRgb(168, 85, 255),
        Color.FromRgb(255, 77, 166),
        Color.FromRgb(255, 184, 77),
        Color.FromRgb(77, 255, 154),
    };

    static readonly string[] TermLines =
    {
        "> hub scan --quick",
        "scan: listing running processes ... ok",
        "scan: reading service list ... ok",
        "scan: reading startup entries ... ok",
        "scan: ranking suggestions ... ok",
        "> restore check",
        "restore: snapshot file present ... ok",
        "restore: reverse order ready",
        "> protect list",
        "protect: launchers kept",
        "protect: anti-cheat kept",
        "protect: voice and audio kept",
        "protect: game library folders kept",
        "> cage plan",
        "cage: mask built from CPU topology",
        "cage: only ticked apps are listed",
        "> game-mode status",
        "status: waiting for your tick-list",
        "status: nothing changes until ON",
        "> idle ...",
        "idle: watching for Game Mode",
        "> hub scan --games",
        "scan: reading Steam library ... ok",
        "scan: reading Epic manifests ... ok",
        "scan: 0 handles opened on games",
    };

    void Close()
    {
        // Acts only when zoomed and idle; if the audio panel is open, closing it is the whole
        // action, so one Back press peels off one layer.
        if (!_zoomed || _busy) return;
        if (_audioOpen) { CloseAudio(); return; }
        ScreenClosing?.Invoke(this, EventArgs.Empty);
        BackButton.Visibility = Visibility.Collapsed;
        // Read once, so the fade completion and GoHome follow the same choice even if the setting
        // changes mid-way.
        bool go = AnimationsAllowed;
        // _uncover stays true until Settle clears it, and SyncAmbient runs on both sides of that
        // change.
        _uncover = true;
        SyncAmbient();

        // The last step on both the animated and the instant path: it clears the flags, re-enables
        // the hotspots and returns focus to the hotspot that opened the screen, or to the first
        // button when none was recorded.
        void Settle()
        {
            _busy = false;
            _zoomed = false;
            SyncHueSlider();
            _uncover = false;
            ApplyNewsOnly(false);
            ScreenFrame.Visibility = Visibility.Collapsed;
            // A running opacity animation would override the local value, so it is removed before
            // opacity is set to 1.
            MonitorLayer.BeginAnimation(OpacityProperty, null);
            MonitorLayer.Opacity = 1.0;
            SetHotspotsEnabled(true);
            RefreshDashboard();
            SyncAmbient();
            (_origin ?? _buttons[0]).Focus();
            CameraSettled?.Invoke(this, EventArgs.Empty);
        }

        void GoHome()
        {
            // When animating, _busy stays true through the zoom so Close and resizes are ignored;
            // Settle, passed as AnimateTo's completion, clears it.
            if (go)
            {
                _busy = true;
                IdleHome(true);
                AnimateTo(CameraPose.Home, Settle);
                return;
            }
            IdleHome(false);
            SetTransform(CameraPose.Home);
            Settle();
        }

        // With FillBehavior.Stop the property falls back to its local value when the animation
        // ends, so the end state (frame 0, dashboard 1) is set first and the 160 ms animations
        // only cover the cross-over before GoHome runs.
        if (go && ScreenFrame.Visibility == Visibility.Visible)
        {
            _busy = true;
            var fade = new Duration(TimeSpan.FromMilliseconds(160));
            var gone = new DoubleAnimation(1.0, 0.0, fade) { FillBehavior = FillBehavior.Stop };
            gone.Completed += (_, _) =>
            {
                _busy = false;
                MonitorLayer.Opacity = 1.0;
                GoHome();
            };
            ScreenFrame.Opacity = 0.0;
            ScreenFrame.BeginAnimation(OpacityProperty, gone);
            MonitorLayer.Opacity = 1.0;                  // the dashboard is now wearing the wall
            MonitorLayer.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, fade) { FillBehavior = FillBehavior.Stop });
        }
        else
        {
            // Without a visible frame or animations, any running fades are stopped and the end
            // opacities set directly before going home.
            ScreenFrame.BeginAnimation(OpacityProperty, null);
            ScreenFrame.Opacity = 0.0;
            MonitorLayer.BeginAnimation(OpacityProperty, null);
            MonitorLayer.Opacity = 1.0;
            GoHome();
        }
    }

    void ShowScreen(bool animate)
    {
        // The pose and frame position are applied while the frame is still invisible, so it
        // appears already aligned with the dashboard.
        SetTransform(CurrentPose());                     // frame over the dashboard (invisible) ...
        PlaceScreenFrame();
        ScreenFrame.Visibility = Visibility.Visible;     // ... already in place
        BackButton.Visibility = Visibility.Visible;
        ScreenFrame.BeginAnimation(OpacityProperty, null);
        MonitorLayer.BeginAnimation(OpacityProperty, null);
        // Both 220 ms fades use FillBehavior.Stop; the local values set just below already hold
        // the end state (frame 1, dashboard 0), so nothing jumps when the animations stop.
        if (animate)                                     // blend: wall into frame
        {
            var fade = new Duration(TimeSpan.FromMilliseconds(220));
            ScreenFrame.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, fade) { FillBehavior = FillBehavior.Stop });
            MonitorLayer.BeginAnimation(OpacityProperty, new DoubleAnimation(1, 0, fade) { FillBehavior = FillBehavior.Stop });
        }
        ScreenFrame.Opacity = 1.0;
        MonitorLayer.Opacity = 0.0;
        BackButton.Focus();
        _uncover = false;
        SyncAmbient();
        PlayScreenOn(animate);
        CameraSettled?.Invoke(this, EventArgs.Empty);
    }

    // ---------------------------------------------------------------- fit
    void CentrePhoto()
    {
        // Shifting by the negative of the visible region's origin puts that region's top-left at
        // the control's origin, e.g. a region at (120, 40) gives a shift of (-120, -40).
        var r = RoomCamera.VisibleRegion(_wall, ActualWidth, ActualHeight);
        CenterShift.X = -r.X;
        CenterShift.Y = -r.Y;
    }

    // Resizing while zoomed also re-aims the frame, which has to track.
    void OnRoomSizeChanged(object sender, SizeChangedEventArgs e)
    {
        CentrePhoto();
        // During an animation AnimateTo's completion sets the final pose anyway; when not zoomed,
        // recentring is all that is needed.
        if (!_zoomed || _busy) return;
        SetTransform(CurrentPose());
        PlaceScreenFrame();
    }

    void SetHotspotsEnabled(bool enabled)
    {
        foreach (var hotspot in _buttons)
        {
            hotspot.IsEnabled = enabled;
            hotspot.IsHitTestVisible = enabled;
        }
        // Hidden rather than Collapsed keeps Stage's layout space, so the room does not reflow
        // while hotspots are off.
        Stage.Visibility = enabled ? Visibility.Visible : Visibility.Hidden;
    }

    // ----------------------------------------------------------- transform
    void SetTransform(CameraPose pose)
    {
        // A HoldEnd animation left by AnimateTo would keep overriding the local values, so all
        // four are cleared before the pose is written.
        ZoomScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        ZoomScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        ZoomShift.BeginAnimation(TranslateTransform.XProperty, null);
        ZoomShift.BeginAnimation(TranslateTransform.YProperty, null);
        ZoomScale.ScaleX = pose.Scale; ZoomScale.ScaleY = pose.Scale;
        ZoomShift.X = pose.X;          ZoomShift.Y = pose.Y;
    }

    void AnimateTo(CameraPose pose, Action completed)
    {
        var ease = new CubicEase { EasingMode = EasingMode.EaseInOut };
        DoubleAnimation Anim(double to) => new(to, ZoomDuration) { EasingFunction = ease, FillBehavior = FillBehavior.HoldEnd };

        var scale = Anim(pose.Scale);
        // Only the ScaleX animation reports completion; all four share ZoomDuration and the same
        // ease, so they end together, and SetTransform then swaps the held animations for plain
        // values before the caller's callback runs.
        scale.Completed += (_, _) => { SetTransform(pose); completed(); };
        ZoomScale.BeginAnimation(ScaleTransform.ScaleXProperty, scale);
        ZoomScale.BeginAnimation(ScaleTransform.ScaleYProperty, Anim(pose.Scale));
        ZoomShift.BeginAnimation(TranslateTransform.XProperty, Anim(pose.X));
        ZoomShift.BeginAnimation(TranslateTransform.YProperty, Anim(pose.Y));
    }
}
