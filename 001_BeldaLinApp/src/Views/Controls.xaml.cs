/*
 * Provides two WPF view helpers: a one-way converter that turns a hue number into a frozen solid
 * brush, and a lookless icon control whose template draws the geometry and stroke brush it exposes
 * as dependency properties.
 */
using System;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Windows.Markup;
using BeldaLin.App.ViewModels;
using BeldaLin.Core;
using BeldaLin.App.Views;

namespace BeldaLin.App.Views;

public sealed class HueToBrushConverter : System.Windows.Data.IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // Only a boxed double is read; an int, a string or null all fall to hue 0, so the bound
        // source should be a double.
        double hue = value switch { double d => d, _ => 0 };
        // Starts from pure red (255, 0, 0) and lets RgbHue.Shift apply the hue to it.
        var (r, g, b) = RgbHue.Shift(255, 0, 0, hue);
        var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
        // Freezing makes the brush read-only, so WPF can share it across elements and threads.
        brush.Freeze();
        return brush;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => Binding.DoNothing;
}


public sealed class LineIcon : System.Windows.Controls.Control
{
    /// <summary>
    /// Registered without metadata, so Data and StrokeBrush stay null until set or styled.
    /// </summary>
    public static readonly System.Windows.DependencyProperty DataProperty =
        System.Windows.DependencyProperty.Register(nameof(Data), typeof(System.Windows.Media.Geometry),
            typeof(LineIcon));

    public static readonly System.Windows.DependencyProperty StrokeBrushProperty =
        System.Windows.DependencyProperty.Register(nameof(StrokeBrush), typeof(System.Windows.Media.Brush),
            typeof(LineIcon));

    /// <summary>
    /// Makes WPF look up the default style keyed by the LineIcon type, which supplies the control's
    /// template.
    /// </summary>
    static LineIcon()
        => System.Windows.FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(LineIcon),
            new System.Windows.FrameworkPropertyMetadata(typeof(LineIcon)));

    public System.Windows.Media.Geometry Data
    {
        get => (System.Windows.Media.Geometry)GetValue(DataProperty);
        set => SetValue(DataProperty, value);
    }

    public System.Windows.Media.Brush StrokeBrush
    {
        get => (System.Windows.Media.Brush)GetValue(StrokeBrushProperty);
        set => SetValue(StrokeBrushProperty, value);
    }
}
