/*
 * Draws a gauge whose track is a fixed 270-degree arc and whose value arc follows the private
 * Shown property. A Value change goes to Retarget, which either snaps Shown or animates it toward
 * the new value. Because Shown affects render, each animated step redraws through OnRender, which
 * clamps Shown to 0-100 and scales the sweep to match. Both arcs come from Arc, which starts at
 * the lower left and runs clockwise over the top.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace BeldaLin.App.Views.Monitor;

/// <summary>
/// A 270deg sweep radial gauge for a 0-100 value: one track arc + one value
/// arc.
/// </summary>
public sealed class RadialGauge : FrameworkElement
{
    /// <summary>
    /// Defaults to NaN, so the first real value snaps into place instead of animating up from
    /// nothing.
    /// </summary>
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(double), typeof(RadialGauge),
            new FrameworkPropertyMetadata(double.NaN, (d, e) => ((RadialGauge)d).Retarget((double)e.NewValue)));

    /// <summary>Retargeting animates VALUE changes only — never resize or width.</summary>
    private static readonly DependencyProperty ShownProperty =
        DependencyProperty.Register(nameof(Shown), typeof(double), typeof(RadialGauge),
            new FrameworkPropertyMetadata(double.NaN, FrameworkPropertyMetadataOptions.AffectsRender));

    private double Shown => (double)GetValue(ShownProperty);

    private void Retarget(double target)
    {
        var from = Shown;
        // Snaps when the new value is NaN, when nothing has been shown yet, when the gauge is
        // hidden, or when Windows turns client-area animation off.
        if (double.IsNaN(target) || double.IsNaN(from) || !IsVisible || !SystemParameters.ClientAreaAnimation)
        {
            // The running animation must be cleared first, or it would keep overriding the value
            // set on the next line.
            BeginAnimation(ShownProperty, null);
            SetValue(ShownProperty, target);
            return;
        }
        // The animation is given only a target, so it starts from the current animated Shown and a
        // mid-flight change carries on smoothly.
        BeginAnimation(ShownProperty, new DoubleAnimation(target, TimeSpan.FromMilliseconds(1800))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
        });
    }

    public static readonly DependencyProperty StrokeProperty =
        DependencyProperty.Register(nameof(Stroke), typeof(Brush), typeof(RadialGauge),
            new FrameworkPropertyMetadata(Brushes.DeepSkyBlue, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty TrackProperty =
        DependencyProperty.Register(nameof(Track), typeof(Brush), typeof(RadialGauge),
            new FrameworkPropertyMetadata(Brushes.DimGray, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ThicknessProperty =
        DependencyProperty.Register(nameof(Thickness), typeof(double), typeof(RadialGauge),
            new FrameworkPropertyMetadata(9.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public Brush Stroke { get => (Brush)GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }
    public Brush Track { get => (Brush)GetValue(TrackProperty); set => SetValue(TrackProperty, value); }
    public double Thickness { get => (double)GetValue(ThicknessProperty); set => SetValue(ThicknessProperty, value); }

    protected override void OnRender(DrawingContext dc)
    {
        var size = Math.Min(ActualWidth, ActualHeight);
        if (size <= 0)
        {
            return;
        }

        var t = Thickness;
        // Inset by half the stroke so the stroke stays inside the square: size 100 with thickness
        // 9 gives radius 45.5, and the stroke's outer edge lands at 50.
        var r = (size - t) / 2;
        var center = new Point(ActualWidth / 2, ActualHeight / 2);
        dc.DrawGeometry(null, new Pen(Track, t) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round },
            Arc(center, r, 270));

        var v = Shown;
        // Values at or below 0.2 draw no value arc, so a zero reading shows the track alone. A
        // value of 40 gives 270*40/100 = 108 degrees.
        if (!double.IsNaN(v) && v > 0.2)
        {
            dc.DrawGeometry(null, new Pen(Stroke, t) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round },
                Arc(center, r, 270 * Math.Clamp(v, 0, 100) / 100));
        }
    }

    private static Geometry Arc(Point c, double r, double sweepDeg)
    {
        // Screen y points down, so 135 degrees is lower left, and a full 270 sweep ends at 405
        // (lower right), leaving the gap at the bottom.
        Point P(double deg) => new(c.X + (r * Math.Cos(deg * Math.PI / 180)), c.Y + (r * Math.Sin(deg * Math.PI / 180)));

        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            ctx.BeginFigure(P(135), false, false);
            // The large-arc flag is needed past 180 degrees, because the same endpoints also fit
            // the short arc.
            ctx.ArcTo(P(135 + sweepDeg), new Size(r, r), 0, sweepDeg > 180, SweepDirection.Clockwise, true, false);
        }
        g.Freeze();
        return g;
    }
}
