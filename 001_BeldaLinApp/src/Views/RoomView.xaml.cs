using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.Windows.Threading;
using QRCoder;
using Microsoft.Web.WebView2.Core;
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Companion.Library;
using BeldaLin.Core.Platform;
using BeldaLin.App.ViewModels;
using BeldaLin.App.ViewModels.Companion;

namespace BeldaLin.App.Views;

/// <summary>
/// The entry room. A fixed-camera perspective render stands in "as built"; the live half of each
/// window is masked out by an exact-fit viewport, and a real control sits over that region. When
/// the room turns on it uncovers (scaled to its live rectangle), warms to amber, and the
/// homography-warped live hub panel is revealed convex toward the viewer. The zoom transform is
/// applied to the root Canvas at Center (0.5,0.5); region positions are stored as offsets from
/// that centre so they keep their true 3D relationship under the camera move.
/// </summary>
public partial class RoomView : UserControl
{
    public event EventHandler<RoomPageEventArgs>? PageRequested;

    /// <summary>
    /// Optional factory for the popup's vm. When unset, <see cref="OpenAudioSettings"/>
    /// builds its vm from <c>AppServices</c> (no DI in this slice); tests may inject a factory.
    /// </summary>
    public Func<BeldaLin.App.ViewModels.AudioPopupVm?>? AudioPopupFactory { get; set; }

    Canvas? _audioHint;
    Border? _audioBadge;
    AudioPopupWindow? _audioPopup;

    const double AudioPanelW = 520;
    const double AudioPanelH = 470;
    const int AudioMeshN = 16;

    bool _audioOpen;
    Viewport3D? _audioView;
    AudioPanel? _audioPanel;

    public static bool GetIsLit(DependencyObject o) => (bool)o.GetValue(IsLitProperty);
    public static void SetIsLit(DependencyObject o, bool v) => o.SetValue(IsLitProperty, v);
    public static bool GetInMonitor(DependencyObject o) => (bool)o.GetValue(InMonitorProperty);
    public static void SetInMonitor(DependencyObject o, bool v) => o.SetValue(InMonitorProperty, v);
    public static bool GetIsLive(DependencyObject o) => (bool)o.GetValue(IsLiveProperty);
    public static void SetIsLive(DependencyObject o, bool v) => o.SetValue(IsLiveProperty, v);
    public static bool GetIsCalm(DependencyObject o) => (bool)o.GetValue(IsCalmProperty);
    public static void SetIsCalm(DependencyObject o, bool v) => o.SetValue(IsCalmProperty, v);

    /// <summary>
    /// Freezing makes a shared brush read-only, which lets WPF skip change tracking on it.
    /// </summary>
    static Brush Freeze(SolidColorBrush b)
    {
        b.Freeze();
        return b;
    }

