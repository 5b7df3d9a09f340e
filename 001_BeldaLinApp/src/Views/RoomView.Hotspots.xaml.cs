/*
 * Builds the room's clickable layer and runs its lighting boot. The constructor turns each wall
 * hotspot into a button placed on the canvas. It wires the monitor's two-tile pointer and keyboard
 * selection and the case and headphones tips, then runs the decorative builders and hooks up load,
 * size, mouse and timer events. On the first load the room either shows its resolved stage at once
 * or starts a boot, in which light groups warm up on seeded flicker animations while a 100 ms
 * timer ticks. On later loads it snaps to the stage the machine resyncs to. Motion is gated by a
 * per-view switch combined with the system animation setting, and a rest overlay and a news-only
 * page layout can be layered over the room.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using BeldaLin.App.ViewModels;
using BeldaLin.App.ViewModels.Companion;
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Platform;

namespace BeldaLin.App.Views;

/// <summary>
/// The room: a wall of hotspots around a monitor that hosts the app's pages.
/// </summary>
public partial class RoomView : UserControl
{
    private readonly DispatcherTimer _audioHintTimer = new() { Interval = AudioHintEvery };
    /// <summary>
    /// Three ring slots; an entry may stay null.
    /// </summary>
    private readonly Ellipse?[] _audioRings = new Ellipse?[3];

    /// <summary>
    /// The constructor indexes _buttons by this wall's hotspot order, so the layout must not change
    /// after construction.
    /// </summary>
    private readonly RoomWall _wall = RoomWall.Desk;
    private readonly RoomStageMachine _machine = new();
    private readonly DispatcherTimer _bootTimer = new();
    private RoomStage _shown = RoomStage.Off;
    private bool _ambientAllowed = true;
    private readonly DispatcherTimer _toastTimer = new();
    private readonly List<Grid> _posterTiles = new();
    private readonly List<LibraryGameRowVm> _hookedRows = new();
    private readonly List<bool> _posterPortrait = new();
    private readonly DispatcherTimer _noteTimer = new() { Interval = TimeSpan.FromMinutes(1) };
    private readonly List<INotifyCollectionChanged> _watched = new();
    private IShellLauncher _shell = new RealShellLauncher();
    // Seed for the lights' warm-up flicker.
    private readonly int _introSeed = Environment.TickCount;
    private BitmapSource?[] _huePhotos = new BitmapSource?[3];
    private readonly int[] _posterToken = new int[8];
    private readonly List<(Shape, DoubleAnimationUsingKeyFrames, TimeSpan)> _bulbs = new();
    private readonly List<(Ellipse, GradientStop)> _caseGlows = new();
    private readonly List<(RotateTransform, double)> _fans = new();
    private RoomStage _termStage = RoomStage.Off;
    /// <summary>
    /// Keyboard-selected monitor tile, starting on tile 1; a monitor click with no pointer tile (0)
    /// falls back to it.
    /// </summary>
    private int _keyTile = 1;
    private string _targetId = "monitor";

    public RoomView()
    {
        InitializeComponent();

        // First throws if no hotspot is labelled "Your PC". The centre is the midpoint of its
        // bounds, e.g. X 100 and Width 40 give 120.
        var pc = _wall.Hotspots.First(h => h.Label == "Your PC").Bounds;
        _caseCentre = new Point(pc.X + pc.Width / 2, pc.Y + pc.Height / 2);

        // One slot longer than the hotspot list, so index Hotspots.Count belongs to the audio
        // button.
        _buttons = new Button?[_wall.Hotspots.Count + 1]; // audio platform is +1
        for (var i = 0; i < _wall.Hotspots.Count; i++)
        {
            var h = _wall.Hotspots[i];
            var b = new Button
            {
                Style = (Style)Resources["Room.Hotspot"],
                Tag = h.Label,
                Width = h.Bounds.Width,
                Height = h.Bounds.Height,
            };
            AutomationProperties.SetName(b, h.Label);
            Canvas.SetLeft(b, h.Bounds.X);
            Canvas.SetTop(b, h.Bounds.Y);
            var spot = h;

            // A press that starts on the monitor arms the tile pick; the
            // release picks the tile under the pointer (0 is not a tile).
            b.PreviewMouseLeftButtonDown += (_, _) => _pressing = ReferenceEquals(b, _monitorButton);
            // A release only picks a tile when the press was armed on the monitor, and it disarms
            // straight away so a later stray release picks nothing.
            b.PreviewMouseLeftButtonUp += (_, e) =>
            {
                if (!_pressing)
                {
                    return;
                }

                _pressing = false;
                // The tile comes from the pointer's x within the button's rendered width.
                _clickTile = MonitorZones.TileAt(e.GetPosition(b).X, b.ActualWidth);
            };
            b.Click += (_, _) =>
            {
                // Hotspots other than the monitor keep tile 0, so they always open their own page.
                var tile = 0;
                if (ReferenceEquals(b, _monitorButton))
                {
                    // A pointer-picked tile wins over the keyboard tile. It is reset so a later
                    // Enter or Space activation falls back to _keyTile.
                    tile = _clickTile != 0 ? _clickTile : _keyTile;
                    _clickTile = 0;
                }

                if (ReferenceEquals(b, _monitorButton) && DataContext is MainViewModel mainVmForStart)
                {
                    mainVmForStart.MarkStartCueSeen();
                }

                // Tile 2 swaps in the news page; e.g. a monitor click on the right tile opens
                // NewsPageName with the monitor's target id and button.
                Open(tile == 2 ? NewsPageName : spot.Page, spot.TargetId, b, null);
            };
            if (h.Label == MonitorLabel)
            {
                b.ToolTip = "Open AldaBex Hub (left) or AldaBex News (right)";
                b.MouseMove += (_, _) => UpdateMonitorHover();
                b.MouseEnter += (_, _) => UpdateMonitorHover();
                // Leaving drops any armed press and pointer tile, so a release outside the monitor
                // picks nothing.
                b.MouseLeave += (_, _) =>
                {
                    _pressing = false;
                    _clickTile = 0;
                    UpdateMonitorHover();
                };
                // Left gives -1, Right +1 and any other key 0. When Step returns the current tile,
                // the key stays unhandled and keeps its normal behaviour.
                b.PreviewKeyDown += (_, e) =>
                {
                    // Any key clears the pointer tile so activation uses the keyboard selection.
                    _clickTile = 0;
                    var tile = MonitorZones.Step(_keyTile,
                        e.Key == Key.Left ? -1 : e.Key == Key.Right ? 1 : 0);
                    if (tile == _keyTile)
                    {
                        return;
                    }

                    _keyTile = tile;
                    e.Handled = true;
                    // Left/Right step the selected tile.
                    UpdateMonitorHover();
                };
                b.GotKeyboardFocus += (_, _) => UpdateMonitorHover();
                b.LostKeyboardFocus += (_, _) => UpdateMonitorHover();
                _monitorButton = b;
            }

            if (h.Label == "Your PC")
            {
                _pcButton = b;
                _pcBounds = h.Bounds;
                b.MouseEnter += (_, _) => UpdatePcTip();
                b.MouseLeave += (_, _) => UpdatePcTip();
                b.GotKeyboardFocus += (_, _) => UpdatePcTip();
                b.LostKeyboardFocus += (_, _) => UpdatePcTip();
            }

            _buttons[i] = b;
            Stage.Children.Add(b);
        }

        // The headphones button takes the extra slot, added after the other
        // hotspots.
        _buttons[_wall.Hotspots.Count] = BuildAudioHotspot();

        BuildAudioHint();
        BuildAmbient();
        BuildFans();
        BuildTerminal();
        BuildCaseRgb();
        BuildPosterTiles();
        BuildSign();
        ApplyQuad(QuadLit);

        PreviewKeyDown += OnPreviewKeyDown;
        MouseMove += OnRoomMouseMove;
        // Leaving the room recentres the parallax.
        MouseLeave += (_, _) => Parallax(0, 0);
        SizeChanged += OnRoomSizeChanged;
        _toastTimer.Interval = ToastTime;
        // The toast timer is one-shot: it stops itself before hiding the toast.
        _toastTimer.Tick += (_, _) =>
        {
            _toastTimer.Stop();
            HideToast();
        };
        // Loaded can fire again when the control is re-parented; OnLoaded tells a first load from
        // a later one.
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        _bootTimer.Tick += OnBootTick;
        _noteTimer.Tick += (_, _) => RefreshDashboard();
    }

    /// <summary>
    /// Shell actions go through this launcher, which defaults to the real one and can be replaced.
    /// </summary>
    public IShellLauncher ShellLauncher
    {
        get => _shell;
        set => _shell = value;
    }

    // The headphones hotspot has its own style and a tip that follows hover
    // and keyboard focus.
    private Button BuildAudioHotspot()
    {
        // Unlike the wall hotspots, the headphones take their bounds from RoomWall.AudioBounds.
        var r = RoomWall.AudioBounds;
        var button = new Button
        {
            Style = (Style)Resources["Room.HotspotAudio"],
            Tag = "Audio",
            ToolTip = "Open audio controls",
            Width = r.Width,
            Height = r.Height
        };
        AutomationProperties.SetName(button, "Audio settings");
        Canvas.SetLeft(button, r.X);
        Canvas.SetTop(button, r.Y);
        button.Click += (_, _) => OpenAudioSettings();
        button.MouseEnter += (_, _) => UpdateAudioTip();
        button.MouseLeave += (_, _) => UpdateAudioTip();
        button.GotKeyboardFocus += (_, _) => UpdateAudioTip();
        button.LostKeyboardFocus += (_, _) => UpdateAudioTip();
        // Disabling the button hides the tip, since hover and focus only count while it is
        // enabled.
        button.IsEnabledChanged += (_, _) => UpdateAudioTip();
        Stage.Children.Add(button);
        _audioButton = button;
        return button;
    }

    // Shows the template's tip while the button is hovered or focused, or
    // while the design preview forces it; fades when animations are allowed.
    private void UpdateAudioTip()
    {
        if (_audioButton is null)
        {
            return;
        }

        // The preview flag shows the tip even when the button is disabled.
        var show = _audioTipForced || (_audioButton.IsEnabled &&
            (_audioButton.IsMouseOver || _audioButton.IsKeyboardFocused));
        // Nothing happens until the template is applied and holds a Border named Tip.
        if (_audioButton.Template?.FindName("Tip", _audioButton) is not Border tip)
        {
            return;
        }

        // Clearing a running fade first makes Opacity read the base value, so a new fade starts
        // from where the tip actually rests.
        tip.BeginAnimation(UIElement.OpacityProperty, null);
        var target = show ? 1.0 : 0.0;
        if (Animate && tip.Opacity != target)
        {
            tip.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(tip.Opacity, target, TimeSpan.FromMilliseconds(150)) { FillBehavior = FillBehavior.Stop });
        }

        // The base value jumps to the target at once. The fade overlays it and, with
        // FillBehavior.Stop, drops away at the end and leaves the target showing.
        tip.Opacity = target;
    }

    // Design preview hooks.
    public Rect SignBoundsForPreview(Visual ancestor) =>
        NeonSign.TransformToVisual(ancestor)
            .TransformBounds(new Rect(0, 0, NeonSign.ActualWidth, NeonSign.ActualHeight));

    public void ShowAudioHoverForPreview(bool show)
    {
        _audioTipForced = show;
        // Applying the template first lets the tip and outline be found before the button has been
        // shown.
        _audioButton?.ApplyTemplate();
        UpdateAudioTip();
        if (_audioButton?.Template?.FindName("Outline", _audioButton) is not Border outline)
        {
            return;
        }

        if (show)
        {
            outline.Visibility = Visibility.Visible;
            return;
        }

        // Clearing rather than collapsing returns Visibility to the style and template.
        outline.ClearValue(VisibilityProperty);
    }

    public bool IsZoomed => _zoomed;
    public bool IsBusy => _busy;
    public event EventHandler? CameraSettled;

    public void CloseMonitor() => Close();

    /// <summary>
    /// The element the guide highlights for a target; null when this room
    /// has none for it.
    /// </summary>
    public FrameworkElement? TourElement(TutorialTarget target) => target switch
    {
        TutorialTarget.Sign => NeonSign,
        TutorialTarget.Note => StatusNote,
        TutorialTarget.Headphones => _audioButton,
        TutorialTarget.Case => _pcButton,
        TutorialTarget.Monitor => _buttons.FirstOrDefault(
            b => Equals(b?.Tag, MonitorLabel)) as FrameworkElement,
        TutorialTarget.BackButton => BackButton,
        _ => null,
    };

    /// <summary>
    /// Holds the case tip on for the design preview.
    /// </summary>
    public void ShowPcTip(bool show) => ShowPcTipForPreview(show);

    /// <summary>Whichever stage the room is currently showing.</summary>
    public RoomStage CurrentStage => _shown;

    /// <summary>
    /// Repeating the current setting does nothing.
    /// </summary>
    public void SetAnimationsEnabled(bool enabled)
    {
        if (_ambientAllowed == enabled)
        {
            return;
        }

        _ambientAllowed = enabled;
        if (!enabled)
        {
            // Turning motion off ends any boot and shows the final stage without animation.
            SnapToCurrentState();
        }
        else if (_loaded && _started && _machine.IsBooting && !_bootTimer.IsEnabled)
        {
            // Motion allowed again mid-boot restarts the warm-up.
            StartBootTimer();
        }

        SyncAmbient();
        // The start cue is refreshed only once the view has loaded and the monitor button exists.
        if (_loaded && _monitorButton is not null && _wall is not null)
        {
            UpdateStartCue();
        }
    }

    /// <summary>
    /// Follows the system's client-area animation setting, so it can change while the app runs.
    /// </summary>
    private static bool AnimationsAllowed => SystemParameters.ClientAreaAnimation;

    /// <summary>
    /// Whether the room is dimmed to its rest image.
    /// </summary>
    public bool IsResting => _resting;

    /// <summary>
    /// Dims the room to the rest image behind a game's name, or restores it
    /// when resting is false; the stage machine is untouched. An empty name
    /// hides the name line.
    /// </summary>
    public void SetResting(bool resting, string gameName, bool animate)
    {
        // The name is updated even when the rest state is unchanged, so a caller can rename the
        // game while resting. Null becomes empty.
        SleepGame.Text = gameName ?? "";
        SleepGame.Visibility = string.IsNullOrWhiteSpace(gameName)
            ? Visibility.Collapsed
            : Visibility.Visible;

        if (resting == _resting)
        {
            return;
        }

        _resting = resting;
        // Each change takes a new token so a late completion cannot override a newer call. Rest
        // (token 1) then wake (token 2): the fade-in completion sees 1 ≠ 2 and does nothing.
        var token = ++_restToken;
        // Without animation from the caller or the system, the change is instant.
        var dim = animate && AnimationsAllowed;
        // Any running fade is removed so Opacity reads the base value as the fade's start.
        SleepLayer.BeginAnimation(UIElement.OpacityProperty, null);
        if (resting)
        {
            SleepLayer.Visibility = Visibility.Visible;
            if (!dim)
            {
                SleepLayer.Opacity = 1;
                return;
            }

            var fadeIn = new DoubleAnimation(SleepLayer.Opacity, 1, RestFadeIn)
            {
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
                FillBehavior = FillBehavior.Stop,
            };
            fadeIn.Completed += (_, _) =>
            {
                if (token == _restToken)
                {
                    SleepLayer.BeginAnimation(UIElement.OpacityProperty, null);
                    SleepLayer.Opacity = 1;
                }
            };
            // The base is set to the end value before the fade starts; the fade covers it until it
            // stops.
            SleepLayer.Opacity = 1;
            SleepLayer.BeginAnimation(UIElement.OpacityProperty, fadeIn);
            return;
        }

        if (!dim)
        {
            SleepLayer.Opacity = 0;
            SleepLayer.Visibility = Visibility.Collapsed;
            return;
        }

        var fadeOut = new DoubleAnimation(SleepLayer.Opacity, 0, RestFadeOut)
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn },
            FillBehavior = FillBehavior.Stop,
        };
        // The layer collapses only after the fade-out finishes, and only if no newer call has come
        // in since.
        fadeOut.Completed += (_, _) =>
        {
            if (token != _restToken)
            {
                return;
            }

            SleepLayer.BeginAnimation(UIElement.OpacityProperty, null);
            SleepLayer.Opacity = 0;
            SleepLayer.Visibility = Visibility.Collapsed;
        };
        SleepLayer.Opacity = 0;
        SleepLayer.BeginAnimation(UIElement.OpacityProperty, fadeOut);
    }

    /// <summary>The single gate for the motion loops and every cosmetic help.</summary>
    private bool Animate => _ambientAllowed && AnimationsAllowed;

    /// <summary>
    /// Ends any boot in progress and shows the stage the saved state calls
    /// for, without animation.
    /// </summary>
    private void SnapToCurrentState()
    {
        // Before the first load there is no stage to snap to.
        if (!_started)
        {
            return;
        }

        if (_machine.IsBooting)
        {
            EndIntroVisuals();
        }

        _bootTimer.Stop();
        // The machine resyncs to the current game mode and that stage is shown without animation.
        ShowStage(_machine.Resync(ReadGameMode()), animate: false, swapMs: 700);
    }

    public void SetAppContent(UIElement? sidebar, UIElement? main)
    {
        // News mode is left first because ApplyNewsOnly works on the previous _main.
        ApplyNewsOnly(false); // a fresh load ends news mode
        ScreenHost.Children.Clear();
        _sidebar = sidebar;
        _main = main;
        if (sidebar is not null)
        {
            ScreenHost.Children.Add(sidebar);
        }

        if (main is not null)
        {
            ScreenHost.Children.Add(main);
        }
    }

    private void ApplyNewsOnly(bool on)
    {
        // It also returns when the main content is not a Grid; a failed entry leaves _newsOnly
        // unchanged.
        if (on == _newsOnly || _main is not Grid host)
        {
            return;
        }

        if (on)
        {
            // The page host is the first child Grid in row 3. It is stretched over rows 0 to 3 and
            // both columns, and its margin is saved for the restore.
            _pages = host.Children.OfType<Grid>().FirstOrDefault(g => Grid.GetRow(g) == 3);
            if (_pages is null)
            {
                return;
            }

            _pagesMargin = _pages.Margin;
            // SetCurrentValue changes the value without replacing a binding or style setter on
            // Visibility.
            _sidebar?.SetCurrentValue(VisibilityProperty, Visibility.Collapsed);
            Grid.SetColumn(host, 0);
            Grid.SetColumnSpan(host, 2);
            Grid.SetRow(_pages, 0);
            Grid.SetRowSpan(_pages, 4);
            _pages.Margin = new Thickness(0);
            Panel.SetZIndex(_pages, 10);
            // A resource reference follows a theme switch made meanwhile; ClearValue on exit brings
            // back the original background.
            _pages.SetResourceReference(Panel.BackgroundProperty, "Bg.Base");
        }
        else if (_pages is not null)
        {
            _sidebar?.SetCurrentValue(VisibilityProperty, Visibility.Visible);
            Grid.SetColumn(host, 1);
            Grid.SetColumnSpan(host, 1);
            Grid.SetRow(_pages, 3);
            Grid.SetRowSpan(_pages, 1);
            _pages.Margin = _pagesMargin;
            Panel.SetZIndex(_pages, 0);
            _pages.ClearValue(Panel.BackgroundProperty);
            _pages = null;
        }

        _newsOnly = on;
    }

    /// <summary>
    /// Pages opened in code target the monitor with no source button.
    /// </summary>
    public void OpenPage(string pageName, bool animate) => Open(pageName, "monitor", null, animate);

    /// <summary>Jump straight to a stage with nothing stepped between: first staging, tests, reviewing.</summary>
    public void JumpToStage(RoomStage stage)
    {
        // Marking the room as started makes a later Loaded snap rather than boot.
        _started = true;
        _bootTimer.Stop();
        _machine.Jump(stage);
        ShowStage(stage, animate: false, swapMs: 700);
    }

    // Load-once guard: main-window toggles re-parent the control.
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _loaded = true;
        AttachViewModel();
        // Removing the handler before adding it keeps one subscription across repeated loads.
        SystemParameters.StaticPropertyChanged -= OnSystemParameterChanged;
        SystemParameters.StaticPropertyChanged += OnSystemParameterChanged;
        if (_started)
        {
            // Re-parenting: snap to where the saved state says the room is.
            SnapToCurrentState();
        }
        else
        {
            _started = true;
            var gameMode = ReadGameMode();
            _machine.SetGameMode(gameMode);
            // When the intro does not play for this game mode, the resolved stage is shown
            // directly.
            if (!RoomIntro.Plays(gameMode))
            {
                ShowStage(_machine.Resync(true), animate: false, swapMs: 700);
            }
            else
            {
                _machine.BeginBoot();
                ShowStage(RoomIntro.StartStage(gameMode), animate: false, swapMs: 700);
                // With motion off, the boot timer waits; SetAnimationsEnabled starts it if motion
                // is allowed again mid-boot.
                if (_ambientAllowed)
                {
                    StartBootTimer();
                }
            }
        }

        SyncAmbient();
    }

    private bool ScanActive => DataContext is MainViewModel vm && vm.StartupScanActive;

    /// <summary>
    /// The array index is the group number passed to LightWarmUp.Keys, so each group gets its own
    /// sequence from the one seed.
    /// </summary>
    private UIElement[][] LightGroups() => new[]
    {
        new UIElement[] { Stage2, MonitorPanel },
        new UIElement[] { Stage3 },
        new UIElement[] { Ambient },
    };

    private void StartBootTimer()
    {
        // The start time and completion mark are reset for this boot.
        _introStart = DateTime.UtcNow;
        _completeShownAtMs = null;
        var reduced = !AnimationsAllowed;
        ShowScanBar(true);
        // Each light group warms up on its own flicker; reduced motion fades
        // them in instead.
        var groups = LightGroups();
        for (var group = 0; group < groups.Length; group++)
        {
            foreach (var layer in groups[group])
            {
                // Any earlier animation on the layer is removed before the new one starts.
                layer.BeginAnimation(UIElement.OpacityProperty, null);
                if (reduced)
                {
                    // The reduced fade starts after 300 ms and lasts 300 ms, so the lights are
                    // fully on at 600 ms, matching LightsMs(true).
                    layer.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(300))
                    {
                        BeginTime = TimeSpan.FromMilliseconds(300),
                        FillBehavior = FillBehavior.HoldEnd
                    });
                    continue;
                }

                // The flicker begins at 350 ms, and HoldEnd keeps the last key level after it
                // finishes.
                var warm = new DoubleAnimationUsingKeyFrames
                {
                    FillBehavior = FillBehavior.HoldEnd,
                    BeginTime = TimeSpan.FromMilliseconds(350)
                };
                foreach (var key in LightWarmUp.Keys(_introSeed, group))
                {
                    warm.KeyFrames.Add(new LinearDoubleKeyFrame(
                        key.Level, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(key.Ms))));
                }

                layer.BeginAnimation(UIElement.OpacityProperty, warm);
            }
        }

        _introFlicker = true;
        // The boot advances on a 100 ms tick.
        _bootTimer.Interval = TimeSpan.FromMilliseconds(100);
        _bootTimer.Start();
    }

    /// <summary>
    /// Full lights time is the 350 ms delay plus the flicker's length, e.g. 350 + 1200 = 1550 ms.
    /// With reduced motion it is the fixed 600 ms of delay plus fade.
    /// </summary>
    private int LightsMs(bool reduced) =>
        reduced ? 600 : 350 + LightWarmUp.DurationMs(_introSeed);
}
