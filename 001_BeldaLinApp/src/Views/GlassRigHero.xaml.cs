using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using BeldaLin.App.ViewModels;
using BeldaLin.Core.Abstractions;

namespace BeldaLin.App.Views
{
    /// <summary>
    /// RGB PC hero surface: per-fan radial glows that cycle through a colour loop,
    /// spinning fan rings, a breathing opacity pulse and an activation burst.
    /// Static when the lighting resolves to a still look.
    /// </summary>
    public partial class GlassRigHero : UserControl
    {
        public static readonly DependencyProperty IsOnProperty =
            DependencyProperty.Register(nameof(IsOn), typeof(bool), typeof(GlassRigHero),
                new PropertyMetadata(false, OnIsOnChanged));

        public static readonly DependencyProperty AlwaysRgbProperty =
            DependencyProperty.Register(nameof(AlwaysRgb), typeof(bool), typeof(GlassRigHero),
                new PropertyMetadata(false, (d, _) => { if (d is GlassRigHero h) h.Apply(false); }));

        /// <summary>
        /// Rotates the animated RGB colours around the hue wheel, in degrees of hue.
        /// Applied to every keyframe and gradient stop, and to the burst colours,
        /// whenever it changes; 0 leaves the palette untouched.
        /// </summary>
        public static readonly DependencyProperty HueShiftProperty =
            DependencyProperty.Register(nameof(HueShift), typeof(double), typeof(GlassRigHero),
                new PropertyMetadata(0.0, (d, _) => ((GlassRigHero)d).ApplyHueShift()));

        public static readonly DependencyProperty AnimationsEnabledProperty =
            DependencyProperty.Register(nameof(AnimationsEnabled), typeof(bool), typeof(GlassRigHero),
                new PropertyMetadata(true, OnAnimationsEnabledChanged));

        public static readonly DependencyProperty FanCpuLoadProperty =
            DependencyProperty.Register(nameof(FanCpuLoad), typeof(double), typeof(GlassRigHero),
                new PropertyMetadata(double.NaN, (d, _) => ((GlassRigHero)d).UpdateSpinSpeeds()));

        public static readonly DependencyProperty FanGpuLoadProperty =
            DependencyProperty.Register(nameof(FanGpuLoad), typeof(double), typeof(GlassRigHero),
                new PropertyMetadata(double.NaN, (d, _) => ((GlassRigHero)d).UpdateSpinSpeeds()));

        public static readonly DependencyProperty FanSpinFollowsLoadProperty =
            DependencyProperty.Register(nameof(FanSpinFollowsLoad), typeof(bool), typeof(GlassRigHero),
                new PropertyMetadata(false, (d, _) => ((GlassRigHero)d).UpdateSpinSpeeds()));

        public static readonly DependencyProperty PcPartsProperty =
            DependencyProperty.Register(nameof(PcParts), typeof(PcParts), typeof(GlassRigHero),
                new PropertyMetadata(null, (d, _) => ((GlassRigHero)d).UpdateMarkers()));

        public static readonly DependencyProperty NavigateCommandProperty =
            DependencyProperty.Register(nameof(NavigateCommand), typeof(ICommand), typeof(GlassRigHero));

        public static readonly RoutedEvent NavigateRequestedEvent =
            EventManager.RegisterRoutedEvent(nameof(NavigateRequested), RoutingStrategy.Bubble,
                typeof(EventHandler<NavigateRequestedEventArgs>), typeof(GlassRigHero));

        public event EventHandler<NavigateRequestedEventArgs> NavigateRequested
        {
            add => AddHandler(NavigateRequestedEvent, value);
            remove => RemoveHandler(NavigateRequestedEvent, value);
        }

        public bool AlwaysRgb { get => (bool)GetValue(AlwaysRgbProperty); set => SetValue(AlwaysRgbProperty, value); }
        public bool IsOn { get => (bool)GetValue(IsOnProperty); set => SetValue(IsOnProperty, value); }
        public double HueShift { get => (double)GetValue(HueShiftProperty); set => SetValue(HueShiftProperty, value); }
        public bool AnimationsEnabled { get => (bool)GetValue(AnimationsEnabledProperty); set => SetValue(AnimationsEnabledProperty, value); }
        public double FanCpuLoad { get => (double)GetValue(FanCpuLoadProperty); set => SetValue(FanCpuLoadProperty, value); }
        public double FanGpuLoad { get => (double)GetValue(FanGpuLoadProperty); set => SetValue(FanGpuLoadProperty, value); }
        public bool FanSpinFollowsLoad { get => (bool)GetValue(FanSpinFollowsLoadProperty); set => SetValue(FanSpinFollowsLoadProperty, value); }
        public PcParts? PcParts { get => (PcParts?)GetValue(PcPartsProperty); set => SetValue(PcPartsProperty, value); }
        public ICommand? NavigateCommand { get => (ICommand?)GetValue(NavigateCommandProperty); set => SetValue(NavigateCommandProperty, value); }

