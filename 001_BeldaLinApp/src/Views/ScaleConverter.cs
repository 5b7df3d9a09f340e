using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace BeldaLin.App.Views;

/// <summary>
/// V1.7: multiply a length value by the numeric <c>ConverterParameter</c>
/// (e.g. <c>Width="{Binding StageH, Converter={StaticResource
/// Scale}, ConverterParameter=1.618}"</c>). Fail-soft: a non-numeric value or
/// parameter yields 0.
/// </summary>
public sealed class ScaleConverter : IValueConverter
{
    /// <summary>
    /// Parsed with the invariant culture so "1.618" means the same under a comma-decimal locale. A
    /// width of 100 with parameter "1.618" gives 161.8.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only a double value matches; an int or a boxed string gives 0.
        return value is double v && parameter is string s &&
               double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var f)
            ? v * f
            : 0d;
    }

    /// <summary>
    /// The converter is one-way.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
