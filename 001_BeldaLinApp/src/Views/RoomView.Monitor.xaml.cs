using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using ToolTip = System.Windows.Controls.ToolTip;

namespace BeldaLin.App.Views;

public partial class RoomView : System.Windows.Controls.UserControl
{
    private void SetTiles(bool run)
    {
        // Repeated calls with the same state return early, so running animations are not restarted
        // from their start.
        if (run == _tilesRunning) return;
        _tilesRunning = run;
        if (run)
        {
            // The ticker holds its phrase twice, so scrolling it by half its width
            // loops without a seam. An empty TickerText is filled with the pair.
            if (string.IsNullOrEmpty(TickerText.Text))
                TickerText.Text = string.Concat(Enumerable.Repeat(
                    "PATCH NOTES  >  NEW RELEASES THIS WEEK  >  YOUR GAMES UPDATED  >  SALES  >  ", 2));
            // Measuring with unbounded space gives the full single-line width of the doubled
            // phrase, even before layout has run. Halving that width is what makes the loop
            // seamless.
            TickerText.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
            double semiWidth = Math.Max(40, TickerText.DesiredSize.Width / 2);
            // The ticker's duration is semiWidth / 14 seconds, so it scrolls at a steady 14 px per
            // second whatever the phrase length. For example, a half width of 700 px gives a 50 s
            // loop. The Math.Max floor of 40 px keeps a short or empty text from making a
            // near-zero duration.
            DoubleAnimation hub = Loop(0, 360, 7), news = Loop(-70, 220, 3.4), ticker = Loop(0, -semiWidth, semiWidth / 14);
            foreach (Timeline sweep in new Timeline[] { hub, news, ticker })
                Timeline.SetDesiredFrameRate(sweep, 30); // a thin line crossing a dark field; 30 steps are enough
            HubSweepRot.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, hub);
            NewsSweepShift.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, news);
            TickerShift.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, ticker);
            foreach ((System.Windows.Media.ScaleTransform breathe, double delay) in new[] { (HubBreathe, 0.0), (NewsBreathe, 1.6) })
            {
                var anim = Loop(1, 1.03, 3.2, autoReverse: true);
                // Tile 1 starts at once and tile 2 after 1.6 s, so the two tiles breathe out of
                // step.
                anim.BeginTime = TimeSpan.FromSeconds(delay); // a 0-1.6s phase shift between the tiles
                Timeline.SetDesiredFrameRate(anim, 30);
                breathe.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, anim);
                // Each axis gets its own clone, so the two scale animations run on separate
                // clocks.
                breathe.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, anim.Clone());
            }
        }
        else
        {
            HubSweepRot.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, null);
            NewsSweepShift.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, null);
            TickerShift.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, null);
            foreach (System.Windows.Media.ScaleTransform st in new[] { HubBreathe, NewsBreathe })
            {
                st.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, null);
                st.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, null);
                // Clearing an animation reveals the base value, so the bases are reset to their
                // resting pose here.
                st.ScaleX = st.ScaleY = 1;
            }
            // These match the start values of the sweep loops (0, -70, 0), so a restart does not
            // jump.
            HubSweepRot.Angle = 0;
            NewsSweepShift.X = -70;
            TickerShift.X = 0;
        }
    }

    // The tile under the mouse on the monitor button; with keyboard focus on the
    // button, the tile chosen by keyboard. 0 means no tile.
    private int TileUnderPointer()
    {
        if (_monitorButton is null) return 0;
        if (_monitorButton.IsMouseOver)
            return MonitorZones.TileAt(Mouse.GetPosition(_monitorButton).X,
                _monitorButton.ActualWidth);
        // Keyboard focus gives the keyboard-chosen tile only when the mouse is not over the
        // button. Mouse hover takes precedence.
        return _monitorButton.IsKeyboardFocused ? _keyTile : 0;
    }

    private void UpdateMonitorHover() => SetMonitorHover(TileUnderPointer(), AnimationsAllowed);

    // Hovering a tile scales it to 1.04: tile 1 is the hub, tile 2 the news.
    private void SetMonitorHover(int tile, bool animate)
    {
        _hoverTile = tile;
        // Only the tile numbered 1 or 2 grows. Any other value, including 0, returns both tiles to
        // scale 1.
        HoverScale(HubHover, tile == 1 ? 1.04 : 1, animate);
        HoverScale(NewsHover, tile == 2 ? 1.04 : 1, animate);
    }

    // A 150ms transition, held with FillBehavior.HoldEnd.
    private static void HoverScale(System.Windows.Media.ScaleTransform st, double to, bool animate)
    {
        if (animate)
        {
            // With no From value, the animation starts at the current scale, so an interrupted
            // hover continues smoothly.
            var anim = new DoubleAnimation(to, TimeSpan.FromMilliseconds(150)) { FillBehavior = FillBehavior.HoldEnd };
            st.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, anim);
            st.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, anim.Clone());
        }
        else
        {
            // Without animation, any running hover animation is removed first. Otherwise it would
            // keep overriding the value set directly.
            st.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, null);
            st.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, null);
            st.ScaleX = st.ScaleY = to;
        }
    }

    /// <summary>
    /// The monitor's true bounds in the given ancestor's coordinate space, for the
    /// preview stages that zoom onto it.
    /// </summary>
    public System.Windows.Rect MonitorBoundsForPreview(System.Windows.Media.Visual ancestor)
    {
        // The transform includes the monitor's current render transforms, so bounds taken mid-zoom
        // reflect where it is drawn now.
        return MonitorPanel.TransformToVisual(ancestor).TransformBounds(
            new System.Windows.Rect(0, 0, MonitorPanel.ActualWidth, MonitorPanel.ActualHeight));
    }

    /// <summary>
    /// Preview forces tile 1 (the hub) on or off without animation.
    /// </summary>
    public void ShowMonitorHoverForPreview(bool show) => SetMonitorHover(show ? 1 : 0, animate: false);

    // The screen frame sits inside the monitor's bezel.
    private void PlaceScreenFrame()
    {
        System.Windows.Rect bezel = MonitorZones.BezelFrame(ActualWidth, ActualHeight);
        ScreenFrame.Margin = new Thickness(bezel.X, bezel.Y, 0, 0);
        // A floor of 1 keeps the frame size positive before layout, when the bezel can be empty.
        ScreenFrame.Width = Math.Max(1, bezel.Width);
        ScreenFrame.Height = Math.Max(1, bezel.Height);
    }

    // The screen's power-on once the camera has landed. Without animation the
    // screen is reported open at once.
    private void PlayScreenOn(bool animate)
    {
        // Earlier power-on animations are cleared and the base values reset first, so a second
        // open starts from rest. With FillBehavior.Stop, the values fall back to these bases when
        // the animations end.
        ScreenFlash.BeginAnimation(System.Windows.UIElement.OpacityProperty, null);
        ScreenLine.BeginAnimation(System.Windows.UIElement.OpacityProperty, null);
        ScreenScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, null);
        ScreenFlash.Opacity = ScreenLine.Opacity = 0;
        ScreenScale.ScaleY = 1;
        if (!animate)
        {
            // Without animation there is nothing to wait for, so listeners learn at once that the
            // screen is open.
            ScreenOpened?.Invoke(this, EventArgs.Empty);
            return;
        }
        if (_newsScreen)
        {
            // News: the picture opens from a thin line (scaleY .012 held to 200ms, then
            // eased out to 1 at 650ms), the line fades out between 300 and 560ms, and a
            // pale blue flash fades from .55 to 0 between 200 and 750ms.
            ScreenFlash.Fill = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xCF, 0xE6, 0xFF));
            var easeOut = new CubicEase { EasingMode = EasingMode.EaseOut };
            var open = new DoubleAnimationUsingKeyFrames { FillBehavior = FillBehavior.Stop };
            open.KeyFrames.Add(new DiscreteDoubleKeyFrame(0.012, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            open.KeyFrames.Add(new LinearDoubleKeyFrame(0.012, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(200.0))));
            open.KeyFrames.Add(new EasingDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(650.0)), easeOut));
            var line = new DoubleAnimationUsingKeyFrames { FillBehavior = FillBehavior.Stop };
            line.KeyFrames.Add(new DiscreteDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            line.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(300.0))));
            line.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(560.0))));
            var crush = new DoubleAnimationUsingKeyFrames { FillBehavior = FillBehavior.Stop };
            crush.KeyFrames.Add(new DiscreteDoubleKeyFrame(0.55, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            crush.KeyFrames.Add(new LinearDoubleKeyFrame(0.55, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(200.0))));
            crush.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(750.0))));
            ScreenScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, open);
            ScreenLine.BeginAnimation(System.Windows.UIElement.OpacityProperty, line);
            crush.Completed += (_, _) => ScreenOpened?.Invoke(this, EventArgs.Empty);
            ScreenFlash.BeginAnimation(System.Windows.UIElement.OpacityProperty, crush);
        }
        else
        {
            // A white flash fading from 1 to 0 over 650ms.
            ScreenFlash.Fill = System.Windows.Media.Brushes.White;
            var crush = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(650)) { FillBehavior = FillBehavior.Stop, EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
            crush.Completed += (_, _) => ScreenOpened?.Invoke(this, EventArgs.Empty);
            ScreenFlash.BeginAnimation(System.Windows.UIElement.OpacityProperty, crush);
        }
        // Only one timeline is used to signal completion. On the news screen that is the flash,
        // because at 750 ms it outlasts the open (650 ms) and the line (560 ms), so ScreenOpened
        // fires after every part has finished.
    }


    private System.Windows.Shapes.Ellipse NewGlow(double x, double y, double size, System.Windows.Media.Brush fill)
    {
        var glow = new System.Windows.Shapes.Ellipse { Width = size, Height = size, Fill = fill, Opacity = 0,
            IsHitTestVisible = false };
        // x and y give the glow's centre, so it is shifted by half its size. Glows start invisible
        // and never take mouse hits.
        Canvas.SetLeft(glow, x - size / 2);
        Canvas.SetTop(glow, y - size / 2);
        Ambient.Children.Add(glow);
        return glow;
    }

    // Every ambient layer is derived from the current state as a whole: whether the
    // room is loaded and allowed to animate, zoomed or covered, and which stage it shows.
    private void SyncAmbient()
    {
        // The shell needs all three conditions. The note timer below ignores AnimationsAllowed, so
        // notes still update with animation turned off.
        bool shell = _ambientAllowed && AnimationsAllowed && _loaded;
        // The note timer runs while the room is loaded, allowed and not zoomed.
        bool tilesLive = _ambientAllowed && _loaded && !_zoomed;
        // The dashboard is refreshed as the timer starts, so tiles show fresh content at once
        // instead of after the first tick.
        if (tilesLive && !_noteTimer.IsEnabled) { _noteTimer.Start(); RefreshDashboard(); }
        else if (!tilesLive && _noteTimer.IsEnabled) _noteTimer.Stop();
        // Covered: a page lies over the room.
        bool settled = shell && !Covered, steady = settled && _shown >= RoomStage.Monitor;
        bool rgb = settled && _shown == RoomStage.Rgb;
        if (shell && !_zoomed && !_busy) StartBreathing();
        else if (!shell) StopBreathing();
        bool idle = _shown != RoomStage.Rgb;
        // The first argument depends only on loading and mode. The second also needs the room
        // settled, unzoomed and with the camera at rest.
        SetAudioHint(_loaded && idle, settled && idle && !_zoomed && !_busy);
        SetIsLit(NeonSign, !idle);
        SetIsLive(NeonSign, !idle & settled);
        SetIsCalm(NeonSign, idle & settled && _shown >= RoomStage.Monitor);
        SetFans(settled && _shown >= RoomStage.Monitor, _shown == RoomStage.Rgb, settled);
        SetChase(settled && _shown == RoomStage.Rgb, settled);
        SetTerminal(settled && _shown >= RoomStage.Editor);
        SetTiles(settled && _shown >= RoomStage.Editor);
        string gameMode = !idle ? "Click to turn Game Mode OFF and restore everything" : "Click to turn Game Mode ON";
        NeonSign.ToolTip = gameMode;
        System.Windows.Automation.AutomationProperties.SetName(NeonSign, !idle ? "GAME MODE OFF" : "GAME MODE ON");
        // The live lighting storyboard runs only while Game Mode is on and the room is settled.
        bool live = !idle && settled;
        if (live && !_lightsRunning)
        {
            _lightsRunning = true;
            ((Storyboard)Resources["LiveLightSb"]).Begin(this, isControllable: true);
        }
        else if (!live && _lightsRunning)
        {
            _lightsRunning = false;
            ((Storyboard)Resources["LiveLightSb"]).Stop(this);
        }
        // Bulbs restart only when the steady state changes. Restarting them on every sync would
        // reset their blink phases.
        if (steady != _bulbsRunning)
        {
            _bulbsRunning = steady;
            // Each bulb blinks with its own copy of its animation and its own start
            // delay; stopping parks it dark.
            foreach ((System.Windows.Shapes.Shape element, DoubleAnimationUsingKeyFrames wink, TimeSpan delay) in _bulbs)
                if (steady)
                {
                    // Each bulb gets a clone, so setting its own BeginTime does not change the
                    // shared template or the other bulbs.
                    DoubleAnimationUsingKeyFrames copy = wink.Clone();
                    copy.BeginTime = delay;
                    element.BeginAnimation(System.Windows.UIElement.OpacityProperty, copy);
                }
                else
                {
                    element.BeginAnimation(System.Windows.UIElement.OpacityProperty, null);
                    element.Opacity = 0;
                }
        }
        SetCaseHue(rgb);
        if (rgb != _hueRunning)
        {
            _hueRunning = rgb;
            // If either hue template is missing, the layers are parked dark even though
            // _hueRunning is true.
            if (rgb && _hueA is not null && _hueB is not null)
            {
                DoubleAnimationUsingKeyFrames a = _hueA.Clone(), b = _hueB.Clone();
                // A negative BeginTime starts layer B six seconds into its own cycle, so the two
                // layers never peak together.
                b.BeginTime = TimeSpan.FromSeconds(-6); // phase shift between the two colour layers
                RgbA.BeginAnimation(System.Windows.UIElement.OpacityProperty, a);
                RgbB.BeginAnimation(System.Windows.UIElement.OpacityProperty, b);
            }
            else
            {
                RgbA.BeginAnimation(System.Windows.UIElement.OpacityProperty, null);
                RgbB.BeginAnimation(System.Windows.UIElement.OpacityProperty, null);
                RgbA.Opacity = RgbB.Opacity = 0;
            }
        }
    }


    // The idle breath: the room scales between IdleBase and IdlePeak and back every
    // 5.5s, forever.
    private void StartBreathing()
    {
        if (_breathing) return;
        _breathing = true;
        // Only one breath runs at a time. Restarting it would jump back to IdleBase.
        var breath = new DoubleAnimation(IdleBase, IdlePeak, new Duration(TimeSpan.FromSeconds(5.5)))
            { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } };
        IdleScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, breath);
        IdleScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, breath.Clone());
    }

    private void StopBreathing()
    {
        if (!_breathing) return;
        _breathing = false;
        IdleScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, null);
        IdleScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, null);
        // The base value is restored, so stopping leaves the room at its resting idle scale.
        IdleScale.ScaleX = IdleScale.ScaleY = IdleBase;
    }

    // Mouse parallax: the room shifts against the pointer, easing out over 0.6s.
    private void OnRoomMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        // A zero or negative size returns early, which also keeps the division below from running
        // on a zero width.
        if (!Animate || _zoomed || _busy || ActualWidth <= 0 || ActualHeight <= 0) return;
        System.Windows.Point p = e.GetPosition(this);
        // The pointer position maps to -1..1 on each axis. The centre gives 0, and the right edge
        // gives 1, which moves the room by -ParallaxX, so the room shifts against the pointer.
        double nx = p.X / ActualWidth * 2 - 1, ny = p.Y / ActualHeight * 2 - 1;
        Parallax(-nx * ParallaxX, -ny * 7);
    }

    private void Parallax(double x, double y)
    {
        // Moves under half a pixel on both axes return early. Restarting a 600 ms ease on every
        // tiny mouse move would keep it from ever finishing.
        if (Math.Abs(_parX - x) < 0.5 && Math.Abs(_parY - y) < 0.5) return; // unchanged: keep the running animation
        _parX = x;
        _parY = y;
        if (!Animate || _zoomed || _busy)
        {
            IdleShift.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, null);
            IdleShift.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, null);
            IdleShift.X = IdleShift.Y = 0;
            _parX = _parY = 0;
            return;
        }
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        IdleShift.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, Ease(x));
        IdleShift.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, Ease(y));
        DoubleAnimation Ease(double to) => new(to, TimeSpan.FromMilliseconds(600)) { EasingFunction = ease };
    }

    // Stops the breath and parallax and brings the room to scale 1 with no shift,
    // settling there over 0.6s when animated.
    private void IdleNeutral(bool animate)
    {
        StopBreathing();
        // The current values are read before the animations are cleared, because clearing them
        // drops each property back to its base value. Reading afterwards would make the settle
        // start from the wrong place.
        double fromScale = IdleScale.ScaleX, fromX = IdleShift.X, fromY = IdleShift.Y;
        IdleShift.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, null);
        IdleShift.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, null);
        IdleScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, null);
        IdleScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, null);
        _parX = _parY = 0;
        // The base values are set to the resting pose, so it still holds if the settle animations
        // are removed later.
        IdleScale.ScaleX = IdleScale.ScaleY = 1;
        IdleShift.X = IdleShift.Y = 0;
        if (!animate) return;
        var ease = new CubicEase { EasingMode = EasingMode.EaseInOut };
        IdleScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, Settle(fromScale, 1));
        IdleScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, Settle(fromScale, 1));
        IdleShift.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, Settle(fromX, 0));
        IdleShift.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, Settle(fromY, 0));
        DoubleAnimation Settle(double from, double to) => new(from, to, TimeSpan.FromMilliseconds(600)) { EasingFunction = ease };
    }

    // Returns the room to its resting idle scale, over 0.6s when animated.
    private void IdleHome(bool animate)
    {
        IdleScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, null);
        IdleScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, null);
        // The final value is set first. Without animation the scale snaps straight to IdleBase.
        IdleScale.ScaleX = IdleScale.ScaleY = IdleBase;
        if (!animate) return;
        var ease = new CubicEase { EasingMode = EasingMode.EaseInOut };
        IdleScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, Settle());
        IdleScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, Settle());
        // The settle always starts from 1, the zoomed scale, rather than from the current value.
        DoubleAnimation Settle() => new(1, IdleBase, TimeSpan.FromMilliseconds(600)) { EasingFunction = ease };
    }

    private void Back_Click(object sender, RoutedEventArgs e) => Close();

    // Escape skips the intro while the room boots; once zoomed it closes the page.
    private void OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // While booting, Escape only skips the intro and never reaches the close logic.
        if (e.Key == Key.Escape && _machine.IsBooting) { SkipIntro(); e.Handled = true; return; }
        if (e.Key != Key.Escape || !_zoomed) return;
        var combo = Keyboard.FocusedElement as System.Windows.Controls.ComboBox;
        // An open drop-down keeps Escape for itself, so closing it does not also close the page.
        if (combo is not null && combo.IsDropDownOpen) return; // an open drop-down handles the key itself
        e.Handled = true;
        Close();
    }

    // The camera pose for the current target at the current size.
    private CameraPose CurrentPose() => RoomCamera.PoseFor(_wall, _wall.Target(_targetId), ActualWidth, ActualHeight);

    // Requests the page and, unless already zoomed, zooms the camera onto its target
    // and powers the screen on.
    private void Open(string pageName, string targetId, System.Windows.Controls.Button origin, bool? animate = null)
        {
            // While the camera is moving, the request is dropped entirely and no page is
            // requested.
            if (_busy) return; // the camera is still moving
            PageRequested?.Invoke(this, new RoomPageEventArgs(pageName));
            _newsScreen = pageName == NewsPageName;
            // This runs before the zoom check, so switching pages while already zoomed still
            // updates the news-only state and the choice of power-on effect.
            ApplyNewsOnly(_newsScreen);
            if (_zoomed) return; // already zoomed: only the page changes
            _origin = origin;
            // _zoomed is set before the idle reset, so the parallax and breathing guards treat the
            // room as zoomed from here on.
            _zoomed = true;
            SyncHueSlider();
            // The note timer rests while zoomed.
            _noteTimer.Stop();
            PcSpecTip.Visibility = Visibility.Collapsed;
            _targetId = targetId;
            SetHotspotsEnabled(false);
            // With no explicit choice, the current animation setting decides.
            bool run = animate ?? AnimationsAllowed;
            IdleNeutral(run);
            if (run)
            {
                _busy = true;
                // The screen powers on only after the camera lands, and _busy stays set until then
                // so further Open calls are ignored.
                AnimateTo(CurrentPose(), () => { _busy = false; ShowScreen(true); });
            }
            else
            {
                SetTransform(CurrentPose());
                ShowScreen(false);
            }
        }
}