    void BuildAudioHint()
    {
        var bb = RoomWall.AudioBounds;
        // The centre sits at 58 % of the audio bounds' height, and each 90 px ring is offset by
        // its half size (45) so it is centred on that point.
        double cx = bb.X + bb.Width / 2, cy = bb.Y + bb.Height * 0.58; // over the mounted panel
            _audioHintTimer.Tick += (_, __) => PlayAudioPulse(false);
        // A zero-sized canvas at 0,0 is only a container; the rings are positioned in stage
        // coordinates and drawn outside its bounds.
        _audioHint = new Canvas { Width = 0, Height = 0, IsHitTestVisible = false };
        Canvas.SetLeft(_audioHint, 0);
        Canvas.SetTop(_audioHint, 0);
        for (int i = 0; i < _audioRings.Length; i++)
        {
            var ring = new Ellipse { Width = 90, Height = 90,
                Stroke = new SolidColorBrush(Color.FromRgb(0xFF, 0xB3, 0x5C)), StrokeThickness = 3,
                Opacity = 0, IsHitTestVisible = false, RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new ScaleTransform(0.5, 0.5),
                Effect = new DropShadowEffect { Color = Color.FromRgb(0xFF, 0xB3, 0x5C),
                    BlurRadius = 10, ShadowDepth = 0, Opacity = 0.8 } };
            Canvas.SetLeft(ring, cx - 45);
            Canvas.SetTop(ring, cy - 45);
            _audioRings[i] = ring;
            _audioHint.Children.Add(ring);
        }
        // The glyph sits in a rounded amber badge framed in hub chrome, centred at the foot of
        // the panel.
        var glyph = new Path
            {
                Stroke = new SolidColorBrush(Color.FromRgb(0xFF, 0xE9, 0xC8)), Fill = new SolidColorBrush(Color.FromRgb(0xFF, 0xE9, 0xC8)), StrokeThickness = 1.6, StrokeLineJoin = PenLineJoin.Round, Stretch = Stretch.Uniform,
                Width = 20, Height = 17,
                Data = Geometry.Parse("M0,5 L4,5 L9,1 L9,13 L4,9 L0,9 Z M11.5,4 A4,4 0 0 1 11.5,10 M14,1.5 A7.5,7.5 0 0 1 14,12.5")
            };
            _audioBadge = new Border
            {
                Width = 38, Height = 38, CornerRadius = new CornerRadius(19),
                BorderThickness = new Thickness(2),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0xB3, 0x5C)),
                Background = new LinearGradientBrush(Color.FromArgb(235, 0x3A, 0x26, 0x0C), Color.FromArgb(235, 0x16, 0x0D, 0x05), 45),
                Child = glyph, IsHitTestVisible = false, Opacity = 0.92,
                Effect = new DropShadowEffect
                {
                    Color = Color.FromRgb(0xFF, 0xB3, 0x5C),
                    BlurRadius = 12,
                    ShadowDepth = 0,
                    Opacity = 0.45,
                },
            };
        // 19 is half the 38 px badge width, which centres it horizontally; it hangs 8 px above the
        // bottom edge of the bounds.
        Canvas.SetLeft(_audioBadge, bb.X + bb.Width / 2 - 19);
        Canvas.SetTop(_audioBadge, bb.Y + bb.Height - 8);

        Stage.Children.Add(_audioHint);
        Stage.Children.Add(_audioBadge);
    }

    /// <summary>Shows or stops the idle badge and its breathing rings.</summary>
    void SetAudioHint(bool badge, bool rings)
    {
        if (_audioBadge != null)
            _audioBadge.Visibility = badge ? Visibility.Visible : Visibility.Collapsed;
        if (rings)
        {
            if (!_audioHintTimer.IsEnabled)
                _audioHintTimer.Start();
        }
        else if (_audioHintTimer.IsEnabled)
        {
            // The rings are reset only when the timer was running. A ring parked by the preview
            // path, which stops the timer itself, stays on its fixed frame.
            _audioHintTimer.Stop();
            StopAudioRings();
        }
    }

    void StopAudioRings()
    {
        foreach (var r in _audioRings)
        {
            if (r == null)
                continue;
            // Passing null removes the animation clocks; without that, the Opacity = 0 set below
            // would be hidden by the held end values of the animations.
            r.BeginAnimation(OpacityProperty, null);
            r.RenderTransform.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            r.RenderTransform.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            r.Opacity = 0;
        }
    }

    /// <summary>
    /// Plays one breathing pulse on each ring: soft grow-out and fade, staggered ~330 ms so it
    /// reads as a heartbeat. <paramref name="still"/> is the headless/remote-desktop path: no
    /// per-frame animation, each ring settles at a fixed mid-breath frame.
    /// </summary>
    void PlayAudioPulse(bool still)
    {
        for (int i = 0; i < _audioRings.Length; i++)
        {
            var ring = _audioRings[i];
            if (ring == null)
                continue;
            var st = (ScaleTransform)ring.RenderTransform;
            if (still)
            {
                // The still frame uses ring index i = 0, 1, 2; these values assume three rings.
                double s = 0.75 + 0.45 * i; // 0.75, 1.2, 1.65 across the set
                st.ScaleX = st.ScaleY = s;
                ring.Opacity = 0.62 - 0.17 * i; // 0.62, 0.45, 0.28 fixed frame
                continue;
            }

            // Ring i starts i x 330 ms later. Each pulse lasts 1500 ms, growing from 0.5 to 2.1
            // scale (45 to 189 px on a 90 px ring) while fading from 0.6 to 0.
            var begin = TimeSpan.FromMilliseconds(i * 330);
            var grow = new DoubleAnimation
            {
                From = 0.5,
                To = 2.1,
                Duration = TimeSpan.FromMilliseconds(1500),
                BeginTime = begin,
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            };
            var fade = new DoubleAnimationUsingKeyFrames
            {
                BeginTime = begin,
                KeyFrames =
                {
                    new LinearDoubleKeyFrame(0.6, KeyTime.FromPercent(0)),
                    new LinearDoubleKeyFrame(0.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1500))),
                },
            };
            st.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
            st.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
            ring.BeginAnimation(OpacityProperty, fade);
        }
    }

    /// <summary>
    /// Settles the idle hint on its resting frame: badge visible, rings parked mid-breath, no
    /// looping timer. For preview captures.
    /// </summary>
    public void ShowAudioHintForPreview()
    {
        _audioHintTimer.Stop();
        if (_audioBadge != null)
            _audioBadge.Visibility = Visibility.Visible;
        PlayAudioPulse(true); // fixed mid-breath frame, no per-frame animation (fill-rate)
    }

    /// <summary>True while the heartbeat timer is running.</summary>
    public bool AudioHintRunning => _audioHintTimer.IsEnabled;

    /// <summary>Headless render check: the badge is shown (the standalone loudspeaker glyph at rest).</summary>
    public bool AudioBadgeVisible => _audioBadge is { Visibility: Visibility.Visible };

    /// <summary>Builds the popup's vm from the running services (no DI in this slice).</summary>
    AudioPopupVm? BuildAudioPopupVm()
    {
        if (AudioPopupFactory != null)
            return AudioPopupFactory();
        if (DataContext is not MainViewModel { AppServices: { } svc })
            return null;
        return new AudioPopupVm(
            svc.AudioDefaults, svc.AudioLevels, svc.AudioProfiles,
            AudioPopupWindow.IconFor,
            OpenWindowsSoundPanel); // advanced settings
    }

    /// <summary>
    /// Opens the room's own audio control: the panel mounts warped onto the wall's audio screen.
    /// When the panel does not fit the room's view it opens as a standalone window instead, and
    /// when no vm can be built the Windows Sound panel opens.
    /// </summary>
    public void OpenAudioSettings()
    {
        // These checks block a second open while zoomed, mid-transition, or with the 3D panel
        // already mounted.
        if (_zoomed || _busy || _audioOpen)
            return;

        // An already-open standalone window is brought to the front.
        if (_audioPopup is { IsVisible: true } existing)
        {
            existing.Activate();
            return;
        }

        AudioPopupVm? vm = null;
        // Any exception from the factory or from building services is treated like a missing vm,
        // so the Windows Sound panel still opens.
        try { vm = BuildAudioPopupVm(); } catch { /* fall through to the system panel */ }
        if (vm == null)
        {
            OpenWindowsSoundPanel();
            return;
        }

        // When the panel does not fit the room's view, it opens as a standalone window instead.
        if (!RoomCamera.AudioPanelFitsRoom(_wall, ActualWidth, ActualHeight, AudioPanelW, AudioPanelH))
        {
            ShowAudioWindow(vm);
            return;
        }
        TryOpenAudio3D(vm);
    }

    /// <summary>
    /// Fallback: the panel as a window owned by and centred on the host window.
    /// </summary>
    void ShowAudioWindow(AudioPopupVm vm)
    {
        var popup = new AudioPopupWindow(vm);
        if (Window.GetWindow(this) is { } owner)
        {
            popup.Owner = owner;
            popup.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        // Clears the field only if it still refers to this popup, so an older window closing late
        // cannot wipe out the reference to a newer one.
        popup.Closed += (_, __) => { if (ReferenceEquals(_audioPopup, popup)) _audioPopup = null; };
        _audioPopup = popup;
        popup.Show();
    }

    /// <summary>
    /// Closes the popup and opens the Windows Sound panel; a failure message shows as a toast.
    /// </summary>
    public void OpenWindowsSoundPanel()
    {
        // Closing the popup first means the advanced-settings action from inside it leaves only
        // the system panel on screen.
        _audioPopup?.Close();
        var msg = SoundSettings.TryOpen(_shell);
        if (msg != null)
            ShowToast(msg);
    }

    /// <summary>True while the 3D panel is open.</summary>
    public bool AudioPanelOpen => _audioOpen;

    /// <summary>
    /// The scrim dims the room behind the 3D panel; a click on it closes the panel.
    /// </summary>
    void AudioScrim_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Marked handled so the click does not also reach the room hotspots underneath the scrim.
        e.Handled = true;
        Close();
    }

    /// <summary>
    /// Builds the 3D panel: the panel control is capped with a Viewport2DVisual3D placed exactly on
    /// the audio screen quad - mesh via <see cref="Homography.MeshPositions"/>, UVs 0..1 — so the
    /// panel's 2D coordinates map onto the wall by construction. Hit testing stays 2D
    /// (Viewport2DVisual3D routes 3D hit tests into the visual).
    /// </summary>
    static Viewport3D BuildAudioViewport(AudioPanel panel)
    {
        var mesh = new MeshGeometry3D();
        // The homography maps the 520x470 panel rectangle onto the wall quad, and the 16-step grid
        // of vertices approximates the perspective so the texture does not shear along one
        // diagonal.
        var positions = Homography.MeshPositions(
            Homography.FromQuad(AudioPanelW, AudioPanelH, RoomWall.AudioQuad),
            AudioPanelW, AudioPanelH, AudioMeshN);
        var uvs = Homography.MeshUvs(AudioMeshN);
        for (int i = 0; i < positions.Length; i++)
        {
            // WPF 3D has y pointing up while the panel's 2D coordinates have y pointing down, so y
            // is negated; the camera centre at y = -558 matches this flipped half of the 2000x1116
            // stage.
            mesh.Positions.Add(new Point3D(positions[i].Item1, -positions[i].Item2, 0)); // render-y is down
            mesh.TextureCoordinates.Add(new Point(uvs[i].Item1, uvs[i].Item2));
        }
        foreach (int ix in Homography.MeshIndices(AudioMeshN))
            mesh.TriangleIndices.Add(ix);

        var material = new DiffuseMaterial(Brushes.White);
        // Without this flag the Viewport2DVisual3D would not paint the panel onto the mesh and
        // would not route hit tests into it.
        Viewport2DVisual3D.SetIsVisualHostMaterial(material, true);

        return new Viewport3D
        {
            Width = 2000,
            Height = 1116,
            ClipToBounds = false,
            // The camera's own 2000x1116 x-y window over z=10, parallel rays into the plane z=0.
            Camera = new OrthographicCamera(new Point3D(1000, -558, 10), new Vector3D(0, 0, -1), new Vector3D(0, 1, 0), 2000),
            Children =
            {
                new ModelVisual3D { Content = new AmbientLight(Colors.White) },
                new Viewport2DVisual3D
                {
                    Geometry = mesh,
                    Material = material,
                    Visual = panel,
                },
            },
        };
    }

    /// <summary>
    /// Builds the panel and its 3D viewport on the audio layer while the layer is hidden, then
    /// commits the open once the panel's first layout has settled.
    /// </summary>
    void TryOpenAudio3D(AudioPopupVm vm)
    {
        AudioPanel? panel = null;
        Viewport3D? view = null;
        // Holds _busy across the build so a second OpenAudioSettings or a CloseAudio cannot start
        // while the layer is half assembled; both the cancel and the commit paths reset it.
        _busy = true;
        try
        {
            panel = new AudioPanel { DataContext = vm };
            // Fill the enclosed panel window.
            panel.UseRoomChrome(AudioPanelW, AudioPanelH);
            panel.CloseRequested += (_, __) => Close();
            view = BuildAudioViewport(panel);

            // Hidden and not hit-testable during the build.
            AudioLayer.BeginAnimation(OpacityProperty, null);
            AudioLayer.Opacity = 0;
            AudioLayer.IsHitTestVisible = false;
            AudioLayer.Visibility = Visibility.Visible;
            AudioLayer.Children.Add(view);
            AudioLayer.UpdateLayout();
        }
        catch
        {
            // Any failure while building rolls the view back to the home pose with hotspots
            // re-enabled and _busy cleared, so the room is never left locked.
            CancelAudio3DCommit();
            return;
        }

        // Commit after the panel's first layout has settled, never inside the call that added it.
        var p = panel;
        var v = view;
        // Deferred at Loaded priority so the commit runs after the layout pass that follows adding
        // the viewport; committing inside this call would act on a panel that has not been laid
        // out yet.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => CommitAudio3D(vm, p!, v!)));
    }

    void CancelAudio3DCommit()
    {
        _audioOpen = false;
        _audioPanel = null;
        _audioView = null;
        _zoomed = false;
        _busy = false;
        SetHotspotsEnabled(true);
        SetTransform(CameraPose.Home);
        BackButton.Visibility = Visibility.Collapsed;
        SyncHueSlider();
    }

    void CommitAudio3D(AudioPopupVm vm, AudioPanel panel, Viewport3D view)
    {
        _audioPanel = panel;
        _audioView = view;
        _audioOpen = true;
        _zoomed = true;
        SyncHueSlider();

        // The status note and the PC tip stay hidden while the panel is open.
        _noteTimer.Stop();
        PcSpecTip.Visibility = Visibility.Collapsed;
        // The last hotspot button is taken as the origin of the camera move, and "audio" as the
        // target, so CurrentPose() resolves to the audio screen.
        _origin = _buttons[^1]; _targetId = "audio";
        SetHotspotsEnabled(false);

        // Without animations the pose is applied at once and the screen revealed synchronously, so
        // _busy is cleared here rather than in an animation callback.
        bool go = AnimationsAllowed;
        IdleNeutral(go);
        if (go)
        {
            _busy = true;
            AnimateTo(CurrentPose(), RevealScreen);
        }
        else
        {
            _busy = false;
            SetTransform(CurrentPose());
            RevealScreen();
        }
    }

    /// <summary>
    /// Reverses the open: the panel fades out, the camera eases back home, and the panel is
    /// removed from the audio layer.
    /// </summary>
    void CloseAudio()
    {
        if (!_audioOpen || _busy)
            return;

        // Without animations (software rendering or a headless harness) the panel is torn down
        // synchronously.
        bool go = AnimationsAllowed;

        // Returning to the uncovered state before the camera moves lets SyncAmbient restore the
        // neutral lighting for the whole trip home.
        _uncover = true;    // back to the neutral hidden state
        SyncAmbient();
        BackButton.Visibility = Visibility.Collapsed;

        if (go)
        {
            _busy = true;
            // FillBehavior.Stop drops the animated value once it finishes. Opacity is set to 0
            // before and inside Completed so the layer does not flash back to 1 when the animation
            // ends.
            var fadeOutPanel = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(140))
            {
                FillBehavior = FillBehavior.Stop,
            };
            fadeOutPanel.Completed += (_, __) =>
            {
                AudioLayer.Opacity = 0;
                AudioLayer.BeginAnimation(OpacityProperty, null);
                Idle.Opacity = 1;
                IdleHome(true);
                AnimateTo(CameraPose.Home, () =>
                {
                    // The viewport is removed only after the camera has reached home, so the panel
                    // stays on the wall, though hidden, during the move back.
                    ReleaseAudio3D();
                    SetTransform(CameraPose.Home);
                    _busy = false;
                    Arrived();
                });
            };
            AudioLayer.Opacity = 0;
            AudioLayer.BeginAnimation(OpacityProperty, fadeOutPanel);
            return;
        }

        ReleaseAudio3D();
        IdleHome(false);
        SetTransform(CameraPose.Home);
        Arrived();

        void ReleaseAudio3D()
        {
            _audioPanel?.Stop();
            if (_audioView != null)
                AudioLayer.Children.Remove(_audioView);
            _audioView = null;
            _audioPanel = null;
            // Drop any running fade first, or a held animation value would outlive the collapse.
            AudioLayer.BeginAnimation(OpacityProperty, null);
            AudioLayer.Visibility = Visibility.Collapsed;
            _audioOpen = false;
        }

        // Undoes what CommitAudio3D set: hotspots back on, dashboard and ambient refreshed, focus
        // returned to the opener or the first button.
        void Arrived()
        {
            _zoomed = false;
            SyncHueSlider();
            _uncover = false;
            SetHotspotsEnabled(true);
            RefreshDashboard();
            SyncAmbient();
            (_origin ?? _buttons[0]).Focus();
        }
    }

    // ------------------------------------------------------------ shared state
    const double PanelW = 480;   // the monitor panel's size in RoomView.xaml
    const double PanelH = 270;
    const double IdleBase = 1.02;   // rests slightly zoomed, so the parallax never shows an edge
    const double IdlePeak = 1.035;
    const double ParallaxX = 10;
    const string MonitorLabel = "Scan and suggestions";
    const string NewsPageName = "AldaBex News";

    Button?[] _buttons;
    Button? _monitorButton, _pcButton, _audioButton, _origin;
    Rect _pcBounds;
    Point _caseCentre;
    bool _pressing, _audioTipForced, _pcTipForced, _cueForced, _cueShown, _cueAnimating;
    int _clickTile, _hoverTile, _barGen, _restToken, _hueVersion;
    bool _busy, _zoomed, _uncover, _loaded, _started, _resting, _introFlicker, _newsOnly, _newsScreen;
    bool _breathing, _bulbsRunning, _lightsRunning, _fansRunning, _chaseRunning, _termRunning, _tilesRunning;
    bool _caseHueRunning, _hueRunning;
    DispatcherOperation? _dashRefresh, _posterRefresh;
    DateTime _introStart;
    int? _completeShownAtMs;
    double _parX, _parY, _roomHue;
    Color[]? _caseHuesShifted;
    AnimationClock[]? _fanClocks;
    DoubleAnimationUsingKeyFrames? _hueA, _hueB;
    DispatcherTimer? _hueDebounce;
    UIElement? _sidebar, _main;
    Grid? _pages;
    Thickness _pagesMargin;
    INotifyPropertyChanged? _vm;
    ObservableCollection<LogEntry>? _log;
    ObservableCollection<LibraryGameRowVm>? _library;
    LibraryService? _libraryService;

    static double Dist((double X, double Y) a, (double X, double Y) b) =>
        Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    /// <summary>Sets a layer's opacity, fading to it when animated.</summary>
    static void Fade(UIElement element, double to, bool animate, int ms)
    {
        double from = element.Opacity;
        element.BeginAnimation(OpacityProperty, null);
        element.Opacity = to;
        if (animate && from != to)
            element.BeginAnimation(OpacityProperty,
                new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(ms)) { FillBehavior = FillBehavior.Stop });
    }

    /// <summary>
    /// Shows a lighting stage: the PC photo and the monitor from PcOn, the warm photo and its lamps
    /// from Warm, the RGB photo (with its own monitor quad) at Rgb; the ambient loops follow.
    /// </summary>
    void ShowStage(RoomStage stage, bool animate, int swapMs)
    {
        _shown = stage;
        ApplyQuad(stage == RoomStage.Rgb ? QuadRgb : QuadLit);
        Fade(Stage2, stage >= RoomStage.PcOn ? 1 : 0, animate, swapMs);
        Fade(MonitorPanel, stage >= RoomStage.PcOn ? 1 : 0, animate, swapMs);
        Fade(Stage3, stage >= RoomStage.Warm ? 1 : 0, animate, swapMs);
        Fade(Ambient, stage >= RoomStage.Warm ? 1 : 0, animate, swapMs);
        Fade(Stage4, stage == RoomStage.Rgb ? 1 : 0, animate, swapMs);
        SyncAmbient();
    }

    /// <summary>The audio panel has landed: the layer shows and takes input, and its refresh runs.</summary>
    void RevealScreen()
    {
        _busy = false;
        // Snap to the current pose first, so the panel never appears over a camera still moving.
        SetTransform(CurrentPose());
        AudioLayer.IsHitTestVisible = true;
        AudioLayer.Visibility = Visibility.Visible;
        BackButton.Visibility = Visibility.Visible;
        AudioLayer.BeginAnimation(OpacityProperty, null);
        AudioLayer.Opacity = 1;
        if (AnimationsAllowed)
            AudioLayer.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200)) { FillBehavior = FillBehavior.Stop });
        _audioPanel?.Start();
        BackButton.Focus();
    }

    // ------------------------------------------------------------ toasts
    void ShowToast(string message)
    {
        ToastText.Text = message;
        Toast.Visibility = Visibility.Visible;
        _toastTimer.Stop();
        _toastTimer.Start();
    }

    void HideToast() => Toast.Visibility = Visibility.Collapsed;

    /// <summary>Warnings and errors of the action log show as toasts; the rest is shed.</summary>
    void OnLogChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.Action != NotifyCollectionChangedAction.Add || e.NewItems is null)
            return;
        foreach (var entry in e.NewItems.OfType<LogEntry>())
            if (RoomToast.ShouldShow(entry.Level))
                ShowToast(RoomToast.Format(entry.Level, entry.Message));
    }

    // ------------------------------------------------------------ dashboard and PC tip
    /// <summary>Runs work once at background priority, however often it is queued before it runs.</summary>
    DispatcherOperation Coalesce(DispatcherOperation? pending, Action work) =>
        pending is { Status: DispatcherOperationStatus.Pending }
            ? pending
            : Dispatcher.BeginInvoke(DispatcherPriority.Background, work);

    void QueueDashboardRefresh() => _dashRefresh = Coalesce(_dashRefresh, RefreshDashboard);

    /// <summary>The monitor's tiles, the status note and the PC tip, from the view model's scan state.</summary>
    void RefreshDashboard()
    {
        var vm = DataContext as MainViewModel;
        bool on = vm is { IsGameModeOn: true }, scanned = vm is { HasScan: true };
        var ticked = vm is null
            ? new List<string>()
            : vm.Programs.Where(p => p.IsSelected).Select(p => p.Name)
                .Concat(vm.Services.Where(s => s.IsTicked).Select(s => s.DisplayName)).ToList();
        HubReady.Text = RoomDashboard.ReadyText(scanned);
        NoteDot.Fill = scanned ? DotReady : DotNeeded;
        NoteStatus.Text = RoomDashboard.MonitorStatusLine(on, scanned, ticked.Count);
        NoteStatus.Foreground = on ? StateOn : StateOff;
        NoteScan.Text = RoomDashboard.RelativeScanTime(vm?.LastScanAt, DateTime.Now) + " · "
            + RoomDashboard.TickedText(ticked.Count);
        var top = RoomDashboard.TopSuggestions(ticked, 3);
        NoteSuggestions.Text = top.Count == 0 ? "No suggestions ticked" : string.Join(", ", top);
        PcSpecText.Text = RoomDashboard.SpecLine(vm?.CpuSummary, vm?.PcParts?.Memory, vm?.PcParts?.GraphicsCard);
    }

    /// <summary>The PC's specs hang above the case while it is hovered or focused, or held for a preview.</summary>
    void UpdatePcTip()
    {
        bool show = _pcTipForced
            || (!_zoomed && _pcButton is { IsEnabled: true } b && (b.IsMouseOver || b.IsKeyboardFocused));
        PcSpecTip.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (!show)
            return;
        PcSpecTip.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(PcSpecTip, _caseCentre.X - PcSpecTip.DesiredSize.Width / 2);
        Canvas.SetTop(PcSpecTip, _pcBounds.Y - PcSpecTip.DesiredSize.Height - 12);
    }

    void ShowPcTipForPreview(bool show)
    {
        _pcTipForced = show;
        UpdatePcTip();
    }

    void HueReset_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
            vm.RgbHueShift = 0;
    }

    // ------------------------------------------------------------ posters
    /// <summary>One tile per poster frame of the wall, fitted onto its quad.</summary>
    void BuildPosterTiles()
    {
        foreach (var frame in _wall.Posters.Take(_posterToken.Length))
        {
            var corners = frame.ToPhoto(_wall.PhotoWidth, _wall.PhotoHeight);
            double width = (Dist(corners[0], corners[1]) + Dist(corners[3], corners[2])) / 2;
            double height = (Dist(corners[0], corners[3]) + Dist(corners[1], corners[2])) / 2;
            var fit = QuadFit.Fit(width, height, corners);
            var tile = new Grid
            {
                Width = width,
                Height = height,
                ClipToBounds = true,
                RenderTransform = new MatrixTransform(fit.M11, fit.M12, fit.M21, fit.M22, fit.OffsetX, fit.OffsetY),
            };
            tile.Children.Add(new Image { Stretch = Stretch.UniformToFill });
            PosterLayer.Children.Add(tile);
            _posterTiles.Add(tile);
            _posterPortrait.Add(height >= width);
        }
    }

    void QueuePosterRefresh() => _posterRefresh = Coalesce(_posterRefresh, RefreshPosters);

    void OnLibraryChanged(object? sender, NotifyCollectionChangedEventArgs e) => QueuePosterRefresh();

    // The library service may report from a worker thread; the queue hands over to the UI thread.
    void OnLibraryServiceChanged() => QueuePosterRefresh();

    void OnPosterRowChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(LibraryGameRowVm.HeaderImageUrl))
            QueuePosterRefresh();
    }

    void UnhookRows()
    {
        foreach (var row in _hookedRows)
            row.PropertyChanged -= OnPosterRowChanged;
        _hookedRows.Clear();
    }

    /// <summary>
    /// Puts the user's games on the posters: PosterPicker chooses them (a Steam game's cached
    /// portrait first), and each tile walks its chain of images until one loads.
    /// </summary>
    void RefreshPosters()
    {
        UnhookRows();
        if (_library is null)
            return;
        foreach (var row in _library)
        {
            row.PropertyChanged += OnPosterRowChanged;
            _hookedRows.Add(row);
        }
        var svc = (DataContext as MainViewModel)?.AppServices;
        string? steam = svc is null ? null : new SteamScanner(svc.Registry, svc.FileSystem).GetSteamPath();
        var picks = PosterPicker.Pick(
            _library.Select(r => new PosterCandidate(r.Title, r.Game.LastPlayed, r.Launcher, r.AppId, r.HeaderImageUrl)),
            _posterTiles.Count,
            id => svc is null || string.IsNullOrEmpty(steam) ? null : SteamPortraitArt.FindLocal(steam, id, svc.FileSystem),
            _posterPortrait);
        for (int i = 0; i < _posterTiles.Count; i++)
            LoadPoster(i, i < picks.Count ? picks[i].Chain : Array.Empty<string>(), 0, ++_posterToken[i]);
    }

    /// <summary>Loads the chain's image at <paramref name="at"/>, or the next one when it fails; a newer refresh's token drops the rest.</summary>
    void LoadPoster(int tile, IReadOnlyList<string> chain, int at, int token)
    {
        if (token != _posterToken[tile])
            return;
        var image = (Image)_posterTiles[tile].Children[0];
        if (at >= chain.Count)
        {
            image.Source = null;
            return;
        }
        void Next() => Dispatcher.BeginInvoke(new Action(() => LoadPoster(tile, chain, at + 1, token)));
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri(chain[at]);
            bitmap.DecodePixelWidth = 400;
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.DownloadFailed += (_, _) => Next();
            bitmap.DecodeFailed += (_, _) => Next();
            bitmap.EndInit();
            image.Source = bitmap;
        }
        catch (Exception)
        {
            Next();
        }
    }
}
