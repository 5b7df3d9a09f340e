/*
 * Builds and runs the animated light layers of the room view: glowing case light spots, flickering
 * lamp halos, spinning fan rotors, sweeping chase bands and a scrolling terminal text. The Build
 * methods create shapes once. They record those shapes, and for the lamps their animations too, in
 * lists (_caseGlows, _bulbs, _fans) and in the _hueA/_hueB timelines. The Set methods later start
 * or stop animations on the recorded objects, so each Build must run before its Set. Flags such as
 * _fansRunning and _termRunning make sure animations are created only on the first start and
 * removed only on the first stop, and a stop restores a fixed resting value.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using BeldaLin.App.ViewModels;

namespace BeldaLin.App.Views
{
    public partial class RoomView : UserControl
    {
        public event EventHandler ScreenOpened;
        public event EventHandler ScreenClosing;

        private void ApplyQuad((double, double)[] quad)
        {
            // Passes the panel size and the quad to QuadFit.Fit, then copies the six coefficients
            // into MonitorMatrix in the Matrix constructor order M11, M12, M21, M22, OffsetX,
            // OffsetY.
            AffineFit fit = QuadFit.Fit(PanelW, PanelH, quad);
            MonitorMatrix.Matrix = new Matrix(fit.M11, fit.M12, fit.M21, fit.M22, fit.OffsetX, fit.OffsetY);
        }

        // 由若干正弦谐波叠加出一条循环亮度曲线，归一化到 [lo, hi]
        private static DoubleAnimationUsingKeyFrames Loop(double seconds, int steps, double lo, double hi, (int, double, double)[] harm)
        {
            // The array holds steps + 1 samples, so the last key frame lands exactly at 100%.
            // steps must be positive, because zero would throw on i % steps.
            var samples = new double[steps + 1];
            double min = double.MaxValue;
            double max = double.MinValue;
            for (int i = 0; i <= steps; i++)
            {
                // i % steps maps the final sample back to t = 0, so the last value equals the
                // first and the loop repeats without a jump. With steps = 64, i = 64 gives t = 0.
                double t = (double)(i % steps) / steps;
                double value = 0d;
                foreach (var (order, amplitude, phase) in harm)
                {
                    // Each harmonic adds amplitude × sin(2π(order·t + phase)). Phase is a fraction
                    // of a whole cycle, so 0.25 shifts that harmonic by a quarter turn.
                    value += amplitude * Math.Sin(2d * Math.PI * (order * t + phase));
                }
                samples[i] = value;
                min = Math.Min(min, value);
                max = Math.Max(max, value);
            }

            var anim = new DoubleAnimationUsingKeyFrames
            {
                Duration = TimeSpan.FromSeconds(seconds),
                RepeatBehavior = RepeatBehavior.Forever
            };
            for (int i = 0; i <= steps; i++)
            {
                // Min-max normalisation rescales the curve so its lowest sample maps to lo and its
                // highest to hi. For example, with lo = 0.72 and hi = 1, a midpoint sample (p =
                // 0.5) becomes 0.86.
                double p = (samples[i] - min) / (max - min);
                anim.KeyFrames.Add(new LinearDoubleKeyFrame(lo + p * (hi - lo), KeyTime.FromPercent((double)i / steps)));
            }
            return anim;
        }

        private static RadialGradientBrush GlowBrush(Color core, Color mid)
        {
            // The core colour sits at the centre and the mid colour at 0.38. The brush then fades
            // to a fully transparent copy of the mid colour by 0.7, so the edge dissolves without
            // shifting hue. Freezing lets one brush be shared by many ellipses.
            var brush = new RadialGradientBrush();
            brush.GradientStops.Add(new GradientStop(core, 0d));
            brush.GradientStops.Add(new GradientStop(mid, 0.38));
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(0, mid.R, mid.G, mid.B), 0.7));
            brush.Freeze();
            return brush;
        }

        private Color[] CaseHues
        {
            get
            {
                // The shifted palette is computed on the first read and cached in
                // _caseHuesShifted. Later reads reuse that array instead of recomputing the shift.
                return _caseHuesShifted ?? (_caseHuesShifted = CaseHuesBase.Select(c =>
                {
                    var (r, g, b) = RgbHue.Shift(c.R, c.G, c.B, _roomHue);
                    return Color.FromRgb(r, g, b);
                }).ToArray());
            }
        }

        // ---- 机箱灯带 ----
        private void BuildCaseRgb()
        {
            // Each entry is a centre point with a width and height in canvas coordinates. The glow
            // is sized and offset around that centre.
            var spots = new (double X, double Y, double W, double H)[]
            {
                (1383d, 470d, 76d, 96d),
                (1383d, 530d, 76d, 96d),
                (1375d, 588d, 76d, 96d),
                (1200d, 490d, 70d, 86d),
                (1225d, 445d, 74d, 24d),
                (1277d, 440d, 74d, 24d),
                (1328d, 435d, 74d, 24d),
                (1222d, 612d, 82d, 24d),
                (1275d, 616d, 82d, 24d),
                (1335d, 621d, 82d, 24d),
                (1248d, 500d, 44d, 44d)
            };

            int index = 0;
            foreach (var spot in spots)
            {
                // The coloured stop is kept separately so SetCaseHue can animate just its colour.
                // The index wraps with %, so the 11 spots reuse the palette when it has fewer
                // colours.
                var hueStop = new GradientStop(CaseHues[index % CaseHues.Length], 0.8);
                // The stops are transparent up to 0.5, coloured at 0.8 and transparent again at 1.
                // This draws a soft coloured ring rather than a filled disc.
                var brush = new RadialGradientBrush
                {
                    GradientStops = new GradientStopCollection
                    {
                        new GradientStop(Color.FromArgb(0, 255, 255, 255), 0d),
                        new GradientStop(Color.FromArgb(0, 255, 255, 255), 0.5),
                        hueStop,
                        new GradientStop(Color.FromArgb(0, 255, 255, 255), 1d)
                    }
                };
                var glow = new Ellipse
                {
                    Width = spot.W * 1.15,
                    Height = spot.H * 1.15,
                    Fill = brush,
                    Opacity = 0.6
                };
                // Centres the enlarged ellipse on the spot. The first spot is 76 wide, so the glow
                // is 87.4 wide and its left edge is 1383 − 43.7 = 1339.3.
                Canvas.SetLeft(glow, spot.X - spot.W * 1.15 / 2d);
                Canvas.SetTop(glow, spot.Y - spot.H * 1.15 / 2d);
                CaseRgb.Children.Add(glow);
                _caseGlows.Add((glow, hueStop));
                index++;
            }
        }

        private void SetCaseHue(bool run)
        {
            // Repeated calls with the same state return at once, which avoids restarting
            // animations that are already running.
            if (run == _caseHueRunning)
            {
                return;
            }
            _caseHueRunning = run;

            for (int i = 0; i < _caseGlows.Count; i++)
            {
                var (glow, stop) = _caseGlows[i];
                if (run)
                {
                    var colorAnim = new ColorAnimationUsingKeyFrames { RepeatBehavior = RepeatBehavior.Forever };
                    Timeline.SetDesiredFrameRate(colorAnim, 30);
                    // k runs up to and including CaseHues.Length, so the final frame repeats the
                    // starting hue and closes the colour loop. Frames are 3 s apart, so four hues
                    // would give a 12 s cycle. Starting at index i puts each glow at a different
                    // point in the palette.
                    for (int k = 0; k <= CaseHues.Length; k++)
                    {
                        colorAnim.KeyFrames.Add(new LinearColorKeyFrame(
                            CaseHues[(i + k) % CaseHues.Length],
                            KeyTime.FromTimeSpan(TimeSpan.FromSeconds(k * 3d))));
                    }
                    stop.BeginAnimation(GradientStop.ColorProperty, colorAnim);

                    // The pulse durations cycle through 1.6, 1.75, 1.9 and 2.05 s every four
                    // glows. A start delay of 90 ms per glow also staggers the pulses so the glows
                    // do not breathe in step.
                    var pulse = new DoubleAnimation(0.35, 0.7, TimeSpan.FromSeconds(1.6 + 0.15 * (i % 4)))
                    {
                        AutoReverse = true,
                        RepeatBehavior = RepeatBehavior.Forever,
                        BeginTime = TimeSpan.FromMilliseconds(90 * i)
                    };
                    Timeline.SetDesiredFrameRate(pulse, 30);
                    glow.BeginAnimation(UIElement.OpacityProperty, pulse);
                }
                else
                {
                    // Passing null removes the animation. The base hue and the 0.6 opacity set in
                    // BuildCaseRgb are then restored.
                    stop.BeginAnimation(GradientStop.ColorProperty, null);
                    stop.Color = CaseHues[i % CaseHues.Length];
                    glow.BeginAnimation(UIElement.OpacityProperty, null);
                    glow.Opacity = 0.6;
                }
            }
        }

        private void BuildAmbient()
        {
            // The warm brush lights the lamp halos and the cool brush lights the case spots.
            RadialGradientBrush warm = GlowBrush(Color.FromArgb(158, 255, 168, 64), Color.FromArgb(71, 255, 140, 40));
            RadialGradientBrush cool = GlowBrush(Color.FromArgb(140, 214, 228, 255), Color.FromArgb(51, 170, 200, 255));

            // Each tuple is (order, amplitude, phase) and is fed to Loop to shape a flicker curve.
            var harmA = new (int, double, double)[] { (1, 1d, 0d), (2, 0.55, 0.13), (3, 0.3, 0.61) };
            var harmB = new (int, double, double)[] { (1, 1d, 0.3), (2, 0.5, 0.7), (3, 0.35, 0.2) };
            var harmC = new (int, double, double)[] { (1, 1d, 0.55), (3, 0.45, 0.4), (4, 0.25, 0.1) };
            var harmCool = new (int, double, double)[] { (1, 1d, 0d), (2, 0.3, 0.25) };

            // Kind selects the harmonic set; any value other than 1 or 2 falls through to harmC.
            // Period is the loop length in seconds.
            var lamps = new (double X, double Y, double Size, int Kind, double Period)[]
            {
                (841d, 212d, 300d, 1, 7d),
                (1205d, 224d, 300d, 2, 8d),
                (1762d, 432d, 180d, 3, 6d),
                (1727d, 655d, 180d, 1, 9d),
                (590d, 496d, 220d, 2, 8d)
            };

            RadialGradientBrush hot = GlowBrush(Color.FromArgb(205, 255, 220, 150), Color.FromArgb(80, 255, 170, 70));
            var harmHot = new (int, double, double)[] { (1, 1d, 0d), (3, 0.45, 0.2), (5, 0.22, 0.6) };
            double[] hotPeriods = { 2.9, 3.4, 2.3, 3.7, 3.1 };

            for (int i = 0; i < lamps.Length; i++)
            {
                var (x, y, size, kind, period) = lamps[i];
                Ellipse halo = NewGlow(x, y, size, warm);
                var harm = kind == 1 ? harmA : kind == 2 ? harmB : harmC;
                // The negative begin time starts each lamp partway through its cycle, so the lamps
                // do not flicker together; lamp i = 2 starts 3.4 s in. Each tuple stores the
                // element, the animation and the offset but does not apply them here.
                _bulbs.Add((halo, Loop(period, 64, 0.72, 1d, harm), TimeSpan.FromSeconds(-(i * 1.7))));

                // The bright core is 26% of the halo's size. hotPeriods is indexed by i, so it
                // needs at least as many entries as lamps.
                Ellipse core = NewGlow(x, y, size * 0.26, hot);
                _bulbs.Add((core, Loop(hotPeriods[i], 60, 0.35, 1d, harmHot), TimeSpan.FromSeconds(-(i * 0.9))));
            }

            var coolSpots = new (double X, double Y, double Size)[]
            {
                (1218d, 482d, 150d),
                (1382d, 488d, 150d),
                (1378d, 592d, 150d),
                (1218d, 612d, 120d)
            };
            for (int i = 0; i < coolSpots.Length; i++)
            {
                Ellipse glow = NewGlow(coolSpots[i].X, coolSpots[i].Y, coolSpots[i].Size, cool);
                // The cool spots stay dim, looping between 0.05 and 0.24 over 5 s.
                _bulbs.Add((glow, Loop(5d, 48, 0.05, 0.24, harmCool), TimeSpan.FromSeconds(-(i * 0.6))));
            }

            // Both timelines are a single sine wave from 0 to 0.85. Their different periods, 12 s
            // and 14 s, make them drift in and out of phase.
            _hueA = Loop(12d, 48, 0d, 0.85, new (int, double, double)[] { (1, 1d, 0d) });
            _hueB = Loop(14d, 48, 0d, 0.85, new (int, double, double)[] { (1, 1d, 0d) });
        }

        private bool Covered
        {
            // This is true only while ScreenFrame is visible and _uncover is not set.
            get { return ScreenFrame.Visibility == Visibility.Visible && !_uncover; }
        }

        // ---- 风扇 ----
        private static DrawingBrush BladeBrush()
        {
            Point P(double r, double deg)
            {
                // Converts a polar point (radius, angle in degrees) to x, y around the origin.
                return new Point(r * Math.Cos(deg * Math.PI / 180d), r * Math.Sin(deg * Math.PI / 180d));
            }

            // Absolute mapping with a radius of 100 matches the blade coordinates, so the stop
            // offsets are distances from the hub. The fill is clear inside 16, solid between 34
            // and 72, and fades out by 92.
            var fill = new RadialGradientBrush
            {
                MappingMode = BrushMappingMode.Absolute,
                Center = new Point(0d, 0d),
                GradientOrigin = new Point(0d, 0d),
                RadiusX = 100d,
                RadiusY = 100d,
                GradientStops = new GradientStopCollection
                {
                    new GradientStop(Color.FromArgb(0, 110, 127, 150), 0.16),
                    new GradientStop(Color.FromArgb(112, 110, 127, 150), 0.34),
                    new GradientStop(Color.FromArgb(112, 110, 127, 150), 0.72),
                    new GradientStop(Color.FromArgb(0, 110, 127, 150), 0.92)
                }
            };
            fill.Freeze();

            var blades = new PathGeometry();
            for (int i = 0; i < 7; i++)
            {
                // Seven blades are spaced about 51.43° apart. Each runs from the hub at angle − 20
                // to the rim at angle, arcs 24° clockwise along the rim, then returns to the hub
                // at angle + 8, which gives a swept blade.
                double angle = i * 360d / 7d;
                var figure = new PathFigure { StartPoint = P(16d, angle - 20d), IsClosed = true };
                figure.Segments.Add(new LineSegment(P(100d, angle), true));
                figure.Segments.Add(new ArcSegment(P(100d, angle + 24d), new Size(100d, 100d), 0d, false, SweepDirection.Clockwise, true));
                figure.Segments.Add(new LineSegment(P(16d, angle + 8d), true));
                blades.Figures.Add(figure);
            }
            blades.Freeze();

            var drawing = new GeometryDrawing(fill, null, blades);
            drawing.Freeze();

            // The viewbox covers the full 200 × 200 blade circle, so Fill stretches the whole fan
            // to whatever size the element has. The frozen brush is shared by every rotor.
            var brush = new DrawingBrush(drawing)
            {
                Stretch = Stretch.Fill,
                Viewbox = new Rect(-100d, -100d, 200d, 200d),
                ViewboxUnits = BrushMappingMode.Absolute
            };
            brush.Freeze();
            return brush;
        }

        private void BuildFans()
        {
            var fans = new (double X, double Y, double RadiusX, double RadiusY, double Speed)[]
            {
                (1373.5, 471.5, 28d, 29d, 1d),
                (1373d, 530d, 27.5, 29d, 0.9),
                (1372.7, 588.7, 27.7, 29.3, 1.1),
                (1191d, 491.8, 21d, 29.3, 0.8)
            };

            DrawingBrush bladeBrush = BladeBrush();
            foreach (var fan in fans)
            {
                // The size comes from the vertical radius with a 0.92 inset. The rotor stays
                // circular and spins inside the holder, whose horizontal scale of RadiusX/RadiusY
                // squashes it into an ellipse; for the last fan that is 21/29.3 ≈ 0.72.
                double size = fan.RadiusY * 2d * 0.92;
                var rotate = new RotateTransform();
                var rotor = new Ellipse
                {
                    Width = size,
                    Height = size,
                    Fill = bladeBrush,
                    RenderTransformOrigin = new Point(0.5, 0.5),
                    RenderTransform = rotate,
                    CacheMode = new BitmapCache(),
                    IsHitTestVisible = false
                };
                var holder = new Grid
                {
                    Width = size,
                    Height = size,
                    RenderTransformOrigin = new Point(0.5, 0.5),
                    RenderTransform = new ScaleTransform(fan.RadiusX / fan.RadiusY, 1d),
                    IsHitTestVisible = false
                };
                holder.Children.Add(rotor);
                Canvas.SetLeft(holder, fan.X - size / 2d);
                Canvas.SetTop(holder, fan.Y - size / 2d);
                FanLayer.Children.Add(holder);
                // Stores the rotation transform and the per-fan speed factor for SetFans.
                _fans.Add((rotate, fan.Speed));
            }
        }

        private void SetFans(bool run, bool fast, bool animate)
        {
            if (run)
            {
                // Clocks are created only on the first start. Later calls with run set only retune
                // their speed.
                if (!_fansRunning)
                {
                    _fansRunning = true;
                    _fanClocks = new AnimationClock[_fans.Count];
                    for (int i = 0; i < _fans.Count; i++)
                    {
                        var spin = new DoubleAnimation(0d, 360d, TimeSpan.FromSeconds(1d))
                        {
                            RepeatBehavior = RepeatBehavior.Forever
                        };
                        Timeline.SetDesiredFrameRate(spin, 30);
                        AnimationClock clock = spin.CreateClock();
                        _fanClocks[i] = clock;
                        _fans[i].Item1.ApplyAnimationClock(RotateTransform.AngleProperty, clock);
                    }
                }
                for (int i = 0; i < _fans.Count; i++)
                {
                    // The base spin is 360° per second. Fast mode uses 1.1 and slow mode 0.22,
                    // each multiplied by the fan's own factor; a fan with factor 0.9 in fast mode
                    // turns 0.99 times per second.
                    _fanClocks[i].Controller.SpeedRatio = (fast ? 1.1 : 0.22) * _fans[i].Item2;
                }
                Fade(FanLayer, 1d, animate, 600);
                return;
            }

            if (_fansRunning)
            {
                _fansRunning = false;
                for (int i = 0; i < _fans.Count; i++)
                {
                    // Detaching the clock stops the spin, and the angle is reset to 0 so a later
                    // start begins from rest.
                    _fans[i].Item1.ApplyAnimationClock(RotateTransform.AngleProperty, null);
                    _fans[i].Item1.Angle = 0d;
                }
                _fanClocks = null;
                Fade(FanLayer, 0d, animate, 300);
            }
        }

        // ---- 扫光 ----
        private void SetChase(bool run, bool animate)
        {
            if (run)
            {
                if (!_chaseRunning)
                {
                    _chaseRunning = true;
                    // Band A sweeps from −700 to 2700 over 5.5 s. Band B runs the other way, from
                    // 2700 to −800 over 7.3 s, and starts 2 s into its cycle, so the two bands
                    // rarely line up.
                    var sweepA = new DoubleAnimation(-700d, 2700d, TimeSpan.FromSeconds(5.5))
                    {
                        RepeatBehavior = RepeatBehavior.Forever
                    };
                    var sweepB = new DoubleAnimation(2700d, -800d, TimeSpan.FromSeconds(7.3))
                    {
                        RepeatBehavior = RepeatBehavior.Forever,
                        BeginTime = TimeSpan.FromSeconds(-2d)
                    };
                    Timeline.SetDesiredFrameRate(sweepA, 30);
                    Timeline.SetDesiredFrameRate(sweepB, 30);
                    ChaseAShift.BeginAnimation(TranslateTransform.XProperty, sweepA);
                    ChaseBShift.BeginAnimation(TranslateTransform.XProperty, sweepB);
                }
                Fade(ChaseLayer, 1d, animate, 700);
                return;
            }

            if (_chaseRunning)
            {
                _chaseRunning = false;
                ChaseAShift.BeginAnimation(TranslateTransform.XProperty, null);
                ChaseBShift.BeginAnimation(TranslateTransform.XProperty, null);
                // These fixed values become the resting positions once the animations are removed.
                ChaseAShift.X = -700d;
                ChaseBShift.X = 2100d;
                Fade(ChaseLayer, 0d, false, 700);
            }
        }

        // ---- 终端滚动文字 ----
        private void BuildTerminal()
        {
            // Both text blocks get identical text. SetTerminal then scrolls them by the height of
            // one copy.
            string text = string.Join("\n", TermLines);
            TermText1.Text = text;
            TermText2.Text = text;
        }

        private void SetTerminal(bool run)
        {
            if (run)
            {
                bool rgb = _shown == RoomStage.Rgb;
                // The text is restyled on first start, and also while running when _shown has
                // changed since the last styling.
                if (!_termRunning || _termStage != _shown)
                {
                    _termStage = _shown;
                    // In the RGB stage the text gets a vertical cyan-to-magenta gradient;
                    // otherwise it is solid amber.
                    Brush foreground = rgb
                        ? new LinearGradientBrush(Color.FromRgb(53, 230, 255), Color.FromRgb(255, 61, 203), 90d)
                        : new SolidColorBrush(Color.FromRgb(255, 179, 92));
                    TermText1.Foreground = foreground;
                    TermText2.Foreground = foreground;
                    TermScroll.Opacity = rgb ? 0.3 : 0.22;
                }
                if (!_termRunning)
                {
                    _termRunning = true;
                    // The scroll distance assumes 13 px per line and runs at 0.7 s per line. For
                    // 20 lines that is −260 over 14 s, repeated forever at 20 fps.
                    double height = TermLines.Length * 13d;
                    var scroll = new DoubleAnimation(0d, -height, TimeSpan.FromSeconds(TermLines.Length * 0.7))
                    {
                        RepeatBehavior = RepeatBehavior.Forever
                    };
                    Timeline.SetDesiredFrameRate(scroll, 20);
                    TermShift.BeginAnimation(TranslateTransform.YProperty, scroll);
                }
            }
            else if (_termRunning)
            {
                _termRunning = false;
                // Stopping clears the scroll, resets the offset to 0 and hides the text by setting
                // its opacity to 0.
                TermShift.BeginAnimation(TranslateTransform.YProperty, null);
                TermShift.Y = 0d;
                TermScroll.Opacity = 0d;
            }
        }

        private static DoubleAnimation Loop(double from, double to, double seconds, bool autoReverse = false)
        {
            // Runs from → to forever. With autoReverse it swings back and forth with a sine ease;
            // otherwise it moves linearly and jumps back to from at the start of each cycle.
            var anim = new DoubleAnimation(from, to, TimeSpan.FromSeconds(seconds))
            {
                AutoReverse = autoReverse,
                RepeatBehavior = RepeatBehavior.Forever
            };
            anim.EasingFunction = autoReverse ? new SineEase() : null;
            return anim;
        }
    }
}
