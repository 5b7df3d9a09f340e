using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace BeldaLin.App.Views.Monitor;

/// <summary>
/// A rolling sensor sparkline: a polyline + a soft area fill, clipped to its
/// bounds, with up to 60 points spanning the width and the newest point at the
/// right edge. Without an explicit Max the series' own maximum is the ceiling.
/// </summary>
public sealed class Sparkline : FrameworkElement
{
    public static readonly DependencyProperty ValuesProperty =
        DependencyProperty.Register(nameof(Values), typeof(IReadOnlyList<double>), typeof(Sparkline),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender,
                (d, e) => ((Sparkline)d).OnValuesChanged(e)));

    public static readonly DependencyProperty MaxProperty =
        DependencyProperty.Register(nameof(Max), typeof(double), typeof(Sparkline),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty StrokeProperty =
        DependencyProperty.Register(nameof(Stroke), typeof(Brush), typeof(Sparkline),
            new FrameworkPropertyMetadata(Brushes.DeepSkyBlue, FrameworkPropertyMetadataOptions.AffectsRender));

    public IReadOnlyList<double> Values { get => (IReadOnlyList<double>)GetValue(ValuesProperty); set => SetValue(ValuesProperty, value); }
    public double Max { get => (double)GetValue(MaxProperty); set => SetValue(MaxProperty, value); }
    public Brush Stroke { get => (Brush)GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }

    /// <summary>
    /// Rolling motion: each new sample slides the graph one step left. The
    /// animation runs on the fixed render translate and never touches the
    /// rebuilt path geometry.
    /// </summary>
    private readonly TranslateTransform _scroll = new();

    public Sparkline()
    {
        ClipToBounds = true;
        RenderTransform = _scroll;
    }

    private void OnValuesChanged(DependencyPropertyChangedEventArgs e)
    {
        // Any missing list, too few points, hidden or zero-width control, or disabled animation
        // cancels the slide and draws in place.
        if (e.OldValue is not IReadOnlyList<double> old
            || e.NewValue is not IReadOnlyList<double> now
            || now.Count < 2
            || !IsVisible
            || ActualWidth <= 0
            || !SystemParameters.ClientAreaAnimation)
        {
            _scroll.BeginAnimation(TranslateTransform.XProperty, null);
            return;
        }
        // 59 gaps span 60 points; width 590 gives a 59 DIP step, and the graph starts one step
        // right and slides to 0.
        var step = ActualWidth / 59;
        _scroll.BeginAnimation(TranslateTransform.XProperty,
            new DoubleAnimation(step, 0, TimeSpan.FromMilliseconds(1900)));
    }

    protected override void OnRender(DrawingContext dc)
    {
        var v = Values;
        var w = ActualWidth;
        var h = ActualHeight;
        if (v == null || v.Count < 2 || w <= 0 || h <= 0)
        {
            return;
        }
        // Auto ceiling is at least 1, so an all-zero or all-small series doesn't divide by zero or
        // blow up.
        var max = Max > 0 ? Max : Math.Max(1, v.Max());
        var step = w / 59;
        // Newest point sits at the right edge; with fewer than 60 points the left part stays
        // empty.
        var x0 = w - ((v.Count - 1) * step);

        // 2 DIP inset top and bottom keeps the stroke inside the clip; values over the ceiling
        // clamp to the top.
        Point Pt(int i) => new(x0 + (i * step), h - 2 - (Math.Clamp(v[i] / max, 0, 1) * (h - 4)));

        var line = new StreamGeometry();
        using (var c = line.Open())
        {
            c.BeginFigure(Pt(0), false, false);
            for (var i = 1; i < v.Count; i++)
                c.LineTo(Pt(i), true, true);
        }
        line.Freeze();

        // The area is the line's own stroke brush at low opacity.
        var area = new StreamGeometry();
        using (var c = area.Open())
        {
            // Area runs from the baseline under the first point, along the line, back down under
            // the last, then closes.
            c.BeginFigure(new Point(x0, h), true, true);
            for (var i = 0; i < v.Count; i++)
                c.LineTo(Pt(i), true, false);
            c.LineTo(new Point(x0 + ((v.Count - 1) * step), h), true, false);
        }
        area.Freeze();

        dc.PushOpacity(0.18);
        dc.DrawGeometry(Stroke, null, area);
        dc.Pop();
        dc.DrawGeometry(null, new Pen(Stroke, 1.6) { LineJoin = PenLineJoin.Round }, line);
    }
}