        private bool _isLoaded;
        private bool _loopsRunning;
        private Window? _parentWindow;

        /// <summary>Scales each glow ellipse beyond its fan's radii.</summary>
        private const double Bloom = 1.3;

        /// <summary>Peak value of the breathe pulse.</summary>
        private const double GlowPeak = 1.0;

        /// <summary>Trough of the breathe pulse each glow runs while animated.</summary>
        private const double GlowLow = 0.72;

        /// <summary>The four-colour loop the glows cycle through.</summary>
        private static readonly Color[] SchemeLoop =
        {
            Color.FromRgb(79, 195, 247),
            Color.FromRgb(74, 120, 240),
            Color.FromRgb(142, 98, 240),
            Color.FromRgb(74, 120, 240)
        };

        private static readonly Color BurstColorA = Color.FromRgb(122, 216, 255);
        private static readonly Color BurstColorB = Color.FromRgb(176, 140, 255);

        /// <summary>Radial gradient stops of every glow: offset and alpha.</summary>
        private static readonly (double off, byte a)[] RimStops =
        {
            (0, 0), (0.5, 0), (0.55, 26), (0.6, 0), (0.68, 0), (0.74, 128), (0.8, 58), (0.9, 20), (1, 0)
        };

        private readonly List<(Ellipse glow, GradientStop[] stops)> _glows = new();
        private readonly List<(GradientStop stop, int fan)> _reflections = new();

        /// <summary>Rotates the applied palette and burst colours; see <see cref="HueShiftProperty"/>.</summary>
        private double _shift;

        /// <summary>The untinted rgb image; the hue-shifted art is derived from it.</summary>
        private BitmapSource? _rgbOriginal;
        /// <summary>Invalidates an in-flight shift when a newer one starts.</summary>
        private int _hueVersion;

        // --- Animated, rotating case fans ------------------------------------
        // Each fan's ring is a rotated copy of the rgb image, clipped to the fan.
        private const double SpinClip = 0.82;

        private const double SpinBaseDegPerSecond = 100;

        /// <summary>How far behind the main image each fan's trail runs.</summary>
        private const double TrailLagDeg = -13;

        private const double TrailOpacity = 0.24;

        private sealed class SpinFan
        {
            public required FanEllipse Fan;
            public required RotateTransform Main;
            public required RotateTransform Trail;
            public required Image MainImage;
            public required Image TrailImage;
            /// <summary>Last speed applied, deg/s; <= 0 until the first apply.</summary>
            public double Speed;
            /// <summary>
            /// Held animation clocks, created on the first spin and then only re-sped.
            /// Rebuilding them on every change would pop each fan back to angle 0.
            /// </summary>
            public AnimationClock? MainClock;
            public AnimationClock? TrailClock;
        }

        public GlassRigHero()
        {
            InitializeComponent();
            BuildGlows();
            BuildSpin();
            SetupMarkers();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            IsVisibleChanged += (_, _) => UpdateLoopingAnimations();
        }

        private void SetupMarkers()
        {
            HookMarker(MarkerProcessor, "Background cage");
            HookMarker(MarkerMemory, "Performance");
            HookMarker(MarkerGpu, "Display");
            HookMarker(MarkerMotherboard, "Startup");
            HookMarker(MarkerStorage, "Cleaner");
            HookMarker(MarkerCooling, "System health");
            UpdateMarkers();
        }

        private void HookMarker(Button? button, string targetPage)
        {
            if (button == null) return;

            button.GotKeyboardFocus += (s, e) =>
            {
                if (button.ToolTip is ToolTip tip)
                {
                    tip.PlacementTarget = button;
                    tip.IsOpen = true;
                }
            };
            button.LostKeyboardFocus += (s, e) =>
            {
                if (button.ToolTip is ToolTip tip)
                {
                    tip.IsOpen = false;
                }
            };

            button.Click += (s, e) =>
            {
                // The command runs only if it accepts the page. The routed event is raised either
                // way.
                if (NavigateCommand?.CanExecute(targetPage) == true)
                {
                    NavigateCommand.Execute(targetPage);
                }
                RaiseEvent(new NavigateRequestedEventArgs(NavigateRequestedEvent, this, targetPage));
            };
        }

