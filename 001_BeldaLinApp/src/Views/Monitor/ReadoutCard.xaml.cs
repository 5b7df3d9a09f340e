/*
 * Exposes a readout card's display values as dependency properties, so that XAML bindings and
 * styles can set them. Each property wrapper only calls GetValue or SetValue on its registered
 * field.
 */
using System.Windows;
using System.Windows.Controls;

namespace BeldaLin.App.Views.Monitor;

/// <summary>
/// One sensor readout of the monitor page: title, value, detail line, history sparkline and an
/// optional extra element (the CPU card's core bars). IsHot lights the frame while its rig link
/// is hovered.
/// </summary>
public partial class ReadoutCard : UserControl
{
    /// <summary>
    /// The three text properties default to an empty string, so they read as "" rather than null
    /// until they are set.
    /// </summary>
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(ReadoutCard), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(string), typeof(ReadoutCard), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty DetailProperty =
        DependencyProperty.Register(nameof(Detail), typeof(string), typeof(ReadoutCard), new PropertyMetadata(string.Empty));

    /// <summary>
    /// Has no metadata, so History reads null until it is bound; the nullable wrapper reflects
    /// this.
    /// </summary>
    public static readonly DependencyProperty HistoryProperty =
        DependencyProperty.Register(nameof(History), typeof(IReadOnlyList<double>), typeof(ReadoutCard));

    /// <summary>
    /// Is typed as object, so any element or content can go here; it defaults to null.
    /// </summary>
    public static readonly DependencyProperty ExtraProperty =
        DependencyProperty.Register(nameof(Extra), typeof(object), typeof(ReadoutCard));

    /// <summary>
    /// Defaults to false, so the frame is unlit until a binding sets it.
    /// </summary>
    public static readonly DependencyProperty IsHotProperty =
        DependencyProperty.Register(nameof(IsHot), typeof(bool), typeof(ReadoutCard), new PropertyMetadata(false));

    public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public string Value { get => (string)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public string Detail { get => (string)GetValue(DetailProperty); set => SetValue(DetailProperty, value); }
    public IReadOnlyList<double>? History { get => (IReadOnlyList<double>?)GetValue(HistoryProperty); set => SetValue(HistoryProperty, value); }
    public object? Extra { get => GetValue(ExtraProperty); set => SetValue(ExtraProperty, value); }
    public bool IsHot { get => (bool)GetValue(IsHotProperty); set => SetValue(IsHotProperty, value); }

    public ReadoutCard() => InitializeComponent();
}
