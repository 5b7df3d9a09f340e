/*
 * Draws animated connector lines between sensor readout cards and named markers on the rig, and
 * runs an overlay panel with per-drive detail. On Loaded the links are created once by Build.
 * Rebuild then lays out each link's path and dots from the current positions of its card and
 * marker, and runs again on size or layout changes. UpdateAnimations is the single gate for the
 * looping pulse and packet flows: it follows visibility, load state and the view model's
 * IsSampling flag, and it queues the one-off entrance. Opening and closing the drive panel keeps
 * the view model's DriveDetailOpen flag in step with the overlay's visibility.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using BeldaLin.App.ViewModels;

namespace BeldaLin.App.Views.Monitor
{
    /// <summary>
    /// Hardware-monitor dashboard: readout cards wired to markers on the rig by
    /// animated links, plus a per-drive detail panel. The page entrance is skipped
    /// when <see cref="SystemParameters.ClientAreaAnimation"/> is off.
    /// </summary>
    public partial class PerformanceMonitorView : UserControl
    {
        /// <summary>
        /// True while the pulse and packet loops are running. Only StartAnimations sets it and only
        /// StopAnimations clears it, so UpdateAnimations can compare the desired state against it.
        /// </summary>
        private bool _animating;
        /// <summary>
        /// The monitor view model currently subscribed to. It is kept so Hook can detach from the
        /// old instance before attaching to a new one.
        /// </summary>
        private PerformanceMonitorVm? _vm;
        /// <summary>
        /// Set once the entrance has been queued for the current showing, and reset when the view
        /// is hidden, so the entrance replays on the next show.
        /// </summary>
        private bool _entered;
        /// <summary>
        /// True from the start of the entrance until its settle timer fires. Rebuild returns early
        /// while it is set, so the rising cards do not reshape the links mid-animation.
        /// </summary>
        private bool _entering;
        /// <summary>
        /// True while a close fade is running. IsDrivePanelOpen reports false during the fade, and
        /// the fade's completion only collapses the panel if this is still set.
        /// </summary>
        private bool _closing;

        /// <summary>
        /// Per-sensor bundle of the overlay shapes, their transforms and the last laid-out
        /// endpoints. The endpoints let Rebuild tell whether anything moved.
        /// </summary>
        private sealed class Link
        {
            public required string MarkerName;
            public required ReadoutCard Card;
            public required bool CardOnLeft;
            public Path Base = null!, Hot = null!;
            public Ellipse Node = null!, Pulse = null!, Glow = null!, Packet = null!, Hit = null!;
            public ScaleTransform PulseScale = null!;
            public MatrixTransform PacketMatrix = null!;
            /// <summary>
            /// Stays null until Rebuild has laid the link out at least once; PlayEnter and
            /// StartAnimations skip links without it.
            /// </summary>
            public PathGeometry? Geometry;
            /// <summary>
            /// Anchor is the marker's centre and CardEdge is the card's inner edge midpoint, both
            /// in the coordinates of Lines. Both are compared with the new positions on each
            /// Rebuild.
            /// </summary>
            public Point Anchor;
            public Point CardEdge;
        }

        // White core fading out through the blue aura.
        private static Brush MakePacketGlow()
        {
            var brush = new RadialGradientBrush();
            brush.GradientStops.Add(new GradientStop(Colors.White, 0));
            brush.GradientStops.Add(new GradientStop(Colors.White, 0.22));
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(0xB0, 0x38, 0xBD, 0xF8), 0.42));
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(0x00, 0x38, 0xBD, 0xF8), 1));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// One frozen brush shared by every packet ellipse; freezing makes it read-only, so it can
        /// be shared across all links.
        /// </summary>
        private static readonly Brush PacketGlow = MakePacketGlow();

        /// <summary>
        /// Filled once by Build in a fixed order. That order sets the 420 ms start stagger of each
        /// link's flow and the 60 ms stagger of its draw-in.
        /// </summary>
        private readonly List<Link> _links = [];

        public PerformanceMonitorView()
        {
            InitializeComponent();
            // Build must run before Rebuild, which does nothing with no links. Hook already calls
            // UpdateAnimations, so the second call usually returns early because the state is
            // unchanged.
            Loaded += (_, _) => { Build(); Rebuild(); Hook(); UpdateAnimations(); };
            SizeChanged += (_, _) => Rebuild();
            // A stage resize changes the card heights, so the core bars are resized before the
            // links are laid out again.
            Stage.SizeChanged += (_, _) => { FitCoreBars(); Rebuild(); };
            CardCpu.SizeChanged += (_, _) => FitCoreBars();
            IsVisibleChanged += (_, _) => UpdateAnimations();
            PreviewKeyDown += (_, e) =>
            {
                // Only consumed while the panel is open, so Escape keeps its normal meaning
                // elsewhere in the view.
                if (e.Key is Key.Escape && IsDrivePanelOpen)
                {
                    CloseDrivePanel();
                    e.Handled = true;
                }
            };
            CardDisk.MouseLeftButtonUp += (_, _) => OpenDrivePanel();
            DataContextChanged += (_, _) => Hook();
            // The cards can move after Loaded; keep the links attached to them.
            LayoutUpdated += (_, _) => { if (IsVisible && _links.Count > 0) Rebuild(); };
        }

        // The core bars scale with the CPU card's height, within 30..80.
        private void FitCoreBars()
        {
            double h = CardCpu.ActualHeight;
            if (h > 0 && CardCpu.Extra is FrameworkElement bars)
            {
                // Height is 22% of the card, rounded, then clamped. For example a 200 px card
                // gives 44, a 100 px card gives 22 which is raised to 30, and a 500 px card gives
                // 110 which is capped at 80.
                bars.Height = Math.Clamp(Math.Round(h * 0.22), 30, 80);
            }
        }

        private void Hook()
        {
            // Detaching first means repeated Loaded and DataContextChanged calls never leave two
            // subscriptions on the same view model.
            if (_vm is not null)
            {
                _vm.PropertyChanged -= OnVmChanged;
            }

            // Resolves to null when the DataContext is not a MainViewModel. In that case no
            // handler is attached and the flows stay off.
            _vm = (DataContext as MainViewModel)?.Monitor;
            if (_vm is not null)
            {
                _vm.PropertyChanged += OnVmChanged;
            }

            // Re-evaluates the flows and the state dot against the new view model's sampling flag.
            UpdateAnimations();
        }

        private void OnVmChanged(object? s, PropertyChangedEventArgs e)
        {
            // IsSampling and State both feed UpdateAnimations. That call also refreshes the state
            // dot, so a sampling change updates the dot through this path.
            if (e.PropertyName is nameof(PerformanceMonitorVm.IsSampling) or
                nameof(PerformanceMonitorVm.State))
            {
                UpdateAnimations();
            }

            // A null or empty property name means every property changed, so the dot is refreshed
            // as well.
            if (e.PropertyName is null or "" or (nameof(PerformanceMonitorVm.PanelOpacity)))
            {
                UpdateStateDot();
            }
        }

        // Accent.Success (sampling) / Accent.Warn (otherwise), as references that follow a theme switch.
        private void UpdateStateDot() =>
            StateDot.SetResourceReference(Shape.FillProperty,
                _vm?.IsSampling == true ? "Accent.Success" : "Accent.Warn");

        // ------------------------------------------------------------------

        private void Build()
        {
            // Loaded can fire again when the control is re-shown; this guard stops duplicate links
            // and shapes from being added.
            if (_links.Count > 0)
            {
                return;
            }

            AddLink("MarkerProcessor", CardCpu, left: true);
            AddLink("MarkerGpu", CardGpu, left: true);
            AddLink("MarkerStorage", CardDisk, left: true);
            AddLink("MarkerMemory", CardRam, left: false);
            AddLink("MarkerMotherboard", CardNet, left: false);
        }

        private void Rebuild()
        {
            // Below 10 px the stage has not been laid out yet, so positions would be meaningless.
            if (_links.Count == 0 || Stage.ActualWidth < 10 || _entering)
            {
                // While the entrance runs the links are left alone; the settle
                // timer rebuilds them once it is over.
                return;
            }

            // Set only when at least one link's geometry was replaced, so the running flows are
            // restarted just once per pass.
            bool moved = false;
            foreach (var l in _links)
            {
                // Markers that are missing or not yet loaded are skipped; those links keep their
                // previous geometry, or none.
                if (Rig.FindName(l.MarkerName) is not FrameworkElement anchor || !anchor.IsLoaded)
                {
                    continue;
                }

                // A marker can be unloaded between the IsLoaded check and TransformToVisual;
                // skip that link for this tick instead of aborting the rest of the layout.
                Point a0, c;
                try
                {
                    a0 = anchor.TransformToVisual(Lines).Transform(
                        new Point(anchor.ActualWidth / 2, anchor.ActualHeight / 2));
                    // A left-side card connects from its right edge and a right-side card from its
                    // left edge, each at half its height, so the wire starts on the side facing
                    // the rig.
                    c = l.Card.TransformToVisual(Lines).Transform(
                        new Point(l.CardOnLeft ? l.Card.ActualWidth : 0, l.Card.ActualHeight / 2));
                }
                catch (InvalidOperationException)
                {
                    continue;
                }

                // A move of under 1.5 px on every coordinate keeps the old geometry. Repeated
                // LayoutUpdated calls then do no work and do not restart the flows.
                if (l.Geometry is not null &&
                    Math.Abs(a0.X - l.Anchor.X) < 1.5 && Math.Abs(a0.Y - l.Anchor.Y) < 1.5 &&
                    Math.Abs(c.X - l.CardEdge.X) < 1.5 && Math.Abs(c.Y - l.CardEdge.Y) < 1.5)
                {
                    continue;
                }

                moved = true;
                l.CardEdge = c;

                // Right-angle link: horizontal off the card edge, then straight to the anchor.
                double dir = l.CardOnLeft ? 1 : -1;
                // The elbow sits 26 px toward the rig. For example a left card edge at (120,50)
                // and an anchor at (300,90) give the path (120,50) to (146,50) to (300,90).
                var m = new Point(c.X + dir * 26, c.Y);
                var pf = new PathFigure { StartPoint = c, IsClosed = false };
                pf.Segments.Add(new LineSegment(m, true));
                pf.Segments.Add(new LineSegment(a0, true));
                var geo = new PathGeometry([pf]);
                // Frozen because the same geometry is shared by both paths and by the packet's
                // path animation.
                geo.Freeze();
                l.Geometry = geo;
                l.Anchor = a0;
                l.Base.Data = geo;
                l.Hot.Data = geo;

                // The offsets are half of each shape's size (8, 74 and 26 px), which centres it on
                // the anchor.
                Canvas.SetLeft(l.Node, a0.X - 4);
                Canvas.SetTop(l.Node, a0.Y - 4);
                Canvas.SetLeft(l.Pulse, a0.X - 4);
                Canvas.SetTop(l.Pulse, a0.Y - 4);
                Canvas.SetLeft(l.Glow, a0.X - 37);
                Canvas.SetTop(l.Glow, a0.Y - 37);
                // Only the storage link is given a hit target, in AddLink.
                if (l.Hit is not null)
                {
                    Canvas.SetLeft(l.Hit, a0.X - 13);
                    Canvas.SetTop(l.Hit, a0.Y - 13);
                }

                // The packet is placed by its matrix transform, not by the canvas.
                Canvas.SetLeft(l.Packet, 0);
                // The canvas offset stays at 0 so the matrix from the path animation places the
                // packet directly in the coordinates of Lines.
                Canvas.SetTop(l.Packet, 0);
            }

            // Running flows follow the old geometry; restart them so the packet
            // stays on the link.
            if (moved && _animating)
            {
                // A running MatrixAnimationUsingPath keeps the geometry it was created with, so
                // only a restart makes it follow the new path.
                StopAnimations();
                StartAnimations();
            }
        }

        private void SetHot(Link l, bool hot)
        {
            // Also tells the card itself about the hover state.
            l.Card.IsHot = hot;
            var duration = TimeSpan.FromMilliseconds(160);

            // Each animation starts from the current animated value and holds its target, so a
            // quick enter and leave reverses smoothly without jumping.
            l.Hot.BeginAnimation(OpacityProperty, new DoubleAnimation(hot ? 1 : 0, duration));
            l.Base.BeginAnimation(OpacityProperty, new DoubleAnimation(hot ? 0.9 : 0.65, duration));
            l.Glow.BeginAnimation(OpacityProperty, new DoubleAnimation(hot ? 0.85 : 0, duration));
        }

        // ------------------------------------------------------------------
        // Animation.

        private void UpdateAnimations()
        {
            // The flows run only while the view is shown, loaded and sampling.
            bool on = IsVisible && IsLoaded && _vm?.IsSampling == true;
            UpdateStateDot();

            // Hiding resets the entrance flag so the entrance plays again on the next show.
            if (!IsVisible)
            {
                _entered = false;
            }

            // The panel belongs to the dashboard, so it leaves with the tab.
            if (!on)
            {
                // Runs on every call while off, not only on a change, and CloseDrivePanelNow is
                // harmless when the panel is already closed.
                CloseDrivePanelNow();
            }

            // No change means no restart, which keeps repeated calls from resetting the loops.
            if (on == _animating)
            {
                return;
            }

            if (on)
            {
                StartAnimations();
            }
            else
            {
                StopAnimations();
            }

            // The entrance plays once each time the view is shown.
            if (on && !_entered)
            {
                _entered = true;
                // Deferred to background priority so the pending layout and Rebuild pass can give
                // the links their geometry first.
                Dispatcher.BeginInvoke(PlayEnter, DispatcherPriority.Background);
            }
        }

        private void PlayEnter()
        {
            // Re-checked because the flows may have stopped before the deferred call ran. With
            // client area animation turned off, the page appears without an entrance.
            if (!_animating || !SystemParameters.ClientAreaAnimation)
            {
                return;
            }

            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };

            // Blocks Rebuild until the settle timer clears it.
            _entering = true;
            Rise(Rig, 0, TimeSpan.Zero, 600);
            FrameworkElement[] cards =
                [CardCpu, CardRam, CardGpu, CardNet, CardDisk, CardApps];
            for (int i = 0; i < cards.Length; i++)
            {
                // Cards start 50 ms apart and each rises 16 px over 380 ms; the sixth card starts
                // at 250 ms and finishes at 630 ms.
                Rise(cards[i], 16, TimeSpan.FromMilliseconds(50 * i), 380);
            }

            // 50 × 6 + 420 = 720 ms, just after the last card has finished rising.
            var settle = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(50 * cards.Length + 420),
            };
            settle.Tick += (_, _) =>
            {
                settle.Stop();
                // Cleared before Rebuild so that call is not blocked by its own guard.
                _entering = false;
                Rebuild();
            };
            settle.Start();

            // Only links that already have geometry are drawn in, using the endpoints from the
            // last Rebuild.
            for (int i = 0; i < _links.Count; i++)
            {
                var l = _links[i];
                if (l.Geometry is null)
                {
                    continue;
                }

                double dir = l.CardOnLeft ? 1 : -1;
                var m = new Point(l.CardEdge.X + dir * 26, l.CardEdge.Y);
                // The path length is rebuilt from the two straight segments, card edge to elbow
                // and elbow to anchor.
                double len = (m - l.CardEdge).Length + (l.Anchor - m).Length;
                // WPF dash lengths are multiples of the stroke thickness, so dividing converts
                // pixels into dash units. For example a 150 px path with a 1.5 px stroke gives
                // 100. The minimum of 1 avoids a zero-length dash.
                double dash = Math.Max(1, len / l.Base.StrokeThickness);
                // Link draw-ins begin 160 ms after the page starts, then 60 ms apart; the fifth
                // starts at 400 ms and ends at 1050 ms.
                var delay = TimeSpan.FromMilliseconds(160 + 60 * i);

                // A single dash one path long, followed by an equal gap. Animating the offset from
                // -dash to 0 slides the dash over the wire so it appears to draw itself.
                l.Base.StrokeDashArray = [dash, dash];
                l.Base.StrokeDashOffset = -dash;
                var draw = new DoubleAnimation(-dash, 0, TimeSpan.FromMilliseconds(650))
                {
                    BeginTime = delay,
                    EasingFunction = ease,
                };
                draw.Completed += (_, _) =>                        // never leave a dash
                {                                                  // pattern under Base
                    l.Base.BeginAnimation(Shape.StrokeDashOffsetProperty, null);
                    l.Base.StrokeDashArray = [];
                    l.Base.StrokeDashOffset = 0;
                };
                l.Base.BeginAnimation(Shape.StrokeDashOffsetProperty, draw);

                // The node is hidden until its link starts drawing. After the pop it is set to 1
                // directly, so no animation stays attached to it.
                l.Node.Opacity = 0;
                var pop = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(250))
                {
                    BeginTime = delay,
                    FillBehavior = FillBehavior.HoldEnd,
                };
                pop.Completed += (_, _) =>
                {
                    l.Node.BeginAnimation(OpacityProperty, null);
                    l.Node.Opacity = 1;
                };
                l.Node.BeginAnimation(OpacityProperty, pop);
            }

            // Fades an element in and lifts it into place after its stagger delay.
            void Rise(FrameworkElement el, double fromY, TimeSpan delay, int ms)
            {
                // A new transform is created for each call, replacing any transform left from an
                // earlier entrance.
                var t = new TranslateTransform(0, fromY);
                el.RenderTransform = t;
                el.Opacity = 0;

                var a = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(ms))
                {
                    BeginTime = delay,
                    EasingFunction = ease,
                    FillBehavior = FillBehavior.HoldEnd,
                };
                a.Completed += (_, _) =>                           // never leave a live
                {                                                  // animation on the element
                    el.BeginAnimation(OpacityProperty, null);
                    el.Opacity = 1;
                    el.RenderTransform = Transform.Identity;
                };
                el.BeginAnimation(OpacityProperty, a);

                // The rig passes 0 and only fades; the cards also lift.
                if (fromY != 0)
                {
                    var lift = new DoubleAnimation(fromY, 0, TimeSpan.FromMilliseconds(ms))
                    {
                        BeginTime = delay,
                        EasingFunction = ease,
                        FillBehavior = FillBehavior.HoldEnd,
                    };
                    t.BeginAnimation(TranslateTransform.YProperty, lift);
                }
            }
        }

        // ------------------------------------------------------------------
        // Drive detail panel. An overlay, not a window - closes on Esc, scrim
        // click, the close button, or when sampling stops.

        /// <summary>Whether the drive detail panel is showing.</summary>
        public bool IsDrivePanelOpen =>
            DriveHost.Visibility == Visibility.Visible && !_closing;

        /// <summary>
        /// Opens the per-drive detail panel (sets the VM flag) and scales it out
        /// from the Storage card. No-op when already open or there is no monitor VM.
        /// </summary>
        public void OpenDrivePanel()
        {
            // Without a view model there is no DriveDetailOpen flag to set, so the panel stays
            // shut.
            if (_vm is null || IsDrivePanelOpen)
            {
                return;
            }

            // Clearing this here also stops a pending close fade's completion from collapsing the
            // panel.
            _closing = false;
            // Cancel any close fade still running, so its completion cannot
            // collapse the reopened panel.
            DriveHost.BeginAnimation(OpacityProperty, null);
            DriveHost.Opacity = 1;
            _vm.DriveDetailOpen = true;
            DriveHost.Visibility = Visibility.Visible;
            // Forces a layout pass so the panel has real ActualWidth and ActualHeight for the
            // origin calculation below.
            DriveHost.UpdateLayout();

            try
            {
                // The storage card's centre, expressed in the panel's own coordinates.
                var origin = CardDisk.TranslatePoint(
                    new Point(CardDisk.ActualWidth / 2, CardDisk.ActualHeight / 2), DrivePanel);
                // The origin is relative to the panel's size, so it scales out from the card. For
                // example a centre at -150 on a 300 px panel gives -0.5. The clamp keeps it within
                // one panel size outside, and Math.Max avoids dividing by zero.
                DrivePanel.RenderTransformOrigin = new Point(
                    Math.Clamp(origin.X / Math.Max(1, DrivePanel.ActualWidth), -1, 2),
                    Math.Clamp(origin.Y / Math.Max(1, DrivePanel.ActualHeight), -1, 2));
            }
            catch (InvalidOperationException)
            {
            }

            // When client area animation is off, the panel simply appears at full size and
            // opacity.
            if (SystemParameters.ClientAreaAnimation)
            {
                var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
                // Stop fill lets both scale values return to their local values once the 280 ms
                // grow has ended.
                var scale = new DoubleAnimation(0.55, 1, TimeSpan.FromMilliseconds(280))
                {
                    EasingFunction = ease,
                    FillBehavior = FillBehavior.Stop,
                };
                DriveScale.BeginAnimation(ScaleTransform.ScaleXProperty, scale);
                DriveScale.BeginAnimation(ScaleTransform.ScaleYProperty, scale);

                var fade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200))
                {
                    FillBehavior = FillBehavior.Stop,
                };
                DriveHost.BeginAnimation(OpacityProperty, fade);
            }

            // Moves keyboard focus into the panel, so keys are routed there while it is open.
            Keyboard.Focus(DrivePanel);
        }

        /// <summary>
        /// Closes the panel (clears the VM flag when it was open). Safe to call when
        /// already closed. Fades when client animation is allowed, otherwise instant.
        /// </summary>
        public void CloseDrivePanel()
        {
            // Also true mid-fade, since _closing hides the panel from IsDrivePanelOpen; a second
            // close request is then ignored.
            if (!IsDrivePanelOpen)
            {
                return;
            }

            if (!SystemParameters.ClientAreaAnimation)
            {
                CloseDrivePanelNow();
                return;
            }

            // Marks the fade so the panel already counts as closed and a reopen can cancel it.
            _closing = true;
            var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(140))
            {
                FillBehavior = FillBehavior.HoldEnd,
            };
            fade.Completed += (_, _) =>
            {
                // False here means the panel was reopened, or closed at once, during the fade.
                if (_closing)
                {
                    CloseDrivePanelNow();
                }
            };
            DriveHost.BeginAnimation(OpacityProperty, fade);
        }

        private void CloseDrivePanelNow()
        {
            // Also used by UpdateAnimations when sampling stops, so it must work whatever state
            // the panel is in.
            _closing = false;
            // Clear the fade animation so Collapsed wins at the same instant as VM.
            DriveHost.BeginAnimation(OpacityProperty, null);
            // Opacity is restored so the next open does not start from a faded value.
            DriveHost.Opacity = 1;
            DriveHost.Visibility = Visibility.Collapsed;
            if (_vm is not null)
            {
                // Sets the view model flag whenever a view model is attached, even if the panel
                // was already closed.
                _vm.DriveDetailOpen = false;
            }
        }

        private void DriveScrim_MouseDown(object sender, MouseButtonEventArgs e)
        {
            CloseDrivePanel();
            // Marked handled so the click does not reach elements behind the scrim.
            e.Handled = true;
        }

        private void DriveClose_Click(object sender, RoutedEventArgs e) => CloseDrivePanel();

        private void StartAnimations()
        {
            // The early return on _animating avoids stacking a second set of loops. Without links
            // there is nothing to animate and the flag stays false.
            if (_animating || _links.Count == 0)
            {
                return;
            }

            _animating = true;

            for (int i = 0; i < _links.Count; i++)
            {
                var l = _links[i];
                if (l.Geometry is null)
                {
                    continue;
                }

                // Links start 420 ms apart, so for five links the last begins at 1680 ms and the
                // loops stay out of phase.
                var begin = TimeSpan.FromMilliseconds(420 * i);

                // The ring grows to 3.2 times its size while its opacity falls from 0.7 to 0 over
                // the same 2 seconds, giving a ripple that fades as it spreads.
                var pulse = new DoubleAnimation(1, 3.2, TimeSpan.FromSeconds(2))
                {
                    RepeatBehavior = RepeatBehavior.Forever,
                    BeginTime = begin,
                };
                l.PulseScale.BeginAnimation(ScaleTransform.ScaleXProperty, pulse);
                l.PulseScale.BeginAnimation(ScaleTransform.ScaleYProperty, pulse);

                var halo = new DoubleAnimation(0.7, 0, TimeSpan.FromSeconds(2))
                {
                    RepeatBehavior = RepeatBehavior.Forever,
                    BeginTime = begin,
                };
                l.Pulse.BeginAnimation(OpacityProperty, halo);

                // The same frozen PathGeometry the link draws through, so the
                // packet always travels along the link.
                var flow = new MatrixAnimationUsingPath
                {
                    PathGeometry = l.Geometry,
                    Duration = TimeSpan.FromSeconds(2.8),
                    RepeatBehavior = RepeatBehavior.Forever,
                    BeginTime = begin,
                    DoesRotateWithTangent = false,
                    IsOffsetCumulative = false,
                };
                l.PacketMatrix.BeginAnimation(MatrixTransform.MatrixProperty, flow);

                // Fade the packet in and out at the ends of each run.
                var packetFade = new DoubleAnimationUsingKeyFrames
                {
                    Duration = TimeSpan.FromSeconds(2.8),
                    RepeatBehavior = RepeatBehavior.Forever,
                    BeginTime = begin,
                };
                // Over 2.8 s the packet fades in during the first 336 ms (12%), holds at 0.95
                // until 2380 ms (85%), then fades out before it reaches the marker.
                packetFade.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(0)));
                packetFade.KeyFrames.Add(new LinearDoubleKeyFrame(0.95, KeyTime.FromPercent(0.12)));
                packetFade.KeyFrames.Add(new LinearDoubleKeyFrame(0.95, KeyTime.FromPercent(0.85)));
                packetFade.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(1)));
                l.Packet.BeginAnimation(OpacityProperty, packetFade);
            }
        }

        private void StopAnimations()
        {
            // Cleared first so the state reads as stopped even though links with no geometry had
            // no loops.
            _animating = false;
            foreach (var l in _links)
            {
                l.PulseScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                l.PulseScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                l.Pulse.BeginAnimation(OpacityProperty, null);
                // Removing an animation restores the local value, so the opacities are set to 0 to
                // keep the ring and packet hidden. The transforms return to their unanimated
                // values.
                l.Pulse.Opacity = 0;

                l.PacketMatrix.BeginAnimation(MatrixTransform.MatrixProperty, null);
                l.Packet.BeginAnimation(OpacityProperty, null);
                l.Packet.Opacity = 0;
            }
        }

        // ------------------------------------------------------------------

        /// <summary>Lights one monitor's rig links, exactly as hovering it does.</summary>
        public void PreviewHover(string markerName)
        {
            // Every other link is turned off; a name that matches no link turns all of them off.
            foreach (var l in _links)
            {
                SetHot(l, l.MarkerName == markerName);
            }
        }

        /// <summary>The packet flows are live (the loop mounted and not stopped).</summary>
        public bool IsAnimating => _animating;

        // ------------------------------------------------------------------

        // One named link per sensor. The right-angle geometry is built per link in
        // Rebuild; the Base is the plain wire, the Hot path lights it on hover.

        /// <summary>Wires one sensor card to its rig marker and builds its packet.</summary>
        private void AddLink(string marker, ReadoutCard card, bool left)
        {
            // The shapes are added to Lines in a fixed order, which sets their stacking: glow at
            // the bottom, then wire, highlight, ring, node and packet on top.
            var l = new Link
            {
                MarkerName = marker,
                Card = card,
                CardOnLeft = left,
                Base = new Path
                {
                    StrokeThickness = 1.5,
                    Opacity = 0.65,
                    StrokeLineJoin = PenLineJoin.Round,
                },
                Hot = new Path
                {
                    StrokeThickness = 2.5,
                    Opacity = 0,
                    StrokeLineJoin = PenLineJoin.Round,
                    Effect = new DropShadowEffect
                    {
                        Color = Color.FromRgb(0x38, 0xBD, 0xF8),
                        BlurRadius = 12,
                        ShadowDepth = 0,
                        Opacity = 0.9,
                    },
                },
                Glow = new Ellipse
                {
                    Width = 74,
                    Height = 74,
                    Opacity = 0,
                    IsHitTestVisible = false,
                    Fill = new RadialGradientBrush(
                        Color.FromArgb(0xB0, 0x38, 0xBD, 0xF8),
                        Color.FromArgb(0x00, 0x38, 0xBD, 0xF8)),
                },
                Node = new Ellipse { Width = 8, Height = 8 },
                PulseScale = new ScaleTransform(1, 1),
                Pulse = new Ellipse
                {
                    Width = 8,
                    Height = 8,
                    StrokeThickness = 1.2,
                    Opacity = 0,
                    RenderTransformOrigin = new Point(0.5, 0.5),
                },
                PacketMatrix = new MatrixTransform(),
                // The packet's glow is in its brush, not in a DropShadowEffect.
                Packet = new Ellipse
                {
                    Width = 16,
                    Height = 16,
                    Margin = new Thickness(-5, -5, 0, 0),
                    Fill = PacketGlow,
                    Opacity = 0,
                },
            };
            // The same transform instances are kept for the whole life of the link, so
            // StartAnimations and StopAnimations can target them directly.
            l.Pulse.RenderTransform = l.PulseScale;
            l.Packet.RenderTransform = l.PacketMatrix;
            // The wire in the accent, the highlight, node and pulse in the accent text colour, as
            // references that follow a theme switch.
            l.Base.SetResourceReference(Shape.StrokeProperty, "Accent.On");
            l.Hot.SetResourceReference(Shape.StrokeProperty, "Accent.Text");
            l.Node.SetResourceReference(Shape.FillProperty, "Accent.Text");
            l.Pulse.SetResourceReference(Shape.StrokeProperty, "Accent.Text");

            // The overlay never takes the mouse; hover comes from the card and the marker.
            foreach (UIElement e in new UIElement[] { l.Glow, l.Base, l.Hot, l.Pulse, l.Node, l.Packet })
            {
                // Rebuild places these shapes; here they are only created and added.
                e.IsHitTestVisible = false;
                Lines.Children.Add(e);
            }

            // Only the storage marker gets a clickable target. It is added after the other shapes,
            // so it sits above them and can take the mouse.
            if (marker == "MarkerStorage")
            {
                l.Hit = new Ellipse
                {
                    Width = 26,
                    Height = 26,
                    Fill = Brushes.Transparent,
                    Cursor = Cursors.Hand,
                    ToolTip = "Click for all drives",
                };
                l.Hit.MouseLeftButtonUp += (_, _) => OpenDrivePanel();
                l.Hit.MouseEnter += (_, _) => SetHot(l, true);
                l.Hit.MouseLeave += (_, _) => SetHot(l, false);
                Lines.Children.Add(l.Hit);
            }

            // Registered before the hover handlers so PreviewHover and Rebuild see it.
            _links.Add(l);

            // Each handler captures this link, so hovering either the card or its marker lights
            // the same wire.
            card.MouseEnter += (_, _) => SetHot(l, true);
            card.MouseLeave += (_, _) => SetHot(l, false);
            // A marker that cannot be found gets no hover handlers; its card still works.
            if (Rig.FindName(marker) is FrameworkElement m)
            {
                m.MouseEnter += (_, _) => SetHot(l, true);
                m.MouseLeave += (_, _) => SetHot(l, false);
            }
        }
    }
}