        public void UpdateMarkers()
        {
            SetTipText(MarkerProcessor, PcParts?.Processor, "Not detected");
            SetTipText(MarkerMemory, PcParts?.Memory, "Not detected");
            SetTipText(MarkerGpu, PcParts?.GraphicsCard, "Not detected");
            SetTipText(MarkerMotherboard, PcParts?.Motherboard, "Not detected");
            SetTipText(MarkerStorage, PcParts?.Storage, "Not detected");
        }

        private static void SetTipText(Button? button, string? text, string defaultText)
        {
            // The detected name is the second TextBlock in the tooltip panel. If the layout
            // differs, nothing is updated.
            if (button?.ToolTip is ToolTip tip && tip.Content is StackPanel panel &&
                panel.Children.Count >= 2 && panel.Children[1] is TextBlock tb)
            {
                // Blank or whitespace-only names show the default text.
                tb.Text = !string.IsNullOrWhiteSpace(text) ? text : defaultText;
            }
        }

        /// <summary>
        /// Loop colour for one step of a fan's phase. The fan's horizontal position
        /// sets its starting point on the loop, and each step advances a quarter of
        /// the loop. Shared by the animation and the static glows so both modes agree.
        /// </summary>
        private Color SchemeColour(int fan, int step)
        {
            var all = RigFans.All;
            var minX = double.MaxValue;
            var maxX = double.MinValue;
            foreach (var f in all) { minX = Math.Min(minX, f.CX); maxX = Math.Max(maxX, f.CX); }
            // The fan's horizontal position maps to 0..0.5 of the loop and each step adds 0.25,
            // wrapped to 0..1 and scaled to the four colours. Example: the middle fan (0.25) at
            // step 1 gives 0.5, so t is 2.0, which lands exactly on the third loop colour. If all
            // fans share one CX, the divide is 0/0 and yields NaN.
            var t = ((all[fan].CX - minX) / (maxX - minX) * 0.5 + step * 0.25) % 1.0 * SchemeLoop.Length;
            // j wraps to 0 after the last colour, so the blend between the fourth and first
            // colours closes the loop.
            int i = (int)t % SchemeLoop.Length, j = (i + 1) % SchemeLoop.Length;
            var f2 = t - Math.Floor(t);
            byte L(byte a, byte b) => (byte)Math.Round(a + (b - a) * f2);
            return Shifted(Color.FromRgb(
                L(SchemeLoop[i].R, SchemeLoop[j].R),
                L(SchemeLoop[i].G, SchemeLoop[j].G),
                L(SchemeLoop[i].B, SchemeLoop[j].B)));
        }

        /// <summary>Applies the current hue rotation to a colour; the identity at zero degrees.</summary>
        private Color Shifted(Color c)
        {
            var (r, g, b) = RgbHue.Shift(c.R, c.G, c.B, _shift);
            return Color.FromRgb(r, g, b);
        }

        /// <summary>
        /// One radial glow per fan, rotated to the fan's angle. Floor fans also get
        /// a soft reflection below them.
        /// </summary>
        private void BuildGlows()
        {
            GlowCanvas.Children.Clear();
            _glows.Clear();
            _reflections.Clear();
            int fi = 0;
            foreach (var f in RigFans.All)
            {
                var w = f.RX * 2 * Bloom;
                var h = f.RY * 2 * Bloom;
                var start = SchemeColour(fi, 0);
                var stops = new GradientStop[RimStops.Length];
                var grad = new RadialGradientBrush();
                for (int i = 0; i < RimStops.Length; i++)
                {
                    stops[i] = new GradientStop(WithAlpha(start, RimStops[i].a), RimStops[i].off);
                    grad.GradientStops.Add(stops[i]);
                }
                var glow = new Ellipse { Width = w, Height = h, Fill = grad, Opacity = 1,
                    RenderTransformOrigin = new Point(0.5, 0.5),
                    RenderTransform = new RotateTransform(f.AngleDeg) };
                Canvas.SetLeft(glow, f.CX - w / 2);
                Canvas.SetTop(glow, f.CY - h / 2);
                GlowCanvas.Children.Add(glow);
                _glows.Add((glow, stops));
                // Only fans whose name starts with "Floor" get a reflection. fi is recorded so hue
                // changes can recolour it.
                if (f.Name.StartsWith("Floor", StringComparison.Ordinal))
                {
                    var rw = f.RX * 2.6;
                    var rh = f.RY * 5.0;
                    var refl0 = new GradientStop(WithAlpha(start, 30), 0);
                    var refl = new Ellipse { Width = rw, Height = rh,
                        Fill = new RadialGradientBrush(new GradientStopCollection { refl0,
                            new GradientStop(WithAlpha(start, 0), 1) }) { },
                        IsHitTestVisible = false };
                    Canvas.SetLeft(refl, f.CX - rw / 2);
                    // The reflection is centred 52 px below the fan.
                    Canvas.SetTop(refl, f.CY + 52 - rh / 2);
                    GlowCanvas.Children.Add(refl);
                    _reflections.Add((refl0, fi));
                }
                fi++;
            }
        }

        /// <summary>
        /// The static glow colours are baked GradientStop.Color assignments, so
        /// the hue rotation cannot ride a transform: on change it rewrites the
        /// parked stops in place, after stopping any running animation, and
        /// restarts the animation afterwards. The burst colours are tinted too.
        /// </summary>
        private void ApplyHueShift()
        {
            // The shift is normalised before it is stored, and everything below reads _shift
            // through Shifted and SchemeColour.
            var shift = RgbHue.Normalize(HueShift);
            _shift = shift;
            // Running animations hold their own keyframe colours. They are stopped first so the
            // static rewrite sticks, then restarted so the keyframes are rebuilt with the new
            // shift.
            bool animating = _loopsRunning;
            if (animating) StopLoops();
            for (int i = 0; i < _glows.Count; i++) SetStaticColour(i);
            foreach (var (stop, fi) in _reflections) stop.Color = WithAlpha(SchemeColour(fi, 0), 30);
            if (animating) StartLoops();

            var hueA = Shifted(BurstColorA);
            var hueB = Shifted(BurstColorB);
            BurstRing1.Stroke = new SolidColorBrush(hueA);
            BurstRing2.Stroke = new SolidColorBrush(hueB);
            if (BurstFlash.Fill is RadialGradientBrush g && g.GradientStops.Count == 2)
            {
                // The flash keeps its opaque-centre to transparent-edge alpha and only its hue
                // changes.
                g.GradientStops[0].Color = Color.FromArgb(255, hueA.R, hueA.G, hueA.B);
                g.GradientStops[1].Color = Color.FromArgb(0, hueA.R, hueA.G, hueA.B);
            }

            UpdateRgbImage(shift);
        }

        private static Color WithAlpha(Color c, byte a) => Color.FromArgb(a, c.R, c.G, c.B);

        /// <summary>Parked-state colour for one glow: its stop ring at the fan's current scheme colour.</summary>
        private void SetStaticColour(int i)
        {
            var (_, stops) = _glows[i];
            var c = SchemeColour(i, 0);
            for (int s = 0; s < stops.Length; s++)
                stops[s].Color = WithAlpha(c, RimStops[s].a);
        }

        private void UpdateRgbImage(double shift)
        {
            // The first image seen is cached as the untinted source, so every shift starts from
            // the original rather than stacking on an already-tinted image.
            _rgbOriginal ??= ImgRgb.Source as BitmapSource;
            var original = _rgbOriginal;
            if (original == null) return;
            var version = ++_hueVersion;

            // Zero restores the untinted original on the UI thread with no pixel work. Bumping the
            // version above still cancels any shift that is still running.
            if (shift == 0)
            {
                ImgRgb.Source = original;
                SyncSpinSources();
                return;
            }
            var dispatcher = Dispatcher;
            Task.Run(() =>
            {
                // Work in a tight BGRA layout so each pixel is [B,G,R,A].
                var converted = new FormatConvertedBitmap(original, PixelFormats.Bgra32, null, 0);
                int w = converted.PixelWidth, h = converted.PixelHeight;
                int stride = w * 4;
                var px = new byte[stride * h];
                converted.CopyPixels(px, stride, 0);

                for (int y = 0; y < h; y++)
                {
                    // Every 64 rows the worker checks whether a newer shift has started, and stops
                    // early so stale work ends quickly. The check reads _hueVersion from a
                    // background thread.
                    if ((y & 63) == 0 && version != _hueVersion) return; // a newer shift supersedes
                    int row = y * stride;
                    for (int x = 0; x < w; x++)
                    {
                        int i = row + x * 4;
                        var (nr, ng, nb) = RgbHue.Shift(px[i + 2], px[i + 1], px[i], shift);
                        px[i + 2] = nr; px[i + 1] = ng; px[i] = nb; // alpha untouched
                    }
                }

                var shifted = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null,
                    px, stride);
                shifted.Freeze();
                dispatcher.BeginInvoke(() =>
                {
                    // Drop it if a newer shift won.
                    if (version == _hueVersion) { ImgRgb.Source = shifted; SyncSpinSources(); }
                });
            });
        }

        /// <summary>
        /// The 30 fps cap is lifted when spin follows load, presumably so that load-driven speeds
        /// render more smoothly. The same helper also caps the cross-fades and the burst.
        /// </summary>
        private T Frame30<T>(T a) where T : Timeline { if (!FanSpinFollowsLoad) Timeline.SetDesiredFrameRate(a, 30); return a; }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            _isLoaded = true;
            _parentWindow = Window.GetWindow(this);
            if (_parentWindow != null)
            {
                _parentWindow.StateChanged += OnWindowStateChanged;
                _parentWindow.IsVisibleChanged += OnWindowIsVisibleChanged;
            }
            SystemParameters.StaticPropertyChanged += OnSystemParametersChanged;
            Apply(false);
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            _isLoaded = false;
            SystemParameters.StaticPropertyChanged -= OnSystemParametersChanged;
            if (_parentWindow != null)
            {
                _parentWindow.StateChanged -= OnWindowStateChanged;
                _parentWindow.IsVisibleChanged -= OnWindowIsVisibleChanged;
                _parentWindow = null;
            }
            StopLoops();
        }

        private void OnSystemParametersChanged(object? sender, PropertyChangedEventArgs e)
        {
            // A null or empty PropertyName means any parameter may have changed, so it is treated
            // like a ClientAreaAnimation change.
            if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(SystemParameters.ClientAreaAnimation))
            {
                Apply(false);
            }
        }

        private void OnWindowStateChanged(object? sender, EventArgs e)
        {
            UpdateLoopingAnimations();
        }

        private void OnWindowIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            UpdateLoopingAnimations();
        }

        private static void OnIsOnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The transition only animates when the control is loaded and visible. Otherwise the
            // change snaps.
            if (d is GlassRigHero h) h.Apply(h._isLoaded && h.IsVisible);
        }

        /// <summary>
        /// Animations enabled/disabled - re-evaluate looping motion and the fan spin.
        /// </summary>
        private static void OnAnimationsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is GlassRigHero h)
                h.UpdateLoopingAnimations();
        }

        private bool WindowActive
        {
            get
            {
                var window = _parentWindow ?? Window.GetWindow(this);
                // A control with no host window counts as shown. Only a hidden or minimised window
                // pauses the loops.
                bool windowShown = window == null ||
                    (window.IsVisible && window.WindowState != WindowState.Minimized);
                return AnimationsEnabled && IsVisible && windowShown;
            }
        }

        private RigLook CurrentLook =>
            RigLighting.Resolve(
                IsOn,
                WindowActive,
                !SystemParameters.ClientAreaAnimation,
                AlwaysRgb);

        /// <summary>Snaps to the current reveal state with no cross-fade.</summary>
        public void RevealImmediate() => Apply(false, forceStill: true);

        /// <summary>
        /// Snaps to the current reveal state with no cross-fade, but keeps the
        /// live look, so the glow animation still runs when it is enabled.
        /// </summary>
        public void RevealAnimatedImmediate() => Apply(false, forceStill: false);

        public void SetRevealed(bool on)
        {
            IsOn = on;
            RevealImmediate();
        }

        private void Apply(bool animateTransition, bool forceStill = false)
        {
            // forceStill only applies when RGB would be shown. Otherwise the resolved look is
            // kept, so an off rig stays dark.
            var look = forceStill && (IsOn || AlwaysRgb)
                ? RigLook.RgbStill
                : CurrentLook;
            bool showsRgb = RigLighting.ShowsRgb(look);

            // Cross-fade rgb layer, glows and spin canvas together on state
            // change. Gated on the OS animations preference: when it is off
            // the composition snaps instantly.
            if (animateTransition && SystemParameters.ClientAreaAnimation)
            {
                ImgRgb.BeginAnimation(OpacityProperty, Frame30(new DoubleAnimation(ImgRgb.Opacity, showsRgb ? 1 : 0, RigLighting.CrossFade) { FillBehavior = FillBehavior.Stop }));
                // The animation is set before the base value. With FillBehavior.Stop, the element
                // settles on this base value once the fade ends.
                ImgRgb.Opacity = showsRgb ? 1 : 0;
                GlowCanvas.BeginAnimation(OpacityProperty, Frame30(new DoubleAnimation(GlowCanvas.Opacity, showsRgb ? 1 : 0, RigLighting.CrossFade) { FillBehavior = FillBehavior.Stop }));
                GlowCanvas.Opacity = showsRgb ? 1 : 0;
                SpinCanvas.BeginAnimation(OpacityProperty, Frame30(new DoubleAnimation(SpinCanvas.Opacity, showsRgb ? 1 : 0, RigLighting.CrossFade) { FillBehavior = FillBehavior.Stop }));
                SpinCanvas.Opacity = showsRgb ? 1 : 0;

                if (showsRgb) PlayBurst();
                else ClearBurst();
            }
            else
            {
                // Clearing the animation is necessary because a running opacity animation would
                // otherwise override the local value set next.
                ImgRgb.BeginAnimation(OpacityProperty, null);
                ImgRgb.Opacity = showsRgb ? 1 : 0;
                GlowCanvas.BeginAnimation(OpacityProperty, null);
                GlowCanvas.Opacity = showsRgb ? 1 : 0;
                SpinCanvas.BeginAnimation(OpacityProperty, null);
                SpinCanvas.Opacity = showsRgb ? 1 : 0;
                ClearBurst();
            }

            if (look == RigLook.RgbAnimated)
                StartLoops();
            else
                StopLoops();
        }

        private void UpdateLoopingAnimations()
        {
            if (!_isLoaded)
                return;
            if (CurrentLook == RigLook.RgbAnimated)
                StartLoops();
            else
                StopLoops();
        }

        private void StartLoops()
        {
            // The guard makes StartLoops idempotent, so repeated visibility or state events don't
            // stack animations.
            if (_loopsRunning) return;
            _loopsRunning = true;
            StartSpin();
            for (int i = 0; i < _glows.Count; i++)
            {
                var (glow, stops) = _glows[i];

                // Per-stop colour keyframes: every stop walks the fan's colour
                // loop, one step every 4 seconds.
                for (int s = 0; s < stops.Length; s++)
                {
                    var anim = new ColorAnimationUsingKeyFrames { RepeatBehavior = RepeatBehavior.Forever };
                    Timeline.SetDesiredFrameRate(anim, 30);
                    // Five keyframes, at 0 to 16 s, cover steps 0 through 4. Step 4 wraps back to
                    // the step 0 colour, so the 16 s loop repeats without a visible jump.
                    for (int k = 0; k <= 4; k++)
                    {
                        var c = SchemeColour(i, k);
                        anim.KeyFrames.Add(new LinearColorKeyFrame(
                            WithAlpha(c, RimStops[s].a),
                            KeyTime.FromTimeSpan(TimeSpan.FromSeconds(k * 4))));
                    }
                    stops[s].BeginAnimation(GradientStop.ColorProperty, anim);
                }

                // Breathing opacity pulse, staggered per glow.
                var op = new DoubleAnimation(GlowLow, 1, TimeSpan.FromSeconds(1.6 + 0.15 * (i % 4)))
                {
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    BeginTime = TimeSpan.FromMilliseconds(90 * i),
                    EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                };
                var opFrame = Frame30(op);
                glow.BeginAnimation(OpacityProperty, opFrame);
            }
        }

        private void StopLoops()
        {
            if (!_loopsRunning) return;
            _loopsRunning = false;
            StopSpin();
            for (int i = 0; i < _glows.Count; i++)
            {
                var (glow, stops) = _glows[i];
                foreach (var st in stops)
                    st.BeginAnimation(GradientStop.ColorProperty, null);
                // The static colour is restored after the animation is removed. Without it, the
                // stops would fall back to the values set before the animation, which may reflect
                // an older shift.
                SetStaticColour(i);
                glow.BeginAnimation(OpacityProperty, null);
                // Opacity is reset to 1 because the breathing pulse may have stopped partway
                // through.
                glow.Opacity = 1;
            }
        }

        // --- Case fans ---

        private readonly List<SpinFan> _spin = new();
        private bool _spinRunning;

        // The untouched rgb image, clipped to the seam strip between two fans and
        // laid on top of the spin canvas.
        private Image? _seam;


        /// <summary>
        /// Returns a BGRA copy of the 1376x768 source with the seam columns replaced
        /// by a blend of the pixels on either side, or null for any other size.
        /// </summary>
        private static BitmapSource? WithoutSeam(BitmapSource? src)
        {
            if (src == null || src.PixelWidth != 1376 || src.PixelHeight != 768) return null;
            var conv = new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
            int w = conv.PixelWidth, h = conv.PixelHeight, stride = w * 4;
            var px = new byte[stride * h];
            conv.CopyPixels(px, stride, 0);
            // These fixed row and column bounds match the seam strip clip in BuildSpin (x
            // 848..862, y 150..620). They only hold for the 1376x768 art, which is checked above.
            for (int y = 150; y < 620; y++)
                for (int x = 847; x < 864; x++)
                {
                    // t runs from 1/18 at x=847 up to 17/18 at x=863. It blends column 846 (byte
                    // 3384 = 846*4) into column 864 (byte 3456 = 864*4), and both edge columns are
                    // left untouched.
                    double t = (x - 846) / 18.0;
                    for (int c = 0; c < 4; c++)
                        px[y * stride + x * 4 + c] = (byte)Math.Round(
                            px[y * stride + 3384 + c] * (1 - t) + px[y * stride + 3456 + c] * t);
                }
            var o = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, px, stride);
            o.Freeze();
            return o;
        }

        /// <summary>
        /// One fan's ring: the ellipse is mapped to a circle, rotated, then mapped
        /// back onto the ellipse, so the rotation follows the fan's perspective.
        /// </summary>
        private static Image MakeSpinImage(FanEllipse f, RotateTransform rot, double opacity)
        {
            var to = FanSpin.EllipseToCircle(f.CX, f.CY, f.RX, f.RY, f.AngleDeg);
            var from = FanSpin.CircleToEllipse(f.CX, f.CY, f.RX, f.RY, f.AngleDeg);
            var tg = new TransformGroup();
            tg.Children.Add(new MatrixTransform(to.M11, to.M12, to.M21, to.M22, to.OffsetX, to.OffsetY));
            tg.Children.Add(rot);
            tg.Children.Add(new MatrixTransform(from.M11, from.M12, from.M21, from.M22, from.OffsetX, from.OffsetY));
            return new Image
            {
                Width = 1376, Height = 768, Stretch = Stretch.Fill, Opacity = opacity,
                IsHitTestVisible = false, RenderTransform = tg
            };
        }

        private void BuildSpin()
        {
            // Right 1 stays still. Every other fan gets two rotated images: the
            // main ring and a faint trail running behind it.
            SpinCanvas.Children.Clear();
            _spin.Clear();
            foreach (var f in RigFans.All)
            {
                // This fan has no spin pane, and therefore no entry in _spin.
                if (f.Name == "Right 1") continue;
                var pane = new Canvas { Width = 1376, Height = 768, IsHitTestVisible = false };
                // Clipped to its fan so the rotated image can't paint over its neighbours.
                pane.Clip = new EllipseGeometry(new Point(f.CX, f.CY), f.RX * SpinClip, f.RY * SpinClip)
                {
                    Transform = new RotateTransform(f.AngleDeg, f.CX, f.CY)
                };
                var main = new RotateTransform(0);
                var trail = new RotateTransform(TrailLagDeg);
                var mainImg = MakeSpinImage(f, main, 1.0);
                var trailImg = MakeSpinImage(f, trail, TrailOpacity);
                pane.Children.Add(mainImg);
                pane.Children.Add(trailImg);
                SpinCanvas.Children.Add(pane);
                _spin.Add(new SpinFan { Fan = f, Main = main, Trail = trail, MainImage = mainImg, TrailImage = trailImg });
            }

            _seam = new Image
            {
                Width = 1376, Height = 768,
                Stretch = Stretch.Fill, IsHitTestVisible = false,
                Clip = new RectangleGeometry(new Rect(848, 150, 14, 470))
            };
            SpinCanvas.Children.Add(_seam);
            SyncSpinSources();
        }

        /// <summary>
        /// Repoints every spin image at the (possibly recoloured) rgb image with
        /// the seam blended out, and the seam strip at the rgb image itself.
        /// Called whenever the rgb image changes.
        /// </summary>
        private void SyncSpinSources()
        {
            // For art of any other size, the spin images fall back to the unblended image.
            var cover = WithoutSeam(ImgRgb.Source as BitmapSource) ?? ImgRgb.Source;
            foreach (var f in _spin) f.MainImage.Source = f.TrailImage.Source = cover;
            if (_seam != null) _seam.Source = ImgRgb.Source;
        }

        private void StartSpin()
        {
            _spinRunning = true;
            // Speed is reset to zero so the next UpdateSpinSpeeds applies to every fan, bypassing
            // the 8% threshold.
            foreach (var f in _spin) f.Speed = 0;
            UpdateSpinSpeeds();
        }

        private void StopSpin()
        {
            _spinRunning = false;
            foreach (var f in _spin)
            {
                f.Main.BeginAnimation(RotateTransform.AngleProperty, null);
                f.Trail.BeginAnimation(RotateTransform.AngleProperty, null);
                // The clocks are dropped together with the animations, so the next spin builds
                // fresh clocks from the reset angles.
                f.MainClock = f.TrailClock = null;
                f.Main.Angle = 0;
                f.Trail.Angle = TrailLagDeg;
                f.Speed = 0;
            }
        }

        private void UpdateSpinSpeeds()
        {
            if (!_spinRunning) return;
            // Driven by CPU/GPU load when FanSpinFollowsLoad is set (see FanSpin.SpeedFor),
            // otherwise a fixed speed.
            double? cpu = FanCpuLoad, gpu = FanGpuLoad;
            foreach (var f in _spin)
            {
                var speed = FanSpinFollowsLoad ? FanSpin.SpeedFor(f.Fan.Name, cpu, gpu) : 160;
                // Only re-speed on a real change.
                if (f.Speed > 0 && Math.Abs(speed - f.Speed) / f.Speed < 0.08) continue;
                f.Speed = speed;
                Spin(f, speed);
            }
        }

        private void Spin(SpinFan s, double degPerSecond)
        {
            // One clock per rotation, created once and held: changing the
            // SpeedRatio keeps its position, so the fan doesn't jump back to 0.
            if (s.MainClock == null || s.TrailClock == null)
            {
                // Each new clock starts from the transform's current angle, taken mod 360. The
                // trail keeps its lag and the fan does not jump.
                s.MainClock = NewSpinClock(s.Main.Angle % 360);
                s.TrailClock = NewSpinClock(s.Trail.Angle % 360);
                s.Main.ApplyAnimationClock(RotateTransform.AngleProperty, s.MainClock);
                s.Trail.ApplyAnimationClock(RotateTransform.AngleProperty, s.TrailClock);
            }

            // Speed is expressed as a ratio of the 100 deg/s base. The ratio is floored at 0.05,
            // so a zero or negative speed still turns slowly instead of freezing the clock.
            // Example: 160 deg/s gives a ratio of 1.6.
            var ratio = Math.Max(0.05, degPerSecond / SpinBaseDegPerSecond);
            if (s.MainClock.Controller != null) s.MainClock.Controller.SpeedRatio = ratio;
            if (s.TrailClock.Controller != null) s.TrailClock.Controller.SpeedRatio = ratio;
        }

        private AnimationClock NewSpinClock(double from)
        {
            // At 3.6 s per 360° the base rate is 100 deg/s, which matches SpinBaseDegPerSecond. If
            // one value changes, the other must change with it.
            var anim = Frame30(new DoubleAnimation(from, from + 360, TimeSpan.FromSeconds(3.6)) { RepeatBehavior = RepeatBehavior.Forever });
            return anim.CreateClock();
        }

        public bool IsSpinning => _spinRunning;

        /// <summary>
        /// Snaps both rings to an angle directly and stops the spin, for
        /// seam-coverage checks and rig previews.
        /// </summary>
        public void SetFanAngleForPreview(double degrees)
        {
            // The spin is stopped first. A running clock would otherwise override the angles set
            // below.
            StopSpin();
            foreach (var f in _spin)
            {
                f.Main.Angle = degrees;
                f.Trail.Angle = degrees + TrailLagDeg;
            }
        }

        /// <summary>
        /// Current per-fan spin speed for live verification.
        /// </summary>
        public IReadOnlyList<(string Name, double DegPerSec)> FanSpeeds()
        {
            var list = new List<(string Name, double DegPerSec)>();
            foreach (var f in _spin) list.Add((f.Fan.Name, f.Speed));
            return list;
        }


        // --- Activation burst: two expanding rings (cyan, then violet), a flash ---

        private void PlayBurst()
        {
            BurstFlash.BeginAnimation(OpacityProperty, Frame30(new DoubleAnimation(
                0.55, 0, TimeSpan.FromSeconds(0.8))));

            Ring(BurstRing1, Ring1Scale, 0);
            Ring(BurstRing2, Ring2Scale, 0.25);
        }

        private void Ring(Ellipse ring, ScaleTransform scale, double delay)
        {
            var begin = TimeSpan.FromSeconds(delay);
            var span = TimeSpan.FromSeconds(1.1);
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, Frame30(new DoubleAnimation(1, 16, span) { BeginTime = begin }));
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, Frame30(new DoubleAnimation(1, 16, span) { BeginTime = begin }));
            ring.BeginAnimation(OpacityProperty, Frame30(new DoubleAnimation(
                0.8, 0, span) { BeginTime = begin, FillBehavior = FillBehavior.Stop }));
            // The base opacity is set to 0, so the ring stays hidden while its BeginTime delay is
            // pending and after the fade ends.
            ring.Opacity = 0; // don't hold the peak once the animation ends
        }

        private void ClearBurst()
        {
            BurstFlash.BeginAnimation(OpacityProperty, null);
            BurstFlash.Opacity = 0;
            foreach (var (ring, scale) in new[] { (BurstRing1, Ring1Scale), (BurstRing2, Ring2Scale) })
            {
                scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                scale.ScaleX = 1;
                scale.ScaleY = 1;
                ring.BeginAnimation(OpacityProperty, null);
                ring.Opacity = 0;
            }
        }
    }
}
